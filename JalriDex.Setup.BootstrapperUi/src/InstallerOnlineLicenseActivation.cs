/*
 * Provides helpers for online license activation. BuildPhaseOneUrls orders candidate
 * resolve-license URLs, and BuildPhaseTwoImplicit443Url adds a port-443 URL only if that list
 * lacks it. IsConnectionRefused classifies transport failures.
 * LooksLikeBackupPlatformLicenseResolveJson checks whether a raw response body has the shape of a
 * license resolve reply. TryDeserializeResolve, TryAugmentBrandingPackageIdFromRawJson and
 * HasInstallerIdentitySignals work on the resulting LicenseResolveDto, and PostResolveLicenseAsync
 * sends one request.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Shared.Contracts.DTOs;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>Faz 1 çözme URL kümesi, bağlantı listesi (ECONNREFUSED) ayrımı, yerel <see cref="LicenseResolveDto"/> JSON zenginleştirme.</summary>
internal static class InstallerOnlineLicenseActivation
{
    /// <summary>
    /// Property names match case-insensitively, so "isvalid" and "IsValid" bind to the same DTO
    /// member.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Önce kullanıcının <paramref name="userLicenseApiRoot"/> kökündeki (host+port) sıra, ardından kanal portuna göre aday.</summary>
    internal static List<string> BuildPhaseOneUrls(Uri userLicenseApiRoot)
    {
        var h = userLicenseApiRoot.Host;
        var list = new List<string>();
        // Keeps insertion order and drops case-insensitive duplicates.
        void add(string u)
        {
            if (list.All(x => !string.Equals(x, u, StringComparison.OrdinalIgnoreCase)))
                list.Add(u);
        }

        add(new Uri(userLicenseApiRoot, "api/public/resolve-license").AbsoluteUri);
        add($"https://{h}:{6443}/api/public/resolve-license");
        if (string.Equals(userLicenseApiRoot.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            add($"http://{h}:{6442}/api/public/resolve-license");
        return list;
    }

    /// <summary>port 443 (açık) deneme. Aynı host altında zaten <c>https://host/.../443</c> adayı tabloda yoksa gönder.</summary>
    internal static string? BuildPhaseTwoImplicit443Url(string host, IReadOnlyList<string> phaseOne)
    {
        // There is no port in the URL, so HTTPS uses its default port 443.
        var u = "https://" + host + "/api/public/resolve-license";
        if (phaseOne.Any(x => string.Equals(x, u, StringComparison.OrdinalIgnoreCase)))
            return null;
        return u;
    }

    internal static bool IsConnectionRefused(Exception ex)
    {
        // Walks the InnerException chain, so a refused socket wrapped in an HttpRequestException
        // is still detected.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
                return true;
        }

        return false;
    }

    /// <summary><c>:6443</c> portu olan bir URL mi — tam 443’ü de kapsamak için <see cref="IsImplicit443Https" />.</summary>
    internal static bool UrlUsesPort6443(string absoluteUrl)
    {
        if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out var u))
            return false;
        return u.Port == 6443;
    }

    internal static bool IsImplicit443Https(string absoluteUrl)
    {
        if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out var u))
            return false;
        return string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
               (u.Port == 443 || u.IsDefaultPort);
    }

    internal static void LogInstallerAttempt(
        Action<string> log,
        string attemptedUrl,
        int? httpStatus,
        string responseBodyFirst500,
        bool isBackupPlatformResponse,
        string failureReason)
    {
        // A null status is logged as "(yok)".
        var sc = httpStatus is not null ? httpStatus.Value.ToString() : "(yok)";
        var p = isBackupPlatformResponse ? "true" : "false";
        // Carriage returns and newlines become spaces so each attempt stays on one log line; the
        // body is cut to 500 characters plus an ellipsis.
        var b = (responseBodyFirst500 ?? "").Replace('\r', ' ').Replace('\n', ' ');
        if (b.Length > 500) b = b[..500] + "…";
        log(
            "[Installer.OnlineActivation.Attempt] AttemptedUrl=" + attemptedUrl +
            " HttpStatus=" + sc +
            " ResponseBodyFirst500=" + b +
            " IsBackupPlatformResponse=" + p +
            " FailureReason=" + failureReason);
    }

    /// <summary>Yabancı sunucu cevabı (200 + zayıf JSON) ile karışmaması için: gerçek JalriDex çözmesi isValid / hata / marka / lisans özeti alanları taşır.</summary>
    internal static bool LooksLikeBackupPlatformLicenseResolveJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return LooksLikeBackupPlatformLicenseResolve(doc.RootElement);
        }
        catch
        {
            return false;
        }
    }

    private static bool LooksLikeBackupPlatformLicenseResolve(in JsonElement root)
    {
        if (TryGetEncryptTypeForeign(root))
            return false;
        // A numeric snake_case error_code without isValid, is_valid or errorCode marks a foreign
        // reply; for example, {"error_code":0} returns false.
        if (root.TryGetProperty("error_code", out var ec) && ec.ValueKind == JsonValueKind.Number && !HasAnyPropertyIgnoreCase(root, "isValid", "is_valid", "errorCode"))
            return false;

        // Only top-level property names are checked, and the first matching group decides; for
        // example, {"isValid":false} returns true.
        if (HasAnyPropertyIgnoreCase(root, "isValid", "is_valid"))
            return true;
        if (HasAnyPropertyIgnoreCase(root, "errorCode", "errorMessage", "error_message"))
            return true;
        if (HasAnyPropertyIgnoreCase(root, "brandingPackageId", "licenseKeyMasked", "dealerId", "packageCode"))
            return true;
        if (HasAnyPropertyIgnoreCase(root, "customer", "dealer", "limits", "license"))
            return true;
        return false;
    }

    /// <summary>Gerçek gateway çözümü ile karışmaması: veri.encrypt_type yabancı JSON.</summary>
    private static bool TryGetEncryptTypeForeign(in JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return false;
        // A data object whose encrypt_type is an array or a string marks a response from some
        // other API.
        if (root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            && d.TryGetProperty("encrypt_type", out var e) && (e.ValueKind == JsonValueKind.Array || e.ValueKind == JsonValueKind.String))
            return true;
        return false;
    }

    /// <summary>
    /// Compares each top-level property name against every wanted name; a non-object element never
    /// matches.
    /// </summary>
    private static bool HasAnyPropertyIgnoreCase(in JsonElement obj, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in obj.EnumerateObject())
        {
            foreach (var want in names)
            {
                if (string.Equals(p.Name, want, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }

        return false;
    }

    /// <summary><c>brandingPackageId</c> dolu ve en az bir kimlik alanı (maskeli lisans anahtarı, bayi, paket kodu) varsa true.</summary>
    internal static bool HasInstallerIdentitySignals(LicenseResolveDto dto)
    {
        // BrandingPackageId is required, plus any one of the masked key, dealer id, package code,
        // or a non-empty Dealer.DealerId.
        if (string.IsNullOrWhiteSpace(dto.BrandingPackageId)) return false;
        if (!string.IsNullOrWhiteSpace(dto.LicenseKeyMasked)) return true;
        if (!string.IsNullOrWhiteSpace(dto.DealerId)) return true;
        if (!string.IsNullOrWhiteSpace(dto.PackageCode)) return true;
        var dd = dto.Dealer?.DealerId;
        if (dd is not null && dd != Guid.Empty) return true;
        return false;
    }

    /// <summary>Yalnız JSON’da yine de dolu gelen değeri modele yansıt; string karşılaştırma sözlüğü yok.</summary>
    internal static void TryAugmentBrandingPackageIdFromRawJson(LicenseResolveDto dto, string json)
    {
        // An already filled BrandingPackageId is never replaced; malformed JSON leaves the DTO
        // unchanged.
        if (!string.IsNullOrWhiteSpace(dto.BrandingPackageId)) return;
        try
        {
            using var d = JsonDocument.Parse(json);
            if (d.RootElement.ValueKind != JsonValueKind.Object) return;
            // The first top-level property with a non-blank string value wins, and the stored
            // value is trimmed.
            foreach (var p in d.RootElement.EnumerateObject())
            {
                if (!IsBrandingPackageJsonPropertyName(p.Name)) continue;
                if (p.Value.ValueKind != JsonValueKind.String) continue;
                var s = p.Value.GetString()?.Trim();
                if (string.IsNullOrEmpty(s)) continue;
                dto.BrandingPackageId = s;
                return;
            }
        }
        catch { /* ignore */ }
    }

    private static bool IsBrandingPackageJsonPropertyName(string name)
    {
        // *BrandingPackageId* / brandingPackageId; sözlük listesi yok.
        var compact = name.Replace("_", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
        // "branding_package_id", "Branding-Package-Id" and "BRANDINGPACKAGEID" all match, while
        // "brandingPackage" does not.
        return string.Equals(
            compact,
            "brandingpackageid",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Malformed JSON throws a JsonException from the serializer, and a JSON null literal returns
    /// null.
    /// </summary>
    internal static LicenseResolveDto? TryDeserializeResolve(string json)
        => JsonSerializer.Deserialize<LicenseResolveDto>(json, JsonOpts);

    /// <summary>
    /// For example, FirstChars("abcdef", 3) returns "abc…", which is max plus one characters long.
    /// </summary>
    internal static string FirstChars(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.Length <= max) return s;
        return s[..max] + "…";
    }

    /// <summary>Tek HTTP POST (çözme) — <c>api/public/resolve-license</c> yolu ile tam URL; <c>BaseAddress</c> host kökü.</summary>
    internal static async Task<(HttpResponseMessage Response, string ReadText)> PostResolveLicenseAsync(
        TimeSpan timeout, string absoluteUrl, PublicLicenseResolveRequest body, CancellationToken ct)
    {
        var u = new Uri(absoluteUrl, UriKind.Absolute);
        var rootUri = new Uri(u.Scheme + "://" + u.Authority + "/");
        var rel = u.AbsolutePath.TrimStart('/');
        using var inner = InstallerLicenseHttp.CreateForLicenseApiRoot(rootUri, timeout);
        // The client is disposed on return but the response is not, so the caller owns the
        // response. ConfigureAwait(true) resumes on the captured context, such as the UI thread.
        var resp = await inner.PostAsJsonAsync(rel, body, ct).ConfigureAwait(true);
        var t = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(true);
        return (resp, t);
    }
}
