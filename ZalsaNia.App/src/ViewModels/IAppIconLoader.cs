using System.Windows.Media;

namespace ZalsaNia.App.ViewModels;

/// <summary>
/// Returns null when no image can be built from the source, or when there is no source.
/// </summary>
public interface IAppIconLoader
{
    ImageSource? Load(string? source);
}
