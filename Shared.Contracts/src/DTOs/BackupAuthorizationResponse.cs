namespace Shared.Contracts.DTOs;

/// <summary>
/// Response from server authorizing a backup operation.
/// </summary>
public sealed record BackupAuthorizationResponse
{
    /// <summary>
    /// Indicates if the backup is authorized.
    /// </summary>
    public bool IsAuthorized { get; init; }

    /// <summary>
    /// Session token for subsequent operations.
    /// </summary>
    public string SessionToken { get; init; }

    /// <summary>
    /// Unique backup job identifier.
    /// </summary>
    public string BackupJobId { get; init; }

    /// <summary>
    /// Error code if not authorized.
    /// </summary>
    public string ErrorCode { get; init; }

    /// <summary>
    /// Error message if not authorized.
    /// </summary>
    public string ErrorMessage { get; init; }

    /// <summary>
    /// Remaining quota in bytes.
    /// </summary>
    public long AvailableQuota { get; init; }
}
