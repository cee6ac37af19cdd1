using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One row of the "Traced programs" tab — a profile the user has deliberately captured.
/// </summary>
public sealed partial class TracedProgramViewModel : ObservableObject
{
    public TracedProgramViewModel(SnapshotInfo info)
    {
        Id = info.Id;
        Label = info.Label;
        // Example: 12 registry entries and 30 file-system entries give a ChangeCount of 42.
        ChangeCount = info.RegistryEntryCount + info.FileSystemEntryCount;
        // The capture time is shown in local time with a fixed invariant format, so it reads the
        // same in every UI culture.
        CapturedAt = info.TakenAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    public long Id { get; }

    public string Label { get; }

    public int ChangeCount { get; }

    public string CapturedAt { get; }

    /// <summary>
    /// The program's own icon, or null while it is being resolved / when it could not be.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _icon;

    /// <summary>Called from the UI thread once background resolution succeeds for this row.</summary>
    public void ApplyIcon(ImageSource icon)
    {
        Icon = icon;
    }
}
