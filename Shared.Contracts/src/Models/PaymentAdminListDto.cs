/*
 * Admin list row for one payment. It brings together the license, package, billing period, dealer,
 * customer label, cost and profit, dealer balance before and after, payment status and a link to
 * its commission row.
 */
using System;

namespace Shared.Contracts.Models
{
    public sealed class PaymentAdminListDto
    {
        public Guid Id { get; init; }

        public Guid LicenseId { get; init; }

        public string LicenseKey { get; init; } = "";

        public string PackageCode { get; init; } = "";

        public string BillingPeriodType { get; init; } = "";

        public string CurrencyCode { get; init; } = "";

        public string? DealerName { get; init; }

        /// <summary>
        /// <c>customers.email</c> (<c>core.licenses.customer_id</c>); e-posta yok ise lisans numarası, sonra etiket.
        /// </summary>
        public string? CustomerLabel { get; init; }

        public decimal GrossAmount { get; init; }

        /// <summary>
        /// Cost, profit and both balance fields are nullable, so a payment can be listed without
        /// any dealer figures.
        /// </summary>
        public decimal? CostAmount { get; init; }

        public decimal? DealerProfitAmount { get; init; }

        public decimal? DealerBalanceBefore { get; init; }

        public decimal? DealerBalanceAfter { get; init; }

        public string PaymentStatus { get; init; } = "";

        public DateTime? PaidAt { get; init; }

        public string? TransactionRef { get; init; }

        /// <summary>
        /// <c>core.deal_commissions</c> satırı (1:1).
        /// </summary>
        public Guid? CommissionRowId { get; init; }
    }
}
