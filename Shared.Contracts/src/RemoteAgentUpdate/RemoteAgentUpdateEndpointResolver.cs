using System.Net.Http;

namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>
/// Uzak ajan güncelleme base URL çözümlemesi — registered endpoint + bayrak yapılandırması.
/// </summary>
public sealed class RemoteAgentUpdateEndpointOptions
{
    /// <summary>Güncelleme sunucusu kökü.</summary>
    public string? BaseUrl { get; set; }

    /// <summary>Örn. <c>/api/updates/sql-client-remote-agent/health</c>.</summary>
    public string? RemoteAgentStatusPath { get; set; }

    /// <summary>Örn. <c>/api/updates/sql-client-remote-agent/download/</c>.</summary>
    public string? RemoteAgentDownloadPath { get; set; }

    /// <summary>Sunucu kayıt defteri (<c>updateServerRegistry.json</c>) URL'si.</summary>
    public string? ServerRegistryUrl { get; set; }

    /// <summary>
    /// Full status URL.
    /// </summary>
    public string? StatusUrl { get; set; }

    public string? DownloadUrlTemplate { get; set; }
}

/// <summary>Çözümlenmiş uzak ajan güncelleme uç noktası.</summary>
public sealed class ResolvedRemoteAgentUpdateEndpoint
{
    /// <summary>Tam manifest URL (geriye dönük uyumluluk; genelde endpoint kökü ile aynı).</summary>
    public string StatusUrl { get; set; } = "";

    /// <summary>İndirme şablonu; <c>{0}</c> sürüm (ör. <c>{0}/RemoteAgentSetup-{0}.exe</c>).</summary>
    public string DownloadUrlTemplate { get; set; } = "";

    /// <summary>
    /// Root for download file paths.
    /// </summary>
    public string DownloadBaseUrl { get; set; } = "";

    /// <summary>CC bu kökten manifest/indirme dosya yollarını türetir.</summary>
    public string BaseUrl { get; set; } = "";
    /// <summary>
    /// Names the resolution step that produced this endpoint.
    /// </summary>
    public string Source { get; set; } = "";
    public bool IsFallback { get; set; }
    public bool IsDevelopmentFallback { get; set; }
    public RemoteAgentUpdateResolveFailure? LastFailure { get; set; }
    /// <summary>
    /// Collection is created once and never replaced; callers add to it.
    /// </summary>
    public List<string> DiagnosticMessages { get; } = [];
}

public sealed class RemoteAgentUpdateResolveFailure
{
    public string UserMessage { get; set; } = "";
    public string TechnicalDetail { get; set; } = "";
    public string Suggestion { get; set; } = "";
}

/// <summary>
/// Son güncelleme çözümlemesinin (dosya zinciri → ControlCenter → kayıt defteri → URL şablonu) ve WAN hedef girdilerinin özeti (panoda kopyalanabilir; sır içermez).
/// </summary>
public sealed class RemoteAgentUpdateResolveLog
{
    /// <summary>
    /// Every config path that was looked at, whether or not the file existed.
    /// </summary>
    public IReadOnlyList<string> CandidateConfigFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExistingConfigFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> BaseUrlCandidates { get; init; } = Array.Empty<string>();
    public string? SelectedBaseUrl { get; init; }
    public string Source { get; init; } = "";
    public bool IsDevelopmentFallback { get; init; }
    public string? RegistryUrl { get; init; }
    public string? RegistryResult { get; init; }
    public string? FinalStatusUrl { get; init; }

    /// <summary>Sağlıklı uç L0 önbelleğinden (registry tazelenmeden).</summary>
    public bool SelectedFromCache { get; init; }

    /// <summary>HTTP sağlık kontrolü sonrası atlanan/başarısız uç sayısı (bu çözümleme turunda).</summary>
    public int FailoverAttemptCount { get; init; }

    /// <summary>
    /// True when a health result was reused instead of probed again.
    /// </summary>
    public bool HealthCacheHit { get; init; }
    public bool LkgIsStale { get; init; }
    public bool LkgBeyondPolicyDays { get; init; }
    /// <summary>
    /// Count of endpoints skipped because their breaker was open.
    /// </summary>
    public int CircuitBreakerSkipped { get; init; }
}

/// <summary>
/// Çözümleme sırasında okunacak yapılandırma dosyası yollarının geçersiz kılınması.
/// </summary>
public sealed class RemoteAgentUpdatePathOverrides
{
    public IReadOnlyList<string>? SqlClientUpdateJsonPaths { get; init; }
    public IReadOnlyList<string>? SqlClientSettingsJsonPaths { get; init; }
    public IReadOnlyList<string>? ClientConfigJsonPaths { get; init; }
    /// <summary>LicenseProfile dosya yolu.</summary>
    public string? LicenseProfileJsonPath { get; init; }
}

public sealed class RemoteAgentUpdateResolveRequest
{
    /// <summary>Geliştirme şablon kökü kullanılır mı.</summary>
    public bool IsDevelopment { get; init; }
    public RemoteAgentUpdatePathOverrides? PathOverrides { get; init; }
    public string? ExecutableDirectoryForSqlClientUpdateJson { get; init; }
    public HttpClient? HttpClient { get; init; }
    /// <summary>Registry fetch zaman aşımı.</summary>
    public TimeSpan RegistryHttpTimeout { get; init; } = TimeSpan.FromSeconds(12);
    /// <summary>Registry URL yedek HEAD/GET sağlık denemesi (aday aralarında kısa tutulur).</summary>
    public TimeSpan RegistryHealthTimeout { get; init; } = TimeSpan.FromSeconds(4);
    /// <summary>Testlerde dosya sistemi LKG yolu; null ise <see cref="RemoteAgentUpdateLastKnownGoodStore.DefaultStoragePath"/>.</summary>
    public string? LastKnownGoodStoragePathOverride { get; init; }
}

/// <summary>Son çözümleme turu — health önbelleği, mavi/yeşil, LKG yaşı (panel özetine).</summary>
public sealed class RemoteAgentUpdateResolveState
{
    public int FailoverAttemptCount { get; set; }
    public bool HealthCacheHit { get; set; }
    public bool SelectedFromCache { get; set; }
    public bool LkgIsStale { get; set; }
    public bool LkgBeyondPolicyDays { get; set; }
    public int CircuitBreakerSkipped { get; set; }
    /// <summary>
    /// Health results for this one resolution round, keyed by URL with case ignored, so the same
    /// URL in different case is probed once.
    /// </summary>
    internal readonly Dictionary<string, bool> InResolveHealthResults = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary><c>updateServerRegistry.json</c> içeriği.</summary>
public sealed class UpdateServerRegistryDto
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public int Version { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("generatedAtUtc")]
    public DateTimeOffset? GeneratedAtUtc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("servers")]
    public List<UpdateServerInfoDto> Servers { get; set; } = [];
}

/// <summary>
/// <c>updateServerRegistry.json</c> <c>servers[]</c> satırı.
/// </summary>
public sealed class UpdateServerInfoDto
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("region")]
    public string? Region { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("priority")]
    public int Priority { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("isActive")]
    public bool IsActive { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("supportsRemoteAgentUpdate")]
    public bool SupportsRemoteAgentUpdate { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("supportsControlCenterUpdate")]
    public bool SupportsControlCenterUpdate { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("healthUrl")]
    public string? HealthUrl { get; set; }
}

/// <summary>Configuration files read while resolving the remote agent update endpoint.</summary>
public static class RemoteAgentUpdateEndpointResolver
{
    public const string SqlClientUpdateJsonFileName = "SqlClientUpdate.json";

    /// <summary>Overrides first; else next to the executable, then the SQL client data root.</summary>
    public static IEnumerable<string> EnumerateSqlClientUpdateJsonPaths(RemoteAgentUpdateResolveRequest request)
    {
        if (request.PathOverrides?.SqlClientUpdateJsonPaths is { } overrides)
            return overrides;

        var paths = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.ExecutableDirectoryForSqlClientUpdateJson))
            paths.Add(Path.Combine(request.ExecutableDirectoryForSqlClientUpdateJson, SqlClientUpdateJsonFileName));
        paths.Add(Path.Combine(JalriDexEnvironment.SqlClientDataRoot(), SqlClientUpdateJsonFileName));
        return paths;
    }

    public static IEnumerable<string> EnumerateSqlClientSettingsPaths(RemoteAgentUpdateResolveRequest request)
    {
        if (request.PathOverrides?.SqlClientSettingsJsonPaths is { } overrides)
            return overrides;

        return new[] { JalriDexEnvironment.SqlClientSettingsPath() }
            .Concat(InstalledProductNames.EnumerateSqlClientSettingsJsonInProgramFiles());
    }

    public static IEnumerable<string> EnumerateClientConfigPaths(RemoteAgentUpdateResolveRequest request)
    {
        if (request.PathOverrides?.ClientConfigJsonPaths is { } overrides)
            return overrides;

        return new[] { Models.AbClientPaths.ClientConfigPath(), Path.Combine(JalriDexEnvironment.ProgramDataRoot(), "client_config.json") }
            .Concat(TechnicalProductPathResolver.EnumerateLegacyProgramDataClientConfigCandidates())
            .Concat(TechnicalProductPathResolver.EnumerateLegacyRoamingClientConfigCandidates());
    }
}
