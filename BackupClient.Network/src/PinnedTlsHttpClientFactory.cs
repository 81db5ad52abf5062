using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Shared.Contracts;
using Shared.Contracts.Models;
using Shared.Contracts.Security;

namespace BackupClient.Network;

/// <summary>
/// HTTP client whose <see cref="HttpClientHandler"/> uses <see cref="TransportSecurity.CreateHttpHandler"/>
/// so HTTPS is encrypted and the server certificate matches the configured pin.
/// </summary>
public static class PinnedTlsHttpClientFactory
{
    private const string PinnedThumbprintEnvironmentVariable = "JALRIDEX_TLS_PINNED_THUMBPRINT";

    /// <summary>
    /// HTTP client for BackupServer, wrapped in a <see cref="ClientApiCredentialHandler"/>.
    /// </summary>
    public static HttpClient CreateHttpClient(
        ServerConnection server,
        TimeSpan? timeout = null,
        X509Certificate2? clientCertificate = null)
    {
        var inner = CreateHttpClientHandler(server, clientCertificate);
        // Timeout defaults to 30 seconds when none is given.
        return new HttpClient(new ClientApiCredentialHandler(inner))
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(30)
        };
    }

    public static HttpClientHandler CreateHttpClientHandler(
        ServerConnection server,
        X509Certificate2? clientCertificate = null)
    {
        var handler = TransportSecurity.CreateHttpHandler(ResolvePin(server));
        if (clientCertificate is not null)
        {
            handler.ClientCertificates.Add(clientCertificate);
            // Manual mode makes the handler present the added certificate instead of picking one
            // from the machine store.
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
        }

        return handler;
    }

    /// <summary>
    /// True when the normalized pin is SHA-256 (64 hex chars) or legacy SHA-1 (40 chars), after applying
    /// the <c>JALRIDEX_TLS_PINNED_THUMBPRINT</c> fallback when the connection row omits a pin.
    /// </summary>
    public static bool TryGetTrustedThumbprintForBackupServer(ServerConnection server, out string normalizedThumbprint)
    {
        normalizedThumbprint = TransportSecurity.NormalizePin(ResolvePin(server));
        var len = normalizedThumbprint.Length;
        // Only the length of the normalized pin is checked: 40 characters for SHA-1, 64 for
        // SHA-256.
        return len == 40 || len == 64;
    }

    /// <summary>
    /// Port for typical HTTPS URLs (canonical server): TLS API uses <see cref="ServerConnection.Port"/> as the
    /// listen port (fallback 6443); otherwise <c>Port + 1</c> clamped (fallback base 6442).
    /// </summary>
    public static int ResolveTypicalHttpsPortForBackupServer(ServerConnection server)
    {
        if (server.UseTls)
        {
            if (server.Port <= 0)
            {
                return JalriDexEnvironment.ApiHttpsListenPort;
            }

            return JalriDexEnvironment.NormalizeBackupApiListenPort(server.Port, useTls: true);
        }

        // Non-TLS connections expect HTTPS one port above the stored one: port 8080 gives 8081,
        // and a zero or negative port falls back to 6442, giving 6443. The clamp keeps 65535 from
        // becoming 65536.
        return Math.Clamp((server.Port > 0 ? server.Port : JalriDexEnvironment.ApiHttpListenPort) + 1, 1, 65535);
    }

    private static string? ResolvePin(ServerConnection server)
    {
        // A blank or whitespace thumbprint on the connection counts as missing, so the environment
        // variable decides the pin; if that is unset too, the pin passed on is null.
        return string.IsNullOrWhiteSpace(server.TlsCertificateThumbprint)
            ? Environment.GetEnvironmentVariable(PinnedThumbprintEnvironmentVariable)
            : server.TlsCertificateThumbprint;
    }
}
