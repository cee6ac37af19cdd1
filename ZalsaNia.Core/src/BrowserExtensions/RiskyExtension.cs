namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>An installed extension worth acting on, with why it was flagged.</summary>
public sealed record RiskyExtension(BrowserExtension Extension, ExtensionRiskLevel Level, string Reason);
