using CommunityToolkit.Mvvm.ComponentModel;
using ZalsaNia.Core;
using ZalsaNia.Core.BrowserExtensions;

namespace ZalsaNia.App.ViewModels;

/// <summary>One extension flagged as risky — shown in blast-radius order: known-bad above merely suspicious,
/// severity first, then most permissive.</summary>
public sealed partial class RiskyExtensionRowViewModel : ObservableObject
{
    public RiskyExtensionRowViewModel(RiskyExtension risky)
    {
        var ext = risky.Extension;
        RemoveAction = ext.RemoveAction;
        Name = ext.Name;
        // An empty or null profile leaves just the browser name, e.g. "Chrome" rather than "Chrome
        // · ".
        Browser = string.IsNullOrEmpty(ext.Profile) ? ext.Browser : $"{ext.Browser} · {ext.Profile}";
        Reason = risky.Reason;
        // Any level other than KnownBad is presented as suspicious.
        IsKnownBad = risky.Level == ExtensionRiskLevel.KnownBad;
        RiskLabel = IsKnownBad ? "Known bad" : "Suspicious";
        // RiskVariant selects the badge style while RiskLabel is the visible text; both follow
        // IsKnownBad so they always agree.
        RiskVariant = IsKnownBad ? "Bad" : "Suspicious";
    }

    /// <summary>
    /// Selection starts cleared, so no removal is emitted until the user opts in.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>The grouped removal action this emits when selected (its Confidence is already bumped to High).</summary>
    public RemovalAction RemoveAction { get; }
    public string Name { get; }
    /// <summary>"Browser · Profile", or just the browser when there's no profile to disambiguate it.</summary>
    public string Browser { get; }
    public string Reason { get; }
    public bool IsKnownBad { get; }
    public string RiskLabel { get; }

    /// <summary>The Badge visual variant — "Bad" for known-bad, "Suspicious" for suspicious.</summary>
    public string RiskVariant { get; }
}
