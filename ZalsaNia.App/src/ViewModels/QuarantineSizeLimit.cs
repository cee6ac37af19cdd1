namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Ceiling on what the quarantine vault may hold. Mirrors the ring on the settings screen.
/// </summary>
public enum QuarantineSizeLimit { Gb1, Gb2, Gb5, Unlimited }
