/*
 * These are the request and reply shapes for support tickets: a client creates a ticket, a
 * responder answers it by id, and the server reports one ticket or a list. Each reply carries a
 * success flag and an error text.
 */
using Shared.Contracts.Models;

namespace Shared.Contracts.DTOs;

public sealed class CreateSupportTicketRequest
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class UpdateSupportTicketResponseRequest
{
    public Guid TicketId { get; set; }
    public string Response { get; set; } = string.Empty;
    /// <summary>
    /// This defaults to Answered, so a request that leaves Status unset marks the ticket answered.
    /// </summary>
    public SupportTicketStatus Status { get; set; } = SupportTicketStatus.Answered;
}

public sealed class SupportTicketInfo
{
    public Guid Id { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Response { get; set; }
    public SupportTicketStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Response and RespondedAt are nullable, so a ticket can carry neither.
    /// </summary>
    public DateTime? RespondedAt { get; set; }
}

public sealed class SupportTicketOperationResponse
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public SupportTicketInfo? Ticket { get; set; }
}

public sealed class SupportTicketListResponse
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The list starts empty, so a failed reply still has a non-null Tickets.
    /// </summary>
    public List<SupportTicketInfo> Tickets { get; set; } = [];
}
