namespace Shared.Contracts.DTOs;

/// <summary>
/// Request for uploading a file chunk.
/// </summary>
public sealed record ChunkUploadRequest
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
    /// Relative path of the file being uploaded.
    /// </summary>
    public required string FileRelativePath { get; init; }

    /// <summary>
    /// Zero-based index of this chunk.
    /// </summary>
    public int ChunkIndex { get; init; }

    /// <summary>
    /// Total number of chunks for this file.
    /// </summary>
    public int TotalChunks { get; init; }

    /// <summary>
    /// Size of this chunk in bytes.
    /// </summary>
    public long ChunkSize { get; init; }

    /// <summary>
    /// SHA256 hash of the chunk data.
    /// </summary>
    public required string ChunkHash { get; init; }

    /// <summary>
    /// HMAC-SHA256 signature for integrity.
    /// </summary>
    public required string HmacSignature { get; init; }
}
