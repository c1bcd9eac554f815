#!/usr/bin/env bash
# Builds the whole solution and runs the tests under Mono (and Xvfb where no display is set).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ObbeRa.sln -nologo -v q -clp:ErrorsOnly
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then wrap=(xvfb-run -a); else wrap=(); fi
"${wrap[@]}" mono "$runner" tests/ObbeRa.Tests/bin/Debug/net48/ObbeRa.Tests.dll -noshadow -parallel none "$@"
