using System.Net.Http;
using System.Net.Sockets;
using BackupClient.Network;

namespace BackupClient.Core.Services;

/// <summary>
/// Güncelleme kontrolü istisnası ağ/güvenlik duvarı kaynaklı mı (sunucuya hiç ulaşılamadı) ayırır.
/// Sunucunun HTTP durum koduyla yanıt verdiği ve SSL/sertifika hataları bağlantı hatası sayılmaz.
/// </summary>
public static class UpdateCheckConnectivityClassifier
{
    public static bool IsConnectivityFailure(Exception ex)
    {
        if (UpdateSslFailureDetector.IsLikelySslOrCertificateFailure(ex))
            return false;
        return ClassifyOrNull(ex) is not null;
    }

    /// <summary>"dns", "refused", "timeout" or "network" for a connectivity failure, otherwise null.</summary>
    internal static string? ClassifyOrNull(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case SocketException se:
                    return se.SocketErrorCode switch
                    {
                        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "dns",
                        SocketError.ConnectionRefused => "refused",
                        SocketError.TimedOut => "timeout",
                        _ => "network"
                    };
                case TimeoutException:
                    return "timeout";
                case HttpRequestException hre when hre.StatusCode is null:
                    switch (hre.HttpRequestError)
                    {
                        case HttpRequestError.NameResolutionError:
                            return "dns";
                        case HttpRequestError.ConnectionError or HttpRequestError.ProxyTunnelError:
                            if (hre.InnerException is null)
                                return "network";
                            break;
                    }

                    break;
            }
        }

        return null;
    }
}
