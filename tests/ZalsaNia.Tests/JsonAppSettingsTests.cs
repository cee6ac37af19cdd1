using Xunit;
using ZalsaNia.App;
using ZalsaNia.App.ViewModels;

namespace ZalsaNia.Tests;

/// <summary>Settings: a changed setting is written at once and read back by the next start's instance.</summary>
public sealed class JsonAppSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsania-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ChangedSettings_AreReadBackByANewInstanceOverTheSameFile()
    {
        var file = Path.Combine(_dir, "settings.json");
        var settings = new JsonAppSettings(file);

        settings.Retention = QuarantineRetention.Days90;
        settings.WatchOutsideUninstalls = true;
        settings.CreateRestorePoint = false;

        var reread = new JsonAppSettings(file);
        Assert.Equal((QuarantineRetention.Days90, true, false), (reread.Retention, reread.WatchOutsideUninstalls, reread.CreateRestorePoint));
        // Settings never changed keep their defaults.
        Assert.Equal((QuarantineSizeLimit.Gb2, true), (reread.SizeLimit, reread.ShowDetectionFlyout));
    }
}
