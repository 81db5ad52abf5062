namespace Shared.Contracts.DTOs;

/// <summary>
/// Represents an authentication request containing user credentials.
/// </summary>
public sealed record AuthenticationRequest
{
    /// <summary>
    /// Gets the username used for authentication.
    /// </summary>
    public required string Username { get; init; }

    /// <summary>
    /// Gets the password used for authentication.
    /// </summary>
    public required string Password { get; init; }

    /// <summary>
    /// Gets the unique identifier for the client device.
    /// </summary>
    public required string ClientId { get; init; }
}
