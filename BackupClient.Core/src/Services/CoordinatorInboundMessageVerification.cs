using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackupClient.Core.Services;

/// <summary>
/// Ajanlardan gelen koordinasyon mesajlarının (tek satır JSON) imza ve zaman kontrolü.
/// İmza: <c>sig</c> = HMAC-SHA256(ajan anahtarı, kanonik metin) onaltılık; kanonik metin <c>sig</c>
/// dışındaki alanların ada göre (ordinal) sıralı <c>ad=değer</c> satırlarıdır (metin alanlarında çözülmüş
/// değer, diğerlerinde ham JSON). İmzalı mesajda <c>utc</c> zorunludur ve saat farkı sınır içinde olmalıdır.
/// </summary>
public static class CoordinatorInboundMessageVerification
{
    private const int DefaultMaxSkewSeconds = 300;

    /// <summary>
    /// An unsigned message passes only when signatures are not required and no key is known for
    /// the agent; a signed one needs the key, a valid signature and a fresh <c>utc</c>.
    /// </summary>
    public static bool TryValidateEnvelope(
        JsonElement root,
        bool requireSigned,
        int maxSkewSeconds,
        string? sharedSecret,
        out string? rejectReason)
    {
        rejectReason = null;
        var secret = string.IsNullOrWhiteSpace(sharedSecret) ? null : sharedSecret.Trim();
        string? signature = null;
        if (root.TryGetProperty("sig", out var sigEl) && sigEl.ValueKind == JsonValueKind.String)
            signature = (sigEl.GetString() ?? string.Empty).Trim();

        if (string.IsNullOrEmpty(signature))
        {
            if (requireSigned)
            {
                rejectReason = "imza zorunluyken imzasız mesaj";
                return false;
            }

            if (secret != null)
            {
                rejectReason = "anahtarı tanımlı ajandan imzasız mesaj";
                return false;
            }

            return true;
        }

        if (secret == null)
        {
            rejectReason = "imzalı mesaj, ancak ajan için tekil anahtar tanımlı değil";
            return false;
        }

        if (!root.TryGetProperty("utc", out var utcEl)
            || utcEl.ValueKind != JsonValueKind.String
            || !DateTimeOffset.TryParse(utcEl.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var sentUtc))
        {
            rejectReason = "imzalı mesajda geçerli utc yok";
            return false;
        }

        var skew = maxSkewSeconds > 0 ? maxSkewSeconds : DefaultMaxSkewSeconds;
        if (Math.Abs((DateTimeOffset.UtcNow - sentUtc).TotalSeconds) > skew)
        {
            rejectReason = "mesaj zamanı izin verilen saat farkının dışında";
            return false;
        }

        byte[] given;
        try
        {
            given = Convert.FromHexString(signature);
        }
        catch (FormatException)
        {
            rejectReason = "imza onaltılık değil";
            return false;
        }

        var expected = ComputeSignature(root, secret);
        if (!CryptographicOperations.FixedTimeEquals(given, expected))
        {
            rejectReason = "imza uyuşmuyor";
            return false;
        }

        return true;
    }

    private static byte[] ComputeSignature(JsonElement root, string secret)
    {
        var lines = root.EnumerateObject()
            .Where(p => !string.Equals(p.Name, "sig", StringComparison.Ordinal))
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + (p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText()));
        var canonical = string.Join("\n", lines);
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(canonical));
    }
}
