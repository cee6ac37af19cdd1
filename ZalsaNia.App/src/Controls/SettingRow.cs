using System.Windows;

namespace ZalsaNia.App.Controls;

/// <summary>
/// Settings row: a title and an optional subtitle next to the setting's control (the content).
/// Uses its own default style; <c>Title</c>/<c>Subtitle</c> are plain strings.
/// </summary>
public sealed class SettingRow : System.Windows.Controls.ContentControl
{
    /// <summary>
    /// Defaults to an empty string rather than null, so bindings in the template always receive a
    /// string.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SettingRow),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(SettingRow),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Without this override the control would use the ContentControl style and the title and
    /// subtitle would never be shown.
    /// </summary>
    static SettingRow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(SettingRow), new FrameworkPropertyMetadata(typeof(SettingRow)));
    }

    /// <summary>Setting name.</summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Optional caption.</summary>
    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }
}
