/*
 * Builds device-signed HTTPS requests to a control server and verifies signed configuration tokens
 * against a pinned trust record. CreateRequest checks the trust record, builds a POST URL under
 * Prefix and signs a newline-joined string of method, path, time, nonce and body hash with the
 * device RSA key. VerifyConfiguration checks the token's structure, header and RS256 signature
 * before it deserializes the payload, then applies binding, time-window, rollback and
 * storage-target rules. In VerifyConfiguration, parse and crypto exceptions become
 * INVALID_CONFIGURATION, while the checks themselves throw specific closed codes.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BackupClient.Network.Nexus;

/// <summary>Terminology boundary for the Nexus API. Jalridex remains the local product.</summary>
public static class NexusProtocol
{
    public const string Prefix = "/api/jalridex/v1/";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Unpadded base64url: a 32-byte hash encodes to 44 characters ending in one '=', which is
    /// trimmed to 43.
    /// </summary>
    public static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] Decode(string value)
    {
        // RFC 7515 JWS segments are unpadded base64url. Reject standard-base64
        // alphabets instead of translating signatures.
        if (value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new NexusControlException("INVALID_SIGNATURE");
        // Restores padding from the length: 43 characters gives (4 - 3) % 4 = 1 '=' and 44 gives
        // none. A length of 4n+1 gets three '=', which FromBase64String rejects with a
        // FormatException that VerifyConfiguration normalizes.
        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
    }
    /// <summary>
    /// The id is the SHA-256 of the DER public key, so the same key always yields the same
    /// 43-character id, and VerifyConfigurationCore compares it with the configuration's DeviceId.
    /// </summary>
    public static string DeviceId(RSA key) => Base64Url(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    public static Uri ValidateOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/") throw new NexusControlException("HTTPS_ORIGIN_REQUIRED");
        return uri;
    }
    public static void ValidateTrust(NexusTrust trust)
    {
        ValidateOrigin(trust.Issuer);
        // The tenant slug is restricted to ASCII letters, digits, '-' and '_' because it is sent
        // verbatim as a request header.
        if (string.IsNullOrWhiteSpace(trust.KeyId) || trust.KeyId.Length > 80 || string.IsNullOrWhiteSpace(trust.TenantSlug) || trust.TenantSlug.Length > 100 || trust.TenantSlug.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new NexusControlException("INVALID_TRUST_FILE");
        // Bad base64 or DER throws FormatException or CryptographicException here; only
        // VerifyConfiguration converts those to a closed code, while CreateRequest lets them
        // propagate.
        using var key = RSA.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trust.PublicKey), out _); if (key.KeySize < 2048) throw new NexusControlException("INVALID_TRUST_FILE");
    }
    public static HttpRequestMessage CreateRequest(NexusTrust trust, RSA deviceKey, string operation, string body, long now)
    {
        ValidateTrust(trust);
        if (operation is not ("enroll" or "sync" or "events")) throw new ArgumentException("Unknown operation", nameof(operation));
        var issuer = new Uri(ValidateOrigin(trust.Issuer), Prefix + operation); var request = new HttpRequestMessage(HttpMethod.Post, issuer) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // The nonce is 24 random bytes (32 base64url characters). The body hash covers the same
        // UTF-8 bytes that StringContent sends, so the server can recompute it from the received
        // body.
        var time = now.ToString(CultureInfo.InvariantCulture); var nonce = Base64Url(RandomNumberGenerator.GetBytes(24)); var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        // The receiver must rebuild this six-line string exactly; every field except the body hash
        // travels in the headers. The signature uses RSA PKCS#1 v1.5 with SHA-256.
        var signed = string.Join("\n", "JALRIDEX1", "POST", issuer.AbsolutePath, time, nonce, bodyHash); request.Headers.Add("x-tenant-slug", trust.TenantSlug); request.Headers.Add("x-jalridex-device", DeviceId(deviceKey)); request.Headers.Add("x-jalridex-time", time); request.Headers.Add("x-jalridex-nonce", nonce); request.Headers.Add("x-jalridex-signature", Base64Url(deviceKey.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))); return request;
    }
    /// <summary>
    /// minimumVersion and minimumIssuedAt are rollback floors, and expectedLicenseId pins the
    /// license; the defaults of 0, 0 and null disable those checks.
    /// </summary>
    public static NexusConfiguration VerifyConfiguration(string token, NexusTrust trust, string deviceId, long now, int minimumVersion = 0, long minimumIssuedAt = 0, string? expectedLicenseId = null)
    {
        // Peer-controlled JWTs/JSON may be structurally valid but have the wrong
        // types, missing fields, or unsupported algorithms. Malformed and valid-
        // but-wrong peer configurations remain distinguishable through distinct
        // closed error codes while all unstructured implementation exceptions
        // are normalized at this trust-decision API.
        try { return VerifyConfigurationCore(token, trust, deviceId, now, minimumVersion, minimumIssuedAt, expectedLicenseId); }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or CryptographicException) { throw new NexusControlException("INVALID_CONFIGURATION"); }
    }
    private static NexusConfiguration VerifyConfigurationCore(string token, NexusTrust trust, string deviceId, long now, int minimumVersion, long minimumIssuedAt, string? expectedLicenseId)
    {
        // The 64 KiB cap is applied before any decoding, and the token must have exactly three
        // dot-separated segments.
        ValidateTrust(trust); if (token.Length > 64 * 1024) throw new NexusControlException("INVALID_CONFIGURATION"); var parts = token.Split('.'); if (parts.Length != 3) throw new NexusControlException("INVALID_SIGNATURE");
        // The header must hold exactly alg, typ and kid. A missing property throws
        // KeyNotFoundException and a non-string value throws InvalidOperationException, and both
        // are normalized by the caller.
        using var header = JsonDocument.Parse(Decode(parts[0])); var root = header.RootElement; if (root.GetProperty("alg").GetString() != "RS256" || root.GetProperty("typ").GetString() != "jalridex-config+jwt" || root.GetProperty("kid").GetString() != trust.KeyId || root.EnumerateObject().Count() != 3) throw new NexusControlException("INVALID_SIGNATURE");
        using var key = RSA.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trust.PublicKey), out _);
        // The signature is checked over the segments exactly as received, before the payload is
        // deserialized.
        if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new NexusControlException("INVALID_SIGNATURE");
        // A payload of literal JSON null deserializes to null and is rejected here.
        var config = JsonSerializer.Deserialize<NexusConfiguration>(Decode(parts[1]), Json) ?? throw new NexusControlException("INVALID_CONFIGURATION");
        // The pinned trust file authenticates both the issuer origin and the
        // tenant/deployment. A configuration is unusable if any of these differs.
        var issuer = ValidateOrigin(trust.Issuer);
        if (config.Issuer != issuer.GetLeftPart(UriPartial.Authority) || config.Audience != "jalridex-control-v1" || config.DeviceId != deviceId || config.ProjectCode != "jalridex" || config.SchemaVersion != 1 || string.IsNullOrWhiteSpace(config.LicenseId) || string.IsNullOrWhiteSpace(config.TenantId) || string.IsNullOrWhiteSpace(config.CustomerId) || expectedLicenseId != null && config.LicenseId != expectedLicenseId) throw new NexusControlException("CONFIGURATION_BINDING_MISMATCH");
        // Times are in seconds, with 30 seconds of clock skew allowed. The lifetime may be at most
        // 604800 seconds, so IssuedAt 1000 with ExpiresAt 605800 passes and 605801 fails.
        if (config.ExpiresAt <= now || config.NotBefore > now + 30 || config.IssuedAt > now + 30 || config.ExpiresAt <= config.IssuedAt || config.ExpiresAt > config.LicenseExpiresAt || config.ExpiresAt - config.IssuedAt > 7 * 86400 || config.OfflineUntil > config.ExpiresAt || config.ConfigVersion < minimumVersion || config.IssuedAt < minimumIssuedAt) throw new NexusControlException("CONFIGURATION_EXPIRED_OR_ROLLED_BACK");
        // QuotaBytes arrives as a string and must parse as a non-negative long; at most 1000
        // targets are allowed.
        if (!long.TryParse(config.QuotaBytes, out var quota) || quota < 0 || config.StorageTargets == null || config.AllowedModules == null || config.StorageTargets.Length > 1000) throw new NexusControlException("INVALID_CONFIGURATION");
        // NodeIds must be GUIDs that are unique under ordinal comparison. Upload is allowed only
        // on an active primary target, and read is refused on a disabled one.
        var targetIds = new HashSet<string>(StringComparer.Ordinal); foreach (var target in config.StorageTargets) { ValidateOrigin(target.Endpoint); if (!Guid.TryParse(target.NodeId, out _) || !targetIds.Add(target.NodeId) || target.Role is not ("primary" or "historical") || target.Status is not ("active" or "maintenance" or "disabled") || target.CanUpload && (target.Role != "primary" || target.Status != "active") || target.CanRead && target.Status == "disabled") throw new NexusControlException("INVALID_CONFIGURATION"); }
        // Together with the next check: with PrimaryNodeId set, the only primary target must carry
        // that id; with it null, no target may be primary.
        if (config.PrimaryNodeId != null && config.StorageTargets.Count(t => t.NodeId == config.PrimaryNodeId && t.Role == "primary") != 1) throw new NexusControlException("INVALID_CONFIGURATION");
        if (config.StorageTargets.Count(t => t.Role == "primary") != (config.PrimaryNodeId == null ? 0 : 1)) throw new NexusControlException("INVALID_CONFIGURATION");
        return config;
    }
}
public sealed record NexusBackupReference(string NodeId, string BackupId, string Name, long Size, string Sha256);
/// <summary>
/// A mutable holder for a stored backup's identity, hash, state and chunk progress, with defaults
/// of empty strings and zeros.
/// </summary>
public sealed class NexusStoredBackup { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public long Size { get; set; } public string Sha256 { get; set; } = ""; public string State { get; set; } = ""; public int ChunkSize { get; set; } public int NextChunk { get; set; } public string? VerificationError { get; set; } }
