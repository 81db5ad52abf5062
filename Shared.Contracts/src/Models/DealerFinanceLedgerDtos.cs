using System;

namespace Shared.Contracts.Models;

/// <summary>Depolanan net bakiye (<c>dealers.current_balance_eur</c>) + raporlama formüllerinden koleksiyon/borç.</summary>
public sealed class DealerFinanceSummaryDto
{
    /// <summary>
    /// Defaults to empty rather than to a currency, unlike the dashboard summary.
    /// </summary>
    public string CurrencyCode { get; init; } = "";

    public decimal TotalSalesAmount { get; init; }

    /// <summary>Tahsil + bakiye iadesi / komisyon düzeltmesi.</summary>
    public decimal TotalCollections { get; init; }

    /// <summary>Positive = dealer debt.</summary>
    public decimal OutstandingDebt { get; init; }

    /// <summary>Kökten <c>dealers.current_balance_eur</c>; negatif değer dealer borçludur.</summary>
    public decimal StoredNetDebt { get; init; }
}

public sealed class DealerBalanceLedgerListItemDto
{
    public Guid Id { get; init; }

    public DateTime CreatedAt { get; init; }

    /// <summary>debit | credit</summary>
    public string Direction { get; init; } = "";

    public decimal Amount { get; init; }

    public decimal BalanceBefore { get; init; }

    /// <summary>
    /// Kept as stored, so BalanceAfter is not recomputed from BalanceBefore and Amount.
    /// </summary>
    public decimal BalanceAfter { get; init; }

    public string Reason { get; init; } = "";

    public string CurrencyCode { get; init; } = "";

    public string ReferenceType { get; init; } = "";

    public Guid? ReferenceId { get; init; }

    public string? Note { get; init; }

    /// <summary>
    /// Ödeme hareketinde <c>dealer_sales</c> ile eşleştirme için.
    /// </summary>
    public Guid? PaymentId { get; init; }
}
