/*
 * Decides whether a mirror job outcome raises an alert. A status string maps to a severity, and
 * severities rank from 0 to 2 so they can be compared with a minimum. A per-status gate reads
 * on/off flags from dealer settings, or from global options when no dealer is given. All string
 * matching ignores case.
 */
namespace Shared.Contracts.Models;

public sealed class MirrorAlertWhatsAppChannelSettings
{
    public bool Enabled { get; set; }
    public string WebhookUrl { get; set; } = string.Empty;
}

public sealed class DealerMirrorAlertSettings
{
    public Guid DealerId { get; set; }
    public bool EmailEnabled { get; set; } = true;
    public string EmailTo { get; set; } = string.Empty;
    public string EmailCc { get; set; } = string.Empty;
    public bool WhatsAppEnabled { get; set; } = true;
    public string WhatsAppWebhookUrl { get; set; } = string.Empty;
    public bool AlertOnCompleted { get; set; } = true;
    public bool AlertOnCompletedButStale { get; set; } = true;
    public bool AlertOnValidationFailed { get; set; } = true;
    public bool AlertOnFailed { get; set; } = true;
    public bool AlertOnUnknown { get; set; } = true;
    public int RateLimitMinutes { get; set; }
    /// <summary>
    /// As a minimum severity, "Info" ranks lowest (0 in SeverityOrder), so this default lets every
    /// event severity pass.
    /// </summary>
    public string MinimumSeverity { get; set; } = "Info";
    public bool IsActive { get; set; } = true;
}

public static class MirrorAlertRouting
{
    /// <summary>
    /// Only "Completed" maps to Info and only "CompletedButStale" maps to Warning. Every other
    /// value, including ValidationFailed, Failed, Unknown, empty or null, becomes Critical.
    /// </summary>
    public static string MapStatusToSeverity(string status)
    {
        if (string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase))
            return "Info";
        if (string.Equals(status, "CompletedButStale", StringComparison.OrdinalIgnoreCase))
            return "Warning";
        return "Critical";
    }

    /// <summary>
    /// Unrecognized or null strings rank 0, the same as Info.
    /// </summary>
    public static int SeverityOrder(string severity)
    {
        if (string.Equals(severity, "Critical", StringComparison.OrdinalIgnoreCase)) return 2;
        if (string.Equals(severity, "Warning", StringComparison.OrdinalIgnoreCase)) return 1;
        return 0; // Info
    }

    /// <summary>
    /// A blank minimum counts as Info and lets everything through. For example, event Warning (1)
    /// against minimum Critical (2) fails, while Critical against Warning passes.
    /// </summary>
    public static bool PassesMinimumSeverity(string eventSeverity, string minimumSeverity)
        => SeverityOrder(eventSeverity) >= SeverityOrder(string.IsNullOrWhiteSpace(minimumSeverity) ? "Info" : minimumSeverity);

    public static bool PassesStatusGate(string status, DealerMirrorAlertSettings? dealer, MirrorAlertGlobalOptions global)
    {
        var gOn = global;
        // The dealer's flag properties are non-nullable bools, so the ?? falls back to the global
        // options only when dealer itself is null. It never mixes dealer and global values flag by
        // flag.
        var e = new
        {
            PC = dealer?.AlertOnCompleted ?? gOn.AlertOnCompleted,
            Stale = dealer?.AlertOnCompletedButStale ?? gOn.AlertOnCompletedButStale,
            Validate = dealer?.AlertOnValidationFailed ?? gOn.AlertOnValidationFailed,
            Fail = dealer?.AlertOnFailed ?? gOn.AlertOnFailed,
            Unknown = dealer?.AlertOnUnknown ?? gOn.AlertOnUnknown,
        };
        if (string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase))
            return e.PC;
        if (string.Equals(status, "CompletedButStale", StringComparison.OrdinalIgnoreCase))
            return e.Stale;
        if (string.Equals(status, "ValidationFailed", StringComparison.OrdinalIgnoreCase))
            return e.Validate;
        if (string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase))
            return e.Fail;
        if (string.Equals(status, "Unknown", StringComparison.OrdinalIgnoreCase))
            return e.Unknown;
        // A status not matched above is gated like Failed, so unrecognized statuses alert whenever
        // failure alerts are on.
        return e.Fail;
    }

    public static string MaskLicenseKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;
        var t = key.Trim();
        if (t.Length <= 6) return "****";
        // Keeps the first four and last two characters of the trimmed key. For example,
        // "ABCDEFGH12" becomes "ABCD…12", while a key of six characters or fewer is fully hidden
        // as "****".
        return t[..4] + "…" + t[^2..];
    }
}

public sealed class MirrorAlertDashboardSummaryDto
{
    public int Critical { get; set; }
    public int Warning { get; set; }
    public int Info { get; set; }
    public int CriticalLast1Hour { get; set; }
    public int WarningLast1Hour { get; set; }
    public int InfoLast1Hour { get; set; }
    public int CriticalLast24Hours { get; set; }
    public int WarningLast24Hours { get; set; }
    public int InfoLast24Hours { get; set; }
    public int CriticalLast7Days { get; set; }
    public int WarningLast7Days { get; set; }
    public int InfoLast7Days { get; set; }
    public string LastMessage { get; set; } = string.Empty;
    public string LastDealerName { get; set; } = string.Empty;
    public List<string> DealerNames { get; set; } = [];
}
