using System;
using System.Collections.Generic;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace ZalsaNia.App.Telemetry;

public sealed partial class RunLogBuffer : ILogEventSink
{
    public const string RunIdProperty = "RunId";

    private const int MaxLinesPerRun = 400;
    private const int MaxRuns = 16;

    private readonly object _gate = new();
    private readonly Dictionary<string, Queue<string>> _byRun = new(StringComparer.Ordinal);
    private readonly MessageTemplateTextFormatter _formatter =
        new("{Timestamp:HH:mm:ss.fff} [{Level:u3}] {Message:l}{NewLine}{Exception}");

    /// <summary>
    /// Returns the run's lines and forgets them in one step; a second call, or an unknown run id,
    /// returns an empty string.
    /// </summary>
    public string Drain(Guid runId)
    {
        lock (_gate)
        {
            // Keys are Guid.ToString() strings, so events must carry RunId in the same default
            // format to be found.
            return _byRun.Remove(runId.ToString(), out Queue<string>? lines)
                ? string.Concat(lines)
                : string.Empty;
        }
    }
}
