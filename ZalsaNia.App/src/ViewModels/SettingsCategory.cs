namespace ZalsaNia.App.ViewModels;

/// <summary>
/// The rail on the settings screen. <see cref="General"/> and <see cref="About"/>
/// cover the single-toggle screens; the rest group a screen's checkboxes together.
/// </summary>
public enum SettingsCategory
{
    /// <summary>
    /// The order of the members follows the rail from top to bottom.
    /// </summary>
    General,
    Uninstall,
    Monitoring,
    Notifications,
    Quarantine,
    Ignore,
    About
}
