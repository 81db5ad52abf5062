/*
 * Mirror alert events and the flattened list item shown for them. MirrorAlertListItem.FromEvent
 * copies an event's fields into a list item, turning nulls into empty strings and normalising the
 * raw JSON text passed beside it. JobId and LicenseId are not carried over.
 */
using System;

namespace Shared.Contracts.Models;

public sealed class MirrorAlertListItem
{
    public DateTime OccurredAtUtc { get; set; }

    public Guid? DealerId { get; set; }

    public string DealerName { get; set; } = string.Empty;

    public string LicenseKeyMasked { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public string ServerName { get; set; } = string.Empty;

    public string DatabaseName { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string Severity { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string TechnicalDetail { get; set; } = string.Empty;

    public string Suggestion { get; set; } = string.Empty;

    /// <summary>
    /// Never blank when built by FromEvent: null or whitespace input becomes "{}", and anything
    /// else is trimmed.
    /// </summary>
    public string RawJson { get; set; } = string.Empty;

    /// <summary>Create from <see cref="MirrorAlertEvent"/>.</summary>
    public static MirrorAlertListItem FromEvent(MirrorAlertEvent e, string rawJson) =>
        new()
        {
            OccurredAtUtc = e.OccurredAtUtc,
            DealerId = e.DealerId,
            DealerName = e.DealerName ?? string.Empty,
            LicenseKeyMasked = e.LicenseKeyMasked ?? string.Empty,
            CustomerName = e.CustomerName ?? string.Empty,
            ServerName = e.ServerName ?? string.Empty,
            DatabaseName = e.DatabaseName ?? string.Empty,
            Status = e.Status ?? string.Empty,
            Severity = e.Severity ?? string.Empty,
            Message = e.Message ?? string.Empty,
            TechnicalDetail = e.TechnicalDetail ?? string.Empty,
            Suggestion = e.Suggestion ?? string.Empty,
            RawJson = string.IsNullOrWhiteSpace(rawJson) ? "{}" : rawJson.Trim()
        };
}

/// <summary>
/// String properties start as empty strings, yet FromEvent still null-coalesces each one, so an
/// event deserialised with explicit nulls also yields empty strings.
/// </summary>
public sealed class MirrorAlertEvent
{
    public Guid JobId { get; set; }

    public DateTime OccurredAtUtc { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string ServerName { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string TechnicalDetail { get; set; } = string.Empty;

    public string Suggestion { get; set; } = string.Empty;

    public string Severity { get; set; } = string.Empty;

    public string DealerName { get; set; } = string.Empty;

    /// <summary>
    /// Stays on the event only; the list item exposes just the masked key.
    /// </summary>
    public string LicenseId { get; set; } = string.Empty;

    public string LicenseKeyMasked { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    /// <summary>
    /// Optional dealer link, passed unchanged to the list item's DealerId.
    /// </summary>
    public Guid? DealerId { get; set; }
}
