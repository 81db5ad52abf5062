using Shared.Contracts.Enums;
using System.Text.Json.Serialization;

namespace Shared.Contracts.DTOs;

/// <summary>VPS admin: TLS leaf public part for client <c>ClientTlsCertificatePin</c> (not the PFX private key).</summary>
public sealed class ServerCertificateInfoResponse
{
    /// <summary>
    /// False when no certificate could be read; the other string fields then stay empty and
    /// NotAfterUtc stays null.
    /// </summary>
    public bool Found { get; set; }
    public string Thumbprint { get; set; } = string.Empty;
    /// <summary>Lowercase hex SHA256 of DER-encoded certificate.</summary>
    public string Sha256Fingerprint { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public DateTime? NotAfterUtc { get; set; }
    /// <summary>Standard Base64 of DER (no private key).</summary>
    public string PublicCertificateBase64 { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Written by the installer after activation; carries only the masked key, never the raw licence
/// key.
/// </summary>
public sealed class InstallerLicenseManifest
{
    /// <summary>Ops / support identifier; do not use as customer secret.</summary>
    public string LicenseKeyMasked { get; set; } = "";
    /// <summary>Canonical lowercase id (path-safe); installer copies only for this manifest id.</summary>
    public string BrandingPackageId { get; set; } = "default";
    /// <summary>
    /// Null when the licence has no dealer; kept as a string here, unlike the Guid DealerId on
    /// BrandingDto.
    /// </summary>
    public string? DealerId { get; set; }
    public DateTime ActivatedAtUtc { get; set; }
    public bool IsOfflineActivated { get; set; }
}

/// <summary>
/// Sealed branding manifest; every field except BrandingPackageId may be absent, so readers must
/// handle nulls.
/// </summary>
public sealed class InstallerSealedBrandingManifest
{
    /// <summary>16 hex SHA256(UTF8(anahtar)); brand.json içindeki ile aynı algoritma ile karşılaştırılır.</summary>
    public string? LicenseKeyHashPrefix16 { get; set; }
    /// <summary>Paketlenmiş istemci marka paketi tanımlayıcısı; path-safe ASCII.</summary>
    public string BrandingPackageId { get; set; } = "default";
    public string? DealerId { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public bool IsOfflineActivated { get; set; }
}

/// <summary>Manifest <c>license.json</c> içine <see cref="BrandingDto"/> ile karışmayan sınırlı şema (PascalCase C# + camelCase JSON).</summary>
public sealed class InstallerProgramDataLicenseJson
{
    /// <summary>
    /// Property names are pinned to camelCase so the file stays readable whatever naming policy the
    /// serializer is given.
    /// </summary>
    [JsonPropertyName("isActivated")]
    public bool IsActivated { get; set; }

    /// <summary>
    /// Holds the raw key next to the masked form, so this file must not be exposed where only the
    /// masked form is meant to appear.
    /// </summary>
    [JsonPropertyName("licenseKey")]
    public string? LicenseKey { get; set; }

    [JsonPropertyName("licenseKeyMasked")]
    public string? LicenseKeyMasked { get; set; }

    [JsonPropertyName("dealerId")]
    public string? DealerId { get; set; }

    [JsonPropertyName("brandingPackageId")]
    public string? BrandingPackageId { get; set; }

    [JsonPropertyName("customerName")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("packageCode")]
    public string? PackageCode { get; set; }

    [JsonPropertyName("isOfflineActivated")]
    public bool IsOfflineActivated { get; set; }

    [JsonPropertyName("activatedAtUtc")]
    public DateTime? ActivatedAtUtc { get; set; }

    [JsonPropertyName("publicBaseUrl")]
    public string? PublicBaseUrl { get; set; }

    [JsonPropertyName("updateBaseUrl")]
    public string? UpdateBaseUrl { get; set; }

    [JsonPropertyName("licenseKeyHashPrefix16")]
    public string? LicenseKeyHashPrefix16 { get; set; }

    /// <summary>
    /// Nullable so an absent limit stays distinct from an explicit zero.
    /// </summary>
    [JsonPropertyName("clientLimit")]
    public int? ClientLimit { get; set; }

    [JsonPropertyName("storageLimitGb")]
    public int? StorageLimitGb { get; set; }

    /// <summary>Installer Control Center <c>config.json</c> ile birleşik fingerprint spine (#186).</summary>
    [JsonPropertyName("controlCenterClientId")]
    public string? ControlCenterClientId { get; set; }

    /// <summary>Control Center kimlik bağlantısı (#200); viewer yalnızca yazınca gösterir.</summary>
    [JsonPropertyName("customerId")]
    public string? CustomerId { get; set; }
}

/// <summary>Istemcinin sunucu izinleri altindaki gorunum; customer/limit sayilarini istemci tahmin etmez.</summary>
public sealed class ClientLimitSummaryDto
{
    /// <summary>
    /// Taken from the server as is; when IsUnlimited is true this number should not be used as a
    /// cap.
    /// </summary>
    public int ClientLimit { get; set; }
    public bool IsUnlimited { get; set; }
    public int ConnectedClientCount { get; set; }
    public int ActiveClientCount { get; set; }
    public int QueuedJobCount { get; set; }
    /// <summary>
    /// Computed by the server; the client shows this flag instead of comparing the counts itself.
    /// </summary>
    public bool IsLimitReached { get; set; }
}

/// <summary>
/// Asks the server for a concurrency slot for one job; JobId is the key later used to release or
/// touch the slot.
/// </summary>
public sealed class ClientConcurrencyReserveRequest
{
    public required string LicenseKey { get; set; }
    public required string ClientAgentId { get; set; }
    public required Guid JobId { get; set; }
    public required string JobType { get; set; }
}

public sealed class ClientConcurrencyReserveResponse
{
    public bool Allowed { get; set; }
    /// <summary>
    /// Defaults to true so a response without this field still expects a release call for the job.
    /// </summary>
    public bool RequiresServerTracking { get; set; } = true;
    public Guid JobId { get; set; }
    public string? ErrorCode { get; set; }
    public string? UserMessage { get; set; }
    public string? TechnicalDetail { get; set; }
    public string? Suggestion { get; set; }
}

/// <summary>
/// Frees the slot reserved under JobId; Cancelled and Failed record how the job ended.
/// </summary>
public sealed class ClientConcurrencyReleaseRequest
{
    public required Guid JobId { get; set; }
    public bool Cancelled { get; set; }
    public bool Failed { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Keep-alive for a reservation that is still held, matched by JobId.
/// </summary>
public sealed class ClientConcurrencyTouchRequest
{
    public required Guid JobId { get; set; }
}
