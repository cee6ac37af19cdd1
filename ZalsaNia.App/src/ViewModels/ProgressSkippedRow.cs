namespace ZalsaNia.App.ViewModels;

/// <summary>An item a cleanup could not send away, listed on the completed job screen with why.</summary>
public sealed record ProgressSkippedRow(string Path, long SizeBytes, string Reason);
