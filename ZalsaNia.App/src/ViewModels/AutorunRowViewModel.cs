using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core.Autoruns;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// UI-facing wrapper around an <see cref="AutorunEntry"/>, adding a lazily
/// applied icon and derived display/state properties.
/// </summary>
public sealed partial class AutorunRowViewModel : ObservableObject
{
    public AutorunRowViewModel(AutorunEntry entry)
    {
        Entry = entry;
    }

    public AutorunEntry Entry { get; }

    public string Name => Entry.Name;

    public string Command => Entry.Command;

    /// <summary>Where the entry comes from, e.g. "Run (HKCU)" or "Startup folder".</summary>
    public string Location => Entry.Location;

    public bool IsEnabled => Entry.IsEnabled;

    public string Status => Entry.IsEnabled ? "Enabled" : "Disabled";

    /// <summary>
    /// Only an entry with a StartupApproved value can be switched, since that value is what
    /// enabling and disabling write; one action is offered at a time.
    /// </summary>
    public bool CanDisable => Entry.Approval is not null && Entry.IsEnabled;

    public bool CanEnable => Entry.Approval is not null && !Entry.IsEnabled;

    /// <summary>The file the row's icon is rendered from, if any.</summary>
    public string? IconSource => StartupIconSource.For(Entry);

    [ObservableProperty]
    public partial ImageSource? Icon { get; set; }

    /// <summary>
    /// True while <see cref="Icon"/> is still empty and there is an
    /// <see cref="IconSource"/> to render it from.
    /// </summary>
    public bool NeedsIcon => Icon is null && IconSource is not null;

    /// <summary>Stores a rendered icon.</summary>
    public void ApplyIcon(ImageSource icon) => Icon = icon;
}
