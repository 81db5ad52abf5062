namespace Shared.Contracts.DTOs;

/// <summary>
/// Request from client to authorize a backup operation.
/// </summary>
public sealed record BackupAuthorizationRequest
{
    /// <summary>
    /// Unique client identifier.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Human-readable client name.
    /// </summary>
    public string ClientName { get; init; }

    /// <summary>
    /// License identifier if applicable.
    /// </summary>
    public Guid? LicenseId { get; init; }

    /// <summary>
    /// Name of the backup set to create.
    /// </summary>
    public required string BackupSetName { get; init; }

    /// <summary>
    /// Estimated backup size in bytes.
    /// </summary>
    public long EstimatedSize { get; init; }

    /// <summary>
    /// Estimated number of files.
    /// </summary>
    public int FileCount { get; init; }

    /// <summary>
    /// Type of backup.
    /// </summary>
    public BackupTypeDto BackupType { get; init; }

    /// <summary>
    /// Unique request identifier for replay protection.
    /// </summary>
    public string Nonce { get; init; }

    /// <summary>
    /// Request timestamp in Unix seconds.
    /// </summary>
    public long Timestamp { get; init; }

    /// <summary>
    /// Opt-in flag for the folder-mirror storage layout.
    /// </summary>
    public bool UseFolderMirrorStorageLayout { get; init; }
}
