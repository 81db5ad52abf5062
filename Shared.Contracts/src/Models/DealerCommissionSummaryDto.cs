namespace Shared.Contracts.Models;

/// <summary>Komisyon özet kartları: PG <c>payment_details</c> (core.payments) ile katmanlı dealer bakiyesi birlikte kullanılır.</summary>
public sealed class DealerCommissionSummaryDto
{
    /// <summary>Muhasebe: katalog/indirim sonrası kayıt ciro toplamı.</summary>
    public decimal TotalSales { get; init; }

    /// <summary>
    /// The summary's totals are supplied as given; nothing here checks that paid plus pending adds
    /// up to the total.
    /// </summary>
    public decimal TotalCommission { get; init; }

    public decimal PaidCommission { get; init; }

    public decimal PendingCommission { get; init; }

    public decimal TotalCostAmount { get; init; }

    public decimal TotalDealerProfit { get; init; }

    public decimal FinanceTotalSalesDebt { get; init; }

    public decimal FinanceTotalCollections { get; init; }

    /// <summary>
    /// Raporlama/panel ile aynı: <b>negatif</b> net dealer bakiyesi borçtur (&lt; 0).
    /// Bakiye ≥ 0 iken 0.
    /// </summary>
    public decimal FinanceOutstandingDebt { get; init; }
}
