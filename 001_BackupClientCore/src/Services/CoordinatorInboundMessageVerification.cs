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
                rejectReason = "unsigned message while signatures are required";
                return false;
            }

            if (secret != null)
            {
                rejectReason = "unsigned message for an agent with a configured key";
                return false;
            }

            return true;
        }

        if (secret == null)
        {
            rejectReason = "signed message but no unique agent key is configured";
            return false;
        }

        if (!root.TryGetProperty("utc", out var utcEl)
            || utcEl.ValueKind != JsonValueKind.String
            || !DateTimeOffset.TryParse(utcEl.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var sentUtc))
        {
            rejectReason = "signed message without a valid utc";
            return false;
        }

        var skew = maxSkewSeconds > 0 ? maxSkewSeconds : DefaultMaxSkewSeconds;
        if (Math.Abs((DateTimeOffset.UtcNow - sentUtc).TotalSeconds) > skew)
        {
            rejectReason = "message time outside the allowed skew";
            return false;
        }

        byte[] given;
        try
        {
            given = Convert.FromHexString(signature);
        }
        catch (FormatException)
        {
            rejectReason = "signature is not hex";
            return false;
        }

        var expected = ComputeSignature(root, secret);
        if (!CryptographicOperations.FixedTimeEquals(given, expected))
        {
            rejectReason = "signature mismatch";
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
