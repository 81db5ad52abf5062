/*
 * Holds data only: every member is a settable property, so it keeps whatever values the server
 * reply or the disk cache put in. It sets configured limits beside current usage, and the beta
 * flags beside their effective result.
 */
namespace Shared.Contracts.DTOs;

/// <summary>
/// Licence profile the server returns for a client licence key (limits, modules, branding and
/// update channel); also cached on disk for offline start.
/// </summary>
public sealed class ClientLicenseProfileDto
{
    /// <summary>
    /// The full key and its masked form can both be set, so a saved copy may hold the raw key.
    /// </summary>
    public string? LicenseKey { get; set; }
    public string? LicenseKeyMasked { get; set; }
    public Guid? DealerId { get; set; }
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? PackageCode { get; set; }
    public string? BrandingPackageId { get; set; }
    public bool IsOfflineActivated { get; set; }
    public ClientBrandingDto? BrandingProfile { get; set; }
    public List<LicenseModuleProfileDto>? EnabledModules { get; set; }
    /// <summary>
    /// Unlike the gigabyte limits below, this is not nullable, so a reply without it reads as 0.
    /// </summary>
    public int ClientLimit { get; set; }
    public int? StorageLimitGb { get; set; }
    public int? MirrorLimitGb { get; set; }
    public int? CloudLimitGb { get; set; }
    public int UsedClientCount { get; set; }
    public double UsedStorageGb { get; set; }
    public double UsedMirrorGb { get; set; }
    public string? StoredUpdateChannel { get; set; }
    public string? ResolvedUpdateFeed { get; set; }
    public bool AdminBetaEnabled { get; set; }
    public bool UserBetaOptIn { get; set; }
    public bool EffectiveBetaEnabled { get; set; }
    /// <summary>
    /// This is not nullable, so an unset start date reads as DateTime.MinValue.
    /// </summary>
    public DateTime LicenseStartDate { get; set; }
    public DateTime? LicenseEndDate { get; set; }
    public Models.LicenseStatus LicenseStatus { get; set; }
    public bool IsMirrorEnabled { get; set; }
    public bool IsCloudEnabled { get; set; }
    public string? PublicBaseUrl { get; set; }
    public string? BackupDefaultHost { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? UpdateBaseUrl { get; set; }
}
