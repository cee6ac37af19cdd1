namespace ZalsaNia.App.Config;

/// <summary>Link overrides. All values are empty by default.</summary>
public sealed record ConfigLinks
{
    /// <summary>
    /// A null value means no override for that link.
    /// </summary>
    public string? PrivacyPolicy { get; init; }
    public string? License { get; init; }
    public string? Support { get; init; }
}
