/*
 * Masks secrets in support-package text and JSON. SanitizeText chains three passes:
 * connection-string passwords, bearer tokens, then token-like fields. SanitizeJson parses the
 * input and walks it with RedactJsonObject, which picks a masking for each string value by key
 * name or by content. It falls back to SanitizeText when parsing fails. All members are static and
 * share only the two precompiled regex fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BackupClient.Core.SupportDiagnostics;

/// <summary>
/// Support paketi teslimat öncesi hassas alanları maskeler.
/// </summary>
public static class SupportPackageSanitizer
{
    /// <summary>Tam lisans anahtarı desteğe gitmez; yalnızca prefix + yıldız + son 4.</summary>
    public static string MaskLicenseKey(string? key)
    {
        var k = (key ?? string.Empty).Trim();
        if (k.Length == 0)
            return string.Empty;

        // Empty segments are dropped, so -ABC- has one real segment and falls through to the
        // length rules. ABCD-1234-5678-WXYZ becomes ABCD-****-WXYZ, and AB-12 becomes
        // AB-****-****.
        var parts = k.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2)
        {
            var prefix = parts[0];
            var last = parts[^1];
            var tail = last.Length >= 4 ? last[^4..] : "****";
            return prefix + "-****-" + tail;
        }

        // A key of 8 characters or fewer is hidden entirely. Longer keys show 3 + 4 characters, so
        // at least one stays hidden: ABCDEFGHIJ becomes ABC****GHIJ.
        if (k.Length <= 8)
            return "***";

        return k[..3] + "****" + k[^4..];
    }

    public static string SanitizeConnectionString(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return string.Empty;
        // Keeps the keyword as written: Server=x;Pwd=abc;Database=y becomes
        // Server=x;Pwd=***;Database=y.
        return ConnectionPasswordRegex.Replace(
            connectionString,
            m => m.Groups["prefix"].Value + "=***");
    }

    /// <summary>Satır içi metin: Bearer, JSON alanları ve bağlantı dizesi şifreleri.</summary>
    public static string SanitizeText(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var s = SanitizeConnectionString(text);
        s = BearerRegex.Replace(s, "Bearer ***");
        // Keeps the field name and rewrites the separator and value as : ***, so "access_token":
        // "abc" becomes "access_token: ***".
        s = Regex.Replace(s, @"(?i)(refresh[_-]?token|access[_-]?token|api[_-]?token|agent[_-]?secret|webhook[_-]?secret)""?\s*[:=]\s*""?[\w\-._+/=]+", m => m.Groups[1].Value + ": ***");
        return s;
    }

    /// <summary>Bilinen alan adlarına göre JSON gövdesini maskeler (kurtarma amaçlı tolerance).</summary>
    public static string SanitizeJson(string? json)
    {
        // Blank input returns an empty JSON object, and invalid JSON reaches the catch below.
        if (string.IsNullOrWhiteSpace(json))
            return "{}";

        try
        {
            using var doc = JsonDocument.Parse(json);
            // An object root, and the objects inside an array root, are redacted field by field;
            // a scalar root falls back to plain-text masking.
            var node = JsonSerializer.SerializeToNode(doc.RootElement);
            if (node is JsonArray rootArr)
            {
                // Elements that are not objects are written back unchanged.
                foreach (var item in rootArr)
                {
                    if (item is JsonObject io)
                        RedactJsonObject(io);
                }
                return rootArr.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            }

            var root = node as JsonObject;
            if (root is null)
                return SanitizeText(json);

            RedactJsonObject(root);
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return SanitizeText(json);
        }
    }

    private static void RedactJsonObject(JsonObject obj)
    {
        // Loops over a snapshot so entries can be replaced inside the loop. Objects and arrays are
        // walked whatever their key, and only string values are masked.
        foreach (var key in obj.ToList())
        {
            var name = key.Key;
            if (key.Value is JsonObject nested)
            {
                RedactJsonObject(nested);
                continue;
            }

            if (key.Value is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    if (item is JsonObject io)
                        RedactJsonObject(io);
                }
                continue;
            }

            if (key.Value is not JsonValue jv || !jv.TryGetValue<string>(out var valueStr) || valueStr is null)
                continue;

            // Removing underscores also catches Sql_Connection_String. The first check that
            // applies decides the masking: connection-string key, license key, sensitive name,
            // then a connection-string-like value.
            var normalized = name.Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase);
            if (name.Contains("ConnectionString", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("connectionstring", StringComparison.OrdinalIgnoreCase))
            {
                obj[name] = SanitizeConnectionString(valueStr);
                continue;
            }

            if (name.Equals("LicenseKey", StringComparison.OrdinalIgnoreCase)
                || name.Equals("licenseKey", StringComparison.OrdinalIgnoreCase))
            {
                obj[name] = MaskLicenseKey(valueStr);
                continue;
            }

            if (IsSensitiveKeyName(name))
            {
                obj[name] = "***";
                continue;
            }

            // {"Target":"Server=.;Pwd=x"} becomes Server=.;Pwd=***.
            if (LooksLikeConnectionString(valueStr))
                obj[name] = SanitizeConnectionString(valueStr);
        }
    }

    /// <summary>
    /// Case-insensitive substring tests on the name without underscores. RefreshToken, api_key and
    /// SmtpPass match, but Pwd_Expiry_Days does not, because it contains pwdexpiry.
    /// </summary>
    private static bool IsSensitiveKeyName(string name)
    {
        var n = name.Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase);
        if (n.Contains("password", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("pwd", StringComparison.OrdinalIgnoreCase) && !n.Contains("pwdexpiry", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("secret", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("token", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("apikey", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("bearer", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("smtp", StringComparison.OrdinalIgnoreCase) && n.Contains("pass", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("webhook", StringComparison.OrdinalIgnoreCase) && n.Contains("secret", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("privatekey", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("certificatepassword", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("certpassword", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool LooksLikeConnectionString(string s) =>
        s.Contains("Data Source=", StringComparison.OrdinalIgnoreCase)
        || s.Contains("Server=", StringComparison.OrdinalIgnoreCase)
        || s.Contains("Initial Catalog=", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the same result as SanitizeText.
    /// </summary>
    public static string SanitizeLooseJsonLineHints(string text) => SanitizeText(text);

    /// <summary>
    /// The value ends at a semicolon or a double quote, so later keys and a closing JSON quote are
    /// kept.
    /// </summary>
    private static readonly Regex ConnectionPasswordRegex = new(
        @"(?<prefix>Password|Pwd)\s*=\s*(?<val>[^;""]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the token characters plus any trailing = padding.
    /// </summary>
    private static readonly Regex BearerRegex = new(
        @"Bearer\s+[A-Za-z0-9\-._~+/]+=*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
