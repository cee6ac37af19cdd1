/*
 * Builds a plan with one file removal at each confidence level and opens the review with PreSelect
 * flags taken from the test data. It checks which rows start ticked and the selected count. The
 * settings live in a JSON file inside a per-test temp folder.
 */
using System.Collections.Immutable;
using Xunit;
using ZalsaNia.App;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core;

namespace ZalsaNia.Tests;

/// <summary>The leftover review ticks its rows by the three PreSelect settings, never a Shared one.</summary>
public sealed class LeftoverReviewViewModelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-review-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(true, true, false)]
    [InlineData(false, false, true)]
    public void Rows_start_ticked_by_the_PreSelect_flags(bool exact, bool high, bool low)
    {
        var settings = new JsonAppSettings(Path.Combine(_dir, "settings.json"))
        {
            PreSelectExact = exact,
            PreSelectHigh = high,
            PreSelectLow = low,
        };
        var plan = new RemovalPlan("app", ImmutableArray.Create<RemovalAction>(
            File(@"C:\a", Confidence.Exact), File(@"C:\b", Confidence.High),
            File(@"C:\c", Confidence.Low), File(@"C:\d", Confidence.Shared)));

        var review = new LeftoverReviewViewModel(plan, settings);

        // The Shared row stays unticked in both cases. The count equals the number of true flags:
        // 2 in the first case and 1 in the second.
        Assert.Equal([exact, high, low, false], review.Items.Select(i => i.IsSelected));
        Assert.Equal(new[] { exact, high, low }.Count(t => t), review.SelectedCount);
    }

    private static FileRemoval File(string path, Confidence confidence) =>
        new(new FileSystemEntry(path, false, 1), confidence, "test");
}
