/*
 * Records for saving and reading a client's list of share recipient emails; the save reply reports
 * SavedCount alongside success and error.
 */
using System.Collections.Generic;

namespace Shared.Contracts.DTOs;

public sealed record UpsertShareRecipientsRequest
{
    /// <summary>
    /// ClientId defaults to an empty string instead of being required, so a request built without
    /// it still constructs.
    /// </summary>
    public string ClientId { get; init; } = string.Empty;
    public List<string> Emails { get; init; } = [];
}

public sealed record UpsertShareRecipientsResponse
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public int SavedCount { get; init; }
}

public sealed record ShareRecipientsResponse
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public List<string> Emails { get; init; } = new();
}
