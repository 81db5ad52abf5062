using System;
using System.Collections.Concurrent;
using Shared.Contracts.DTOs;

namespace BackupClient.Network;

/// <summary>
/// Aynı API kökü için sunucu sertifika bilgisini oturum boyunca bellekte tutar;
/// ağ gecikmesini azaltır.
/// </summary>
public static class ServerCertificateInfoSessionCache
{
    private static readonly ConcurrentDictionary<string, ServerCertificateInfoResponse> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static string NormalizeBase(string baseUrl) =>
        (baseUrl ?? string.Empty).Trim().TrimEnd('/');

    public static bool TryGet(string baseUrl, out ServerCertificateInfoResponse response)
    {
        if (Cache.TryGetValue(NormalizeBase(baseUrl), out var c))
        {
            response = c;
            return true;
        }

        response = null!;
        return false;
    }

    /// <summary>Sertifika bilgisi başarılı alındıktan sonra çağrılır.</summary>
    public static void RememberIfSuccess(string baseUrl, ServerCertificateInfoResponse? payload)
    {
        // Only found results are cached. A null or not-found payload leaves any earlier entry
        // untouched, so the next lookup goes to the network again.
        if (payload == null || !payload.Found)
            return;

        var key = NormalizeBase(baseUrl);
        // Null, blank or slash-only URLs normalize to empty and are never stored.
        if (string.IsNullOrEmpty(key))
            return;

        Cache[key] = payload;
    }

    /// <summary>Tam sıfırlama (ör. çıkış) — normalde çağrı gerekmez.</summary>
    public static void Clear() => Cache.Clear();
}
