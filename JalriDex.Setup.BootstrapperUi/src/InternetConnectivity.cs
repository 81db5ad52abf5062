/*
 * Decides whether the installer has internet access by actually fetching a URL. BuildProbeUris
 * assembles an ordered list: the API root, its api/update/status path and the update root,
 * de-duplicated, followed by a fixed Microsoft connect-test URL. ProbeConnectivityAsync tries
 * these in order within one shared time budget and returns true on the first response of any
 * status. How each probe checks certificates depends on InstallerLicenseHttp.UseStrictTls and on
 * whether the host is a Microsoft probe host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Çevrimdışı kurulumda ağ profili true kalabilir; onaylı uçlardan birine GET başarılı olunca internet var kabul edilir (kısa bütçe).
/// </summary>
internal static class InternetConnectivity
{
    /// <summary>Yoklama adresleri: API kökü, api/update/status, güncelleme kökü ve Microsoft connecttest.</summary>
    public static IReadOnlyList<Uri> BuildProbeUris(string? apiBaseTrimmed, string? updateBaseFromEnv)
    {
        var list = new List<Uri>();
        AddNormalized(list, apiBaseTrimmed);
        if (!string.IsNullOrWhiteSpace(apiBaseTrimmed) && TryNormalizeProbeRoot(apiBaseTrimmed.Trim(), out var apiRoot))
        {
            try
            {
                list.Add(new Uri(apiRoot!, "api/update/status"));
            }
            catch
            {
                /* skip */
            }
        }

        AddNormalized(list, updateBaseFromEnv);

        // Appended last without the duplicate check, as a general internet fallback after the
        // product endpoints.
        list.Add(new Uri("https://www.microsoft.com/connecttest.txt", UriKind.Absolute));
        return list;
    }

    public static async Task<bool> ProbeConnectivityAsync(IReadOnlyList<Uri> uris, TimeSpan totalBudget, CancellationToken cancellationToken = default)
    {
        // JALRIDEX_FORCE_OFFLINE_UI=1 forces the offline result without any network traffic.
        if (string.Equals(
                Environment.GetEnvironmentVariable("JALRIDEX_FORCE_OFFLINE_UI"),
                "1",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        _ = NetworkInterface.GetIsNetworkAvailable();
        if (uris.Count == 0)
        {
            return false;
        }

        // Two limits apply. The linked token cancels in-flight work after totalBudget or when the
        // caller cancels, and the deadline stops new probes from starting once time is used up.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        overall.CancelAfter(totalBudget);
        var deadline = DateTime.UtcNow + totalBudget;

        foreach (var uri in uris)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }

            // Each attempt gets the remaining time clamped to 0.5–2.5 s. With a 6 s budget the
            // first probe gets 2.5 s; with 1.2 s left the next gets 1.2 s; with 0.3 s left it
            // still gets 0.5 s, though the overall token may cancel it sooner.
            var perTry = TimeSpan.FromSeconds(Math.Min(2.5, Math.Max(0.5, remaining.TotalSeconds)));
            if (await TryReachUriAsync(uri, perTry, overall.Token).ConfigureAwait(false))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts only http and https strings, and appends "/" so the URI can serve as a base for
    /// relative paths.
    /// </summary>
    private static bool TryNormalizeProbeRoot(string trimmed, out Uri? uri)
    {
        uri = null;
        var t = trimmed.TrimEnd('/');
        if (t.Length == 0)
        {
            return false;
        }

        if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            if (!Uri.TryCreate(t + "/", UriKind.Absolute, out var api))
            {
                return false;
            }

            uri = api;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Genel Microsoft checkonline uçlarında ham TLS bayrağı kapalıysa bile her zaman zincir doğrulamalı (güvenli) GET;
    /// bu uçlar kurum içi PKI kuruluşlarında INVALID_CERT_AUTHORITY hatası verebilir. Merkez/güncelleme uçları bayraktan geçmiş politika alır.
    /// </summary>
    private static HttpClient CreateProbeHttpClient(Uri uri, TimeSpan timeout)
    {
        // Strict TLS mode or a plain http URI gets a default client. Microsoft probe hosts also
        // get a default client, keeping standard certificate validation.
        if (InstallerLicenseHttp.UseStrictTls || uri.Scheme != Uri.UriSchemeHttps)
        {
            return new HttpClient { Timeout = timeout };
        }

        if (IsPublicConnectivityProbeHost(uri.Host))
        {
            return new HttpClient { Timeout = timeout };
        }

        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        };
        return new HttpClient(handler, disposeHandler: true) { Timeout = timeout };
    }

    /// <summary>Yalnızca çevrimdışı doğrulama için kapsam; merkez API ve güncelleme uçları bu sınırın dışındadır.</summary>
    private static bool IsPublicConnectivityProbeHost(string? host)
    {
        // Matches the two msftconnecttest names exactly, plus microsoft.com and any subdomain of
        // it. The leading dot in the suffix check keeps "notmicrosoft.com" from matching.
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }

        if (host.Equals("www.msftconnecttest.com", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (host.Equals("msftconnecttest.com", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (host.EndsWith(".microsoft.com", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (host.Equals("microsoft.com", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any HTTP response counts as reachable, whatever its status code, because only the headers
    /// are awaited. Timeouts, transport errors and an overall cancellation surfacing as
    /// TaskCanceledException all return false.
    /// </summary>
    private static async Task<bool> TryReachUriAsync(Uri uri, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            using var http = CreateProbeHttpClient(uri, timeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            _ = resp;
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
        catch (System.IO.IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the normalised root only if no entry with the same AbsoluteUri is already in the list
    /// (compared case-insensitively), so identical API and update roots are probed once.
    /// </summary>
    private static void AddNormalized(List<Uri> list, string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return;
        }

        if (!TryNormalizeProbeRoot(s.Trim(), out var u))
        {
            return;
        }

        foreach (var existing in list)
        {
            if (string.Equals(existing.AbsoluteUri, u!.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        list.Add(u!);
    }
}
