using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Detection;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Drives the right-hand "we saw an uninstall" flyout. Binds to real
/// <see cref="OutsideUninstallDetection"/> data — name, version, and the
/// leftover plan — and reuses the shared cleanup pipeline so "Review &
/// remove" deletes through quarantine like every other cleanup in the app.
/// </summary>
public sealed partial class DetectionFlyoutViewModel : ObservableObject
{
    private readonly OutsideUninstallDetection _detection;
    private readonly LeftoverCleanupService _cleanup;
    private readonly IIgnoredAppStore _ignoredApps;
    private readonly IToastService _toasts;
    private readonly bool _isPreview;

    public DetectionFlyoutViewModel(
        OutsideUninstallDetection detection,
        LeftoverCleanupService cleanup,
        IIgnoredAppStore ignoredApps,
        IToastService toasts,
        bool isPreview = false,
        IAppIconLoader? iconLoader = null)
    {
        _detection = detection;
        _cleanup = cleanup;
        _ignoredApps = ignoredApps;
        _toasts = toasts;
        _isPreview = isPreview;

        Icon = iconLoader?.Load(AppIconSource.For(_detection.RemovedApp));
    }

    /// <summary>The removed app's embedded icon; falls back to the monogram badge.</summary>
    public ImageSource? Icon { get; }

    /// <summary>Raised when the flyout asks the window to hide itself.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised when the detection flow needs the app window hidden for a destructive UAC handoff.</summary>
    public event EventHandler? HideRequested;

    public string AppName => _detection.RemovedApp.DisplayName;

    /// <summary>
    /// A blank or whitespace-only version is dropped rather than leaving a trailing space after the
    /// name.
    /// </summary>
    public string AppHeading => string.IsNullOrWhiteSpace(_detection.RemovedApp.DisplayVersion)
        ? AppName
        : $"{AppName} {_detection.RemovedApp.DisplayVersion}";

    public string Subtitle => "Removed via Windows · just now";

    public bool HasLeftovers => _detection.Leftovers.Actions.Length > 0;

    public bool HasNoLeftovers => !HasLeftovers;

    public string LeadText
    {
        get
        {
            int count = _detection.Leftovers.Actions.Length;
            // The plural suffix is dropped for exactly one item: "1 item" but "2 items".
            return count > 0
                ? $"ZalsaNia found {count} item{(count == 1 ? "" : "s")} the uninstaller left behind."
                : "No leftover files or registry entries were found — your system is clean.";
        }
    }

    public string AlwaysIgnoreText => "Always ignore " + AppName;

    public IReadOnlyList<FlyoutChip> TypeChips => BuildTypeChips();

    public IReadOnlyList<FlyoutChip> ConfidenceChips => BuildConfidenceChips();

    [RelayCommand]
    private async Task ReviewAndRemoveAsync()
    {
        // Hiding comes first so the window is already out of the way before any destructive UAC
        // prompt the cleanup raises.
        RequestHide();

        if (_isPreview)
        {
            // Exercise the real cleanup plan against the preview's fake files
            // without deleting anything for real.
            await _cleanup.PreviewReviewAsync(_detection.Leftovers);
            _toasts.Show("Preview", "Nothing was removed — that was a demo of the detection flow.", ToastKind.Info);
            Close();
            return;
        }

        var report = await _cleanup.ReviewAndQuarantineAsync(_detection.Leftovers);
        // A null report gets no toast at all; the flyout still closes.
        if (report != null && report.Succeeded)
        {
            _toasts.Show("Cleaned up", $"{report.Removed.Length} item(s) moved to Quarantine — restore anytime.", ToastKind.Success);
        }
        else if (report != null)
        {
            // A report that did not succeed shows its own failure reason when it has one,
            // otherwise a generic rolled-back message.
            _toasts.Show("Nothing removed", report.FailureReason ?? "The cleanup was rolled back.", ToastKind.Warning);
        }
        Close();
    }

    [RelayCommand]
    private void Ignore()
    {
        // Closing only hides the flyout; the leftovers and the ignore list are left untouched.
        Close();
        _toasts.Show("Kept", "Left " + AppName + " leftovers in place.", ToastKind.Info);
    }

    [RelayCommand]
    private async Task AlwaysIgnoreAsync()
    {
        // The flyout closes before the ignore is stored, so a slow store never holds the flyout
        // open; the toast waits for the store.
        Close();
        await _ignoredApps.IgnoreAsync(_detection.RemovedApp.Id);
        _toasts.Show("Muted", "ZalsaNia will skip " + AppName + " next time.", ToastKind.Info);
    }

    [RelayCommand]
    private void Dismiss() => Close();

    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void RequestHide() => HideRequested?.Invoke(this, EventArgs.Empty);

    private IReadOnlyList<FlyoutChip> BuildTypeChips()
    {
        var chips = new List<FlyoutChip>();
        // Folders and files are split on Target.IsDirectory; a FileRemoval with a null Target
        // matches neither pattern and is not counted.
        Add("Folders", _detection.Leftovers.Actions.Count(a => a is FileRemoval { Target: { IsDirectory: true } }));
        Add("Files", _detection.Leftovers.Actions.Count(a => a is FileRemoval { Target: { IsDirectory: false } }));
        Add("Registry", _detection.Leftovers.Actions.Count(a => a is RegistryRemoval));
        return chips;

        void Add(string label, int n)
        {
            // Zero counts get no chip, so a plan with only registry entries shows a single
            // "Registry · n" chip.
            if (n > 0) chips.Add(new FlyoutChip("Neutral", $"{label} · {n}"));
        }
    }

    private IReadOnlyList<FlyoutChip> BuildConfidenceChips()
    {
        var chips = new List<FlyoutChip>();
        // This array fixes the chip order from most to least certain, whatever order the actions
        // arrive in.
        foreach (var confidence in new[]
        {
            Confidence.Exact, Confidence.High, Confidence.Low, Confidence.Shared,
        })
        {
            var n = _detection.Leftovers.Actions.Count(a => a.Confidence == confidence);
            // The confidence name doubles as the chip's style key, e.g. "High" with text "High · 3".
            if (n > 0) chips.Add(new FlyoutChip(confidence.ToString(), $"{confidence} · {n}"));
        }
        return chips;
    }
}
