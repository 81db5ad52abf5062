/*
 * License payment states with stable numeric values from 0 to 3; a default-initialized value reads
 * as Pending.
 */
namespace Shared.Contracts.Models;

public enum LicensePaymentStatus
{
    Pending = 0,
    Succeeded = 1,
    Failed = 2,
    Refunded = 3
}
