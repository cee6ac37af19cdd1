using System;
using System.Collections.Immutable;
using ZalsaNia.Core.Abstractions;
using ZalsaNia.Core.Applications;

namespace ZalsaNia.Core.Removal;

/// <summary>
/// Builds the plan ZalsaNia will carry out when Windows refuses to remove an
/// application: the application's own Add/Remove Programs registry entry, plus a
/// leftover scan and the services it owns, all passed through the shared-component
/// guard.
///
/// It never executes an uninstaller.
/// </summary>
public sealed class ForcedUninstaller
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallPathWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    private static readonly (RegistryHive, string)[] UninstallRoots =
    {
        (RegistryHive.LocalMachine, UninstallPath),
        (RegistryHive.LocalMachine, UninstallPathWow),
        (RegistryHive.CurrentUser, UninstallPath),
    };

    private readonly IRegistryReader registry;
    private readonly LeftoverScanner leftoverScanner;
    private readonly SharedComponentGuard guard;
    private readonly OwnedServiceScanner serviceScanner;

    public ForcedUninstaller(IRegistryReader registry, LeftoverScanner leftoverScanner, SharedComponentGuard guard, OwnedServiceScanner serviceScanner)
    {
        this.registry = registry;
        this.leftoverScanner = leftoverScanner;
        this.guard = guard;
        this.serviceScanner = serviceScanner;
    }

    public RemovalPlan BuildPlan(InstalledApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);

        ImmutableArray<RemovalAction>.Builder actions = ImmutableArray.CreateBuilder<RemovalAction>();

        foreach ((RegistryHive hive, string root) in UninstallRoots)
        {
            // The application Id is used as the subkey name under each root, so every view that
            // holds the entry is included.
            foreach (RegistryEntry entry in registry.Enumerate(hive, $"{root}\\{application.Id}"))
            {
                actions.Add(new RegistryRemoval(entry, Confidence.High,
                    "The application's own Add/Remove Programs entry."));
            }
        }

        // Leftover and service actions are appended after the registry entries, and the guard is
        // applied once over the combined list.
        // The scanner's Uninstall\{0} patterns find the application's own key again at Low: each
        // value is offered once, at the grade given above.
        var held = actions.Select(a => ValueKey(((RegistryRemoval)a).Target)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        actions.AddRange(leftoverScanner.Scan(application).Actions.Where(a => a is not RegistryRemoval r || !held.Contains(ValueKey(r.Target))));
        actions.AddRange(serviceScanner.Scan(application));

        // The plan is named after the application Id, while the deep clean uses a fixed plan name.
        return guard.Apply(new RemovalPlan(application.Id, actions.ToImmutable()));
    }

    /// <summary>Registry paths and value names compare case-insensitively, as Windows does.</summary>
    private static string ValueKey(RegistryEntry entry) => $"{entry.Hive}|{entry.KeyPath}|{entry.ValueName}";
}
