/*
 * Builds, once per process, the fixed folder paths and registry keys that each scanner and the
 * install monitor receive as options. Folder roots are read for the current user into private
 * static fields and then combined with fixed subpaths into the public option objects. Static
 * initializers run in textual order, so every field or property must be declared below the ones it
 * reads. If a root field were moved beneath its users, it would still be unset when they read it,
 * and Path.Combine would fail on the null value.
 */
using System.Collections.Immutable;
using System.IO;
using ZalsaNia.Core;
using ZalsaNia.Core.Autoruns;
using ZalsaNia.Core.BrowserExtensions;
using ZalsaNia.Core.DevTools;
using ZalsaNia.Core.History;
using ZalsaNia.Core.Junk;
using ZalsaNia.Core.Mru;
using ZalsaNia.Core.Removal;
using ZalsaNia.Core.Snapshots;
using ZalsaNia.Core.Workspaces;

namespace ZalsaNia.App;

/// <summary>
/// The Windows locations each scanner's options point at, resolved for the current user from the
/// known folders. A few well-known entries each, not a catalogue: the scanners find nothing outside
/// what is named here.
/// </summary>
internal static class WindowsLocations
{
    /// <summary>
    /// Resolved once, when the class is first used, so a folder the user relocates later in the run
    /// is not picked up.
    /// </summary>
    private static readonly string LocalAppData = Folder(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string RoamingAppData = Folder(Environment.SpecialFolder.ApplicationData);
    private static readonly string ProgramData = Folder(Environment.SpecialFolder.CommonApplicationData);
    private static readonly string ProgramFiles = Folder(Environment.SpecialFolder.ProgramFiles);
    private static readonly string ProgramFilesX86 = Folder(Environment.SpecialFolder.ProgramFilesX86);
    private static readonly string WindowsDirectory = Folder(Environment.SpecialFolder.Windows);
    private static readonly string UserProfile = Folder(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Start menu and desktop folders, both per-user and all-users; Leftovers, DeepClean and
    /// Monitor share this one array, so all three look at the same shortcut places.
    /// </summary>
    private static readonly ImmutableArray<string> ShortcutFolders =
    [
        Folder(Environment.SpecialFolder.Programs),
        Folder(Environment.SpecialFolder.CommonPrograms),
        Folder(Environment.SpecialFolder.DesktopDirectory),
        Folder(Environment.SpecialFolder.CommonDesktopDirectory),
    ];

    /// <summary>
    /// User Data roots of two Chromium-based browsers, each tagged with a label; the extension and
    /// history scans both take this same array.
    /// </summary>
    private static readonly ImmutableArray<ChromiumProfileRoot> ChromiumRoots =
    [
        new("Chrome", Path.Combine(LocalAppData, "Google", "Chrome", "User Data")),
        new("Edge", Path.Combine(LocalAppData, "Microsoft", "Edge", "User Data")),
    ];

    /// <summary>
    /// Relative key paths with no hive of their own; each use pairs one with a hive. Explorer is
    /// also a prefix that later entries extend with a backslash and a subkey.
    /// </summary>
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
    private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Shared roots whose folders belong to Windows or to many programs at once: not measured as
    /// one program's install, and a service running from them is never one program's own.
    /// </summary>
    public static ImmutableArray<string> SharedInstallRoots { get; } =
    [
        WindowsDirectory,
        Path.Combine(ProgramFiles, "Common Files"),
        Path.Combine(ProgramFilesX86, "Common Files"),
        Path.Combine(ProgramFiles, "Microsoft"),
        Path.Combine(ProgramFilesX86, "Microsoft"),
        Path.Combine(ProgramFiles, "WindowsApps"),
    ];

    /// <summary>
    /// Each entry is a category, a display label and a folder. The optional fourth argument, given
    /// only for the Windows temp folder, carries a note on why it may not be clearable.
    /// Path.GetTempPath takes the user's temp folder from the environment rather than from a known
    /// folder.
    /// </summary>
    public static JunkScanOptions Junk { get; } = new(
    [
        new("Temp", "Your temporary files", Path.GetTempPath()),
        new("Temp", "Windows temporary files", Path.Combine(WindowsDirectory, "Temp"),
            "In use by Windows, or needs administrator rights."),
        new("Browser Cache", "Google Chrome", Path.Combine(LocalAppData, "Google", "Chrome", "User Data", "Default", "Cache")),
        new("Browser Cache", "Microsoft Edge", Path.Combine(LocalAppData, "Microsoft", "Edge", "User Data", "Default", "Cache")),
        new("Browser Cache", "Internet cache", Path.Combine(LocalAppData, "Microsoft", "Windows", "INetCache")),
        new("System", "Crash dumps", Path.Combine(LocalAppData, "CrashDumps")),
        new("System", "Error reports", Path.Combine(LocalAppData, "Microsoft", "Windows", "WER", "ReportArchive")),
    ]);

    /// <summary>
    /// Each entry is language, tool, description and cache folder. Each folder is the tool's
    /// default cache location under the profile or local app data.
    /// </summary>
    public static DevToolScanOptions DevTools { get; } = new(
    [
        new("JavaScript", "npm", "Downloaded npm packages", Path.Combine(LocalAppData, "npm-cache")),
        new("JavaScript", "Yarn", "Downloaded Yarn packages", Path.Combine(LocalAppData, "Yarn", "Cache")),
        new(".NET", "NuGet", "Restored NuGet packages", Path.Combine(UserProfile, ".nuget", "packages")),
        new("Python", "pip", "Downloaded pip wheels", Path.Combine(LocalAppData, "pip", "Cache")),
        new("Java", "Gradle", "Gradle build caches", Path.Combine(UserProfile, ".gradle", "caches")),
        new("Java", "Maven", "Downloaded Maven artifacts", Path.Combine(UserProfile, ".m2", "repository")),
        new("Rust", "Cargo", "Downloaded crates", Path.Combine(UserProfile, ".cargo", "registry")),
    ]);

    /// <summary>
    /// The positional list holds the roots searched for folders left behind by a removed program.
    /// The init properties add the other places checked: shortcut folders, the MuiCache and App
    /// Paths keys under both hives and the 32-bit view, the Prefetch folder, and registry usage
    /// caches. Only UserAssist is flagged as ROT13, and the UFH\SHC key uses the shortcut-cache
    /// match. KnownFolders pairs each GUID with the folder it resolves to on this machine, so a
    /// value name that starts with one of these GUIDs can be read as a path under that folder.
    /// </summary>
    public static LeftoverScanOptions Leftovers { get; } = new(
    [
        RoamingAppData,
        LocalAppData,
        Path.Combine(UserProfile, "AppData", "LocalLow"),
        ProgramData,
        ProgramFiles,
        ProgramFilesX86,
    ])
    {
        ShortcutRoots = ShortcutFolders,
        MuiCacheKeys = [(RegistryHive.CurrentUser, @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache")],
        AppPathsKeys =
        [
            (RegistryHive.LocalMachine, AppPaths),
            (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths"),
            (RegistryHive.CurrentUser, AppPaths),
        ],
        PrefetchDirectory = Path.Combine(WindowsDirectory, "Prefetch"),
        UsageCaches =
        [
            // UserAssist value names are ROT13 and start with a known-folder GUID.
            new(RegistryHive.CurrentUser, Explorer + @"\UserAssist", Rot13Encoded: true),
            new(RegistryHive.CurrentUser, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store", Rot13Encoded: false),
            new(RegistryHive.CurrentUser, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", Rot13Encoded: false),
            new(RegistryHive.CurrentUser, Explorer + @"\UFH\SHC", Rot13Encoded: false, Match: UsageCacheMatch.ShortcutCache),
        ],
        KnownFolders =
        [
            ("{6D809377-6AF0-444B-8957-A3773F02200E}", ProgramFiles),
            ("{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}", ProgramFilesX86),
            ("{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}", Folder(Environment.SpecialFolder.System)),
            ("{F38BF404-1D43-42F2-9305-67DE0B28FC23}", WindowsDirectory),
            ("{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}", LocalAppData),
            ("{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}", RoamingAppData),
        ],
    };

    /// <summary>
    /// A narrower root set than Leftovers: no LocalLow and no registry caches, only the program and
    /// data folders plus the same shortcut folders.
    /// </summary>
    public static DeepCleanOptions DeepClean { get; } =
        new([ProgramFiles, ProgramFilesX86, ProgramData, RoamingAppData, LocalAppData]) { ShortcutRoots = ShortcutFolders };

    /// <summary>
    /// Where installers write: the uninstall and Run keys, services, the user's software key, and the
    /// program, data and shortcut folders.
    /// </summary>
    public static MonitorScope Monitor { get; } = new(
        [
            new(RegistryHive.LocalMachine, Uninstall),
            new(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            new(RegistryHive.CurrentUser, Uninstall),
            new(RegistryHive.LocalMachine, Run),
            new(RegistryHive.CurrentUser, Run),
            new(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services"),
            new(RegistryHive.CurrentUser, "SOFTWARE"),
        ],
        [
            ProgramFiles,
            ProgramFilesX86,
            ProgramData,
            Path.Combine(LocalAppData, "Programs"),
            RoamingAppData,
            .. ShortcutFolders,
        ]);

    /// <summary>
    /// Each startup folder is paired with a hive: the per-user folder with CurrentUser and the
    /// all-users folder with LocalMachine.
    /// </summary>
    public static AutorunScanOptions Autoruns { get; } = new(
    [
        new(Folder(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser),
        new(Folder(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine),
    ]);

    /// <summary>
    /// The service scan is given only the Windows directory, not the wider SharedInstallRoots list
    /// that also covers the shared program subfolders.
    /// </summary>
    public static ServiceScanOptions Services { get; } = new(WindowsDirectory);

    /// <summary>
    /// Chromium profiles come from the shared roots. The second list holds the other browser's
    /// profile folder, taken only from roaming app data, whereas History also reads the local copy.
    /// </summary>
    public static BrowserExtensionScanOptions BrowserExtensions { get; } = new(
        ChromiumRoots,
        [new("Firefox", Path.Combine(RoamingAppData, "Mozilla", "Firefox", "Profiles"))]);

    /// <summary>Firefox keeps cookies in the roaming profile and its cache in the local one.</summary>
    public static HistoryScanOptions History { get; } = new(
        ChromiumRoots,
        [
            new("Firefox", Path.Combine(RoamingAppData, "Mozilla", "Firefox", "Profiles")),
            new("Firefox", Path.Combine(LocalAppData, "Mozilla", "Firefox", "Profiles")),
        ]);

    /// <summary>
    /// Lists with a subkey per file type are cleared whole (AllValues); the flat ones only directly.
    /// </summary>
    public static MruScanOptions Mru { get; } = new(
    [
        new(RegistryHive.CurrentUser, Explorer + @"\RecentDocs", "Recent documents", MruScope.AllValues),
        new(RegistryHive.CurrentUser, Explorer + @"\RunMRU", "Run dialog", MruScope.DirectValues),
        new(RegistryHive.CurrentUser, Explorer + @"\TypedPaths", "Explorer address bar", MruScope.DirectValues),
        new(RegistryHive.CurrentUser, Explorer + @"\ComDlg32\OpenSavePidlMRU", "Open and Save dialogs", MruScope.AllValues),
        new(RegistryHive.CurrentUser, Explorer + @"\ComDlg32\LastVisitedPidlMRU", "Last used folders", MruScope.DirectValues),
    ]);

    /// <summary>
    /// The first list holds Office version subkey names and the second the application names, both
    /// passed to the Office scanner as plain strings.
    /// </summary>
    public static OfficeMruScanOptions OfficeMru { get; } = new(
        ["16.0", "15.0"],
        ["Word", "Excel", "PowerPoint", "Access", "Publisher", "Visio"]);

    /// <summary>Widely used extensions that need every site to work (ad blockers, password managers).</summary>
    public static ExtensionRiskOptions ExtensionRisk { get; } = new(
    [
        "cjpalhdlnbpafiamejdnhcphjbkeiagm", // uBlock Origin
        "cfhdojbkjhnklbpkdaibdccddilifddb", // Adblock Plus
        "nngceckbapebfimnlniiiahkandclblb", // Bitwarden
        "aeblfdkhhhdcdjpifhhbdiojplfjncoa", // 1Password
        "hdokiejnpimakedhajhdlcegeplioahd", // LastPass
        "ghbmnnjooekpmoecnnnilnnbdlolhkhi", // Google Docs Offline
        "uBlock0@raymondhill.net",          // uBlock Origin (Firefox)
        "{446900e4-71c2-419f-a6a7-df9c091e268b}", // Bitwarden (Firefox)
    ]);

    /// <summary>The folders development tools create for projects by default; project-roots.txt adds others.</summary>
    public static ImmutableArray<string> ProjectFolders { get; } =
    [
        Path.Combine(UserProfile, "source", "repos"),
        Path.Combine(UserProfile, "IdeaProjects"),
        Path.Combine(UserProfile, "RiderProjects"),
        Path.Combine(UserProfile, "PycharmProjects"),
        Path.Combine(UserProfile, "AndroidStudioProjects"),
    ];

    /// <summary>
    /// Bare folder names, not paths, that builds and package managers create inside a project; the
    /// workspace scan is given only these names.
    /// </summary>
    public static WorkspaceScanOptions Workspaces { get; } = new(
        ["node_modules", "bin", "obj", "target", "build", "dist", "__pycache__"]);

    /// <summary>
    /// Environment.GetFolderPath is called every time this runs, but every caller here is a static
    /// initializer, so each folder is read only once per process.
    /// </summary>
    private static string Folder(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
}
