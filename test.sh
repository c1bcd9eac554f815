#!/usr/bin/env bash
# Builds the whole solution and runs the tests under Mono (and Xvfb where no display is set).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ObbeRa.sln -nologo -v q -clp:ErrorsOnly
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then wrap=(xvfb-run -a); else wrap=(); fi
# Now and then libgdiplus (Mono's drawing library) aborts a run with a double free while the
# finalizer thread deletes a Font. no-gdb-backtrace skips Mono's crash dumper, which then hangs in
# fork; the timeout ends any other hang; a run that Mono ends so (a signal, or the timeout) runs
# once more, while failing tests end the script with their status.
export MONO_DEBUG=no-gdb-backtrace
run() { "${wrap[@]}" timeout -k 10 1200 mono "$runner" tests/ObbeRa.Tests/bin/Debug/net48/ObbeRa.Tests.dll -noshadow -parallel none "$@"; }
run "$@" || {
  status=$?
  if [ "$status" -le 128 ] && [ "$status" -ne 124 ]; then exit "$status"; fi
  echo "Mono ended the test run with status $status; running the tests once more" >&2
  run "$@"
}
