/*
 * Holds system-wide finance totals for a dashboard: sales debt, collections, net outstanding and
 * counts of debtor, creditor and settled dealers, with EUR as the default currency code.
 */
namespace Shared.Contracts.Models;

public sealed class FinanceDashboardSummaryDto
{
    public string CurrencyCode { get; init; } = "EUR";

    public decimal TotalSystemSalesDebt { get; init; }

    public decimal TotalSystemCollections { get; init; }

    public decimal NetSystemOutstanding { get; init; }

    public int DebtorDealerCount { get; init; }

    public int CreditorDealerCount { get; init; }

    public int SettledDealerCount { get; init; }
}
