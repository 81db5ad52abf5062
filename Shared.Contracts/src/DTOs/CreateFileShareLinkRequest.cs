namespace Shared.Contracts.DTOs;

/// <summary>
/// Client request to create a file-share link.
/// </summary>
public sealed record CreateFileShareLinkRequest
{
    /// <summary>
    /// Gets the calling client identity.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Gets number of days until the link expires.
    /// </summary>
    public int ExpireAfterDays { get; init; } = 7;

    /// <summary>
    /// Gets a value indicating whether recipients must provide a download code.
    /// </summary>
    public bool RequireDownloadCode { get; init; }

    /// <summary>
    /// Gets optional max number of allowed downloads.
    /// </summary>
    public int? MaxDownloads { get; init; }

    /// <summary>
    /// Gets optional note associated with the link.
    /// </summary>
    public string? Note { get; init; }
}
