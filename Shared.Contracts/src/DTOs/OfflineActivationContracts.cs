using System.Text.Json.Serialization;

namespace Shared.Contracts.DTOs;

/// <summary>Wire format: Ed25519-signed activation bundle.</summary>
public sealed class OfflineActivationPayload
{
    /// <summary>SHA-256(lisans anahtarı). Ham düz metin lisans anahtarı içermez.</summary>
    public string LicenseKeyHash { get; set; } = "";
    /// <summary>
    /// Signed together with the other fields, so changing any field or its serialized form breaks
    /// signature checks.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public string DealerId { get; set; } = "";
    public string PackageCode { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public int ClientLimit { get; set; }
    /// <summary>
    /// Decimal here, while the control-plane DTOs carry storage limits as int.
    /// </summary>
    public decimal StorageLimitGb { get; set; }
    public bool MirrorEnabled { get; set; }
    public bool CloudEnabled { get; set; }
    public string BrandingPackageId { get; set; } = "";
    /// <summary>
    /// Left out of the JSON when null, so the unsigned payload serializes without a Signature key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Signature { get; set; }
}

/// <summary>Client sends both the payload fields and Ed25519 detached signature (Base64).</summary>
public sealed class OfflineActivationWirePackage
{
    /// <summary>
    /// The signature travels next to Fields in SignatureBase64.
    /// </summary>
    public OfflineActivationPayload Fields { get; set; } = new();
    public string SignatureBase64 { get; set; } = "";
}
