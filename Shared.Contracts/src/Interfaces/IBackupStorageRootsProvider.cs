using Shared.Contracts.Storage;

namespace Shared.Contracts.Interfaces;

/// <summary>Agent / Control Center STORAGE LIMIT &amp; cleanup için fiziksel hedefleri tek yerden sorgular.</summary>
public interface IBackupStorageRootsProvider
{
    /// <summary>
    /// Returns the physical targets that storage limits and cleanup work against. An empty list
    /// means there is nothing to measure or clean.
    /// </summary>
    Task<IReadOnlyList<BackupStorageResolvedRoot>> GetWritableRootsAsync(CancellationToken cancellationToken = default);
}
