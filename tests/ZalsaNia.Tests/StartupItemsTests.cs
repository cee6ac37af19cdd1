using ZalsaNia.Core;
using ZalsaNia.Core.Autoruns;
using Xunit;

namespace ZalsaNia.Tests;

/// <summary>
/// Startup services and tasks: the list holds the third-party services set to start with Windows
/// (not Windows' own) followed by the scheduled tasks, and a toggle reaches the controller of its kind.
/// </summary>
public sealed class StartupItemsTests
{
    private const string Services = @"SYSTEM\CurrentControlSet\Services";
    private static readonly StartupItem Updater = new(@"\Foo\Updater", "Foo Updater", StartupItemKind.ScheduledTask, true, "");

    [Fact]
    public void List_ShowsTheThirdPartyServiceAndTheTask_AndTogglesReachTheirControllers()
    {
        var registry = new MemoryRegistry()
            .Set(RegistryHive.LocalMachine, Services + @"\FooSvc", "Start", "2")
            .Set(RegistryHive.LocalMachine, Services + @"\FooSvc", "DisplayName", "Foo Sync")
            .Set(RegistryHive.LocalMachine, Services + @"\FooSvc", "ImagePath", @"""C:\Program Files\Foo\foosvc.exe"" -service")
            .Set(RegistryHive.LocalMachine, Services + @"\Spooler", "Start", "2")
            .Set(RegistryHive.LocalMachine, Services + @"\Spooler", "ImagePath", @"C:\Windows\System32\spoolsv.exe");
        var controllers = new RecordingControllers();
        var coordinator = new StartupItemsCoordinator(
            new ServiceAutostartScanner(registry, new ServiceScanOptions(@"C:\Windows")), controllers, controllers);

        var items = coordinator.List();
        foreach (var item in items)
            coordinator.SetEnabled(item, false);

        Assert.Equal(
            [new("FooSvc", "Foo Sync", StartupItemKind.Service, true, @"""C:\Program Files\Foo\foosvc.exe"" -service"), Updater],
            items);
        Assert.Equal(["service FooSvc off", @"task \Foo\Updater off"], controllers.Calls);
    }

    /// <summary>Stands for the Service Control Manager and Task Scheduler: one scheduled task, each toggle recorded.</summary>
    private sealed class RecordingControllers : IServiceAutostartController, IScheduledTaskController
    {
        public List<string> Calls { get; } = [];

        public IReadOnlyList<StartupItem> List() => [Updater];

        void IServiceAutostartController.SetEnabled(string serviceName, bool enabled) =>
            Calls.Add($"service {serviceName} {(enabled ? "on" : "off")}");

        void IScheduledTaskController.SetEnabled(string taskPath, bool enabled) =>
            Calls.Add($"task {taskPath} {(enabled ? "on" : "off")}");
    }
}
