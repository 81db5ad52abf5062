using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Shared.Contracts.Models;

namespace BackupClient.Network;

/// <summary>
/// Gerçek dosya yüklemeden önce hedef uç noktanın <c>/api/update/status</c> isteğine başarılı yanıt verdiğini doğrular.
/// SSL hatası yalnız bu oturumda bu endpoint'e kullanılmayacak şekilde işaretlenir; başka portlar denenebilir.
/// </summary>
public static class BackupServiceEndpointPreflight
{
    /// <returns>true = başarılı HTTP yanıtı; false = başarısız yanıt, SSL veya bağlantı hatası.</returns>
    public static async Task<bool> TryProbeAsync(
        ServerConnection server,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The scheme must match the server's TLS setting; a mismatch surfaces as the SSL errors
        // handled below.
        var scheme = server.UseTls ? "https" : "http";
        var url = $"{scheme}://{server.Host}:{server.Port}/api/update/status";
        var handler = PinnedTlsHttpClientFactory.CreateHttpClientHandler(server);
        using var http = new HttpClient(handler) { Timeout = timeout };
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels the probe after the timeout even if the caller's token
            // never fires.
            linked.CancelAfter(timeout);
            // ResponseHeadersRead returns once headers arrive, so the status body is never
            // downloaded.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Only SSL/protocol mismatches block the endpoint; timeouts and refused connections
            // stay retryable.
            if (BackupServiceUploadEndpointPolicy.IsSslOrProtocolMismatch(ex))
                BackupServiceUploadEndpointPolicy.Block(server);
            return false;
        }
    }
}
