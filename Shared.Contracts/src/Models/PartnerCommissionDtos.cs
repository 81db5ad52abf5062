/*
 * Read-only views of dealer commission records: a compact list row and a detail row that adds
 * rates, net amount, currency, payment time and notes. Both tie a commission to its dealer,
 * payment and license by Guid, and carry the commission status as a free string.
 */
using System;

namespace Shared.Contracts.Models
{
    /// <summary>
    /// List row; the rates, net amount and currency appear only on DealerCommissionDetailDto.
    /// </summary>
    public sealed class DealerCommissionListItemDto
    {
        public Guid    Id                                    { get; init; }
        public Guid    DealerId                              { get; init; }
        public string  DealerName        { get; init; } = string.Empty;
        public Guid    PaymentId                             { get; init; }
        public Guid    LicenseId                             { get; init; }
        public string? CustomerEmail    { get; init; }
        public string? CustomerCompany  { get; init; }
        public string  PackageCode      { get; init; } = string.Empty;
        public decimal GrossAmount                             { get; init; }
        public decimal CommissionAmount                        { get; init; }
        public DateTime EarnedAt                              { get; init; }
        public string  CommissionStatus { get; init; } = string.Empty;
    }

    /// <summary>
    /// Dealer komisyon (<c>deal_commissions</c>) kaydı.
    /// </summary>
    public sealed class DealerCommissionDetailDto
    {
        public Guid    Id                                    { get; init; }
        public Guid    DealerId                              { get; init; }
        public string  DealerName        { get; init; } = string.Empty;
        /// <summary><c>dealers.current_commission_rate</c> (0–100).</summary>
        public decimal DealerCurrentCommissionRate { get; init; }
        public Guid    PaymentId                             { get; init; }
        public Guid    LicenseId                             { get; init; }
        public string? LicenseKeySuffix { get; init; }
        public string  PackageCode      { get; init; } = string.Empty;
        public string  BillingPeriodType { get; init; } = string.Empty;
        public string? CustomerEmail    { get; init; }
        public decimal GrossAmount                             { get; init; }
        /// <summary>
        /// Held separately from DealerCurrentCommissionRate, so the rate recorded with this
        /// commission and the dealer's present rate can differ.
        /// </summary>
        public decimal SnapshotCommissionRate                  { get; init; }
        public decimal CommissionAmount                        { get; init; }
        /// <summary>
        /// The DTO does no arithmetic; NetAmount, GrossAmount and CommissionAmount are all supplied
        /// values.
        /// </summary>
        public decimal NetAmount                               { get; init; }
        public string  CurrencyCode     { get; init; } = string.Empty;
        public DateTime EarnedAt                              { get; init; }
        /// <summary>
        /// Nullable, unlike EarnedAt, so a commission can be listed without a payment time.
        /// </summary>
        public DateTime? PaidAt                               { get; init; }
        public string  CommissionStatus { get; init; } = string.Empty;
        public string? Note             { get; init; }
        public string? TransactionRef   { get; init; }
    }
}
