using System;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace ZalsaNia.App.Telemetry;

/// <summary>
/// Delivers spooled crash reports. A report is deleted only once the server
/// has accepted it or rejected it for good; otherwise it stays in the spool
/// and is retried at the next launch.
/// </summary>
public sealed class CrashReportUploader(HttpClient http, ITelemetryGate ctx, CrashSpool spool)
{
    private readonly HttpClient _http = http;
    private readonly ITelemetryGate _gate = ctx;
    private readonly CrashSpool _spool = spool;
    private const string Endpoint = "https://crash-reports.example/api/telemetry/failure";
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    public async Task FlushAsync()
    {
        try
        {
            // Cheap early exit before the file lock when nothing is spooled.
            if (_spool.Pending().Count == 0) return;
            // File-lock claim, so two processes launched close together
            // don't both send the same reports.
            using var claim = _spool.TryClaimFlush();
            if (claim is null) return;   // another process holds the claim
            // The list is read again under the claim because another process may have flushed
            // between the first check and the claim.
            var pending = _spool.Pending();
            if (!_gate.Enabled)
            {
                // Opted out after spooling: the spool is discarded rather than
                // retained, so a later re-enable cannot upload a backlog the
                // user never consented to send.
                foreach (var path in pending) _spool.Delete(path);
                return;
            }

            foreach (var path in pending)
            {
                var json = _spool.Read(path);
                // A report that cannot be read is deleted rather than retried every launch.
                if (json is null) { _spool.Delete(path); continue; } // corrupt - discard

                if (await TryPostAsync(json).ConfigureAwait(false))
                    _spool.Delete(path);          // on a network failure / 5xx it stays and retries next launch
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Crash report flush failed");
        }
    }

    // True when the report should be deleted (2xx accepted, or a 4xx the
    // server will never accept), false to keep it for a later retry (408 and 429 pass).
    private async Task<bool> TryPostAsync(string json)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = content };
            // The key comes from the gate on each request, not from the spool, so reports carry
            // none.
            request.Headers.Add("X-ZT-Key", _gate.Key);

            // Each report gets its own 10-second limit, so one stalled request cannot hold up the
            // rest of the flush indefinitely.
            using var cts = new System.Threading.CancellationTokenSource(RequestTimeout);
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);

            // Kept for a retry on a transport error, a timeout, a 408, a 429 or a 5xx;
            // dropped on success or any other 4xx.
            if (response.IsSuccessStatusCode) return true;
            var code = (int)response.StatusCode;
            // Redirects (3xx) fall through here as false and are kept for retry.
            return code >= 400 && code < 500 && code != 408 && code != 429;
        }
        catch
        {
            // Transport errors and the timeout cancellation both end here, keeping the report in
            // the spool.
            return false;
        }
    }
}
