/*
 * Support ticket states with stable numeric values; Open is 0, so a default value reads as Open.
 */
namespace Shared.Contracts.Models;

public enum SupportTicketStatus
{
    Open = 0,
    InProgress = 1,
    Answered = 2,
    Closed = 3
}
