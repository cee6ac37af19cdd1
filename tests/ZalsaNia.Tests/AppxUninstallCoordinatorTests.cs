/*
 * Checks that AppxUninstallCoordinator judges a removal by the package inventory afterwards, not
 * by the uninstaller's reported outcome alone. One fake stands in for the inventory, the
 * uninstaller, the restore point service and the clock.
 */
using ZalsaNia.Core;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Appx;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class AppxUninstallCoordinatorTests
{
    private static readonly AppxPackage Package =
        new("Contoso.App_1.0.0.0_x64__abc", "Contoso.App_abc", "Contoso App", null, "1.0.0.0", true);

    /// <summary>
    /// Reading the rows: a Completed removal whose package is still listed ends as StillPresent.
    /// NotFound with nothing listed counts as Removed. Failed stays RemoveFailed. Succeeded is true
    /// only for Removed.
    /// </summary>
    [Theory]
    [InlineData(AppxRemovalOutcome.Completed, true, AppxUninstallStatus.StillPresent)]
    [InlineData(AppxRemovalOutcome.Completed, false, AppxUninstallStatus.Removed)]
    [InlineData(AppxRemovalOutcome.NotFound, false, AppxUninstallStatus.Removed)]
    [InlineData(AppxRemovalOutcome.Failed, true, AppxUninstallStatus.RemoveFailed)]
    public async Task RemoveAsync_VerifiesTheReportedOutcomeAgainstTheInventory(
        AppxRemovalOutcome outcome, bool listedAfterwards, AppxUninstallStatus expected)
    {
        var fake = new FakeAppx(outcome, listedAfterwards);
        var coordinator = new AppxUninstallCoordinator(fake, fake, fake, fake);

        var result = await coordinator.RemoveAsync(Package);

        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == AppxUninstallStatus.Removed, result.Succeeded);
    }

    /// <summary>The host around the coordinator: a removal that reports the given outcome and an inventory
    /// that still lists the package afterwards or not.</summary>
    private sealed class FakeAppx(AppxRemovalOutcome outcome, bool listedAfterwards)
        : IAppxInventory, IAppxUninstaller, IRestorePointService, IClock
    {
        /// <summary>
        /// The listed copy has an upper-cased FullName, so the StillPresent row passes only if the
        /// coordinator matches full names ignoring case.
        /// </summary>
        public IReadOnlyList<AppxPackage> List() =>
            listedAfterwards ? [Package with { FullName = Package.FullName.ToUpperInvariant() }] : [];

        public Task<AppxRemovalResult> RemoveAsync(string fullName, CancellationToken ct = default) =>
            Task.FromResult(new AppxRemovalResult(outcome, null));

        public Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default) =>
            Task.FromResult(new RestorePointResult(RestorePointOutcome.Created));

        public DateTimeOffset UtcNow => DateTimeOffset.UnixEpoch;
    }
}
