using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core.Autoruns;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// UI-facing wrapper around a <see cref="StartupItem"/>, adding a lazily
/// applied icon and derived display/state properties.
/// </summary>
public sealed partial class StartupItemRowViewModel : ObservableObject
{
    public StartupItemRowViewModel(StartupItem item)
    {
        Item = item;
    }

    public StartupItem Item { get; }

    public string Name => Item.Name;

    /// <summary>
    /// Every kind other than Service is labelled "Scheduled task".
    /// </summary>
    public string Kind => Item.Kind == StartupItemKind.Service
        ? "Service"
        : "Scheduled task";

    public string Detail => Item.Detail;

    public bool IsEnabled => Item.IsEnabled;

    public string Status => Item.IsEnabled ? "Enabled" : "Disabled";

    /// <summary>
    /// CanDisable and CanEnable are exact opposites, so a row offers one action. They are read from
    /// Item and raise no change notice if Item's state changes.
    /// </summary>
    public bool CanDisable => Item.IsEnabled;

    public bool CanEnable => !Item.IsEnabled;

    /// <summary>
    /// The source the row's icon is rendered from, if any.
    /// </summary>
    public string? IconSource => StartupIconSource.For(Item);

    [ObservableProperty]
    private ImageSource? _icon;

    /// <summary>
    /// True while <see cref="Icon"/> is still empty and there is an
    /// <see cref="IconSource"/> to render it from.
    /// </summary>
    public bool NeedsIcon => Icon is null && IconSource is not null;

    /// <summary>Stores a rendered icon.</summary>
    public void ApplyIcon(ImageSource icon) => Icon = icon;
}
