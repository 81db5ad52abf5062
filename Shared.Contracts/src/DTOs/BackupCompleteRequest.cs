namespace Shared.Contracts.DTOs;

/// <summary>
/// Request to complete a backup operation.
/// </summary>
public sealed record BackupCompleteRequest
{
    /// <summary>
    /// Session token from authorization.
    /// </summary>
    public required string SessionToken { get; init; }

    /// <summary>
    /// Backup job identifier.
    /// </summary>
    public required string BackupJobId { get; init; }

    /// <summary>
    /// Total number of files backed up.
    /// </summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// Total size of backed up data.
    /// </summary>
    public long TotalSize { get; init; }

    /// <summary>
    /// Hash of the backup manifest.
    /// </summary>
    public required string ManifestHash { get; init; }
}
