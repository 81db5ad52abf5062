namespace Shared.Contracts.DTOs;

/// <summary>
/// Response from server for chunk upload.
/// </summary>
public sealed record ChunkUploadResponse
{
    /// <summary>
    /// Indicates if the upload was successful.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Index of the uploaded chunk.
    /// </summary>
    public int ChunkIndex { get; init; }

    /// <summary>
    /// Error message if upload failed.
    /// </summary>
    public string ErrorMessage { get; init; }
}
