namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// One autostart entry a service or scheduled-task can be toggled on and
/// off. <see cref="Id"/> is the opaque token the matching controller reacts
/// on (a service name or a task path) — this type never parses it.
/// </summary>
public sealed record StartupItem(string Id, string Name, StartupItemKind Kind, bool IsEnabled, string Detail);
