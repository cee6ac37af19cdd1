/*
 * Keeps the app's preferences in one immutable record held in memory and mirrors that record to a
 * JSON file on disk. The constructor resolves the path, makes sure its folder exists and loads the
 * record once. After that, getters read only the in-memory copy. Each setter builds a changed copy
 * and hands it to Update, which swaps the field and rewrites the whole file under a lock. The
 * parameter defaults of the Data record supply every value when the file is absent or unreadable,
 * and supply any single property the JSON lacks.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>Settings repository backed by a single JSON file. Every property setter persists the
/// whole settings document immediately; writes survive a crash mid-save by going through a temp
/// file + atomic move. A missing or corrupt file silently yields the defaults, so the app always
/// starts.</summary>
public sealed class JsonAppSettings : IAppSettings, IMonitoringSettings
{
    /// <summary>
    /// Shared by Load and Update so the written and read formats always match; indentation only
    /// changes the file's layout, not what is stored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Made absolute once in the constructor so later saves do not depend on the process's current
    /// directory.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Serializes Update so two setters never write the temp file or move it at the same time.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Replaced as a whole and never mutated, so a getter sees either the old record or the new
    /// one, never a mix.
    /// </summary>
    private Data _data;

    public JsonAppSettings(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        _filePath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(_filePath);
        // A path at a drive root gives no directory name here, and then there is no folder to
        // create.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The file is read only here, so edits made to it by other programs later are not picked
        // up and are overwritten by the next setter.
        _data = Load();
    }

    public bool MinimizeToTray
    {
        get => _data.MinimizeToTray;
        // Every setter follows this pattern of copying the current record with one property
        // changed; assigning the value it already holds still rewrites the file.
        set => Update(_data with { MinimizeToTray = value });
    }

    public bool CreateRestorePoint
    {
        get => _data.CreateRestorePoint;
        set => Update(_data with { CreateRestorePoint = value });
    }

    public bool ConfirmBeforeForceUninstall
    {
        get => _data.ConfirmBeforeForceUninstall;
        set => Update(_data with { ConfirmBeforeForceUninstall = value });
    }

    public bool AutoCloseLockedPrograms
    {
        get => _data.AutoCloseLockedPrograms;
        set => Update(_data with { AutoCloseLockedPrograms = value });
    }

    public ScanDepth ScanDepth
    {
        get => _data.ScanDepth;
        set => Update(_data with { ScanDepth = value });
    }

    public bool PreSelectExact
    {
        get => _data.PreSelectExact;
        set => Update(_data with { PreSelectExact = value });
    }

    public bool PreSelectHigh
    {
        get => _data.PreSelectHigh;
        set => Update(_data with { PreSelectHigh = value });
    }

    public bool PreSelectLow
    {
        get => _data.PreSelectLow;
        set => Update(_data with { PreSelectLow = value });
    }

    public bool AutoMonitorNewInstalls
    {
        get => _data.AutoMonitorNewInstalls;
        set => Update(_data with { AutoMonitorNewInstalls = value });
    }

    public bool AutoCleanSafeOrphans
    {
        get => _data.AutoCleanSafeOrphans;
        set => Update(_data with { AutoCleanSafeOrphans = value });
    }

    public bool NotifyLeftovers
    {
        get => _data.NotifyLeftovers;
        set => Update(_data with { NotifyLeftovers = value });
    }

    public bool NotifyRiskyExtensions
    {
        get => _data.NotifyRiskyExtensions;
        set => Update(_data with { NotifyRiskyExtensions = value });
    }

    public bool NotifyBundledSoftware
    {
        get => _data.NotifyBundledSoftware;
        set => Update(_data with { NotifyBundledSoftware = value });
    }

    public bool NotifyAppUpdate
    {
        get => _data.NotifyAppUpdate;
        set => Update(_data with { NotifyAppUpdate = value });
    }

    public bool NotifyLowDiskSpace
    {
        get => _data.NotifyLowDiskSpace;
        set => Update(_data with { NotifyLowDiskSpace = value });
    }

    public bool NotifyMonitorLogReady
    {
        get => _data.NotifyMonitorLogReady;
        set => Update(_data with { NotifyMonitorLogReady = value });
    }

    public bool NotifyQuarantineLimit
    {
        get => _data.NotifyQuarantineLimit;
        set => Update(_data with { NotifyQuarantineLimit = value });
    }

    public QuarantineRetention Retention
    {
        get => _data.Retention;
        set => Update(_data with { Retention = value });
    }

    public QuarantineSizeLimit SizeLimit
    {
        get => _data.SizeLimit;
        set => Update(_data with { SizeLimit = value });
    }

    public bool ConfirmBeforePermanentDelete
    {
        get => _data.ConfirmBeforePermanentDelete;
        set => Update(_data with { ConfirmBeforePermanentDelete = value });
    }

    public bool WatchOutsideUninstalls
    {
        get => _data.WatchOutsideUninstalls;
        set => Update(_data with { WatchOutsideUninstalls = value });
    }

    public bool ShowDetectionFlyout
    {
        get => _data.ShowDetectionFlyout;
        set => Update(_data with { ShowDetectionFlyout = value });
    }

    private void Update(Data updated)
    {
        lock (_gate)
        {
            // Memory is updated before the write, so getters return the new value even when saving
            // fails.
            _data = updated;
            try
            {
                // Keeping the temp file beside the target as "settings.json.tmp" for
                // "settings.json" puts it on the same volume, so the move replaces the file
                // instead of copying it.
                var tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(updated, JsonOptions));
                // overwrite: true is required because File.Move otherwise throws when the target
                // exists, which it does after the first save.
                File.Move(tempPath, _filePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Keep the in-memory value; the next save retries.
            }
        }
    }

    private Data Load()
    {
        // On a first run this returns defaults without creating the file; the file first appears
        // when some setter is called.
        if (!File.Exists(_filePath))
        {
            return new Data();
        }

        try
        {
            // A file holding just the JSON literal null deserializes to null, hence the fallback
            // to defaults.
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(_filePath), JsonOptions) ?? new Data();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // This covers malformed JSON, an enum name the converter does not know, and a file
            // that cannot be read; the bad file stays on disk until a setter replaces it.
            return new Data();
        }
    }

    /// <summary>On-disk JSON shape; enums serialized by name.</summary>
    private sealed record Data(
        bool MinimizeToTray = false,
        bool CreateRestorePoint = true,
        bool ConfirmBeforeForceUninstall = true,
        bool AutoCloseLockedPrograms = true,
        ScanDepth ScanDepth = ScanDepth.Standard,
        bool PreSelectExact = true,
        bool PreSelectHigh = true,
        bool PreSelectLow = false,
        bool AutoMonitorNewInstalls = false,
        bool AutoCleanSafeOrphans = false,
        bool NotifyLeftovers = true,
        bool NotifyRiskyExtensions = true,
        bool NotifyBundledSoftware = true,
        bool NotifyAppUpdate = true,
        bool NotifyLowDiskSpace = true,
        bool NotifyMonitorLogReady = true,
        bool NotifyQuarantineLimit = true,
        QuarantineRetention Retention = QuarantineRetention.Days30,
        QuarantineSizeLimit SizeLimit = QuarantineSizeLimit.Gb2,
        bool ConfirmBeforePermanentDelete = true,
        // Watching starts off: turning it on is what registers the logon task that keeps it
        // running.
        bool WatchOutsideUninstalls = false,
        bool ShowDetectionFlyout = true);
}
