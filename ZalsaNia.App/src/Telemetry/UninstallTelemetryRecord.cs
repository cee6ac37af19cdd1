/*
 * Describes one uninstall for telemetry. Action, outcome text and run id are required. For copies
 * the target app's name, publisher, version and id, and every other measurement stays null unless
 * set with an object initializer.
 */
using System;
using ZalsaNia.Core;

namespace ZalsaNia.App.Telemetry;

public sealed record UninstallTelemetryRecord(
    UninstallActionKind Action,
    string Outcome,
    Guid RunId)
{
    public static UninstallTelemetryRecord For(
        UninstallActionKind action, string outcome,
        InstalledApplication app, Guid runId)
        => new(action, outcome, runId)
        {
            TargetName = app.DisplayName,
            TargetPublisher = app.Publisher,
            TargetVersion = app.DisplayVersion,
            TargetId = app.Id,
        };

    public string? TargetName { get; init; }
    public string? TargetPublisher { get; init; }
    public string? TargetVersion { get; init; }
    public string? TargetId { get; init; }
    public int? DurationMs { get; init; }
    public int? LeftoverCount { get; init; }
    public int? QuarantinedCount { get; init; }
    public bool? RestorePointCreated { get; init; }
    public int? NativeExitCode { get; init; }
    public int? BatchSize { get; init; }
    public int? VerificationChecks { get; init; }
    public int? VerificationWaitMs { get; init; }

    public string? FailedStep { get; init; }
    public string? ErrorType { get; init; }
    public string? ErrorSummary { get; init; }

    /// <summary>
    /// Defaults to true, so a record asks for its failure log to be uploaded unless a caller sets
    /// this to false.
    /// </summary>
    public bool UploadFailureLog { get; init; } = true;
}
