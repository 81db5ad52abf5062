using Shared.Contracts.Enums;

namespace Shared.Contracts.DTOs;

/// <summary>
/// Response from server for backup completion.
/// </summary>
public sealed record BackupCompleteResponse
{
    /// <summary>
    /// Indicates if the completion was successful.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Error message if completion failed.
    /// </summary>
    public string ErrorMessage { get; init; }

    /// <summary>
    /// Structured error code (null if success).
    /// </summary>
    public ServerErrorCode? ErrorCode { get; init; }
}
