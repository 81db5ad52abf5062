/*
 * Billing period choice with fixed numeric values: monthly is 0 and yearly is 1.
 */
namespace Shared.Contracts.Models;

public enum BillingPeriodType
{
    Monthly = 0,
    Yearly = 1
}
