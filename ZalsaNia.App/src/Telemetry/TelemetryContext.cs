/*
 * Decides whether telemetry may send and supplies a stable install id. The key is read once from
 * assembly metadata, and the opt-out is a marker file plus a session flag. The id lives in an
 * install-id file and is cached after the first call. If another process writes that file at the
 * same time, its id is read back and used; any file error ends in a random id that is not stored.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Serilog;

namespace ZalsaNia.App.Telemetry;

/// <summary>
/// Telemetry sends only when a key is built into the assembly and the user has not opted out (the
/// opt-out file, or this session's choice when the file could not be written); the install id is
/// stored on disk.
/// </summary>
public sealed class TelemetryContext : ITelemetryGate, ITelemetrySettings
{
    private static readonly string? EmbeddedKey = ReadTelemetryKey();

    private readonly string _idPath;
    private readonly string _optOutPath;
    private string? _cachedId;
    // An opt-out made in this session holds even when its file could not be written.
    private bool _optedOutThisSession;
    private readonly object _idGate = new();

    public TelemetryContext(string dataDir)
    {
        _idPath = Path.Combine(dataDir, "install-id");
        _optOutPath = Path.Combine(dataDir, "telemetry-opt-out");
    }

    public string? Key => EmbeddedKey;

    public bool Enabled => !string.IsNullOrEmpty(EmbeddedKey) && !OptedOut;

    private bool OptedOut
    {
        get
        {
            try
            {
                // An error while checking the file counts as not opted out, unless this session
                // already opted out.
                return _optedOutThisSession || File.Exists(_optOutPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public bool TelemetryEnabled
    {
        get => !OptedOut;
        set
        {
            // Set before the file is touched, so the choice holds for this session even when the
            // write or delete fails and only a warning is logged.
            _optedOutThisSession = !value;
            try
            {
                if (value)
                {
                    if (File.Exists(_optOutPath))
                    {
                        File.Delete(_optOutPath);
                    }
                }
                else
                {
                    File.WriteAllText(_optOutPath, string.Empty);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "The telemetry choice could not be saved");
            }
        }
    }

    public string InstallId()
    {
        // Read without the lock once set; the lock and ??= make sure only one thread runs
        // ReadOrCreateId.
        if (_cachedId != null)
        {
            return _cachedId;
        }

        lock (_idGate)
        {
            return _cachedId ??= ReadOrCreateId();
        }
    }

    private string ReadOrCreateId()
    {
        string fallback = Guid.NewGuid().ToString();

        try
        {
            string fresh = Guid.NewGuid().ToString();

            // A missing file falls through the switch to the CreateNew block below. An unparsable
            // file is overwritten with the fresh id.
            switch (ReadId(out string? existing))
            {
                case IdFileState.Valid:
                    return existing!;
                case IdFileState.Held:
                    return AdoptConcurrentlyCreatedId() ?? fresh;
                case IdFileState.Invalid:
                    File.WriteAllText(_idPath, fresh);
                    return fresh;
            }

            try
            {
                // CreateNew fails when another process created the file first, and the filter then
                // adopts that process's id instead of replacing it.
                using var stream = new FileStream(_idPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream);
                writer.Write(fresh);
                return fresh;
            }
            catch (IOException) when (File.Exists(_idPath))
            {
                return AdoptConcurrentlyCreatedId() ?? fresh;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return fallback;
        }
    }

    private string? AdoptConcurrentlyCreatedId()
    {
        // Polls up to 25 times, 20 ms apart (about half a second), while reads keep failing. A
        // missing or unparsable file gives null, and the caller then returns its own fresh id
        // without writing it.
        for (int attempt = 0; attempt < 25; attempt++)
        {
            switch (ReadId(out string? concurrent))
            {
                case IdFileState.Held:
                    Thread.Sleep(20);
                    continue;
                case IdFileState.Valid:
                    return concurrent;
                default:
                    return null;
            }
        }

        return null;
    }

    private enum IdFileState
    {
        Missing,
        Held,
        Invalid,
        Valid
    }

    private IdFileState ReadId(out string? id)
    {
        id = null;

        try
        {
            if (!File.Exists(_idPath))
            {
                return IdFileState.Missing;
            }

            // Trim drops a trailing newline. Returning parsed.ToString() gives every caller the
            // same lowercase, hyphenated form, whatever casing or braces the file held.
            string existing = File.ReadAllText(_idPath).Trim();
            if (!Guid.TryParse(existing, out Guid parsed))
            {
                return IdFileState.Invalid;
            }

            id = parsed.ToString();
            return IdFileState.Valid;
        }
        catch (IOException)
        {
            return IdFileState.Held;
        }
    }

    private static string? ReadTelemetryKey()
    {
        foreach (AssemblyMetadataAttribute meta in
            typeof(TelemetryContext).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (meta.Key == "TelemetryKey")
            {
                return meta.Value;
            }
        }

        return null;
    }
}
