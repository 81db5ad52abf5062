namespace Shared.Contracts.Support;

/// <summary>Paket problemi önem derecesi.</summary>
public enum SupportPackageIssueSeverity
{
    /// <summary>
    /// Ordered by rising severity, so values can be compared numerically.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2,
    Critical = 3
}
