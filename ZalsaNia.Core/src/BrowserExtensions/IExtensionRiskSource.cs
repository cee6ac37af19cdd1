namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>
/// Looks up whether an extension id is known to the vendored adware feed.
/// </summary>
public interface IExtensionRiskSource
{
    /// <summary>Identifier of the exact feed snapshot backing these verdicts.</summary>
    string Version { get; }

    /// <summary>The vendored verdict for one extension id.</summary>
    ExtensionRisk? Lookup(string extensionId);
}
