/*
 * Sends the pinned TLS thumbprint of a backup API server to the Remote Agent so the agent can
 * trust that server. It acts only for a server-type destination that has a host and a known
 * thumbprint. It sends the trimmed host and the resolved HTTPS port through the agent client, then
 * logs the outcome. A refusal from the agent, or any exception from the send (cancellation
 * included), is only logged and never reaches the caller, so the call is best effort.
 */
using BackupClient.Network;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

/// <summary>
/// Yedek API sunucusu için onaylanmış TLS parmak izini Remote Agent'a iletir.
/// </summary>
public static class SqlClientTlsTrustPublisher
{
    public static async Task TryPushToAgentAsync(
        SqlClientAgentClient client,
        ServerConnection? backupApiServer,
        ILogger? logger,
        CancellationToken ct)
    {
        if (backupApiServer is null || string.IsNullOrWhiteSpace(backupApiServer.Host))
        {
            return;
        }

        // Trust is pushed only for backup API server destinations (the enum's zero value); other
        // destination types leave the agent unchanged.
        if (backupApiServer.BackupDestination != BackupDestinationType.Server)
        {
            return;
        }

        // With no pinned thumbprint or downloaded certificate for the host, nothing is sent; this
        // is logged at Debug level only.
        if (!PinnedTlsHttpClientFactory.TryGetTrustedThumbprintForBackupServer(backupApiServer, out var tp))
        {
            logger?.Debug(
                "TLS güveni ajana gönderilmedi: {Host} için parmak izi/indirilmiş .cer yok (Ayarlar → sertifika veya senkron sonrası pin).",
                backupApiServer.Host);
            return;
        }

        // The list always holds exactly one entry: the trimmed destination host.
        var hosts = new List<string> { backupApiServer.Host.Trim() };
        var resolvedTlsPort = PinnedTlsHttpClientFactory.ResolveTypicalHttpsPortForBackupServer(backupApiServer);

        try
        {
            // A false result carries the agent's message, which is logged at Debug; only success
            // is logged at Information.
            var (ok, message) =
                await client.PushBackupServerTlsTrustAsync(hosts, resolvedTlsPort, tp, ct).ConfigureAwait(false);
            if (ok)
            {
                logger?.Information(
                    "Remote Agent’a yedek API TLS güveni yazıldı: hostlar={Hosts}, tlsPort={TlsPort}, thumbprint={Tp}",
                    string.Join(",", hosts),
                    resolvedTlsPort,
                    tp);
            }
            else
            {
                logger?.Debug("Remote Agent TLS güveni yazılamadı: {Err}", message);
            }
        }
        catch (Exception ex)
        {
            logger?.Debug(ex, "Remote Agent TLS güveni gönderiminde hata");
        }
    }
}
