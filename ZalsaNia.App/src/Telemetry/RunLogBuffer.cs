using System;
using System.Collections.Generic;
using System.IO;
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
    /// <summary>Run ids oldest first, so the oldest run is the one dropped past MaxRuns.</summary>
    private readonly List<string> _runOrder = new();
    private readonly MessageTemplateTextFormatter _formatter =
        new("{Timestamp:HH:mm:ss.fff} [{Level:u3}] {Message:l}{NewLine}{Exception}");

    /// <summary>
    /// Keeps the event under the run named by its RunId property, the newest MaxLinesPerRun lines a
    /// run; events outside a run are not kept.
    /// </summary>
    public void Emit(LogEvent logEvent)
    {
        if (!logEvent.Properties.TryGetValue(RunIdProperty, out LogEventPropertyValue? property)
            || property is not ScalarValue { Value: { } id })
        {
            return;
        }

        // A Guid pushed as RunId gives its default ToString() form, the key Drain looks up.
        string runId = id.ToString() ?? string.Empty;

        // Formatting happens outside the lock to keep the time under the lock short.
        using var writer = new StringWriter();
        _formatter.Format(logEvent, writer);
        string line = writer.ToString();

        lock (_gate)
        {
            if (!_byRun.TryGetValue(runId, out Queue<string>? lines))
            {
                // Drained runs leave the order list first, so the run dropped is the oldest one
                // still held.
                _runOrder.RemoveAll(run => !_byRun.ContainsKey(run));
                if (_runOrder.Count >= MaxRuns)
                {
                    _byRun.Remove(_runOrder[0]);
                    _runOrder.RemoveAt(0);
                }

                lines = new Queue<string>();
                _byRun[runId] = lines;
                _runOrder.Add(runId);
            }

            lines.Enqueue(line);
            while (lines.Count > MaxLinesPerRun)
            {
                lines.Dequeue();
            }
        }
    }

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
