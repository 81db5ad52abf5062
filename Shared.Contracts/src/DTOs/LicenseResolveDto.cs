namespace Shared.Contracts.DTOs;

/// <summary>
/// Reply of <c>POST api/public/resolve-license</c>: the licence identity the installer needs before
/// it installs. An invalid licence comes back with IsValid false and the error fields set.
/// </summary>
public sealed class LicenseResolveDto
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public string? LicenseKeyMasked { get; set; }
    public string? BrandingPackageId { get; set; }
    public string? DealerId { get; set; }
    public BrandingDto? Dealer { get; set; }
    public string? CustomerName { get; set; }
    public string? PackageCode { get; set; }
    public PublicControlPlaneLicenseLimitsDto? Limits { get; set; }
    public string? PublicBaseUrl { get; set; }
    public string? UpdateBaseUrl { get; set; }
}
