using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>
/// Son başarılı kayıt deposu / uzak ajan başarısı sonrası <c>updateServerRegistry.json</c> içindeki aktif köke yedek.
/// </summary>
/// <remarks>
/// FAZ R-3: Dosya <c>remote-agent-update-last-known-good.json</c>, <see cref="JalriDexEnvironment.SqlClientDataRoot"/> altında.
/// </remarks>
public static class RemoteAgentUpdateLastKnownGoodStore
{
    private const string FileName = "remote-agent-update-last-known-good.json";
    private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };
    /// <summary>
    /// Case-insensitive matching lets BaseUrl bind whether the key in the file is spelled "BaseUrl"
    /// or "baseUrl".
    /// </summary>
    private static readonly JsonSerializerOptions JsonRead = new() { PropertyNameCaseInsensitive = true };

    private static readonly object FileLock = new();

    public static string DefaultStoragePath()
        => Path.Combine(JalriDexEnvironment.SqlClientDataRoot(), FileName);

    /// <summary>Kaydedilmiş kökü okur; geçerli yoksa false.</summary>
    public static bool TryLoad(string? pathOverride, out string baseUrl)
        => TryLoad(pathOverride, out baseUrl, out _);

    /// <summary>Kaydedilmiş LKG kökü + TTL için tarih (<c>lastSuccessUtc</c> veya <c>savedAtUtc</c>).</summary>
    public static bool TryLoad(string? pathOverride, out string baseUrl, out DateTimeOffset? lastSuccessUtc)
    {
        baseUrl = "";
        lastSuccessUtc = null;
        // An empty or whitespace override falls back to the default file; any other override is
        // used trimmed.
        var path = string.IsNullOrWhiteSpace(pathOverride) ? DefaultStoragePath() : pathOverride.Trim();
        try
        {
            if (!File.Exists(path))
                return false;
            var json = File.ReadAllText(path);
            var dto = JsonSerializer.Deserialize<LastKnownGoodDto>(json, JsonRead);
            if (dto is null || string.IsNullOrWhiteSpace(dto.BaseUrl))
                return false;
            var candidate = dto.BaseUrl.Trim();
            // A stored http or localhost root is treated as if no entry existed, so the method
            // returns false with baseUrl left as "".
            if (!IsCacheableHttpsBaseUrl(candidate))
                return false;
            baseUrl = candidate.TrimEnd('/');
            // lastSuccessUtc wins and savedAtUtc is used only when it is missing, so a true result
            // can still carry a null date.
            lastSuccessUtc = dto.LastSuccessUtc ?? dto.SavedAtUtc;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void TrySave(string? pathOverride, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return;
        var normalized = baseUrl.Trim().TrimEnd('/');
        if (!IsCacheableHttpsBaseUrl(normalized))
            return;

        var path = string.IsNullOrWhiteSpace(pathOverride) ? DefaultStoragePath() : pathOverride.Trim();
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Both timestamps get the same instant, so a freshly saved entry reads back with
            // lastSuccessUtc equal to savedAtUtc.
            var nowUtc = DateTimeOffset.UtcNow;
            var dto = new LastKnownGoodDto
            {
                BaseUrl = normalized,
                LastSuccessUtc = nowUtc,
                SavedAtUtc = nowUtc,
            };
            var json = JsonSerializer.Serialize(dto, JsonWrite);
            lock (FileLock)
            {
                File.WriteAllText(path, json);
            }
        }
        catch
        {
            /* sessiz */
        }
    }

    private sealed class LastKnownGoodDto
    {
        /// <summary>
        /// With no JsonPropertyName, this is written under the default key "BaseUrl", unlike the
        /// two camelCase date keys.
        /// </summary>
        public string BaseUrl { get; set; } = "";

        [JsonPropertyName("lastSuccessUtc")]
        public DateTimeOffset? LastSuccessUtc { get; set; }

        [JsonPropertyName("savedAtUtc")]
        public DateTimeOffset? SavedAtUtc { get; set; }
    }

    internal static bool IsCacheableHttpsBaseUrl(string candidate)
    {
        if (!Uri.TryCreate(candidate.EndsWith('/') ? candidate : candidate + "/", UriKind.Absolute, out var u))
            return false;
        if (!u.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;
        if (IsLocalHost(u.Host))
            return false;
        return true;
    }

    private static bool IsLocalHost(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
        || host.Equals("[::1]", StringComparison.OrdinalIgnoreCase);
}
