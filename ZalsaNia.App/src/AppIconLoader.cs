using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// Builds row icons from the icon sources the Core helpers give: an image file (a Store app's
/// logo) is decoded as it is; anything else is a file with an optional <c>,index</c> (exe, dll,
/// ico) whose icon the shell extracts, falling back to the file's shell icon (a .lnk, say).
/// Callers load icons on the thread pool, so every image comes back frozen.
/// </summary>
public sealed class AppIconLoader : IAppIconLoader
{
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiLargeIcon = 0x0;

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    public ImageSource? Load(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        var (path, index) = Split(Environment.ExpandEnvironmentVariables(source.Trim()));
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
                ? LoadImage(path)
                : LoadIcon(path, index);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or ExternalException
                                       or FormatException or UnauthorizedAccessException)
        {
            // A damaged image or icon resource leaves the row on its placeholder.
            return null;
        }
    }

    /// <summary>
    /// Splits <c>"C:\App\app.exe",-101</c> into the path and the index (negative for a resource
    /// id, as the registry writes it). Without a number after the last comma the whole text is the
    /// path.
    /// </summary>
    private static (string Path, int Index) Split(string source)
    {
        var comma = source.LastIndexOf(',');
        var index = 0;
        var path = source;
        if (comma > 0 && int.TryParse(source[(comma + 1)..].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out index))
        {
            path = source[..comma].Trim();
        }

        return (path.Trim('"'), index);
    }

    private static BitmapSource LoadImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file now, so the file is not held open and the image can be
        // frozen and handed to the UI thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 64;
        image.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static BitmapSource? LoadIcon(string path, int index)
    {
        var large = new IntPtr[1];
        // The count returned is not trusted for files without icon resources; the handle is.
        ExtractIconEx(path, index, large, null, 1);
        var handle = large[0];
        if (handle == IntPtr.Zero)
        {
            // Files without icon resources of their own (shortcuts, documents) still have the
            // icon the shell draws for them.
            var info = new ShFileInfo();
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), ShgfiIcon | ShgfiLargeIcon) != IntPtr.Zero)
            {
                handle = info.hIcon;
            }
        }

        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[]? phiconLarge, IntPtr[]? phiconSmall, uint nIcons);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShFileInfo psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
