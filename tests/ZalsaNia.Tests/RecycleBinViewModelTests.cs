using Xunit;
using ZalsaNia.App.ViewModels;
using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Tests;

/// <summary>Cleanup › Recycle Bin: an empty that Windows refuses is said to have failed, not shown as done.</summary>
public sealed class RecycleBinViewModelTests
{
    [Fact]
    public async Task A_refused_empty_is_reported_as_failed()
    {
        var bin = new RefusingBin();
        var viewModel = new RecycleBinViewModel(bin, bin, bin);
        await viewModel.ScanCommand.ExecuteAsync(null);

        await viewModel.EmptyCommand.ExecuteAsync(null);

        Assert.True(bin.FailureShown);
        Assert.Single(viewModel.Items);
    }

    /// <summary>A bin holding one file that Windows will not empty, with the user's yes and the progress around it.</summary>
    private sealed class RefusingBin : IRecycleBin, IRecycleBinDialogs, IEmptyProgress
    {
        public bool FailureShown { get; private set; }

        public Task<IReadOnlyList<RecycleBinEntry>> ListAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<RecycleBinEntry>>([new("$R1", @"C:\notes.txt", false, null, 10)]);

        public long GetRecycleBinSizeBytes() => 10;

        public Task<bool> EmptyRecycleBinAsync(CancellationToken ct = default) => Task.FromResult(false);

        public Task<bool> ConfirmEmptyAsync(long bytes) => Task.FromResult(true);

        public void ShowEmptyFailed() => FailureShown = true;

        public Task RunAsync(EmptyProgressCopy copy, int itemCount, Func<Task<long>> work) => work();

        public Task<IReadOnlyList<string>> SendToRecycleBinAsync(IReadOnlyList<string> paths, CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task<bool> RestoreAsync(RecycleBinEntry entry, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
