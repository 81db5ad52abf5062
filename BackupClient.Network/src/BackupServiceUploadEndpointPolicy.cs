using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Authentication;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.Network;

/// <summary>
/// Backup hizmet yükleme uç noktaları — birincil sunucu ve <c>ApiEndpoints</c> kullanılır.
/// SSL/protokol uyuşmazlığı görülen uç noktalar bu oturum için engellenir.
/// </summary>
public static class BackupServiceUploadEndpointPolicy
{
    /// <summary>
    /// Used as a concurrent set, where only the keys matter. Keys compare case-insensitively, but
    /// scheme and port are part of the key, so http and https on the same host are blocked
    /// separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Blocked = new(StringComparer.OrdinalIgnoreCase);

    public static string ConnectionKey(ServerConnection s)
        => $"{(s.UseTls ? "https" : "http")}://{s.Host.Trim()}:{s.Port}";

    public static bool IsBlocked(ServerConnection s) => Blocked.ContainsKey(ConnectionKey(s));

    public static void Block(ServerConnection s) => Blocked.TryAdd(ConnectionKey(s), 0);

    public static bool IsSslOrProtocolMismatch(Exception ex)
    {
        // Walks the whole inner-exception chain, because TLS failures usually arrive wrapped
        // inside HttpRequestException. The first match anywhere returns true.
        for (Exception? x = ex; x != null; x = x.InnerException)
        {
            if (x is AuthenticationException)
                return true;
            var m = x.Message ?? string.Empty;
            if (m.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || m.Contains("TLS", StringComparison.OrdinalIgnoreCase)
                || m.Contains("handshake", StringComparison.OrdinalIgnoreCase)
                || m.Contains("wrong version", StringComparison.OrdinalIgnoreCase)
                || m.Contains("decryption", StringComparison.OrdinalIgnoreCase)
                || m.Contains("unexpected packet", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>SSL dışı ağ hataları: iptal/zaman aşımı, bağlantı sıfırlanması veya HTTP istek hatası.</summary>
    public static bool IsLikelyNetworkTimeoutOrReset(Exception ex)
    {
        // This also covers HttpClient timeouts, since TaskCanceledException derives from
        // OperationCanceledException.
        if (ex is OperationCanceledException)
            return true;
        // Only the outer exception is inspected here, unlike the chain walk above.
        if (ex is IOException io)
        {
            var m = io.Message ?? string.Empty;
            if (m.Contains("reset", StringComparison.OrdinalIgnoreCase)
                || m.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Any HttpRequestException qualifies, including one wrapping a TLS failure, so the same
        // exception can satisfy both classifiers.
        return ex is HttpRequestException;
    }

    /// <summary>
    /// Sıra: birincil kayıt, ardından etkin <c>ApiEndpoints</c> (port verilmemişse 6443).
    /// Engellenmiş ve yinelenen uç noktalar atlanır.
    /// </summary>
    public static IEnumerable<ServerConnection> BuildUploadCandidates(
        ServerConnection primary,
        IEnumerable<ApiEndpointServer>? apiEndpoints)
    {
        var list = new List<ServerConnection>();
        void Add(ServerConnection item)
        {
            // Entries without a host or with a non-positive port are dropped, and so are blocked
            // ones.
            if (string.IsNullOrWhiteSpace(item.Host) || item.Port <= 0) return;
            if (IsBlocked(item)) return;
            // Host matching ignores case, so the first occurrence wins and keeps its Name.
            if (list.Any(x => string.Equals(x.Host, item.Host, StringComparison.OrdinalIgnoreCase)
                              && x.Port == item.Port
                              && x.UseTls == item.UseTls))
                return;
            list.Add(item);
        }

        // The primary goes first so it is tried first. If it is blocked or incomplete, the list
        // holds only alternates, or nothing at all.
        Add(primary);

        if (apiEndpoints != null)
        {
            foreach (var e in apiEndpoints)
            {
                if (!e.IsEnabled || string.IsNullOrWhiteSpace(e.Host)) continue;
                // Alternates reuse the primary's certificate settings and fall back to its Name. A
                // missing port becomes the environment's HTTPS listen port.
                Add(new ServerConnection
                {
                    Name = string.IsNullOrWhiteSpace(e.Name) ? primary.Name : e.Name.Trim(),
                    Host = e.Host.Trim(),
                    Port = e.Port > 0 ? e.Port : JalriDexEnvironment.ApiHttpsListenPort,
                    UseTls = e.UseTls,
                    CertificatePath = primary.CertificatePath,
                    CertificatePassword = primary.CertificatePassword,
                    BackupDestination = BackupDestinationType.LocalDisk
                });
            }
        }

        return list;
    }
}
