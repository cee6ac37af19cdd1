/*
 * Keeps crash reports in one directory, one JSON file each, named by event id and capped at
 * MaxFiles, so they can be listed oldest first, read and deleted one at a time. Write, Pending,
 * Read and Delete catch I/O and access errors and return false, an empty list or null, or log at
 * debug level, instead of throwing. TryClaimFlush takes a lock file that works across processes,
 * while _gate only orders writers inside this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;

namespace ZalsaNia.App.Telemetry;

public sealed class CrashSpool
{
    private readonly string _directory;
    private readonly object _gate = new();
    private const int MaxFiles = 50;
    private const string Extension = ".crash.json";
    private const string FlushLockName = "flush.lock";

    public CrashSpool(string directory) => _directory = directory;

    /// <summary>
    /// Opening the lock file with FileShare.None makes any second claim fail with IOException and
    /// return null. The holder must dispose the result, and DeleteOnClose then removes the file.
    /// </summary>
    public IDisposable? TryClaimFlush()
    {
        try
        {
            Directory.CreateDirectory(_directory);
            return new FileStream(
                Path.Combine(_directory, FlushLockName),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public bool Write(string eventId, string json)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                // Trim runs inside the same try as the write, so a failed delete of an old file
                // also makes this write return false.
                Trim();
                File.WriteAllText(Path.Combine(_directory, eventId + Extension), json);
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Crash spool write failed");
            return false;
        }
    }

    public IReadOnlyList<string> Pending()
    {
        try
        {
            if (!Directory.Exists(_directory))
            {
                return Array.Empty<string>();
            }
            return Directory.GetFiles(_directory, "*" + Extension)
                .OrderBy(File.GetCreationTimeUtc)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Crash spool list failed");
            return Array.Empty<string>();
        }
    }

    public string? Read(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Crash spool delete failed");
        }
    }

    private void Trim()
    {
        string[] files = Directory.GetFiles(_directory, "*" + Extension)
            .OrderBy(File.GetCreationTimeUtc)
            .ToArray();
        // Leaves MaxFiles - 1 files so that the write after it makes at most MaxFiles. With 50
        // files, i runs from 0 to 0 and deletes one file; with 49 files, none are deleted.
        for (int i = 0; i <= files.Length - MaxFiles; i++)
        {
            File.Delete(files[i]);
        }
    }
}
