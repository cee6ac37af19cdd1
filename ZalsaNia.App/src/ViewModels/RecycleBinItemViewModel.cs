/*
 * Wraps one Recycle Bin entry as a display row, precomputing its size and deletion-time text and
 * exposing raw values for sorting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.App.ViewModels;

/// <summary>One row in the Windows Recycle Bin page.</summary>
public sealed class RecycleBinItemViewModel
{
    public RecycleBinItemViewModel(RecycleBinEntry entry)
    {
        Entry = entry;
        SizeDisplay = ByteSizeFormatter.Format(entry.SizeBytes);
        // A missing deletion time shows as a dash; no culture is passed, so the month name follows
        // the current culture.
        DeletedDisplay = entry.DeletedAt?.LocalDateTime.ToString("MMM d · HH:mm") ?? "—";
    }

    public RecycleBinEntry Entry { get; }

    public string OriginalLocation => Entry.OriginalLocation;

    public string TypeDisplay => Entry.IsDirectory ? "Folder" : "File";

    public string SizeDisplay { get; }

    public long SizeBytes => Entry.SizeBytes;

    /// <summary>
    /// Entries without a deletion time sort as the oldest.
    /// </summary>
    public DateTimeOffset DeletedSortKey => Entry.DeletedAt ?? DateTimeOffset.MinValue;

    public string DeletedDisplay { get; }
}
