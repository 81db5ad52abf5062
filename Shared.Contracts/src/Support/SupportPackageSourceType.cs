namespace Shared.Contracts.Support;

/// <summary>Destek paketi kaynak bileşeni.</summary>
public enum SupportPackageSourceType
{
    /// <summary>
    /// Explicit values keep persisted numbers stable.
    /// </summary>
    ControlCenter = 0,
    RemoteAgent = 1
}
