/*
 * License records and the request/response shapes for validating, activating, deactivating and
 * recovering a license, plus a locally cached copy with its next validation time and token.
 * LicenseInfo adds three checks: a feature-bit test on Features, an active test combining Status
 * and ExpiryDate, and a remaining-days count. The validation, activation and deactivation requests
 * mark LicenseKey and ClientId as required, so object initialisers must set both.
 */
using System;

namespace Shared.Contracts.Models
{
    public sealed class LicenseInfo
    {
        public string? LicenseNumber { get; set; }
        public int? LicenseSerialNo { get; set; }
        public required string LicenseKey { get; set; }
        public LicenseType Type { get; set; }
        public LicenseStatus Status { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int? MaxClients { get; set; }
        public long? MaxStorageGb { get; set; }
        public long Features { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerEmail { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// True when any bit of the given flag is set in Features. Example: Features 5 (binary 101)
        /// with a flag value of 4 gives 5 &amp; 4 = 4, so true; a flag value of 2 gives 0, so
        /// false. A combined flag passes if any one of its bits is present.
        /// </summary>
        public bool HasFeature(LicenseFeature feature) => (Features & (long)feature) != 0;

        /// <summary>Lisansın aktif olup olmadığını kontrol eder: <see cref="Status"/> Active olmalı ve son kullanma tarihi geçmemiş.</summary>
        public bool IsActive()
        {
            if (Status != LicenseStatus.Active)
                return false;
            // A null ExpiryDate never expires. A set expiry is compared to DateTime.UtcNow
            // whatever its Kind, and the license stays active up to the exact expiry instant.
            if (ExpiryDate.HasValue && ExpiryDate.Value < DateTime.UtcNow)
                return false;
            return true;
        }

        /// <summary>Lisansın kalan gün sayısı.</summary>
        public int? GetRemainingDays()
        {
            // No expiry gives null rather than a large number, so null stands for no limit.
            if (!ExpiryDate.HasValue) return null;
            var remaining = ExpiryDate.Value - DateTime.UtcNow;
            // TimeSpan.Days truncates toward zero, and a past expiry is clamped to 0. Example: 2
            // days 20 hours left gives 2; 5 hours left gives 0 while IsActive still returns true.
            return remaining.Days > 0 ? remaining.Days : 0;
        }
    }

    public sealed class LicenseValidationRequest
    {
        public required string LicenseKey { get; set; }
        public required string ClientId { get; set; }
        public string? ClientName { get; set; }
        public string? ClientVersion { get; set; }
        public string? OperatingSystem { get; set; }
    }

    public sealed class LicenseValidationResponse
    {
        public bool IsValid { get; set; }
        public LicenseInfo? License { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ErrorCode { get; set; }
        public DateTime? NextValidationDate { get; set; }
        public string? ValidationToken { get; set; }
        public DateTime? TokenExpiryDate { get; set; }
    }

    public sealed class LicenseActivationRequest
    {
        public required string LicenseKey { get; set; }
        public required string ClientId { get; set; }
        public string? ClientName { get; set; }
        public string? CustomerEmail { get; set; }
    }

    public sealed class LicenseActivationResponse
    {
        public bool IsSuccess { get; set; }
        public LicenseInfo? License { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ErrorCode { get; set; }
    }

    public sealed class LicenseDeactivateRequest
    {
        public required string LicenseKey { get; set; }
        public required string ClientId { get; set; }
        public string? Reason { get; set; }
        public bool RequireActiveClientBinding { get; set; }
    }

    public sealed class LicenseDeactivateResponse
    {
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ErrorCode { get; set; }
    }

    public sealed class LicenseRecoveryRequest
    {
        public required string Email { get; set; }
    }

    public sealed class LicenseRecoveryResponse
    {
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ErrorCode { get; set; }
    }

    public sealed class LocalLicenseInfo
    {
        public required string LicenseKey { get; set; }
        public LicenseInfo? License { get; set; }
        /// <summary>
        /// LastValidationDate and NextValidationDate are non-nullable, unlike the token expiry
        /// beside them.
        /// </summary>
        public DateTime LastValidationDate { get; set; }
        public DateTime NextValidationDate { get; set; }
        public string? ValidationToken { get; set; }
        public DateTime? TokenExpiryDate { get; set; }
        public required string ClientId { get; set; }
    }
}
