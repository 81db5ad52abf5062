using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Contracts.Security;

/// <summary>
/// Shared transport rules for every HTTP/TLS client: HTTPS is required except on loopback hosts,
/// and a configured certificate pin (SHA-256 or legacy SHA-1 thumbprint) replaces chain trust.
/// </summary>
public static class TransportSecurity
{
    /// <summary>
    /// Returns the parsed URI; plain HTTP is accepted only for loopback hosts (local tests and
    /// same-machine services).
    /// </summary>
    public static Uri RequireHttps(string url)
    {
        if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var uri))
            throw new InvalidOperationException($"Geçersiz adres: {url}");

        if (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && IsLoopbackLike(uri.Host)))
            return uri;

        throw new InvalidOperationException($"Güvenli olmayan bağlantı reddedildi (HTTPS gerekli): {uri.GetLeftPart(UriPartial.Authority)}");
    }

    /// <summary>True for localhost, 127.0.0.0/8 and ::1, given either a host or a full URL.</summary>
    public static bool IsLoopbackLike(string? urlOrHost)
    {
        var value = (urlOrHost ?? string.Empty).Trim();
        if (value.Length == 0)
            return false;

        var host = Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.Host
            : value;
        host = host.Trim('[', ']');
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);
    }

    /// <summary>Upper-case hex without separators; empty when no pin is set.</summary>
    public static string NormalizePin(string? pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
            return string.Empty;

        var chars = pin.Where(Uri.IsHexDigit).ToArray();
        return new string(chars).ToUpperInvariant();
    }

    /// <summary>
    /// With a pin the presented certificate must match it (SHA-256 or SHA-1 thumbprint); without
    /// one the platform chain validation must have passed.
    /// </summary>
    public static bool ValidateCertificate(X509Certificate2? certificate, SslPolicyErrors errors, string? pinnedThumbprint)
    {
        var pin = NormalizePin(pinnedThumbprint);
        if (pin.Length == 0)
            return errors == SslPolicyErrors.None;

        if (certificate is null)
            return false;

        var sha256 = Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));
        var sha1 = Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA1));
        return string.Equals(pin, sha256, StringComparison.Ordinal)
            || string.Equals(pin, sha1, StringComparison.Ordinal);
    }

    public static HttpClientHandler CreateHttpHandler(string? pinnedThumbprint = null)
    {
        var handler = new HttpClientHandler();
        if (NormalizePin(pinnedThumbprint).Length > 0)
        {
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                ValidateCertificate(cert, errors, pinnedThumbprint);
        }

        return handler;
    }
}
