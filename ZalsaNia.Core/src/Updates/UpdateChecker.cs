/*
 * Asks a release source for the newest release and compares its version with the running one.
 */
namespace ZalsaNia.Core.Updates;

public sealed class UpdateChecker(IReleaseSource source, Version currentVersion)
{
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        ReleaseInfo? latest;

        // Failures other than cancellation become Unknown, and cancellation still propagates.
        try
        {
            latest = await source.GetLatestAsync(ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new UpdateCheckResult(UpdateAvailability.Unknown, null);
        }

        if (latest is null)
        {
            return new UpdateCheckResult(UpdateAvailability.Unknown, null);
        }

        // Only a strictly greater version counts as an update, so for example 1.2.0 against 1.2.0
        // is up to date.
        return latest.Version > currentVersion
            ? new UpdateCheckResult(UpdateAvailability.UpdateAvailable, latest)
            : new UpdateCheckResult(UpdateAvailability.UpToDate, latest);
    }
}
