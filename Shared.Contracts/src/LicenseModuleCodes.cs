/*
 * Lowercase string codes naming the mirror and cloud licence modules.
 */
namespace Shared.Contracts;

public static class LicenseModuleCodes
{
    public const string Mirror = "mirror";
    public const string Cloud = "cloud";
}
