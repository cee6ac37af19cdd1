/*
 * Serilog sink that keeps the newest MaxLines formatted events, which Snapshot joins into one
 * text. Each entry ends with a newline and any exception text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace ZalsaNia.App.Telemetry;

public sealed class RecentLogBuffer : ILogEventSink
{
    private const int MaxLines = 200;

    private readonly object _gate = new();
    private readonly Queue<string> _lines = new();
    private readonly MessageTemplateTextFormatter _formatter =
        new("{Timestamp:HH:mm:ss.fff} [{Level:u3}] {Message:l}{NewLine}{Exception}");

    public void Emit(LogEvent logEvent)
    {
        using var writer = new StringWriter();
        // Formatting happens before the lock is taken, so only the queue updates run under it.
        _formatter.Format(logEvent, writer);
        string line = writer.ToString();

        lock (_gate)
        {
            _lines.Enqueue(line);
            // The 201st event pushes out the oldest one.
            while (_lines.Count > MaxLines)
            {
                _lines.Dequeue();
            }
        }
    }

    public string Snapshot()
    {
        lock (_gate)
        {
            return string.Concat(_lines);
        }
    }
}
