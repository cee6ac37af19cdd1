/*
 * Builds rows for the extension manager through two factory methods, so each row holds either a
 * removal action or a quarantine token, matching IsInstalled. Installed copies the extension's own
 * fields; Removed has only a quarantine entry, so it takes the name and id from the last backslash
 * segment of the entry's description and shows a dash for browser, profile and version.
 */
using ZalsaNia.Core;
using ZalsaNia.Core.BrowserExtensions;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// One row in the Browser Extension Manager. Either an installed
/// extension (which can be removed) or a previously-removed
/// extension (which can be restored from quarantine).
/// </summary>
public sealed class BrowserExtensionRowViewModel
{
    public string Name { get; }
    public string Id { get; }
    public string Browser { get; }
    public string Profile { get; }
    public string Version { get; }
    public bool IsInstalled { get; }

    /// <summary>Status cell shown to the user.</summary>
    public string Status => IsInstalled ? "Installed" : "Removed";

    /// <summary>
    /// Set only by Installed; Removed leaves it null, while Token is set only by Removed.
    /// </summary>
    public RemovalAction? RemoveAction { get; }
    public QuarantineToken? Token { get; }

    /// <summary>
    /// Both flags come from IsInstalled, so a row allows exactly one of remove or restore.
    /// </summary>
    public bool CanRemove => IsInstalled;
    public bool CanRestore => !IsInstalled;

    private BrowserExtensionRowViewModel(
        string name,
        string id,
        string browser,
        string profile,
        string version,
        bool isInstalled,
        RemovalAction? removeAction,
        QuarantineToken? token)
    {
        Name = name;
        Id = id;
        Browser = browser;
        Profile = profile;
        Version = version;
        IsInstalled = isInstalled;
        RemoveAction = removeAction;
        Token = token;
    }

    public static BrowserExtensionRowViewModel Installed(BrowserExtension extension)
    {
        return new BrowserExtensionRowViewModel(
            name: extension.Name,
            id: extension.Id,
            browser: extension.Browser,
            profile: extension.Profile,
            version: extension.Version,
            isInstalled: true,
            removeAction: extension.RemoveAction,
            token: null);
    }

    public static BrowserExtensionRowViewModel Removed(QuarantineEntry entry)
    {
        return new BrowserExtensionRowViewModel(
            name: LastSegment(entry.Description),
            id: LastSegment(entry.Description),
            browser: "—",
            profile: "—",
            version: "—",
            isInstalled: false,
            removeAction: null,
            token: entry.Token);
    }

    /// <summary>
    /// Returns the text after the last backslash, e.g. "C:\Q\abc" gives "abc". With no backslash,
    /// or one at the very end as in "C:\Q\", the whole description is returned instead of an empty
    /// string.
    /// </summary>
    private static string LastSegment(string description)
    {
        var sep = description.LastIndexOf('\\');
        return sep < 0 || sep >= description.Length - 1
            ? description
            : description[(sep + 1)..];
    }
}
