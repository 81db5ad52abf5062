/*
 * Completes offline activation after the payload signature has been checked elsewhere. It checks
 * that the key and client id are non-empty, hands the payload to LicenseService, then builds and
 * caches a license profile from payload fields plus fixed defaults. Every exception is logged and
 * returned as (false, message), so callers never see a throw. Success returns (true, null).
 */
using BackupClient.Core.Services;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;

namespace BackupClient.Core.Installation;

/// <summary>
/// İmzalı offline payload doğrulandıktan sonra ClientLicense / ClientLicenseProfile önbellekleri hazırlar (sunucu activate-client yok).
/// </summary>
public static class OfflineClientActivation
{
    public static async Task<(bool Success, string? Error)> TryCompleteAfterSignatureVerifiedAsync(
        OfflineActivationPayload payload,
        string packageDirectory,
        string licenseKeyPlain,
        string clientId,
        LicenseService licenseService,
        LicenseProfileClientService profileService,
        Serilog.ILogger logger,
        CancellationToken ct = default)
    {
        try
        {
            // A null key or client id throws NullReferenceException here. It is caught below and
            // returned as a failure with that exception's message.
            var k = licenseKeyPlain.Trim();
            var c = clientId.Trim();
            if (k.Length == 0 || c.Length == 0)
                return (false, "LicenseOrClientEmpty");

            var branding = ClientBrandingDto.CreateDefault();

            // The license is applied before the profile is built. If applying throws, no profile
            // cache is written.
            await licenseService.ApplyOfflineActivationPayloadAsync(payload, k, c, ct).ConfigureAwait(false);

            var profile = BuildLicenseProfile(payload, k, branding);
            profileService.PersistProfileCacheBestEffort(profile);

            logger.Information(
                "[Installer.License.OfflineActivation] completed dealer={Dealer}",
                payload.DealerId);

            return (true, null);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "[Installer.License.OfflineActivation] failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Derives the cached profile from the payload. Usage counters start at zero, beta flags are
    /// off, both update channels are "stable", and the dealer id stays null unless it parses as a
    /// Guid.
    /// </summary>
    private static ClientLicenseProfileDto BuildLicenseProfile(
        OfflineActivationPayload payload,
        string licenseKey,
        ClientBrandingDto branding)
    {
        // A single UTC read is used for the license start date.
        var now = DateTime.UtcNow;
        // ClientLimit is raised to at least 1. StorageLimitGb is rounded up and capped at
        // int.MaxValue, and zero or negative becomes null (no limit).
        return new ClientLicenseProfileDto
        {
            LicenseKey = licenseKey,
            // Bayi kimliği payload'da dize olarak gelir; Guid olarak çözümlenemezse null kalır.
            DealerId = System.Guid.TryParse((payload.DealerId ?? string.Empty).Trim(), out var dealerGuid)
                ? dealerGuid
                : null,
            CustomerId = null,
            PackageCode = string.IsNullOrWhiteSpace(payload.PackageCode) ? null : payload.PackageCode.Trim(),
            BrandingPackageId = "jalridex",
            IsOfflineActivated = true,
            BrandingProfile = branding,
            EnabledModules = new List<LicenseModuleProfileDto>
            {
                new()
                {
                    // Two module entries, "mirror" and "cloud", carry the same payload flags as
                    // IsMirrorEnabled and IsCloudEnabled below. Neither has a limit value.
                    ModuleCode = "mirror",
                    IsEnabled = payload.MirrorEnabled,
                    LimitValue = null
                },
                new()
                {
                    ModuleCode = "cloud",
                    IsEnabled = payload.CloudEnabled,
                    LimitValue = null
                }
            },
            ClientLimit = Math.Max(1, payload.ClientLimit),
            StorageLimitGb = payload.StorageLimitGb > 0
                ? (int?)Math.Min(int.MaxValue, Math.Ceiling((double)payload.StorageLimitGb))
                : null,
            MirrorLimitGb = null,
            CloudLimitGb = null,
            UsedClientCount = 0,
            UsedStorageGb = 0,
            UsedMirrorGb = 0,
            StoredUpdateChannel = "stable",
            ResolvedUpdateFeed = "stable",
            AdminBetaEnabled = false,
            UserBetaOptIn = false,
            EffectiveBetaEnabled = false,
            LicenseStartDate = now,
            LicenseEndDate = payload.ExpiresAtUtc,
            LicenseStatus = LicenseStatus.Active,
            IsMirrorEnabled = payload.MirrorEnabled,
            IsCloudEnabled = payload.CloudEnabled
        };
    }
}
