/*
 * License states with stable numeric values; Active is 0, so a default-initialized value reads as
 * Active.
 */
namespace Shared.Contracts.Models;

public enum LicenseStatus
{
    Active = 0,
    Expired = 1,
    Suspended = 2,
    Revoked = 3,
    Invalid = 4
}
