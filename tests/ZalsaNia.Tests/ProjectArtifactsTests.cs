/*
 * Tests the workspace artifact scanner on real temp folders and the artifact cleaner through a
 * fake bin. Roots come from the ones passed in plus the lines of project-roots.txt. Each artifact
 * records its root, its folder name as spelled on disk, its path and the bytes of all files
 * inside. The cases cover overlapping roots, nested artifacts counted once, missing or blank
 * roots, and partial recycling.
 */
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Workspaces;
using ZalsaNia.Platform.Windows;
using Xunit;

namespace ZalsaNia.Tests;

/// <summary>The Cleanup › Artifacts job: WorkspaceArtifactScanner finds, ProjectArtifactCleaner recycles.</summary>
public sealed class ProjectArtifactsTests : IDisposable
{
    /// <summary>
    /// Folder names the scanner reports as artifacts; matching ignores case.
    /// </summary>
    private static readonly WorkspaceScanOptions Options = new(["node_modules", "bin", "obj"]);

    private readonly string _temp = Directory.CreateTempSubdirectory("zalsania-artifacts-").FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public void Scan_FindsEachArtifactFolderUnderEveryRootSizedByItsFiles()
    {
        var web = Folder("web");
        var app = Folder("app");
        File.WriteAllBytes(Path.Combine(Folder("web", "node_modules", "left-pad"), "index.js"), new byte[100]);
        File.WriteAllBytes(Path.Combine(Folder("app", "src", "Tool", "bin", "Debug"), "Tool.dll"), new byte[30]);
        File.WriteAllBytes(Path.Combine(Folder("app", "src", "Tool", "obj"), "project.assets.json"), new byte[20]);
        // Program.cs lies outside every artifact folder, so its 5 bytes are counted nowhere.
        File.WriteAllBytes(Path.Combine(Folder("app", "src", "Tool"), "Program.cs"), new byte[5]);
        // Artifact names match regardless of case; the Kind keeps the folder's own spelling.
        File.WriteAllBytes(Path.Combine(Folder("app", "Bin"), "old.exe"), new byte[7]);
        // web stands for a tool's default project folder, app is listed in project-roots.txt.
        File.WriteAllText(Path.Combine(_temp, "project-roots.txt"), app + Environment.NewLine);

        var found = Scanner(web).Scan();

        // The Tool bin folder is 30 bytes although its file sits in Debug, so files below the
        // artifact folder are summed.
        Assert.Equal(
            new[]
            {
                new ProjectArtifact(app, "Bin", Path.Combine(app, "Bin"), 7),
                new ProjectArtifact(app, "bin", Path.Combine(app, "src", "Tool", "bin"), 30),
                new ProjectArtifact(app, "obj", Path.Combine(app, "src", "Tool", "obj"), 20),
                new ProjectArtifact(web, "node_modules", Path.Combine(web, "node_modules"), 100),
            },
            found.OrderBy(a => a.Path, StringComparer.Ordinal));
    }

    [Fact]
    public void Scan_CountsAnArtifactInsideAnArtifactOnceAsPartOfTheOuter()
    {
        var web = Folder("web");
        File.WriteAllBytes(Path.Combine(Folder("web", "node_modules", "a"), "a.js"), new byte[40]);
        File.WriteAllBytes(Path.Combine(Folder("web", "node_modules", "a", "node_modules", "b"), "b.js"), new byte[2]);

        var found = Scanner(web).Scan();

        // The inner node_modules is not listed separately; the outer folder's 42 bytes are 40 + 2.
        Assert.Equal([new ProjectArtifact(web, "node_modules", Path.Combine(web, "node_modules"), 42)], found);
    }

    [Fact]
    public void Scan_FindsAnArtifactOnceWhenAListedProjectLiesInsideADefaultRoot()
    {
        var repos = Folder("source", "repos");
        File.WriteAllBytes(Path.Combine(Folder("source", "repos", "Tool", "bin"), "Tool.dll"), new byte[500]);
        File.WriteAllText(Path.Combine(_temp, "project-roots.txt"), Path.Combine(repos, "Tool") + Environment.NewLine);

        var found = Scanner(repos).Scan();

        // Tool is both under the default root and listed in the file, yet the artifact appears
        // once and belongs to repos.
        Assert.Equal([new ProjectArtifact(repos, "bin", Path.Combine(repos, "Tool", "bin"), 500)], found);
    }

    [Fact]
    public void Scan_SkipsRootsThatAreMissingOrBlank()
    {
        // A path that was never created and a single space yield no artifacts.
        Assert.Empty(Scanner(Path.Combine(_temp, "deleted-project"), " ").Scan());
    }

    [Fact]
    public async Task CleanAsync_ReclaimsOnlyWhatTheBinActuallyTook()
    {
        var app = Folder("app");
        File.WriteAllBytes(Path.Combine(Folder("app", "bin"), "app.dll"), new byte[30]);
        File.WriteAllBytes(Path.Combine(Folder("app", "obj"), "app.obj"), new byte[20]);
        var found = Scanner(app).Scan();
        var bin = new RecycleBinKeepingOneBack(Path.Combine(app, "obj"));

        var result = await new ProjectArtifactCleaner(bin).CleanAsync(found);

        // The bin kept obj back, so only one folder and bin's 30 bytes count, even though both
        // paths were sent.
        Assert.Equal(new ProjectArtifactCleanResult(1, 30), result);
        Assert.Equal(found.Select(a => a.Path).Order(), bin.Asked.Order());
    }

    /// <summary>
    /// Every scanner pairs the roots passed in with the list file at one fixed path in the test's
    /// folder, which a test may write.
    /// </summary>
    private WorkspaceArtifactScanner Scanner(params string[] roots) =>
        new(new WindowsFileSystemReader(), new ProjectRootListFile(Path.Combine(_temp, "project-roots.txt"), roots), Options);

    /// <summary>
    /// Creates the folder and its parents under the temp folder and returns the full path, so file
    /// writes can nest the call.
    /// </summary>
    private string Folder(params string[] parts) =>
        Directory.CreateDirectory(Path.Combine([_temp, .. parts])).FullName;

    /// <summary>Takes every path it is asked to but one, as the real bin skips what it cannot move.</summary>
    private sealed class RecycleBinKeepingOneBack(string keptBack) : IRecycleBin
    {
        public List<string> Asked { get; } = [];

        public Task<IReadOnlyList<string>> SendToRecycleBinAsync(IReadOnlyList<string> paths, CancellationToken ct = default)
        {
            Asked.AddRange(paths);
            // String != compares ordinally, so the kept-back path must be spelled exactly as the
            // scanner reports it.
            return Task.FromResult<IReadOnlyList<string>>([.. paths.Where(p => p != keptBack)]);
        }

        public long GetRecycleBinSizeBytes() => throw new NotSupportedException();

        public Task<bool> EmptyRecycleBinAsync(CancellationToken ct = default) => throw new NotSupportedException();

        public Task<IReadOnlyList<RecycleBinEntry>> ListAsync(CancellationToken ct = default) => throw new NotSupportedException();

        public Task<bool> RestoreAsync(RecycleBinEntry entry, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
