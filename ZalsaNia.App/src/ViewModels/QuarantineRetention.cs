namespace ZalsaNia.App.ViewModels;

/// <summary>
/// How long an entry sits in quarantine before the purge job drops it.
/// Mirrors the ring on the settings screen.
/// </summary>
public enum QuarantineRetention { Days30, Days60, Days90, Never }
