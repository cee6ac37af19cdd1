namespace ZalsaNia.Core.Autoruns;

/// <summary>One startup item: what it runs, where it comes from, and whether it is enabled.</summary>
public sealed record AutorunEntry(
    string Name,
    string Command,
    string Location,
    bool IsEnabled,
    StartupApprovalRef? Approval);
