/*
 * Two probes run after an install. TryQueryServiceRunning runs sc.exe query and reports whether
 * the combined output mentions RUNNING, returning that raw text as detail. TryHttpOkAsync issues a
 * GET bounded by a timeout and maps any error or timeout to false.
 */
using System.Diagnostics;
using System.Net.Http;

namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>MSI sonrası yerel servis / health sondası.</summary>
public static class RemoteAgentUpdatePostInstallWindows
{
    public static bool TryQueryServiceRunning(string serviceName, out string? detail)
    {
        detail = null;
        try
        {
            // Double quotes are stripped from the service name so it stays one quoted argument to
            // sc.exe.
            var psi = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = $"query \"{serviceName.Replace("\"", "", StringComparison.Ordinal)}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null)
            {
                detail = "sc.exe başlatılamadı.";
                return false;
            }
            p.WaitForExit(15000);
            var o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            detail = o.Trim();
            // The match is a case-insensitive substring over stdout plus stderr, so the state text
            // must appear somewhere in either stream.
            return o.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }

    public static async Task<bool> TryHttpOkAsync(HttpClient http, string? url, TimeSpan timeout, CancellationToken ct)
    {
        // A missing URL counts as success, so a caller with no health endpoint passes this probe.
        if (string.IsNullOrWhiteSpace(url))
            return true;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // Only the status code matters, so reading stops at the headers; the linked source
            // stops the call at the caller's token or the timeout, whichever comes first.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
