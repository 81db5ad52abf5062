/*
 * Read-only finance report rows. They cover sales and collection totals for today and the month, a
 * per-dealer balance row with a status kind, a risky-dealer row, and a ledger row with direction
 * and running balance. Every property is init-only, so each instance is filled once when it is
 * built.
 */
using System;

namespace Shared.Contracts.Models;

public sealed class FinancePeriodTotalsDto
{
    public decimal TodaySales { get; init; }

    public decimal TodayCollections { get; init; }

    public decimal MonthSales { get; init; }

    public decimal MonthCollections { get; init; }
}

public sealed class DealerFinanceRowDto
{
    public Guid DealerId { get; init; }

    public string DealerName { get; init; } = "";

    public decimal TotalSalesAmount { get; init; }

    public decimal TotalCollections { get; init; }

    /// <summary>
    /// StatusKind, declared next, is stored independently of this amount and defaults to "settled".
    /// </summary>
    public decimal OutstandingDebt { get; init; }

    /// <summary><c>debtor</c> | <c>creditor</c> | <c>settled</c></summary>
    public string StatusKind { get; init; } = "settled";
}

public sealed class FinanceRiskyDealerRowDto
{
    public Guid DealerId { get; init; }

    public string DealerName { get; init; } = "";

    public decimal OutstandingDebt { get; init; }

    /// <summary><c>dealers.allow_negative_balance</c>.</summary>
    public bool AllowNegativeBalance { get; init; }

    /// <summary>
    /// Nullable, as is LastSaleAtUtc, so a risky-dealer row can carry no collection or sale time.
    /// </summary>
    public DateTime? LastCollectionAtUtc { get; init; }

    public DateTime? LastSaleAtUtc { get; init; }
}

public sealed class FinanceLedgerRowDto
{
    public Guid LedgerId { get; init; }

    public DateTime CreatedAtUtc { get; init; }

    public string DealerName { get; init; } = "";

    public Guid DealerId { get; init; }

    /// <summary>debit | credit</summary>
    public string Direction { get; init; } = "";

    public string Reason { get; init; } = "";

    public decimal Amount { get; init; }

    public decimal BalanceAfter { get; init; }
}
