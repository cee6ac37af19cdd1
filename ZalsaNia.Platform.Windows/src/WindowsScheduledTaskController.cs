/*
 * Reads and changes Windows Task Scheduler tasks through the late-bound "Schedule.Service" COM
 * object. List connects, then walks the folder tree from the root depth-first and keeps only tasks
 * with at least one boot or logon trigger, as StartupItem entries. SetEnabled finds a single task
 * by its full path and sets its Enabled flag. Every COM object obtained is released in a finally
 * block, inner objects before the ones they came from. List swallows failures and may return a
 * partial or empty list, while SetEnabled lets them reach the caller.
 */
using System.Runtime.InteropServices;
using ZalsaNia.Core.Autoruns;

namespace ZalsaNia.Platform.Windows;

public sealed class WindowsScheduledTaskController : IScheduledTaskController
{
    /// <summary>
    /// Trigger type codes matched by IsAutostart; TaskEnumHidden is passed to GetTasks so hidden
    /// tasks are included.
    /// </summary>
    private const int TriggerBoot = 8;
    private const int TriggerLogon = 9;
    private const int TaskEnumHidden = 1;

    public IReadOnlyList<StartupItem> List()
    {
        var service = TryConnect();
        if (service is null)
        {
            // An unreachable scheduler gives an empty list rather than an exception.
            return Array.Empty<StartupItem>();
        }

        var items = new List<StartupItem>();
        dynamic? root = null;
        try
        {
            root = service.GetFolder(@"\");
            // If the walk fails partway, the catch keeps whatever items were already gathered.
            CollectFolder(root, items);
        }
        catch
        {
        }
        finally
        {
            Release(root);
            Release(service);
        }

        return items;
    }

    public void SetEnabled(string taskPath, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskPath);
        // Unlike List, a missing scheduler is an error here, because the change cannot be made.
        dynamic service = TryConnect() ?? throw new InvalidOperationException("Task Scheduler is unavailable.");
        dynamic? folder = null;
        dynamic? task = null;
        try
        {
            // For example, "\Vendor\Update" opens folder "\Vendor" and task "Update".
            var (folderPath, taskName) = SplitPath(taskPath);
            folder = service.GetFolder(folderPath);
            task = folder.GetTask(taskName);
            // Errors from GetFolder, GetTask or this assignment propagate after the finally
            // releases everything.
            task.Enabled = enabled;
        }
        finally
        {
            Release(task);
            Release(folder);
            Release(service);
        }
    }

    private static dynamic? TryConnect()
    {
        try
        {
            var type = Type.GetTypeFromProgID("Schedule.Service");
            if (type is null)
            {
                return null;
            }

            dynamic service = Activator.CreateInstance(type)!;
            service.Connect();
            return service;
        }
        catch
        {
            return null;
        }
    }

    private static void CollectFolder(dynamic folder, List<StartupItem> items)
    {
        dynamic tasks = folder.GetTasks(TaskEnumHidden);
        try
        {
            // The scheduler's COM collections are indexed from 1 to Count inclusive.
            for (var index = 1; index <= tasks.Count; index++)
            {
                dynamic? task = null;
                try
                {
                    task = tasks[index];
                    // A task whose trigger check throws is skipped by the catch below, not
                    // reported.
                    if (!IsAutostart(task))
                    {
                        continue;
                    }

                    var path = (string)task.Path;
                    items.Add(new StartupItem(
                        path,
                        (string)task.Name,
                        StartupItemKind.ScheduledTask,
                        (bool)task.Enabled,
                        SplitPath(path).Folder));
                }
                catch
                {
                }
                finally
                {
                    Release(task);
                }
            }
        }
        finally
        {
            Release(tasks);
        }

        dynamic subFolders = folder.GetFolders(0);
        try
        {
            for (var index = 1; index <= subFolders.Count; index++)
            {
                dynamic? subFolder = null;
                try
                {
                    subFolder = subFolders[index];
                    // The catch around each subfolder means an unreadable folder skips only its
                    // own branch.
                    CollectFolder(subFolder, items);
                }
                catch
                {
                }
                finally
                {
                    Release(subFolder);
                }
            }
        }
        finally
        {
            Release(subFolders);
        }
    }

    private static bool IsAutostart(dynamic task)
    {
        dynamic definition = task.Definition;
        dynamic triggers = definition.Triggers;
        try
        {
            for (var index = 1; index <= triggers.Count; index++)
            {
                dynamic? trigger = null;
                try
                {
                    trigger = triggers[index];
                    int type = trigger.Type;
                    if (type is TriggerBoot or TriggerLogon)
                    {
                        // Returning here still runs both finally blocks, so trigger, triggers and
                        // definition are released.
                        return true;
                    }
                }
                finally
                {
                    Release(trigger);
                }
            }

            return false;
        }
        finally
        {
            Release(triggers);
            Release(definition);
        }
    }

    private static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            try
            {
                // This drops every reference the runtime wrapper holds, so the object must not be
                // used afterwards; callers therefore release it only once they are done with it.
                Marshal.FinalReleaseComObject(comObject);
            }
            catch
            {
            }
        }
    }

    private static (string Folder, string Name) SplitPath(string taskPath)
    {
        var index = taskPath.LastIndexOf('\\');
        // Index 0 means a root-level path such as "\Foo", and -1 means no backslash; both fall
        // through to the root folder "\" with leading backslashes trimmed from the name.
        if (index > 0)
        {
            return (taskPath[..index], taskPath[(index + 1)..]);
        }

        return (@"\", taskPath.TrimStart('\\'));
    }
}
