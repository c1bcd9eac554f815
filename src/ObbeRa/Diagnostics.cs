using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ObbeRa;

/// <summary>
/// One finding of an import, validation or taxonomy operation. Line and column are 0 when the
/// finding has no location; File is filled by the validator when left empty.
/// </summary>
public sealed class Diagnostic
{
    public Severity Severity { get; set; }
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string File { get; set; } = "";
    public int Line { get; set; }
    public int Column { get; set; }
}

public static class Diagnostics
{
    public static void Add(List<Diagnostic> diagnostics, Severity severity, string code, string message, int line = 0, int column = 0)
    {
        diagnostics.Add(new Diagnostic { Severity = severity, Code = code, Message = message, Line = line, Column = column });
    }

    public static bool HasErrors(IEnumerable<Diagnostic> diagnostics) => diagnostics.Any(d => d.Severity == Severity.Error);

    /// <summary>
    /// Times the using block it opens: the callback receives the elapsed time on Dispose.
    /// </summary>
    public static IDisposable Measure(Action<TimeSpan> onElapsed) => new Measurement(onElapsed);

    private sealed class Measurement(Action<TimeSpan> onElapsed) : IDisposable
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public void Dispose() => onElapsed(stopwatch.Elapsed);
    }
}

public static class SeverityExtensions
{
    public static string ToDisplayString(this Severity severity) => severity.ToString().ToLowerInvariant();

    public static string ToTitleString(this Severity severity) => severity.ToString();
}

/// <summary>
/// Progress of a long operation, reported through the options' ProgressCallback.
/// </summary>
public sealed class PenguinProgress
{
    public string Operation { get; set; } = "";
    public string Phase { get; set; } = "";
    public string Message { get; set; } = "";
    public string CurrentFile { get; set; } = "";
    public string CurrentTable { get; set; } = "";
    public string CurrentRule { get; set; } = "";
    public long CompletedWork { get; set; }
    public long? TotalWork { get; set; }
    public int? Percentage { get; set; }
}
