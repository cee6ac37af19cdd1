using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Appx;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One row of the Programs list: a desktop program read from the Uninstall keys, or a Store package
/// no Uninstall key already lists. A Store row also carries an <see cref="InstalledApplication"/>
/// built from its package, so the batch confirmation can name every row the same way.
/// </summary>
public sealed partial class InstalledAppViewModel : ObservableObject
{
    public InstalledAppViewModel(InstalledApplication model)
    {
        Model = model;
        Source = AppSource.Desktop;
        IconSource = AppIconSource.For(model);
        // The registry's estimate is shown as it is; a program that gave none is measured on disk later.
        NeedsSizeFromDisk = model.EstimatedSizeBytes is null;
        SizeDisplay = model.EstimatedSizeBytes is { } bytes ? ByteSizeFormatter.Format(bytes) : "—";
        // Without an uninstall command the native flow can only report NoUninstaller, so such a
        // program is left to Force uninstall, which removes it by its Uninstall key.
        CanRemove = !string.IsNullOrWhiteSpace(model.UninstallString) || !string.IsNullOrWhiteSpace(model.QuietUninstallString);
        CanForceUninstall = true;
    }

    public InstalledAppViewModel(AppxPackage package)
    {
        Package = package;
        Source = AppSource.Store;
        // The full name is the Id, one of the two keys the list de-duplicates Store packages by.
        Model = new InstalledApplication(
            Id: package.FullName,
            DisplayName: package.DisplayName,
            Publisher: package.Publisher,
            DisplayVersion: package.Version,
            InstallLocation: null,
            UninstallString: null,
            QuietUninstallString: null,
            EstimatedSizeBytes: null,
            InstallDate: null);
        IconSource = package.LogoPath;
        SizeDisplay = "—";
        CanRemove = package.IsRemovable;
        // A package has no Uninstall key to remove by identity, so it never offers Force uninstall.
        CanForceUninstall = false;
    }

    /// <summary>The program as the uninstall flows take it; for a Store row, built from <see cref="Package"/>.</summary>
    public InstalledApplication Model { get; }

    /// <summary>The Store package behind a Store row; null for a desktop program.</summary>
    public AppxPackage? Package { get; }

    public AppSource Source { get; }

    public bool IsStoreApp => Source == AppSource.Store;

    public string Id => Model.Id;
    public string DisplayName => Model.DisplayName;
    public string? Publisher => Model.Publisher;
    public string? Version => Model.DisplayVersion;

    /// <summary>False for rows the normal uninstall cannot run on, so the batch skips them.</summary>
    public bool CanRemove { get; }

    public bool CanForceUninstall { get; }

    [ObservableProperty]
    public partial bool IsChecked { get; set; }

    [ObservableProperty]
    public partial string SizeDisplay { get; set; }

    /// <summary>True until <see cref="ApplySize"/> fills in the size the registry did not give.</summary>
    public bool NeedsSizeFromDisk { get; private set; }

    public void ApplySize(long bytes)
    {
        SizeDisplay = ByteSizeFormatter.Format(bytes);
        NeedsSizeFromDisk = false;
    }

    /// <summary>The file the row's icon is drawn from, if any.</summary>
    public string? IconSource { get; }

    [ObservableProperty]
    public partial ImageSource? Icon { get; set; }

    /// <summary>True while <see cref="Icon"/> is still empty and there is an <see cref="IconSource"/> to draw it from.</summary>
    public bool NeedsIcon => Icon is null && IconSource is not null;

    public void ApplyIcon(ImageSource icon) => Icon = icon;
}
