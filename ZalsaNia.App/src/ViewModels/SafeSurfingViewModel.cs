using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.BrowserExtensions;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Safe Surfing — scans installed browser extensions against the offline blocklist and
/// lets the user remove the flagged ones.
///
/// Removal is selective (only rows the user ticked, nothing pre-selected), a multi-row
/// removal asks for confirmation first, and every move goes through the Quarantine store
/// so it stays reversible (re-add by copying back).
/// </summary>
public sealed partial class SafeSurfingViewModel : ObservableObject
{
    private readonly ExtensionRiskScanner _scanner;
    private readonly IExtensionRiskSource _riskSource;
    private readonly IQuarantineStore _store;
    private readonly ISafeSurfingDialogs _dialogs;
    private readonly IToastService _toasts;

    public SafeSurfingViewModel(
        ExtensionRiskScanner scanner,
        IExtensionRiskSource riskSource,
        IQuarantineStore store,
        ISafeSurfingDialogs dialogs,
        IToastService toasts)
    {
        _scanner = scanner;
        _riskSource = riskSource;
        _store = store;
        _dialogs = dialogs;
        _toasts = toasts;
        Items = new ObservableCollection<RiskyExtensionRowViewModel>();
        Summary = string.Empty;
    }

    public ObservableCollection<RiskyExtensionRowViewModel> Items { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;

    [ObservableProperty]
    private int _flaggedCount;

    [ObservableProperty]
    private string _summary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemove))]
    [NotifyPropertyChangedFor(nameof(RemoveButtonText))]
    private int _selectedCount;

    public bool IsEmpty => !IsBusy && Items.Count == 0;

    /// <summary>Shown in the header so the user knows which blocklist generation this scan used.</summary>
    public string BlocklistVersion => _riskSource.Version;

    public bool CanRemove => SelectedCount > 0 && !IsBusy;
    public string RemoveButtonText => SelectedCount > 0 ? $"Remove selected ({SelectedCount})" : "Remove selected";

    [RelayCommand]
    private async Task ScanAsync()
    {
        IsBusy = true;
        // CanRemove is computed, not generated from IsBusy, so it has to be raised by hand
        // whenever IsBusy changes.
        OnPropertyChanged(nameof(CanRemove));
        try
        {
            // Scan reads browser profile dirs and checks blocklists on disk — off the UI thread.
            var found = await Task.Run(_scanner.Scan).ConfigureAwait(true);

            foreach (var item in Items)
                item.PropertyChanged -= OnItemChanged;
            Items.Clear();
            // Highest risk level first.
            foreach (var r in found.OrderByDescending(r => r.Level))
            {
                var row = new RiskyExtensionRowViewModel(r);
                row.PropertyChanged += OnItemChanged;
                Items.Add(row);
            }

            FlaggedCount = Items.Count;
            // IsKnownBad rows count as known-bad; every other flagged row counts as suspicious, so
            // the two numbers always add up to FlaggedCount.
            var hardCount = Items.Count(i => i.IsKnownBad);
            var advisoryCount = Items.Count - hardCount;
            Summary = Items.Count == 0
                ? "No adware, malicious or unwanted extensions were found."
                : $"{hardCount} known-bad and {advisoryCount} suspicious across your browsers. " +
                  "Nothing is pre-selected — review each one, then remove. Removal is reversible (re-add anytime).";
            // Rows are built unselected, so this normally resets SelectedCount to 0 after a
            // re-scan instead of keeping the count of removed rows.
            UpdateSelection();
        }
        finally
        {
            IsBusy = false;
            // IsEmpty is raised here as well because Items changed while IsBusy stayed true, and
            // the IsBusy notification alone came before the list was rebuilt.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CanRemove));
        }

        // Re-scans after removal shouldn't keep stacking "Scan complete" toasts; only announce the
        // very first scan of the session as a confirmation that the window opened and worked.
        if (!_firstScanDone)
            _toasts.Show("Scan complete", "Extensions checked against the blocklist", ToastKind.Success);
        // Set after the check, so the toast shows only on the first scan that finishes; a scan
        // that throws skips both lines.
        _firstScanDone = true;
    }

    private bool _firstScanDone;

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RiskyExtensionRowViewModel.IsSelected))
            UpdateSelection();
    }

    private void UpdateSelection()
        => SelectedCount = Items.Count(i => i.IsSelected);

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var item in Items) item.IsSelected = true;
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var item in Items) item.IsSelected = false;
    }

    [RelayCommand]
    private async Task RemoveAsync(RiskyExtensionRowViewModel? row)
    {
        if (row is null) return;
        // Single-row remove still goes through quarantine — reversible, never an outright delete.
        await QuarantineAsync(new[] { row });
        _toasts.Show("Quarantined", $"{row.Name} — re-add anytime from Quarantine", ToastKind.Success);
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        var selected = Items.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0) return;

        // Runs only after the empty check, so the dialog never asks about zero extensions;
        // declining leaves the selection untouched.
        if (!await _dialogs.ConfirmRemoveAsync(selected.Count))
            return;

        await QuarantineAsync(selected);
        _toasts.Show("Quarantined", $"{selected.Count} extension(s) — reversible", ToastKind.Success);
    }

    private async Task QuarantineAsync(IReadOnlyList<RiskyExtensionRowViewModel> rows)
    {
        IsBusy = true;
        OnPropertyChanged(nameof(CanRemove));
        try
        {
            // Moves run one at a time in list order; if one throws, the rest are skipped and the
            // re-scan below does not run.
            foreach (var row in rows)
                await _store.QuarantineAsync(row.RemoveAction);
        }
        finally
        {
            // CanRemove is raised here too: a move that throws skips the re-scan below.
            IsBusy = false;
            OnPropertyChanged(nameof(CanRemove));
        }

        // Re-scan so the quarantined rows fall off the list rather than asking the user to.
        await ScanAsync();
    }
}
