/*
 * Posts an update-check request to a public base URL and corrects the reply locally. The base is
 * normalized and given an "/api/" segment, and the request goes to "update/check" under it. An
 * https base uses a pinned-TLS client built from a synthetic server connection, while plain http
 * uses an ordinary HttpClient. The server's IsUpdateAvailable flag is then recomputed by comparing
 * the normalized latest and current versions, and the corrected payload is returned.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;

namespace BackupClient.Network;

/// <summary>
/// Herkese açık taban URL üzerinden güncelleme denetimi için POST gönderir.
/// </summary>
public static class UpdateCheckViaPublicBaseUrl
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public static async Task<UpdateCheckResponse?> TryPostCheckAsync(
        string publicBaseUrl,
        UpdateCheckRequest request,
        ILogger logger,
        CancellationToken ct)
    {
        // A blank base URL returns null without any request.
        var root = NormalizeRoot(publicBaseUrl);
        if (string.IsNullOrWhiteSpace(root))
            return null;

        // The trailing slash matters: without it, the relative "update/check" would replace the
        // last path segment instead of being appended under "api".
        var apiBaseUrl = root.EndsWith("/api", StringComparison.OrdinalIgnoreCase) ? root + "/" : root + "/api/";
        var apiBaseUri = new Uri(apiBaseUrl, UriKind.Absolute);
        var postUri = new Uri(apiBaseUri, "update/check");

        var synthetic = BuildServerConnection(apiBaseUri);
        var pinningApplies = synthetic.UseTls;

        var sw = Stopwatch.StartNew();
        logger.Information("Update.Check.Url={Url} (PublicBaseUrl, pinnedTls={Pinned})", postUri, pinningApplies);

        var timeout = TimeSpan.FromSeconds(35);

        HttpClient client;
        if (!pinningApplies)
        {
            client = new HttpClient { Timeout = timeout };
        }
        else
        {
            client = PinnedTlsHttpClientFactory.CreateHttpClient(synthetic, timeout, null);
        }

        using (client)
        {
            using var resp = await client.PostAsJsonAsync(postUri, request, JsonOpts, ct).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, so only an empty root or a null
            // JSON body produce a null return.
            resp.EnsureSuccessStatusCode();

            var payload = await resp.Content.ReadFromJsonAsync<UpdateCheckResponse>(JsonOpts, ct).ConfigureAwait(false);
            if (payload is null)
                return null;

            ReconcileUpdateCheckResponse(logger, payload, request.CurrentVersion ?? string.Empty, postUri.ToString());
            // This runs after reconciliation, so anything it derives from the payload sees the
            // corrected IsUpdateAvailable and LatestVersion.
            payload.ApplyClientOutcomeFromFlags();

            logger.Information(
                "[Update] sealed PublicBaseUrl check OK base={Base} ms={Ms}",
                apiBaseUri,
                sw.ElapsedMilliseconds);

            return payload;
        }
    }

    private static ServerConnection BuildServerConnection(Uri apiBaseUri)
    {
        var https = apiBaseUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        // Implicit ports become explicit: 443 for https and 80 otherwise.
        var port = apiBaseUri.IsDefaultPort ? (https ? 443 : 80) : apiBaseUri.Port;
        return new ServerConnection
        {
            Name = "public-base-update-check",
            Host = apiBaseUri.Host,
            Port = port,
            UseTls = https,
        };
    }

    private static string NormalizeRoot(string u)
    {
        var s = (u ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(s))
            return string.Empty;

        // Input with no scheme is assumed to be https.
        if (!s.Contains("://", StringComparison.Ordinal))
            s = "https://" + s;

        return s.TrimEnd('/');
    }

    private static void ReconcileUpdateCheckResponse(
        ILogger logger,
        UpdateCheckResponse payload,
        string currentVersion,
        string endpointUrl)
    {
        // If either version cannot be normalized or parsed, the server's flag and version are left
        // unchanged.
        if (string.IsNullOrWhiteSpace(payload.LatestVersion))
            return;

        if (!TryNormalizeVersionForCompare(payload.LatestVersion, out var latestNorm))
            return;
        if (!TryNormalizeVersionForCompare(currentVersion, out var currentNorm))
            return;

        if (!Version.TryParse(latestNorm, out var latest) || !Version.TryParse(currentNorm, out var current))
            return;

        // Padding makes "1.2" equal "1.2.0". Unpadded, "1.2" has Build −1 and would compare lower
        // than "1.2.0".
        var computed = PadVersion(latest) > PadVersion(current);
        if (computed != payload.IsUpdateAvailable)
        {
            logger.Warning(
                "Güncelleme yanıtı uç={Endpoint}: sunucu IsUpdateAvailable={ServerFlag}, sürüm karşılaştırması={Computed} (mevcut={Current}, son={Latest}). İstemci bayrağı sürüm karşılaştırmasına göre ayarlandı.",
                endpointUrl,
                payload.IsUpdateAvailable,
                computed,
                currentNorm,
                latestNorm);
        }

        // The locally computed value always wins; the warning above only records that the server
        // disagreed.
        payload.IsUpdateAvailable = computed;
        payload.LatestVersion = latestNorm;
    }

    internal static Version PadVersion(Version v) =>
        new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static bool TryNormalizeVersionForCompare(string? raw, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var s = raw.Trim();
        // A leading "v" and any "+build" suffix are stripped, so "v1.4.2+abc" becomes "1.4.2".
        if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V'))
            s = s[1..].Trim();
        var plus = s.IndexOf('+');
        if (plus >= 0)
            s = s[..plus].Trim();

        if (!Version.TryParse(s, out var v))
            return false;

        normalized = v.ToString();
        return true;
    }
}
