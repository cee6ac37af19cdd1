using System.Collections.Immutable;

namespace ZalsaNia.Core.BrowserExtensions;

/// <summary>Extension ids that are recognised and therefore never flagged as suspicious.</summary>
public sealed record ExtensionRiskOptions(ImmutableArray<string> RecognisedExtensionIds);
