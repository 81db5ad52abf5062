namespace Shared.Contracts.DTOs;

/// <summary>
/// Represents the status of a backup operation.
/// </summary>
public sealed record BackupStatusResponse
{
    /// <summary>
    /// Gets the unique identifier for the backup job.
    /// </summary>
    public required string BackupJobId { get; init; }

    /// <summary>
    /// Gets the status string.
    /// </summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Gets the number of chunks uploaded so far.
    /// </summary>
    public int UploadedChunks { get; init; }

    /// <summary>
    /// Gets the total number of chunks expected.
    /// </summary>
    public int TotalChunks { get; init; }

    /// <summary>
    /// Gets the completion percentage.
    /// </summary>
    public double ProgressPercentage { get; init; }
}
