namespace Shared.Contracts.Models;

public enum LicenseType
{
    /// <summary>
    /// Custom = 99 leaves room for new tiers without renumbering.
    /// </summary>
    Trial = 0,
    Basic = 1,
    Professional = 2,
    Enterprise = 3,
    // Licence managed by the Nexus authority (NexusLicenseAuthority).
    Nexus = 4,
    Custom = 99
}
