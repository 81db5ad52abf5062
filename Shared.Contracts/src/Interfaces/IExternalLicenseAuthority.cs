using Shared.Contracts.Models;

namespace Shared.Contracts.Interfaces;

/// <summary>
/// Pazar yeri lisansı doğrulama kaynağı. Satın alma daha Dalvino backup platformu dışında
/// gerçekleştiyse bu arayüzün uygulanması gerekir.
/// </summary>
public interface IExternalLicenseAuthority
{
    /// <summary>Control Center/standalone yerine paketlenmiş dış otorite devrede mi?</summary>
    bool IsManaged { get; }

    /// <param name="online">Dış provider cihaz lisansı key'i gerektiriyorsa çevrimdişte işlem yapma.</param>
    Task<LicenseValidationResponse> ValidateAsync(bool online, CancellationToken ct = default);
}
