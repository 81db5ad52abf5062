/*
 * Decides whether a failed update check was most likely caused by SSL, TLS or certificate
 * validation, so that UserMessageTr can be shown instead of a generic error. It walks the
 * exception and each of its inner exceptions, and returns true at the first one that matches
 * either by type or by keywords in its message. A null exception, or a chain with no match, gives
 * false.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;

namespace BackupClient.Network;

/// <summary>
/// Güncelleme denetimi istisna zincirinde SSL/sertifika/HTTPS zarfı ipuçları (yerelleştirilmiş yüzey mesajı için).
/// </summary>
public static class UpdateSslFailureDetector
{
    public const string UserMessageTr = "Güncelleme kontrolü yapılamadı. SSL/TLS sertifika doğrulaması başarısız.";

    public static bool IsLikelySslOrCertificateFailure(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is AuthenticationException)
                return true;

            if (e is HttpRequestException httpEx)
            {
                // SecureConnectionError identifies TLS handshake failures without relying on
                // message text.
                if (httpEx.HttpRequestError == HttpRequestError.SecureConnectionError)
                    return true;

                var msg = httpEx.Message ?? string.Empty;
                // The case-insensitive keywords include the Turkish "sertifika" so localized
                // messages are also recognized.
                if (msg.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("TLS", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("sertifika", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("authentication", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // An IOException counts only when its message mentions authentication.
            if (e is IOException ioEx && ioEx.Message.Contains("authentication", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
