namespace Shared.Contracts.DTOs;

/// <summary>
/// Represents the outcome of an authentication attempt.
/// </summary>
public sealed record AuthenticationResponse
{
    /// <summary>
    /// Gets a value indicating whether authentication succeeded.
    /// </summary>
    public bool IsAuthenticated { get; init; }

    /// <summary>
    /// Gets the issued token when authentication succeeds.
    /// </summary>
    public string? Token { get; init; }

    /// <summary>
    /// Gets the error message when authentication fails.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets the timestamp when the issued token expires.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>
    /// Gets a flag indicating a password change is required.
    /// </summary>
    public bool PasswordChangeRequired { get; init; }

    /// <summary>
    /// Gets the list of permissions granted to this user session.
    /// </summary>
    public List<string> Permissions { get; init; } = new();
}
/// <summary>
/// Request to change a user's password; unlike the sign-in request, the client identifier is
/// optional here, so handlers must accept a null ClientId. The old password is carried alongside
/// the new one so the server can verify the caller before replacing it.
/// </summary>
public sealed record ChangePasswordRequest
{
    /// <summary>
    /// Gets the username for password change.
    /// </summary>
    public required string Username { get; init; }

    /// <summary>
    /// Gets the current password for verification.
    /// </summary>
    public required string OldPassword { get; init; }

    /// <summary>
    /// Gets the new password.
    /// </summary>
    public required string NewPassword { get; init; }

    /// <summary>
    /// Gets the client identifier.
    /// </summary>
    public string? ClientId { get; init; }
}
