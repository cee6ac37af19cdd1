/*
 * Lists the Appx/MSIX packages installed for the current user and turns each non-framework one
 * into an AppxPackage. List asks PackageManager for the current user's packages by passing an
 * empty user SID, skips frameworks, and decides removability before handing each package to Map.
 * Map copies the identity fields and wraps the display name and logo lookups, so a package whose
 * property throws still appears, using fallback values, instead of aborting the whole listing.
 */
using ZalsaNia.Core.Appx;

namespace ZalsaNia.Platform.Windows;

/// <summary>Enumerates the per-user Appx/MSIX package store, mapping every non-framework package to an
/// <see cref="AppxPackage"/>.</summary>
public sealed class WindowsAppxInventory : IAppxInventory
{
    public IReadOnlyList<AppxPackage> List()
    {
        var manager = new global::Windows.Management.Deployment.PackageManager();

        var packages = new List<AppxPackage>();
        foreach (var package in manager.FindPackagesForUser(string.Empty))
        {
            if (package.IsFramework) continue;

            // Only System-signed packages are marked not removable; any other signature kind
            // counts as removable.
            var isRemovable = package.SignatureKind != global::Windows.ApplicationModel.PackageSignatureKind.System;
            packages.Add(Map(package, isRemovable));
        }

        return packages;
    }

    private static AppxPackage Map(global::Windows.ApplicationModel.Package package, bool isRemovable)
    {
        var id = package.Id;
        return new AppxPackage(id.FullName, id.FamilyName, SafeDisplayName(package, id.Name),
                               NullIfEmpty(id.Publisher), Format(id.Version), isRemovable)
               {
                   LogoPath = SafeLogoPath(package),
               };
    }

    private static string? SafeLogoPath(global::Windows.ApplicationModel.Package package)
    {
        // Only a file URI yields a local path; a non-file logo, no logo, or an exception while
        // reading Logo gives null.
        try { return package.Logo is { IsFile: true } uri ? uri.LocalPath : null; }
        catch (Exception) { return null; }
    }


    private static string SafeDisplayName(global::Windows.ApplicationModel.Package package, string fallback)
    {
        try
        {
            var name = package.DisplayName;
            // A blank display name falls back to the identity Name that Map passes in.
            return string.IsNullOrWhiteSpace(name) ? fallback : name;
        }
        catch (Exception) { return fallback; }
    }

    private static string Format(global::Windows.ApplicationModel.PackageVersion version)
        => $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";

    /// <summary>
    /// A blank publisher becomes null, so callers test one case instead of two.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
