using System;
using System.Collections.Generic;

namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// Unified "Startup items" list the manager shows: system services plus
/// scheduled tasks, each routed to the controller that knows how to toggle
/// it. A source that cannot be read is skipped rather than failing the whole
/// list.
/// </summary>
public sealed class StartupItemsCoordinator
{
    private readonly ServiceAutostartScanner _serviceScanner;
    private readonly IServiceAutostartController _serviceController;
    private readonly IScheduledTaskController _taskController;

    public StartupItemsCoordinator(
        ServiceAutostartScanner serviceScanner,
        IServiceAutostartController serviceController,
        IScheduledTaskController taskController)
    {
        _serviceScanner = serviceScanner;
        _serviceController = serviceController;
        _taskController = taskController;
    }

    /// <summary>
    /// Services come before scheduled tasks in the result. A source that throws adds nothing, so an
    /// empty list can mean no items or that both sources failed.
    /// </summary>
    public IReadOnlyList<StartupItem> List()
    {
        IReadOnlyList<StartupItem> Safe(Func<IReadOnlyList<StartupItem>> source)
        {
            // The bare catch hides every exception from a source, including cancellation and
            // access-denied errors.
            try { return source(); }
            catch { return Array.Empty<StartupItem>(); }
        }

        var items = new List<StartupItem>();
        items.AddRange(Safe(_serviceScanner.List));
        items.AddRange(Safe(_taskController.List));
        return items;
    }

    public void SetEnabled(StartupItem item, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The item's Kind alone picks the controller, and its Id is passed through unparsed. A new
        // kind needs a case here, or toggling it throws NotSupportedException.
        switch (item.Kind)
        {
            case StartupItemKind.Service:
                _serviceController.SetEnabled(item.Id, enabled);
                break;
            case StartupItemKind.ScheduledTask:
                _taskController.SetEnabled(item.Id, enabled);
                break;
            default:
                throw new NotSupportedException($"Unsupported startup item kind: {item.Kind}.");
        }
    }
}
