/*
 * Picks the central API endpoint from an ordered chain of sources and turns raw URL or host
 * strings into ServerConnection values. TryResolveCentralApiServer tries disk license rows (the
 * license profile JSON, then the installer license JSON), then client configuration entries, then
 * appsettings.json, and finally a localhost fallback that needs an environment flag; it returns
 * the first allowed endpoint that parses. In provisioned mode, local hosts are skipped at every
 * stage and the fallback is not used. EnumerateLoginApiCandidates builds a deduplicated, ordered
 * list from the disk rows, endpoint discovery and client configuration instead of stopping at the
 * first hit. Every string source goes through TryParseApiEndpoint, so all sources share the same
 * port normalization.
 */
using System.Text;
using System.Text.Json;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.DTOs;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.Network;

/// <summary>
/// Merkez API adresini çözümler: lisans profili / installer lisansı → client_config → appsettings.
/// Kurulu (provisioned) makinede <c>localhost</c> / makine adı kullanılmaz.
/// </summary>
public static class ClientApiServerResolver
{
    /// <summary>
    /// Logger with this class as context; the chosen source, rejected local hosts and total failure
    /// are all written through it.
    /// </summary>
    private static readonly ILogger ResolverLog = Log.ForContext(typeof(ClientApiServerResolver));

    /// <summary>API HTTPS / internal HTTP port booked for the backup platform (Kestrel). Ignores arbitrary local services.</summary>
    public static bool IsLikelyBackupPlatformApiListenerPort(int port) =>
        port is JalriDexEnvironment.ApiHttpsListenPort or JalriDexEnvironment.ApiHttpListenPort or JalriDexEnvironment.LegacyApiHttpsListenPort or JalriDexEnvironment.LegacyApiHttpListenPort or 443 or 8443 or 80;

    /// <summary>
    /// Returns true on the first allowed endpoint that parses; on false, server is null and
    /// failureMessage is set. Rows that fail to parse are skipped without logging. A local host
    /// rejected in provisioned mode sets rejectedLocal, which stays true and is logged with
    /// whichever source wins later. Example: provisioned, the profile points at localhost and
    /// client_config at a real host, so the first is logged as rejected and the second is returned,
    /// logged with RejectedLocalhost=true.
    /// </summary>
    public static bool TryResolveCentralApiServer(
        ClientConfiguration? config,
        bool provisionedInstaller,
        out ServerConnection? server,
        out string? failureMessage)
    {
        server = null;
        failureMessage = null;
        var rejectedLocal = false;

        // Disk rows arrive in this order: profile PublicBaseUrl, BackupDefaultHost, ApiBaseUrl,
        // then the installer license PublicBaseUrl.
        foreach (var (raw, source) in EnumerateDiskLicenseBaseUrls())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!TryParseApiEndpoint(raw.Trim(), out var c)) continue;
            // c is non-null here because TryParseApiEndpoint returned true.
            if (provisionedInstaller && IsProhibitedMerkezFallbackHost(c!.Host))
            {
                rejectedLocal = true;
                ResolverLog.Information(
                    "ApiBaseUrl.Resolve.RejectedLocalhost=true skippedHost={Host} source={Source}",
                    c.Host,
                    source);
                continue;
            }

            LogResolution(source, c!, rejectedLocal);
            server = c;
            return true;
        }

        // The candidates are already deduplicated by EnumerateClientConfigApiCandidates, but that
        // helper has no provisioning flag, so the local-host check is applied here.
        foreach (var candidate in EnumerateClientConfigApiCandidates(config))
        {
            var c = candidate.Connection;
            var src = candidate.Source;
            if (provisionedInstaller && IsProhibitedMerkezFallbackHost(c.Host))
            {
                rejectedLocal = true;
                ResolverLog.Information(
                    "ApiBaseUrl.Resolve.RejectedLocalhost=true skippedHost={Host} source={Source}",
                    c.Host,
                    src);
                continue;
            }

            LogResolution(src, c, rejectedLocal);
            server = c;
            return true;
        }

        // appsettings yields at most one connection, so if it is a rejected local host, the code
        // goes on to the fallback check rather than trying another settings key.
        if (TryResolveFromAppsettingsJson(out var fromSettings))
        {
            if (provisionedInstaller && IsProhibitedMerkezFallbackHost(fromSettings!.Host))
            {
                rejectedLocal = true;
                ResolverLog.Information(
                    "ApiBaseUrl.Resolve.RejectedLocalhost=true skippedHost={Host} source=appsettings",
                    fromSettings.Host);
            }
            else
            {
                LogResolution("appsettings", fromSettings!, rejectedLocal);
                server = fromSettings;
                return true;
            }
        }

        // Geliştirici: ortam değişkeniyle yerel API'ye geri dönüş (kurulu installer dışında)
        if (!provisionedInstaller && IsDevLocalApiFallbackAllowed())
        {
            // Reached only when JALRIDEX_ALLOW_LOCAL_API_FALLBACK is exactly 1, and logged under
            // its own source name.
            server = new ServerConnection
            {
                Name = "Default",
                Host = "localhost",
                Port = JalriDexEnvironment.ApiHttpsListenPort,
                UseTls = true,
                BackupDestination = BackupDestinationType.LocalDisk
            };
            LogResolution("dev_localhost_fallback", server, rejectedLocal);
            return true;
        }

        // server stays null; this text matches the exception ResolvePrimaryOrDefault throws in
        // provisioned mode.
        failureMessage = "Merkez sunucu adresi bulunamadı.";
        ResolverLog.Warning(
            "ApiBaseUrl.Resolve.Source=none ApiBaseUrl.Resolve.Value=- ApiBaseUrl.Resolve.RejectedLocalhost={Rejected} provisioned={Provisioned}",
            rejectedLocal,
            provisionedInstaller);
        return false;
    }

    /// <summary>
    /// Never returns null. In provisioned mode a failed lookup throws InvalidOperationException.
    /// Otherwise it returns a TLS localhost connection on ApiHttpsListenPort, even when the
    /// environment fallback flag is unset.
    /// </summary>
    public static ServerConnection ResolvePrimaryOrDefault(ClientConfiguration? config, bool provisionedInstaller)
    {
        if (TryResolveCentralApiServer(config, provisionedInstaller, out var c, out _))
            return c!;

        if (provisionedInstaller)
            throw new InvalidOperationException("Merkez sunucu adresi bulunamadı.");

        return new ServerConnection
        {
            Name = "Default",
            Host = "localhost",
            Port = JalriDexEnvironment.ApiHttpsListenPort,
            UseTls = true,
            BackupDestination = BackupDestinationType.LocalDisk
        };
    }

    /// <summary>Geriye dönük çağrılar — kurulu olmayan (provisionedInstaller=false) çözümleme.</summary>
    public static ServerConnection ResolvePrimaryOrDefault(ClientConfiguration? config) =>
        ResolvePrimaryOrDefault(config, false);

    /// <summary>
    /// The logged value comes from FormatApiBaseUrl, so it ends in /api/ whatever path the raw row
    /// had.
    /// </summary>
    private static void LogResolution(string source, ServerConnection c, bool rejectedLocal) =>
        ResolverLog.Information(
            "ApiBaseUrl.Resolve.Source={Source} ApiBaseUrl.Resolve.Value={Value} ApiBaseUrl.Resolve.RejectedLocalhost={Rejected}",
            source,
            FormatApiBaseUrl(c),
            rejectedLocal);

    /// <summary>
    /// Giriş / anahtar doğrulama için sırayla denenecek API kökleri (en yüksek öncelik önce):
    /// lisans dosyaları, discovery, client_config.
    /// </summary>
    public static IReadOnlyList<ApiServerCandidate> EnumerateLoginApiCandidates(
        ClientConfiguration? config,
        bool provisionedInstaller = false)
    {
        var list = new List<ApiServerCandidate>();
        // One set covers all three stages, so a host from a license row is not repeated by
        // discovery or client_config. The key compares host, port and TLS flag ignoring case, so
        // one host on both http and https gives two entries.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryAdd(ServerConnection? c, string source)
        {
            // Null or blank hosts, and local hosts in provisioned mode, are dropped here without
            // the rejection logging that TryResolveCentralApiServer does.
            if (c == null || string.IsNullOrWhiteSpace(c.Host)) return;
            if (provisionedInstaller && IsProhibitedMerkezFallbackHost(c.Host)) return;
            var key = $"{c.Host.Trim()}|{c.Port}|{c.UseTls}";
            if (!seen.Add(key)) return;
            list.Add(new ApiServerCandidate(c, source));
        }

        foreach (var (raw, source) in EnumerateDiskLicenseBaseUrls())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!TryParseApiEndpoint(raw.Trim(), out var c)) continue;
            TryAdd(c, source);
        }

        // Only this method consults endpoint discovery; TryResolveCentralApiServer does not. A
        // null result skips the stage.
        var cached = AbBackupEndpointDiscovery.TryGetCachedOrFetchBlocking(null);
        if (cached != null)
        {
            if (!string.IsNullOrWhiteSpace(cached.ApiBaseUrl) &&
                TryParseApiEndpoint(cached.ApiBaseUrl.Trim(), out var c2))
                TryAdd(c2, "www_discovery");
            // The update URL becomes a separate candidate only when its text differs from the API
            // URL by more than letter case.
            if (!string.IsNullOrWhiteSpace(cached.UpdateBaseUrl) &&
                !string.Equals(cached.UpdateBaseUrl, cached.ApiBaseUrl, StringComparison.OrdinalIgnoreCase) &&
                TryParseApiEndpoint(cached.UpdateBaseUrl.Trim(), out var c3))
                TryAdd(c3, "www_discovery_update");
        }

        // appsettings.json and the localhost fallback are never part of this list.
        foreach (var cs in EnumerateClientConfigApiCandidates(config))
            TryAdd(cs.Connection, cs.Source);

        return list;
    }

    /// <summary>
    /// ApiEndpointServers entries come first, then suitable Servers entries. Among duplicates by
    /// host, port and TLS, the first one and its source label are kept.
    /// </summary>
    private static IReadOnlyList<ApiServerCandidate> EnumerateClientConfigApiCandidates(ClientConfiguration? config)
    {
        var list = new List<ApiServerCandidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryAdd(ServerConnection? c, string source)
        {
            if (c == null || string.IsNullOrWhiteSpace(c.Host)) return;
            var key = $"{c.Host.Trim()}|{c.Port}|{c.UseTls}";
            if (!seen.Add(key)) return;
            list.Add(new ApiServerCandidate(c, source));
        }

        // A null config or a null list behaves as an empty one.
        foreach (var ep in config?.ApiEndpointServers ?? new List<ApiEndpointServer>())
        {
            if (!ep.IsEnabled || string.IsNullOrWhiteSpace(ep.Host)) continue;
            // A zero or negative port means unspecified and becomes ApiHttpsListenPort; UseTls is
            // taken from the entry either way.
            var p = ep.Port > 0 ? ep.Port : JalriDexEnvironment.ApiHttpsListenPort;
            TryAdd(
                new ServerConnection
                {
                    Name = string.IsNullOrWhiteSpace(ep.Name) ? "Primary API" : ep.Name.Trim(),
                    Host = ep.Host.Trim(),
                    Port = p,
                    UseTls = ep.UseTls,
                    BackupDestination = BackupDestinationType.LocalDisk
                },
                "client_config");
        }

        // Servers entries are added as they are, keeping their own name, port and TLS flag, but
        // only when they target LocalDisk, have a host and use a port accepted by
        // IsLikelyBackupPlatformApiListenerPort.
        foreach (var s in config?.Servers ?? new List<ServerConnection>())
        {
            if (s.BackupDestination != BackupDestinationType.LocalDisk) continue;
            if (string.IsNullOrWhiteSpace(s.Host)) continue;
            if (!IsLikelyBackupPlatformApiListenerPort(s.Port)) continue;
            TryAdd(s, "client_config_servers");
        }

        return list;
    }

    /// <summary>
    /// Yields the license profile rows first, then the installer license PublicBaseUrl tagged
    /// license_json. Both readers catch their own errors, so missing or malformed files just yield
    /// nothing.
    /// </summary>
    private static IEnumerable<(string Raw, string Source)> EnumerateDiskLicenseBaseUrls()
    {
        foreach (var row in EnumerateCentralUrlStringsFromLicenseProfile())
            yield return row;

        if (!TryReadInstallerLicensePublicBaseUrl(out var pub) || string.IsNullOrWhiteSpace(pub))
            yield break;
        yield return (pub.Trim(), "license_json");
    }

    /// <summary>
    /// The host is inserted verbatim, and the result always carries an explicit port and the /api/
    /// suffix.
    /// </summary>
    public static string FormatApiBaseUrl(ServerConnection c)
    {
        var scheme = c.UseTls ? "https" : "http";
        return $"{scheme}://{c.Host}:{c.Port}/api/";
    }

    /// <summary>
    /// Each candidate becomes its formatted URL followed by its source in brackets, and the entries
    /// are joined with "; ".
    /// </summary>
    public static string FormatCandidateSummaries(IReadOnlyList<ApiServerCandidate> candidates) =>
        string.Join("; ", candidates.Select(x => $"{FormatApiBaseUrl(x.Connection)}[{x.Source}]"));

    /// <summary>
    /// Nullable form of TryResolveCentralApiServer that discards the failure message.
    /// </summary>
    public static ServerConnection? TryResolvePrimary(ClientConfiguration? config, bool provisionedInstaller = false)
    {
        if (!TryResolveCentralApiServer(config, provisionedInstaller, out var c, out _))
            return null;
        return c;
    }

    /// <summary>
    /// After trimming, null, empty or whitespace hosts are prohibited, as are the loopback names
    /// and this machine's own name, all compared ignoring case.
    /// </summary>
    public static bool IsProhibitedMerkezFallbackHost(string? host)
    {
        var h = (host ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(h)) return true;
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (h.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)) return true;
        if (h.Equals("::1", StringComparison.OrdinalIgnoreCase)) return true;
        if (h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Only the exact value 1 enables the fallback; values such as true or yes do not.
    /// </summary>
    private static bool IsDevLocalApiFallbackAllowed()
    {
        var e = Environment.GetEnvironmentVariable("JALRIDEX_ALLOW_LOCAL_API_FALLBACK");
        return string.Equals(e, "1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Lisans profilindeki PublicBaseUrl, BackupDefaultHost ve ApiBaseUrl alanlarından API URL satırları.</summary>
    private static IEnumerable<(string Raw, string Source)> EnumerateCentralUrlStringsFromLicenseProfile()
    {
        // The file is read in full by TryReadLicenseProfileUrlRows when enumeration starts; the
        // buffered rows are then yielded.
        foreach (var row in TryReadLicenseProfileUrlRows())
            yield return row;
    }

    /// <summary>
    /// All three fields share the license_profile source and keep field order, so callers try
    /// PublicBaseUrl first. A missing file, malformed JSON or failed deserialization returns an
    /// empty list.
    /// </summary>
    private static List<(string Raw, string Source)> TryReadLicenseProfileUrlRows()
    {
        var list = new List<(string Raw, string Source)>();
        try
        {
            var path = JalriDexEnvironment.ClientLicenseProfileJsonPath();
            if (!File.Exists(path)) return list;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!TryGetProfileObject(doc.RootElement, out var profileEl))
                return list;

            // Case-insensitive names plus string enum conversion let the DTO read profiles whose
            // enums are written as names.
            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            opts.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            var profile = JsonSerializer.Deserialize<ClientLicenseProfileDto>(profileEl.GetRawText(), opts);
            if (profile == null) return list;

            if (!string.IsNullOrWhiteSpace(profile.PublicBaseUrl))
                list.Add((profile.PublicBaseUrl.Trim(), "license_profile"));
            if (!string.IsNullOrWhiteSpace(profile.BackupDefaultHost))
                list.Add((profile.BackupDefaultHost.Trim(), "license_profile"));
            if (!string.IsNullOrWhiteSpace(profile.ApiBaseUrl))
                list.Add((profile.ApiBaseUrl.Trim(), "license_profile"));
        }
        catch
        {
            // ignore
        }

        return list;
    }

    /// <summary>
    /// Uses a profile or Profile object property when present; otherwise the root object itself is
    /// taken as the profile.
    /// </summary>
    private static bool TryGetProfileObject(JsonElement root, out JsonElement profile)
    {
        foreach (var n in new[] { "profile", "Profile" })
        {
            if (root.TryGetProperty(n, out profile) && profile.ValueKind == JsonValueKind.Object)
                return true;
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            profile = root;
            return true;
        }

        profile = default;
        return false;
    }

    /// <summary>
    /// Reads only PublicBaseUrl, with case-insensitive names. On any failure url is left null and
    /// false is returned, so callers must check the result first.
    /// </summary>
    private static bool TryReadInstallerLicensePublicBaseUrl(out string url)
    {
        url = null!;
        try
        {
            var path = JalriDexEnvironment.InstallerLicenseJsonPath();
            if (!File.Exists(path)) return false;
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var doc = JsonSerializer.Deserialize<InstallerProgramDataLicenseJson>(File.ReadAllText(path), opts);
            if (doc == null || string.IsNullOrWhiteSpace(doc.PublicBaseUrl))
                return false;
            url = doc.PublicBaseUrl.Trim();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryResolveFromAppsettingsJson(out ServerConnection? connection)
    {
        connection = null;
        try
        {
            // The file is looked up next to the running binaries, not in the current directory.
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(path))
                return false;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            // Top-level keys are checked before the "JalriDex" section, and the first key whose
            // value parses wins.
            foreach (var key in new[] { "CentralApiBaseUrl", "ApiBaseUrl", "BackupPlatformApiBaseUrl", "PublicBaseUrl" })
            {
                if (!TryGetStringPropertyDeep(root, key, out var raw)) continue;
                // A failed parse sets connection back to null, so the next key starts clean.
                if (TryParseApiEndpoint(raw, out connection))
                    return true;
            }

            // The section is searched only if no top-level key gave an endpoint. Inside it,
            // ApiBaseUrl is tried before CentralApiBaseUrl, the reverse of the top-level order.
            if (root.TryGetProperty("JalriDex", out var ab) && ab.ValueKind == JsonValueKind.Object)
            {
                foreach (var key in new[] { "ApiBaseUrl", "CentralApiBaseUrl", "PublicBaseUrl" })
                {
                    if (!TryGetStringPropertyDeep(ab, key, out var raw)) continue;
                    if (TryParseApiEndpoint(raw, out connection))
                        return true;
                }
            }
        }
        catch
        {
            // ignore malformed settings
        }

        return false;
    }

    /// <summary>
    /// Looks only at the direct properties of obj, matching names ignoring case. The first matching
    /// string property with non-blank text wins; same-named non-string values are skipped.
    /// </summary>
    private static bool TryGetStringPropertyDeep(JsonElement obj, string name, out string value)
    {
        value = string.Empty;
        if (obj.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var p in obj.EnumerateObject())
        {
            if (!p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                continue;
            if (p.Value.ValueKind == JsonValueKind.String)
            {
                value = p.Value.GetString() ?? string.Empty;
                return !string.IsNullOrWhiteSpace(value);
            }
        }

        return false;
    }

    /// <summary>
    /// Full base URL (https://host:port or http://host:port) or plain host with optional :port (defaults Kestrel https 6443 / http 6442).
    /// </summary>
    public static bool TryParseApiEndpoint(string raw, out ServerConnection? connection)
    {
        // Blank input returns false with a null connection. Input without :// is treated as a host
        // with an optional port; anything else must be an absolute http or https URL.
        connection = null;
        raw = (raw ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(raw))
            return false;

        if (!raw.Contains("://", StringComparison.Ordinal))
        {
            var host = raw;
            var port = JalriDexEnvironment.ApiHttpsListenPort;
            // The port is split off only when the last colon has text on both sides, that text is
            // a number from 1 to 65535, and no earlier colon exists, so a multi-colon IPv6 literal
            // stays whole as the host. Example: name:443 gives host name and port
            // NormalizeApiHttpsListenPort(443), while name:abc keeps name:abc as the host with
            // ApiHttpsListenPort.
            var colon = host.LastIndexOf(':');
            if (colon > 0 && colon < host.Length - 1 &&
                int.TryParse(host.AsSpan(colon + 1), out var parsedPort) &&
                parsedPort is > 0 and <= 65535 &&
                host[..colon].IndexOf(':') < 0)
            {
                host = host[..colon].Trim();
                // The legacy HTTP port maps to the current HTTP listener port; every other number
                // goes through the HTTPS normalization.
                port = parsedPort == JalriDexEnvironment.LegacyApiHttpListenPort
                    ? JalriDexEnvironment.ApiHttpListenPort
                    : JalriDexEnvironment.NormalizeApiHttpsListenPort(parsedPort);
            }

            if (string.IsNullOrWhiteSpace(host))
                return false;

            // TLS follows from the port: only a resulting port equal to ApiHttpListenPort gives
            // plain http.
            var useTls = port != JalriDexEnvironment.ApiHttpListenPort;
            connection = new ServerConnection
            {
                Name = "Central API",
                Host = host.Trim(),
                Port = port,
                UseTls = useTls,
                BackupDestination = BackupDestinationType.LocalDisk
            };
            return true;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
            return false;

        // Only the http and https schemes are accepted. The URL's path and query are dropped,
        // since only host, port and scheme are kept.
        var httpsScheme = string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);
        var httpScheme = string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase);
        if (!httpsScheme && !httpScheme)
            return false;

        var port2 = uri.IsDefaultPort
            ? (httpsScheme ? JalriDexEnvironment.ApiHttpsListenPort : JalriDexEnvironment.ApiHttpListenPort)
            : (httpsScheme
                ? JalriDexEnvironment.NormalizeApiHttpsListenPort(uri.Port)
                : JalriDexEnvironment.NormalizeApiHttpListenPort(uri.Port));

        connection = new ServerConnection
        {
            Name = "Central API",
            Host = uri.Host,
            Port = port2,
            UseTls = httpsScheme,
            BackupDestination = BackupDestinationType.LocalDisk
        };
        return true;
    }

    public static void AddRecoveryLicenseDiskApiBases(List<string> list, bool provisionedSealed)
    {
        foreach (var (raw, _) in EnumerateDiskLicenseBaseUrls())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!TryParseApiEndpoint(raw.Trim(), out var c)) continue;
            if (provisionedSealed && IsProhibitedMerkezFallbackHost(c!.Host)) continue;
            list.Add($"{(c!.UseTls ? "https" : "http")}://{c.Host}:{c.Port}");
            list.Add($"{(!c.UseTls ? "https" : "http")}://{c.Host}:{c.Port}");
        }
    }

    /// <summary>
    /// Pairs a connection with the label of the source it came from; logs and
    /// FormatCandidateSummaries show that label.
    /// </summary>
    public sealed record ApiServerCandidate(ServerConnection Connection, string Source);
}
