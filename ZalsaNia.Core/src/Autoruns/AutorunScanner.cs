using System.Collections.Immutable;
using System.Globalization;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// Reads the per-user and per-machine autorun entries: the Run registry keys,
/// the configured Startup folders,
/// and the StartupApproved lists that record when a user switches an entry off with the Startup tab of Task Manager.
/// </summary>
public sealed class AutorunScanner
{
    private readonly IRegistryReader _registry;
    private readonly IFileSystemReader _fileSystem;
    private readonly AutorunScanOptions _options;

    /// <summary>
    /// Opens a scanner over the machine's registry and file system, with the Startup folders to read.
    /// </summary>
    /// <param name="registry">The reader the Run keys and StartupApproved lists are read from.</param>
    /// <param name="fileSystem">The reader the Startup folders are listed with.</param>
    /// <param name="options">Where the Startup folders live.</param>
    public AutorunScanner(IRegistryReader registry, IFileSystemReader fileSystem, AutorunScanOptions options)
    {
        _registry = registry;
        _fileSystem = fileSystem;
        _options = options;
    }

    private const string StartupLabel = "Startup folder";
    private const string ApprovedBase = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";
    private const string RunApprovedKey = ApprovedBase + @"\Run";
    private const string Run32ApprovedKey = ApprovedBase + @"\Run32";
    private const string StartupFolderApprovedKey = ApprovedBase + @"\StartupFolder";

    private static readonly (RegistryHive Hive, string Key, string Description)[] RunKeys =
    {
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Run (HKLM)"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run (HKLM 32-bit)"),
        (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Run (HKCU)"),
    };

    /// <summary>Reads every autorun entry on the machine, with whether it is switched on.</summary>
    public IReadOnlyList<AutorunEntry> Scan()
    {
        var approvals = ReadApprovals();
        var entries = new List<AutorunEntry>();
        foreach (var (hive, keyPath, description) in RunKeys)
        {
            foreach (var value in _registry.Enumerate(hive, keyPath))
            {
                // Enumerate can also yield values from subkeys below the Run key; only values
                // directly in it are autoruns, and an unnamed default value is skipped.
                if (value.ValueName is not { Length: > 0 } name || !string.Equals(value.KeyPath, keyPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A Run entry's approval lives in the same hive as the entry, so an HKCU Run value
                // is never matched against HKLM approval data.
                var approval = RunApproval(hive, keyPath, name);
                // A value with no data still becomes a row, with an empty command.
                entries.Add(new AutorunEntry(name, value.Data ?? string.Empty, description, IsEnabled(approvals, approval), approval));
            }
        }

        // Blank folder paths are skipped rather than handed to the file-system reader.
        foreach (var folder in _options.StartupFolders.Where(f => !string.IsNullOrWhiteSpace(f.Path)))
        {
            foreach (var file in _fileSystem.EnumerateChildren(folder.Path))
            {
                var name = Path.GetFileName(file.FullPath);
                // Only the folder's own files are autoruns: Windows starts nothing in its subfolders,
                // and the hidden desktop.ini it keeps there is no program.
                if (file.IsDirectory || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Startup-folder approvals are keyed by file name alone, so the folder's own hive
                // decides which StartupApproved list it is checked against.
                var approval = new StartupApprovalRef(folder.ApprovalHive, StartupFolderApprovedKey, name);
                entries.Add(new AutorunEntry(name, file.FullPath, StartupLabel, IsEnabled(approvals, approval), approval));
            }
        }

        return entries;
    }

    private static StartupApprovalRef RunApproval(RegistryHive hive, string runKeyPath, string name)
    {
        // Values under the WOW6432Node Run key are approved in Run32, all others in Run.
        var approvedKey = runKeyPath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase)
            ? Run32ApprovedKey
            : RunApprovedKey;
        return new StartupApprovalRef(hive, approvedKey, name);
    }

    private Dictionary<string, string> ReadApprovals()
    {
        (RegistryHive Hive, string Key)[] containers =
        {
            (RegistryHive.LocalMachine, RunApprovedKey),
            (RegistryHive.LocalMachine, Run32ApprovedKey),
            (RegistryHive.LocalMachine, StartupFolderApprovedKey),
            (RegistryHive.CurrentUser, RunApprovedKey),
            (RegistryHive.CurrentUser, StartupFolderApprovedKey),
        };

        // Registry names are case-insensitive, so lookups ignore case to match an approval written
        // with different casing.
        var approvals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // There is no HKCU Run32 container, so a per-user lookup against Run32 never finds data
        // and the entry counts as enabled.
        foreach (var (hive, key) in containers)
        {
            foreach (var value in _registry.Enumerate(hive, key))
            {
                // As with the Run keys, values from nested subkeys and unnamed defaults are
                // ignored.
                if (value.ValueName is not { Length: > 0 } name || !string.Equals(value.KeyPath, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Hive, key and name together form the lookup key, so the same value name in
                // different containers never collides.
                approvals[ApprovalKey(hive, key, name)] = value.Data!;
            }
        }

        return approvals;
    }

    /// <summary>
    /// An entry with no approval record, or with data that cannot be read as hex, counts as
    /// switched on.
    /// </summary>
    private static bool IsEnabled(IReadOnlyDictionary<string, string> approvals, StartupApprovalRef approval) =>
        !approvals.TryGetValue(ApprovalKey(approval.Hive, approval.KeyPath, approval.ValueName), out var data) || !IsDisabledFlag(data);

    // The first byte of a StartupApproved value is the state, with bit 0 set when the entry is switched off.
    private static bool IsDisabledFlag(string? hexData) =>
        hexData is { Length: >= 2 } && byte.TryParse(hexData.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var flag)
        && (flag & 1) is 1;

    /// <summary>
    /// The hive's enum name is part of the key, e.g. "CurrentUser|...\StartupFolder|app.lnk".
    /// </summary>
    private static string ApprovalKey(RegistryHive hive, string key, string valueName) => $"{hive}|{key}|{valueName}";
}

/// <summary>A Startup folder to read autoruns from, with the hive that holds its StartupApproved data.</summary>
public sealed record StartupFolderRoot(string Path, RegistryHive ApprovalHive);

/// <summary>What <see cref="AutorunScanner" /> needs to read the Startup folders.</summary>
public sealed record AutorunScanOptions(ImmutableArray<StartupFolderRoot> StartupFolders);
