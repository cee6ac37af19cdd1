namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>How dangerous an extension is believed to be.</summary>
public enum ExtensionRiskLevel
{
    /// <summary>No evidence of abuse in the maintained feed.</summary>
    Clean,

    /// <summary>Asks for permissions commonly abused by spyware, but not seen in known takedowns.</summary>
    Suspicious,

    /// <summary>Matches a public takedown in the maintained adware lists.</summary>
    KnownBad,
}
