namespace Shared.Contracts.Storage;

/// <summary>
/// Depolama hedef tipi.
/// </summary>
public enum StorageTargetType
{
    /// <summary>
    /// Explicit values keep persisted numbers stable.
    /// </summary>
    Local = 0,
    Unc = 1,
    Nas = 2
}
