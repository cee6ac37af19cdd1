using System.Runtime.InteropServices;
using ZalsaNia.App.ViewModels;

namespace ZalsaNia.App;

/// <summary>
/// The Task Scheduler task that starts this program with <c>--tray</c> when the current user logs
/// on, so outside uninstalls are watched without opening a window. Talks to the Schedule.Service
/// COM server late-bound, as WindowsScheduledTaskController does, releasing every object it gets.
/// </summary>
public sealed class LogonTaskRegistrar : ILogonTaskRegistrar
{
    private const string TaskName = "ZalsaNia logon";
    private const int TriggerLogon = 9;
    private const int ActionExec = 0;
    private const int CreateOrUpdate = 6;
    private const int LogonInteractiveToken = 3;
    private const int RunLevelHighest = 1;

    public bool IsRegistered() => WithTask(_ => true);

    /// <summary>
    /// Registers the task, or rewrites it when it exists, so it always points at the executable
    /// that is running now.
    /// </summary>
    public void EnsureRegistered()
    {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("The program's own path is unknown.");
        dynamic service = Connect() ?? throw new InvalidOperationException("Task Scheduler is unavailable.");
        dynamic? folder = null;
        dynamic? definition = null;
        dynamic? triggers = null;
        dynamic? trigger = null;
        dynamic? actions = null;
        dynamic? action = null;
        dynamic? settings = null;
        dynamic? registered = null;
        try
        {
            folder = service.GetFolder(@"\");
            definition = service.NewTask(0);
            definition.RegistrationInfo.Description = "Starts ZalsaNia in the tray at logon to watch for programs uninstalled outside it.";
            definition.Principal.LogonType = LogonInteractiveToken;
            // The program requires administrator rights and Task Scheduler cannot show the
            // elevation prompt, so the task starts it elevated.
            definition.Principal.RunLevel = RunLevelHighest;

            triggers = definition.Triggers;
            trigger = triggers.Create(TriggerLogon);
            // Only this user's logon starts it; a trigger for every user would need
            // administrator rights to register.
            trigger.UserId = $@"{Environment.UserDomainName}\{Environment.UserName}";

            actions = definition.Actions;
            action = actions.Create(ActionExec);
            action.Path = executable;
            action.Arguments = "--tray";

            settings = definition.Settings;
            // The tray program runs for the whole session: no time limit (the default stops it
            // after three days) and no stop on battery power.
            settings.ExecutionTimeLimit = "PT0S";
            settings.DisallowStartIfOnBatteries = false;
            settings.StopIfGoingOnBatteries = false;

            registered = folder.RegisterTaskDefinition(TaskName, definition, CreateOrUpdate, null, null, LogonInteractiveToken, null);
        }
        finally
        {
            Release(registered);
            Release(settings);
            Release(action);
            Release(actions);
            Release(trigger);
            Release(triggers);
            Release(definition);
            Release(folder);
            Release(service);
        }
    }

    /// <summary>Starts the registered task now; false when it is not registered or will not start.</summary>
    public bool RunNow() => WithTask(task =>
    {
        Release(task.Run(null));
        return true;
    });

    /// <summary>Removing a task that is not there is not an error.</summary>
    public void Unregister()
    {
        dynamic? service = Connect();
        if (service is null)
        {
            return;
        }

        dynamic? folder = null;
        try
        {
            folder = service.GetFolder(@"\");
            folder.DeleteTask(TaskName, 0);
        }
        catch (COMException)
        {
            // The task was not registered.
        }
        finally
        {
            Release(folder);
            Release(service);
        }
    }

    /// <summary>Runs <paramref name="use"/> on the task; false when the service or the task cannot be reached.</summary>
    private static bool WithTask(Func<dynamic, bool> use)
    {
        dynamic? service = Connect();
        if (service is null)
        {
            return false;
        }

        dynamic? folder = null;
        dynamic? task = null;
        try
        {
            folder = service.GetFolder(@"\");
            task = folder.GetTask(TaskName);
            return use(task);
        }
        catch (COMException)
        {
            return false;
        }
        finally
        {
            Release(task);
            Release(folder);
            Release(service);
        }
    }

    private static dynamic? Connect()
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
        catch (COMException)
        {
            return null;
        }
    }

    private static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.FinalReleaseComObject(comObject);
        }
    }
}
