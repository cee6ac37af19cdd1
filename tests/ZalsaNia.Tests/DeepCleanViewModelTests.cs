/*
 * Runs DeepCleanViewModel's scan with auto-clean enabled against one Uninstall key whose install
 * folder is absent from an empty fake file system. It then checks both counts shown to the user
 * and what was quarantined.
 */
using Xunit;
using ZalsaNia.App;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;
using ZalsaNia.Core.Applications;
using ZalsaNia.Core.Removal;

namespace ZalsaNia.Tests;

/// <summary>Deep Clean's auto-clean counts orphans as its list shows them: one uninstall key is one, whatever its values.</summary>
public sealed class DeepCleanViewModelTests : IDisposable
{
    private const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GoneTool";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-deepclean-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task AutoClean_counts_an_orphan_key_once_and_quarantines_all_its_values()
    {
        // One key holds three values. Both counts shown must be 1, yet all three values are
        // quarantined.
        var registry = new MemoryRegistry()
            .Set(RegistryHive.LocalMachine, Key, "DisplayName", "Gone Tool")
            .Set(RegistryHive.LocalMachine, Key, "InstallLocation", @"C:\Gone Tool")
            .Set(RegistryHive.LocalMachine, Key, "UninstallString", @"C:\Gone Tool\unins000.exe");
        var quarantine = new MemoryQuarantineStore();
        var dialogs = new ApprovingDialogs();
        // The same ApprovingDialogs object serves as both the deep-clean dialogs and the
        // quarantine progress.
        var viewModel = new DeepCleanViewModel(
            new DeepCleanScanner(registry, new MemoryFileSystem(), new ApplicationInventory(registry), new SharedComponentGuard([]), new DeepCleanOptions([])),
            new UninstallOrchestrator(quarantine, new FixedClock()), dialogs, dialogs,
            new JsonAppSettings(Path.Combine(_dir, "settings.json")) { AutoCleanSafeOrphans = true });

        // Scanning alone leads to the auto-clean here, since AutoCleanSafeOrphans is on and the
        // confirmation approves.
        await viewModel.ScanCommand.ExecuteAsync(null);

        // The first count comes from the auto-clean confirmation, the second from the quarantine
        // run.
        Assert.Equal([1, 1], dialogs.Counts);
        Assert.Equal(3, quarantine.Quarantined.Count);
    }

    /// <summary>Approves the auto-clean and runs the move, recording the counts the user is shown.</summary>
    private sealed class ApprovingDialogs : IDeepCleanDialogs, IQuarantineProgress
    {
        public List<int> Counts { get; } = [];

        /// <summary>
        /// Always approves, so the move goes ahead.
        /// </summary>
        public Task<bool> ConfirmAutoCleanAsync(int count, long bytes)
        {
            Counts.Add(count);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Records the item count and runs the work directly, so the quarantine finishes inside the
        /// awaited scan command.
        /// </summary>
        public Task<UninstallReport> RunAsync(int itemCount, Func<Task<UninstallReport>> work)
        {
            Counts.Add(itemCount);
            return work();
        }

        public Task<bool> ConfirmReviewAsync(IReadOnlyList<RemovalAction> actions) => Task.FromResult(true);

        public void ShowResult(UninstallReport report) { }
    }
}
