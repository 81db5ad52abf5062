/*
 * Keeps one cached login on disk so a later sign-in with the same email, password and client id
 * can reuse a still-valid token. SaveValidatedSession writes the JSON record with the password
 * protected by DPAPI for the current Windows user, or deletes it when remember-me is off.
 * TryUseLocalSession and its scope-ignoring variant succeed only when remember.json enables the
 * same email and every stored field matches. Any failure, including IO or JSON errors, returns
 * false instead of throwing.
 */
using BackupClient.Network;
using Shared.Contracts.Models;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackupClient.UI.Services;

/// <summary>DPAPI ile şifreli parola + JWT önbelleği.</summary>
public static class LoginSessionCache
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// A single fixed file, so only one email's session is cached at a time and each save replaces
    /// it.
    /// </summary>
    private static string CachePath => Path.Combine(
        Shared.Contracts.Models.AbClientPaths.AppDataAbRoot(),
        "login_session.cache.json");

    /// <summary>
    /// Identifies the server a token belongs to, e.g. "api.host:8443:tls=True"; the bool formats as
    /// True or False, and comparisons ignore case.
    /// </summary>
    public static string FormatApiScope(ServerConnection server)
        => $"{server.Host}:{server.Port}:tls={server.UseTls}";

    private sealed class LoginSessionCacheData
    {
        public bool RememberMe { get; set; }
        public string Email { get; set; } = string.Empty;
        public string ProtectedPassword { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string ApiScope { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public DateTime TokenExpiryUtc { get; set; }
        public List<string> Permissions { get; set; } = new();
        public DateTime SavedAtUtc { get; set; }
    }

    /// <summary>
    /// Shape of remember.json, which this class reads but never writes.
    /// </summary>
    private sealed class RememberMeFileDto
    {
        public bool RememberMe { get; set; }
        public string Email { get; set; } = string.Empty;
    }

    public static bool TryUseLocalSession(
        string email,
        string password,
        string clientId,
        string apiScope,
        out string token,
        out DateTime tokenExpiryUtc,
        out List<string> permissions)
    {
        return TryUseLocalSessionCore(
            email,
            password,
            clientId,
            apiScope,
            requireApiScopeMatch: true,
            out token,
            out tokenExpiryUtc,
            out permissions);
    }

    public static bool TryUseLocalSessionIgnoringApiScope(
        string email,
        string password,
        string clientId,
        out string token,
        out DateTime tokenExpiryUtc,
        out List<string> permissions)
    {
        return TryUseLocalSessionCore(
            email,
            password,
            clientId,
            apiScope: null,
            requireApiScopeMatch: false,
            out token,
            out tokenExpiryUtc,
            out permissions);
    }

    private static bool TryUseLocalSessionCore(
        string email,
        string password,
        string clientId,
        string? apiScope,
        bool requireApiScopeMatch,
        out string token,
        out DateTime tokenExpiryUtc,
        out List<string> permissions)
    {
        // Outs are reset first so every false return leaves them empty rather than partly filled.
        token = string.Empty;
        tokenExpiryUtc = default;
        permissions = new List<string>();

        if (!IsRememberMeEnabledFor(email))
            return false;

        try
        {
            var cache = Load();
            if (cache == null || !cache.RememberMe)
                return false;
            if (!string.Equals(cache.Email.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            // Client ids are compared as parsed GUIDs, so differences in case or braces still
            // match, while an unparseable id on either side rejects the cache.
            if (!Guid.TryParse(clientId.Trim(), out var cid) || !Guid.TryParse(cache.ClientId.Trim(), out var cachedCid) || cid != cachedCid)
                return false;
            // The scope-ignoring variant skips this, so a session saved for another server
            // endpoint can be reused.
            if (requireApiScopeMatch && !string.Equals(cache.ApiScope, apiScope, StringComparison.OrdinalIgnoreCase))
                return false;
            // Two minutes of margin: a token expiring at 10:00 is no longer reused from 09:58 on.
            if (DateTime.UtcNow >= cache.TokenExpiryUtc.AddMinutes(-2))
                return false;

            // The stored password must decrypt under the current Windows user; a corrupted cache
            // or one from another account fails here.
            var plain = Unprotect(cache.ProtectedPassword);
            if (plain == null) return false;
            if (!FixedTimeEqualsUtf8(plain, password))
                return false;

            token = cache.Token;
            tokenExpiryUtc = cache.TokenExpiryUtc;
            permissions = cache.Permissions ?? new List<string>();
            // A matching cache with an empty token still counts as a miss.
            return !string.IsNullOrWhiteSpace(token);
        }
        catch
        {
            return false;
        }
    }

    public static void SaveValidatedSession(
        string email,
        string password,
        string clientId,
        string apiScope,
        string token,
        DateTime tokenExpiryUtc,
        IEnumerable<string>? permissions,
        bool rememberMe)
    {
        try
        {
            // Turning remember-me off deletes any cached session instead of writing one.
            if (!rememberMe)
            {
                Clear();
                return;
            }

            var dir = Path.GetDirectoryName(CachePath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var cache = new LoginSessionCacheData
            {
                RememberMe = true,
                Email = email.Trim(),
                ProtectedPassword = Protect(password),
                ClientId = clientId.Trim(),
                ApiScope = apiScope,
                Token = token,
                TokenExpiryUtc = tokenExpiryUtc,
                Permissions = permissions?.ToList() ?? new List<string>(),
                SavedAtUtc = DateTime.UtcNow,
            };
            // Replaces the file's contents; serialization and write errors are ignored.
            File.WriteAllText(CachePath, JsonSerializer.Serialize(cache, JsonOpts), Encoding.UTF8);
        }
        catch
        {
            // sessiz
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(CachePath)) File.Delete(CachePath);
        }
        catch
        {
            // sessiz
        }
    }

    private static bool IsRememberMeEnabledFor(string email)
    {
        try
        {
            var rmPath = Path.Combine(Shared.Contracts.Models.AbClientPaths.AppDataAbRoot(), "remember.json");
            if (!File.Exists(rmPath))
                return false;
            var dto = JsonSerializer.Deserialize<RememberMeFileDto>(File.ReadAllText(rmPath));
            return dto != null && dto.RememberMe && string.Equals(dto.Email?.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static LoginSessionCacheData? Load()
    {
        if (!File.Exists(CachePath)) return null;
        // Default options are case-sensitive but match the names Serialize wrote. Exceptions
        // propagate to TryUseLocalSessionCore, which catches them.
        return JsonSerializer.Deserialize<LoginSessionCacheData>(File.ReadAllText(CachePath));
    }

    private static string Protect(string plain)
    {
        var bytes = Encoding.UTF8.GetBytes(plain);
        // No extra entropy; CurrentUser scope ties decryption to the same Windows account.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string? Unprotect(string protectedBase64)
    {
        try
        {
            var protectedBytes = Convert.FromBase64String(protectedBase64);
            var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    private static bool FixedTimeEqualsUtf8(string a, string b)
    {
        var ba = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // Lengths are checked first; equal-length arrays are then compared in time that does not
        // depend on where they differ.
        return ba.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ba, bb);
    }
}
