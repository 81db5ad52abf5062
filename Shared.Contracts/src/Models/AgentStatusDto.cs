/*
 * Data shapes an agent reports about itself: identity, service and connection flags, update state,
 * the job now running, recent jobs and the last error, plus a today-summary of job counts.
 * ComputeTodaySummary builds that summary from a list of AgentJobDto records. It keeps only jobs
 * whose start falls on the same UTC calendar day as the supplied time and counts them by status.
 * Flat fields such as CurrentProgressPercent, LastErrorMessage and LastErrorTimeUtc sit beside the
 * nested CurrentJob and LastError objects.
 */
using System;
using System.Collections.Generic;

namespace Shared.Contracts.Models;

public sealed class AgentStatusCurrentJobDto
{
    public Guid JobId { get; set; }

    public string JobType { get; set; } = "";
    public string? JobName { get; set; }

    /// <summary>SQL görül: veritabanı adı; dosya profili: kaynak yol / hedef.</summary>
    public string? SourceName { get; set; }

    /// <summary>Hedef klasör / adı (standart yedekte).</summary>
    public string? TargetName { get; set; }
    public string Status { get; set; } = "Running";
    /// <summary>pending | backup | validating | validated | failed | stale | …</summary>
    public string? Stage { get; set; }
    public int? ProgressPercent { get; set; }
    public string? TransferSpeedText { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public string? ElapsedText { get; set; }
}

public sealed class AgentTodaySummaryDto
{
    public int TotalJobs { get; set; }
    public int CompletedJobs { get; set; }
    public int FailedJobs { get; set; }
    public int RunningJobs { get; set; }
    public DateTime? LastSuccessfulBackupUtc { get; set; }
    public DateTime? LastFailedBackupUtc { get; set; }
}

/// <summary>Son hata satırında standart MSG/Technical/Üst Satır (Ops Portal).</summary>
public sealed class AgentLastErrorDto
{
    public DateTime TimeUtc { get; set; }
    public string UserMessage { get; set; } = "";
    public string? TechnicalDetail { get; set; }
    public string? Suggestion { get; set; }
    /// <summary>OY, LiC, VLT, SQL, TRF, FLE, AGN, UPD, NET</summary>
    public string? ErrorCode { get; set; }
}

public sealed class AgentStatusDto
{
    public Guid AgentId { get; set; }
    public string? WindowsUserName { get; set; }
    public string? AppVersion { get; set; }
    public string? ServiceVersion { get; set; }
    public DateTime LastHeartbeatUtc { get; set; }
    public bool IsServiceRunning { get; set; }

    public bool IsConnectedToServer { get; set; }

    public bool IsConnectedToControlCenter { get; set; }

    public string? ConnectedServerUrl { get; set; }
    public string MachineName { get; set; } = "";
    public string? LicenseKeyMasked { get; set; }
    public string? DealerName { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>
    /// Held as a string, not a DateTime, unlike the other Utc-suffixed fields in this type.
    /// </summary>
    public string? LastUpdateCheckUtc { get; set; }
    public string? UpdateChannelOrStatus { get; set; }
    public string? UpdateStatusUrl { get; set; }
    public string? UpdateEndpointSource { get; set; }
    public string? UpdateVerificationSummary { get; set; }
    public AgentStatusCurrentJobDto? CurrentJob { get; set; }
    /// <summary>
    /// Defaults to "Idle", so a status with no job still carries a type string.
    /// </summary>
    public string CurrentJobType { get; set; } = "Idle";
    /// <summary>
    /// Initialised to an empty summary, so a freshly constructed status has zero counts rather than
    /// a null summary.
    /// </summary>
    public AgentTodaySummaryDto TodaySummary { get; set; } = new();
    public List<AgentJobDto> RecentJobs { get; set; } = new();
    public AgentLastErrorDto? LastError { get; set; }
    /// <summary>Geriye dönük uyumluluk: bir CurrentJob varsa <c>CurrentJob.JobName</c> ile aynı.</summary>
    public string? CurrentJobName { get; set; }

    /// <summary>Aktif süreç içindeki ilerleme (0..100).</summary>
    public int? CurrentProgressPercent { get; set; }

    public DateTime? LastBackupTimeUtc { get; set; }
    public string? LastBackupStatus { get; set; }
    public string? LastBackupMessage { get; set; }
    public string? LastErrorMessage { get; set; }
    public DateTime? LastErrorTimeUtc { get; set; }

    /// <summary>
    /// Only the date part of utcNow is used, so its time of day does not matter. An empty list
    /// gives all zeros and null timestamps.
    /// </summary>
    public static AgentTodaySummaryDto ComputeTodaySummary(
        IReadOnlyList<AgentJobDto> jobs,
        DateTime utcNow)
    {
        var sameUtcDate = utcNow.Date;
        var t = new AgentTodaySummaryDto();
        foreach (var j in jobs)
        {
            // Utc-kind starts are used as they are. Local and Unspecified kinds go through
            // ToUniversalTime, which treats both as local time. Example: a Local start of 01:30 on
            // a UTC+3 machine becomes 22:30 UTC of the previous day and is excluded.
            var utcS = j.StartedAtUtc.Kind == DateTimeKind.Utc
                ? j.StartedAtUtc
                : j.StartedAtUtc.ToUniversalTime();
            if (utcS.Date != sameUtcDate)
            {
                continue;
            }

            // Every same-day job counts toward TotalJobs. Status matching below is
            // case-insensitive, and any status string other than Completed, Failed or Running is
            // counted only here.
            t.TotalJobs++;
            if (string.Equals(j.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            {
                t.CompletedJobs++;
                // A candidate is compared by its start time, but the value stored is its
                // completion time when present. Example: a job started 10:00 and completed 10:40
                // stores 10:40. A later job started 10:20 then compares 10:20 > 10:40, which is
                // false, so 10:40 stays.
                if (!t.LastSuccessfulBackupUtc.HasValue || utcS > t.LastSuccessfulBackupUtc.Value)
                {
                    t.LastSuccessfulBackupUtc = j.CompletedAtUtc ?? utcS;
                }
            }
            else if (string.Equals(j.Status, "Failed", StringComparison.OrdinalIgnoreCase))
            {
                t.FailedJobs++;
                // Same rule as for successes: compare by start time, then store CompletedAtUtc, or
                // the start time when that is null.
                if (!t.LastFailedBackupUtc.HasValue || utcS > t.LastFailedBackupUtc.Value)
                {
                    t.LastFailedBackupUtc = j.CompletedAtUtc ?? utcS;
                }
            }
            else if (string.Equals(j.Status, "Running", StringComparison.OrdinalIgnoreCase))
            {
                // Running jobs only raise a count; no timestamp is kept for them.
                t.RunningJobs++;
            }
        }

        return t;
    }
}

public sealed class AgentJobDto
{
    public Guid JobId { get; set; }
    /// <summary>DATABASE, FILE, RESTORE, UPDATE</summary>
    public string? JobType { get; set; }
    /// <summary>Tam görünür ad: <c>Server:DB</c> veya hedef yol bağlamıyla kısa.</summary>
    public string? JobName { get; set; }
    public string? DatabaseName { get; set; }

    public string? SourcePath { get; set; }
    public string? TargetName { get; set; }
    public string? BackupType { get; set; }

    public string Status { get; set; } = "";
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string? DurationText { get; set; }
    public string? SizeText { get; set; }
    public string? UserMessage { get; set; }
    public string? TechnicalDetail { get; set; }
    public string? Message { get; set; }
    public long? DurationMs { get; set; }
}
