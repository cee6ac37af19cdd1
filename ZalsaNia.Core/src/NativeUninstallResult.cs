/*
 * Result of a native uninstall, where exit code and command line may be null.
 */
namespace ZalsaNia.Core;

public sealed record NativeUninstallResult(NativeUninstallOutcome Outcome, int? ExitCode, string? CommandLine);
