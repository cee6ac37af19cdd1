using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One entry in the shell's left navigation rail: either a section header
/// (non-clickable grouping label) or a real clickable nav item with an icon
/// and an optional count badge.
/// </summary>
public sealed partial class ShellNavItem : ObservableObject
{
    /// <summary>
    /// A clickable item keeps its id, which SetScreen matches against Navigate's screen id to mark
    /// it active.
    /// </summary>
    public ShellNavItem(string id, string label, Geometry icon)
    {
        Id = id;
        Label = label;
        Icon = icon;
    }

    /// <summary>
    /// Section headers get an empty Id, so SetScreen never marks them active, since no screen id in
    /// Navigate is empty.
    /// </summary>
    private ShellNavItem(string label)
    {
        Id = string.Empty;
        Label = label;
        IsSection = true;
    }

    /// <summary>A non-clickable section header, e.g. "Overview".</summary>
    public static ShellNavItem Section(string label) => new(label);

    public string Id { get; }
    public string Label { get; }
    public Geometry Icon { get; }
    public bool IsSection { get; }
    public bool IsItem => !IsSection;

    [ObservableProperty]
    private bool _isActive;

    // BadgeVisibility is derived from Badge, so raise it along with Badge.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BadgeVisibility))]
    private string? _badge;

    /// <summary>
    /// Both null and "" collapse the badge, so a count of zero, sent as null, shows no badge.
    /// </summary>
    public Visibility BadgeVisibility =>
        string.IsNullOrEmpty(Badge) ? Visibility.Collapsed : Visibility.Visible;
}
