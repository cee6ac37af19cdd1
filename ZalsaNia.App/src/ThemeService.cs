using System.Windows;

namespace ZalsaNia.App;

/// <summary>
/// Keeps the shared styles and one palette (Dark or Light) merged into the application's
/// resources, and swaps the palette on Toggle. Styles and views paint through DynamicResource, so
/// every open window repaints on a swap. The theme is not stored anywhere: each start is Dark.
/// </summary>
public sealed class ThemeService : IThemeService
{
    private static readonly Uri StylesUri = new("pack://application:,,,/ZalsaNia.App;component/Themes/Styles.xaml");
    private static readonly Uri DarkUri = new("pack://application:,,,/ZalsaNia.App;component/Themes/Dark.xaml");
    private static readonly Uri LightUri = new("pack://application:,,,/ZalsaNia.App;component/Themes/Light.xaml");

    private readonly ResourceDictionary _resources;
    private ResourceDictionary _palette;

    /// <summary>
    /// Must run on the UI thread before the first window is created, since the windows look up
    /// the styles when they load.
    /// </summary>
    public ThemeService()
    {
        _resources = Application.Current.Resources;
        _resources.MergedDictionaries.Add(new ResourceDictionary { Source = StylesUri });
        _palette = new ResourceDictionary { Source = DarkUri };
        _resources.MergedDictionaries.Add(_palette);
        Current = AppTheme.Dark;
    }

    public AppTheme Current { get; private set; }

    public AppTheme Toggle()
    {
        var next = Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
        var palette = new ResourceDictionary { Source = next == AppTheme.Dark ? DarkUri : LightUri };
        // Replacing in place keeps the palette's position among the merged dictionaries.
        var index = _resources.MergedDictionaries.IndexOf(_palette);
        _resources.MergedDictionaries[index] = palette;
        _palette = palette;
        Current = next;
        return next;
    }
}
