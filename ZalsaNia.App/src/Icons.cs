/*
 * Builds a fixed set of vector icon shapes from path-markup strings, each parsed and frozen once
 * when the class first initializes. Every public field is a shared, read-only Geometry made by the
 * Freeze helper, so any number of Path elements can reference the same instance. The only state is
 * these static fields, and no call order is needed beyond touching the class.
 */
using System.Windows.Media;

namespace ZalsaNia.App;

/// <summary>
/// Icons used across the app. Stored as WPF Geometry so the theme's Foreground/brush
/// flows through (Geometry path data uses the Stroke/Fill of the Path element).
/// </summary>
public static class Icons
{
    /// <summary>
    /// Parses one path-markup string into a Geometry and freezes it before returning, so each icon
    /// field holds a finished, unchangeable shape.
    /// </summary>
    private static Geometry Freeze(string path)
    {
        // A malformed string makes Parse throw. Since this runs during static field
        // initialization, the failure surfaces as a TypeInitializationException on first use of
        // Icons, and then no icon can be read.
        var geom = Geometry.Parse(path);
        // A frozen Freezable cannot be modified and may be read from threads other than the one
        // that created it. That is what lets one instance be shared by every element that draws
        // this icon.
        geom.Freeze();
        return geom;
    }

    /// <summary>
    /// The paths mostly use coordinates between about 2 and 22, so icons line up when drawn at the
    /// same scale. Dashboard and Programs differ only by a one-unit inset on each square.
    /// </summary>
    public static readonly Geometry Dashboard = Freeze(
        "M3 3 H10 V10 H3 Z M14 3 H21 V10 H14 Z M3 14 H10 V21 H3 Z M14 14 H21 V21 H14 Z");

    public static readonly Geometry Programs = Freeze(
        "M4 4 H10 V10 H4 Z M14 4 H20 V10 H14 Z M4 14 H10 V20 H4 Z M14 14 H20 V20 H14 Z");

    public static readonly Geometry Startup = Freeze(
        "M13 2 L3 14 H12 L11 22 L21 10 H12 L13 2 Z");

    /// <summary>
    /// This figure has no Z, so it is an open figure. A stroke draws it as lines, while a fill
    /// would close each open figure implicitly.
    /// </summary>
    public static readonly Geometry Cleanup = Freeze(
        "M3 6 H21 M8 6 V4 H16 V6 M6 6 L7 21 H17 L18 6");

    public static readonly Geometry Privacy = Freeze(
        "M12 2 L4 5 V11 C4 16 7.4 19.5 12 21 C16.6 19.5 20 16 20 11 V5 L12 2 Z M9 12 L11 14 L15 10");

    public static readonly Geometry Monitored = Freeze(
        "M2 12 C2 12 6 5 12 5 C18 5 22 12 22 12 C22 12 18 19 12 19 C6 19 2 12 2 12 Z M12 9 A3 3 0 1 0 12 15 A3 3 0 1 0 12 9 Z");

    public static readonly Geometry Quarantine = Freeze(
        "M9 12 L11 14 L15 10 M5 4 H19 V20 H5 Z");

    /// <summary>
    /// An arc whose end point equals its start point draws nothing. Ending at 12.01 instead of 12
    /// yields a near-complete circle of radius 7. Search, Globe and Sun use the same offset.
    /// </summary>
    public static readonly Geometry Hunter = Freeze(
        "M12 5 A7 7 0 1 0 12.01 5 Z M12 2 V5 M12 19 V22 M2 12 H5 M19 12 H22 M12 11 A1 1 0 1 0 12.01 11 Z");

    /// <summary>
    /// Lowercase commands such as a, l and v are relative to the current point. Repeated number
    /// groups after a command reuse that command without restating its letter.
    /// </summary>
    public static readonly Geometry Settings = Freeze(
        "M12 9 A3 3 0 1 0 12.01 9 Z M19.4 15 a1.65 1.65 0 0 0 0.33 1.82 l0.06 0.06 a2 2 0 1 1 -2.83 2.83 l-0.06 -0.06 a1.65 1.65 0 0 0 -1.82 -0.33 1.65 1.65 0 0 0 -1 1.51 V21 a2 2 0 0 1 -4 0 v-0.09 A1.65 1.65 0 0 0 9 19.4 a1.65 1.65 0 0 0 -1.82 0.33 l-0.06 0.06 a2 2 0 1 1 -2.83 -2.83 l0.06 -0.06 a1.65 1.65 0 0 0 0.33 -1.82 1.65 1.65 0 0 0 -1.51 -1 H3 a2 2 0 0 1 0 -4 h0.09 A1.65 1.65 0 0 0 4.6 9 a1.65 1.65 0 0 0 -0.33 -1.82 l-0.06 -0.06 a2 2 0 1 1 2.83 -2.83 l0.06 0.06 a1.65 1.65 0 0 0 1.82 0.33 H9 a1.65 1.65 0 0 0 1 -1.51 V3 a2 2 0 0 1 4 0 v0.09 a1.65 1.65 0 0 0 1 1.51 1.65 1.65 0 0 0 1.82 -0.33 l0.06 -0.06 a2 2 0 1 1 2.83 2.83 l-0.06 0.06 a1.65 1.65 0 0 0 -0.33 1.82 V9 a1.65 1.65 0 0 0 1.51 1 H21 a2 2 0 0 1 0 4 h-0.09 a1.65 1.65 0 0 0 -1.51 1 Z");

    public static readonly Geometry Deep = Freeze(
        "M9 3 L10.4 7.1 L14.5 8.5 L10.4 9.9 L9 14 L7.6 9.9 L3.5 8.5 L7.6 7.1 L9 3 Z M18 13 L18.9 15.6 L21.5 16.5 L18.9 17.4 L18 20 L17.1 17.4 L14.5 16.5 L17.1 15.6 L18 13 Z");

    public static readonly Geometry Globe = Freeze(
        "M12 3 A9 9 0 1 0 12.01 3 Z M3 9 H21 M3 15 H21 M12 3 A15 15 0 0 1 12 21 M12 3 A15 15 0 0 0 12 21");

    public static readonly Geometry Search = Freeze(
        "M11 4 A7 7 0 1 0 11.01 4 Z M16.5 16.5 L21 21");

    public static readonly Geometry Refresh = Freeze(
        "M21 12 A9 9 0 1 1 18.4 5.6 M21 3 V8 H16");

    public static readonly Geometry Sun = Freeze(
        "M12 8 A4 4 0 1 0 12.01 8 Z M12 2 V4 M12 20 V22 M4.9 4.9 L6.3 6.3 M17.7 17.7 L19.1 19.1 M2 12 H4 M20 12 H22 M4.9 19.1 L6.3 17.7 M17.7 6.3 L19.1 4.9");

    public static readonly Geometry Moon = Freeze(
        "M21 12.8 A9 9 0 1 1 11.2 3 A7 7 0 0 0 21 12.8 Z");

    public static readonly Geometry Download = Freeze(
        "M12 3 V14 M8 10 L12 14 L16 10 M5 19 H19");

    public static readonly Geometry Zap = Freeze(
        "M13 2 L4 14 H11 L10 22 L20 9 H12 L13 2 Z");

    public static readonly Geometry Spark = Freeze(
        "M12 3 V7 M12 17 V21 M3 12 H7 M17 12 H21 M5.6 5.6 L8.4 8.4 M15.6 15.6 L18.4 18.4 M18.4 5.6 L15.6 8.4 M8.4 15.6 L5.6 18.4");

    public static readonly Geometry Alert = Freeze(
        "M12 3 L22 20 H2 Z M12 9 V14 M12 17 H12.01");

    public static readonly Geometry Reboot = Freeze(
        "M3 12 A9 9 0 1 0 5.6 5.6 M3 4 V9 H8 M12 7 V12 L15 14");

    /// <summary>
    /// This is three points joined with no Z, an open stroke from (9,6) to (15,12) and back to
    /// (9,18).
    /// </summary>
    public static readonly Geometry Chevron = Freeze("M9 6 L15 12 L9 18");

    public static readonly Geometry Folder = Freeze(
        "M3 7 H9 L11 9 H21 V19 H3 Z");

    public static readonly Geometry File = Freeze(
        "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19");

    /// <summary>
    /// Here the offset goes the other way, 11.99 instead of 12. Each dot is therefore a near-full
    /// circle of radius 1.6, spaced 6.4 units apart vertically.
    /// </summary>
    public static readonly Geometry Kebab = Freeze(
        "M12 4 A1.6 1.6 0 1 1 11.99 4 Z M12 10.4 A1.6 1.6 0 1 1 11.99 10.4 Z M12 16.8 A1.6 1.6 0 1 1 11.99 16.8 Z");

    /// <summary>
    /// This string uses compact syntax. Leading zeros are dropped, as in .32, and command letters
    /// are omitted when the same command repeats.
    /// </summary>
    public static readonly Geometry Puzzle = Freeze(
        "M19.44 7.85c-.05.32.06.65.29.88l1.57 1.57c.47.47.7 1.08.7 1.7s-.23 1.24-.7 1.7l-1.61 1.62a.98.98 0 0 1-.84.27c-.47-.07-.8-.48-.97-.92a2.5 2.5 0 1 0-3.21 3.21c.44.17.85.5.92.97a.98.98 0 0 1-.27.84l-1.62 1.61a2.4 2.4 0 0 1-1.7.7 2.4 2.4 0 0 1-1.7-.7l-1.57-1.57a1.03 1.03 0 0 0-.88-.29c-.49.07-.84.5-1.02.97a2.5 2.5 0 1 1-3.24-3.24c.47-.18.9-.53.97-1.02a1.03 1.03 0 0 0-.29-.88l-1.57-1.57A2.4 2.4 0 0 1 2 12c0-.62.24-1.23.7-1.7l1.53-1.53c.24-.24.58-.35.92-.3.51.08.88.53 1.07 1.01a2.5 2.5 0 1 0 3.26-3.26c-.48-.2-.93-.56-1.01-1.07-.05-.34.06-.68.3-.92l1.53-1.53A2.4 2.4 0 0 1 12 2c.62 0 1.23.24 1.7.7l1.57 1.57c.23.23.56.34.88.29.49-.07.84-.5 1.02-.97a2.5 2.5 0 1 1 3.24 3.24c-.47.18-.9.53-.97 1.02Z");
}
