using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Platform.Windows;

/// <summary>
/// The current user's Recycle Bin. Sending, sizing and emptying go through the shell
/// (<c>SHFileOperation</c>, <c>SHQueryRecycleBin</c>, <c>SHEmptyRecycleBin</c>) with every prompt,
/// sound and progress window turned off. Listing and restoring read the bin's own records: each
/// drive's <c>$Recycle.Bin\&lt;user SID&gt;</c> folder holds a <c>$I…</c> file (original path, size,
/// deletion time) beside the <c>$R…</c> item itself.
/// </summary>
/// <remarks>The shell structures are declared with the 64-bit layout the program runs with.</remarks>
public sealed class WindowsRecycleBin : IRecycleBin
{
    private const uint FoDelete = 0x3;
    private const ushort FofSilent = 0x4;
    private const ushort FofNoConfirmation = 0x10;
    private const ushort FofAllowUndo = 0x40;
    private const ushort FofNoErrorUi = 0x400;
    private const ushort FofWantNukeWarning = 0x4000;
    private const uint SherbNoConfirmation = 0x1;
    private const uint SherbNoProgressUi = 0x2;
    private const uint SherbNoSound = 0x4;

    public Task<IReadOnlyList<string>> SendToRecycleBinAsync(IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return Task.Run<IReadOnlyList<string>>(() =>
        {
            var sent = new List<string>();
            // One call a path, so the result says exactly which ones went to the bin.
            foreach (var path in paths)
            {
                ct.ThrowIfCancellationRequested();
                if (!Exists(path))
                    continue;

                var operation = new SHFILEOPSTRUCT
                {
                    wFunc = FoDelete,
                    // The list is double-NUL terminated; the marshaller adds the second one.
                    pFrom = Path.GetFullPath(path) + "\0",
                    // Without the nuke warning, an item too large for the bin would be deleted for good unasked.
                    fFlags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi | FofWantNukeWarning,
                };
                if (SHFileOperationW(ref operation) == 0 && !operation.fAnyOperationsAborted && !Exists(path))
                    sent.Add(path);
            }

            return sent;
        }, ct);
    }

    public long GetRecycleBinSizeBytes() => Query() is { } info ? info.i64Size : 0;

    public Task<bool> EmptyRecycleBinAsync(CancellationToken ct = default) =>
        Task.Run(() =>
            // The shell reports an error for an empty bin, which counts as done here.
            Query() is { i64NumItems: 0 } ||
            SHEmptyRecycleBinW(0, null, SherbNoConfirmation | SherbNoProgressUi | SherbNoSound) >= 0, ct);

    public Task<IReadOnlyList<RecycleBinEntry>> ListAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<RecycleBinEntry>>(() =>
        {
            var entries = new List<RecycleBinEntry>();
            foreach (var folder in BinFolders())
            {
                try
                {
                    foreach (var info in Directory.EnumerateFiles(folder, "$I*"))
                    {
                        if (ReadInfo(info) is { } entry)
                            entries.Add(entry);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A drive whose bin cannot be read adds nothing.
                }
            }

            return entries;
        }, ct);

    public Task<bool> RestoreAsync(RecycleBinEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Task.Run(() =>
        {
            var item = ItemPath(entry.Id);
            // Nothing is overwritten: an item whose place is taken again stays in the bin.
            if (!Exists(item) || Exists(entry.OriginalLocation))
                return false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(entry.OriginalLocation)!);
                if (Directory.Exists(item))
                    Directory.Move(item, entry.OriginalLocation);
                else
                    File.Move(item, entry.OriginalLocation);
                File.Delete(entry.Id);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }, ct);
    }

    private static IEnumerable<string> BinFolders()
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        if (sid is null)
            return [];

        return DriveInfo.GetDrives()
            .Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable && d.IsReady)
            .Select(d => Path.Combine(d.RootDirectory.FullName, "$Recycle.Bin", sid))
            .Where(Directory.Exists);
    }

    /// <summary>
    /// Reads a <c>$I</c> record: version, size and deletion time as 64-bit values, then the original
    /// path, a fixed 260 characters in version 1 and length-prefixed in version 2 (Windows 10 on).
    /// Null for a record that cannot be read or whose item is gone.
    /// </summary>
    private static RecycleBinEntry? ReadInfo(string infoPath)
    {
        byte[] data;
        try
        {
            data = File.ReadAllBytes(infoPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        if (data.Length < 28)
            return null;

        var version = BitConverter.ToInt64(data, 0);
        var (offset, chars) = version switch
        {
            1 => (24, Math.Min(260, (data.Length - 24) / 2)),
            2 => (28, Math.Min(BitConverter.ToInt32(data, 24), (data.Length - 28) / 2)),
            _ => (0, 0),
        };
        var original = Encoding.Unicode.GetString(data, offset, Math.Max(chars, 0) * 2).Split('\0')[0];
        var item = ItemPath(infoPath);
        if (original.Length == 0 || !Exists(item))
            return null;

        var deleted = BitConverter.ToInt64(data, 16);
        return new RecycleBinEntry(
            infoPath,
            original,
            Directory.Exists(item),
            deleted > 0 ? new DateTimeOffset(DateTime.FromFileTimeUtc(deleted)) : null,
            BitConverter.ToInt64(data, 8));
    }

    /// <summary>The item beside a record: <c>$IABC123.txt</c> belongs to <c>$RABC123.txt</c>.</summary>
    private static string ItemPath(string infoPath) =>
        Path.Combine(Path.GetDirectoryName(infoPath)!, "$R" + Path.GetFileName(infoPath)[2..]);

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static SHQUERYRBINFO? Query()
    {
        var info = new SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf<SHQUERYRBINFO>() };
        // A null root asks about the bins of every drive together.
        return SHQueryRecycleBinW(null, ref info) >= 0 ? info : null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public uint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT lpFileOp);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(nint hwnd, string? pszRootPath, uint dwFlags);
}
