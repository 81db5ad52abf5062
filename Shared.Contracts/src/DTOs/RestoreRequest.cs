namespace Shared.Contracts.DTOs;

/// <summary>
/// Represents a restore request.
/// </summary>
public sealed record RestoreRequest
{
    /// <summary>
    /// Gets the client identifier.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Gets the backup job to restore.
    /// </summary>
    public required string BackupJobId { get; init; }

    /// <summary>
    /// Gets the target path for restoration.
    /// </summary>
    public string? TargetPath { get; init; }
}

/// <summary>
/// Represents a restore response.
/// </summary>
public sealed record RestoreResponse
{
    /// <summary>
    /// Gets a value indicating whether the restore was successful.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the restore job ID.
    /// </summary>
    public string? RestoreJobId { get; init; }

    /// <summary>
    /// Gets the download URL.
    /// </summary>
    public string? DownloadUrl { get; init; }

    /// <summary>
    /// Gets the error message if restore failed.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
