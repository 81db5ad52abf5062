/*
 * Request and response records for creating, listing, closing, reactivating and deleting file
 * share links, keyed by a client id string. Each response pairs IsSuccess with an optional
 * ErrorMessage and, where relevant, the affected FileShareLinkDto.
 */
using System;
using System.Collections.Generic;

namespace Shared.Contracts.DTOs;

/// <summary>
/// Records compare by value, but Paths compares by reference, so two requests holding equal paths
/// in different list instances are unequal. ExpireAfterDays falls back to 7 when not set.
/// </summary>
public sealed record UpsertFileShareLinkRequest
{
    public required string ClientId { get; init; }
    public required string Mode { get; init; }
    public required string Password { get; init; }
    public string? Name { get; init; }
    public IReadOnlyList<string> Paths { get; init; } = [];
    public int ExpireAfterDays { get; init; } = 7;
    public long? MaxFileSizeBytes { get; init; }
}

public sealed record UpsertFileShareLinkResponse
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public string? PublicUrl { get; init; }
    public FileShareLinkDto? Link { get; init; }
}

public sealed record ClientFileShareLinksResponse
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public IReadOnlyList<FileShareLinkDto> Links { get; init; } = [];
}

public sealed record CloseFileShareLinkRequest
{
    public required string ClientId { get; init; }
}

public sealed record CloseFileShareLinkResponse
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public FileShareLinkDto? Link { get; init; }
}

public sealed record ReactivateFileShareLinkRequest
{
    public required string ClientId { get; init; }
    public int ExpireAfterDays { get; init; } = 7;
}

public sealed record ReactivateFileShareLinkResponse
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// The reactivated link is exposed as Share, not as Link like the other responses.
    /// </summary>
    public FileShareLinkDto? Share { get; init; }
}

public sealed record DeleteFileShareLinkResponse
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
}
