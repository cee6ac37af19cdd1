namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>What a risk source knows about one extension id.</summary>
public sealed record ExtensionRisk(ExtensionRiskLevel Level, string Category, string Reason);
