using ZalsaNia.Core;
using ZalsaNia.Core.Mru;
using ZalsaNia.Core.Removal;
using Xunit;

namespace ZalsaNia.Tests;

/// <summary>
/// Recent lists: the Explorer and Office recent-file entries found in the registry are moved to the
/// quarantine through the orchestrator, each value on its own.
/// </summary>
public sealed class RecentListsTests
{
    private const string RunMru = @"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU";
    private const string WordFiles = @"Software\Microsoft\Office\16.0\Word\File MRU";

    [Fact]
    public async Task ScanAndClean_QuarantinesEachExplorerAndOfficeEntry()
    {
        var registry = new MemoryRegistry()
            .Set(RegistryHive.CurrentUser, RunMru, "a", @"notepad\1")
            // DirectValues: a subkey of the Run list is not one of its entries.
            .Set(RegistryHive.CurrentUser, RunMru + @"\Sub", "b", "cmd")
            .Set(RegistryHive.CurrentUser, WordFiles, "Item 1", @"[F00000000][T01D]*C:\Docs\plan.docx")
            .Set(RegistryHive.CurrentUser, WordFiles, "Max Display", "25");
        var explorer = new MruScanner(registry, new MruScanOptions(
            [new(RegistryHive.CurrentUser, RunMru, "Run dialog", MruScope.DirectValues)])).Scan();
        var office = new OfficeMruScanner(registry, new OfficeMruScanOptions(["16.0", "15.0"], ["Word", "Excel"])).Scan();
        var quarantine = new MemoryQuarantineStore();

        var result = await new MruCleaner(new UninstallOrchestrator(quarantine, new FixedClock()))
            .CleanAsync([.. explorer, .. office]);

        Assert.Equal(["Run dialog", "Word — recent files"], explorer.Concat(office).Select(i => i.Category));
        Assert.Equal(new MruCleanResult(2, 2), result);
        Assert.Equal(["a", "Item 1"],
            quarantine.Quarantined.Select(a => Assert.IsType<RegistryRemoval>(a).Target.ValueName));
    }
}
