/*
 * Keeps three JSON files under one alerts root: a capped event log, a map from rate-limit keys to
 * last send times, and a dashboard summary rebuilt from the log on each append. Callers hash an
 * event's identity with BuildRateLimitKey, ask TryShouldSendRateLimited whether to drop it, then
 * record it with AppendAndSummarize, whose flag reports three ValidationFailed events in a row for
 * one server and database. All file access goes through one lock, and each write goes to a
 * temporary file that then replaces the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Serilog;
using Shared.Contracts.Models;

namespace BackupClient.Core.Alerts;

/// <summary>
/// Mirror uyarı günlüğü (<c>mirror-alerts.json</c>), tekrar sınırı (<c>mirror-alert-rate.json</c>) ve
/// gösterge özeti (<c>mirror-alert-summary.json</c>) aynı kök altında tutulur.
/// </summary>
public static class MirrorAlertPersistence
{
    private const string LogFileName = "mirror-alerts.json";
    private const string RateFileName = "mirror-alert-rate.json";
    private const string SummaryFileName = "mirror-alert-summary.json";
    private const int ConsecutiveValidationFailuresForAutoRecovery = 3;

    /// <summary>
    /// Serializes access to all three files among callers in this process only; it does not
    /// coordinate with other processes that use the same root.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>SHA-256 of the joined fields, so the rate file holds no licence key in plain text.</summary>
    public static string BuildRateLimitKey(
        Guid? dealerId,
        string? licenseKey,
        string? databaseName,
        string? status,
        string? technicalDetail,
        string? suggestion)
    {
        // The unit separator keeps fields apart, so ("ab","c") and ("a","bc") give different
        // strings, while a null field and an empty field give the same part. Database name and
        // status are lower-cased, so values differing only in case share a key; licence key,
        // detail and suggestion stay case-sensitive.
        var raw = string.Join(
            "\u001f",
            dealerId?.ToString("D") ?? string.Empty,
            licenseKey?.Trim() ?? string.Empty,
            databaseName?.Trim().ToLowerInvariant() ?? string.Empty,
            status?.Trim().ToLowerInvariant() ?? string.Empty,
            technicalDetail?.Trim() ?? string.Empty,
            suggestion?.Trim() ?? string.Empty);
        // The key is always 64 lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>
    /// True when the same key was sent less than <paramref name="windowMinutes"/> ago; the event is
    /// then to be dropped. Otherwise the send time is recorded and false is returned.
    /// </summary>
    public static bool TryShouldSendRateLimited(string alertsRoot, string rateKey, int windowMinutes, out DateTime nextAllowedUtc)
    {
        var now = DateTime.UtcNow;
        // A zero or negative window becomes one minute.
        var window = TimeSpan.FromMinutes(Math.Max(1, windowMinutes));
        lock (Gate)
        {
            var path = Path.Combine(alertsRoot, RateFileName);
            // A missing or unreadable rate file gives an empty map, so every key is then treated
            // as not yet sent.
            var map = ReadJson<Dictionary<string, DateTime>>(path) ?? new Dictionary<string, DateTime>();
            // With a 30 minute window and a last send at 10:00, a call at 10:20 returns true with
            // next allowed 10:30, while a call at 10:31 records 10:31 and returns false.
            if (map.TryGetValue(rateKey, out var lastSentUtc) && now - lastSentUtc < window)
            {
                nextAllowedUtc = lastSentUtc + window;
                return true;
            }

            // Entries a week old can no longer suppress anything, so they are dropped on write.
            foreach (var stale in map.Where(kv => now - kv.Value > TimeSpan.FromDays(7)).Select(kv => kv.Key).ToList())
                map.Remove(stale);
            // Only an allowed send updates the time, so suppressed calls do not extend the window.
            map[rateKey] = now;
            WriteJson(path, map);
            nextAllowedUtc = now + window;
            return false;
        }
    }

    /// <summary>
    /// Appends the event, keeps the newest <paramref name="maxEntries"/>, rewrites the dashboard
    /// summary and reports whether the last three events of this server/database were all
    /// ValidationFailed.
    /// </summary>
    public static void AppendAndSummarize(string alertsRoot, MirrorAlertEvent alert, int maxEntries, out bool consecutiveValidationFailuresReached)
    {
        consecutiveValidationFailuresReached = false;
        lock (Gate)
        {
            try
            {
                var logPath = Path.Combine(alertsRoot, LogFileName);
                var events = ReadJson<List<MirrorAlertEvent>>(logPath) ?? new List<MirrorAlertEvent>();
                events.Add(alert);
                // Events are appended, so the oldest sit at the front; with maxEntries 500 and 501
                // events, one is removed. Zero or less keeps everything.
                if (maxEntries > 0 && events.Count > maxEntries)
                    events.RemoveRange(0, events.Count - maxEntries);
                WriteJson(logPath, events);

                // Only events still in the trimmed log are considered, matched case-insensitively
                // on server and database, and the new event is the last of them.
                var sameTarget = events
                    .Where(e => string.Equals(e.ServerName, alert.ServerName, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(e.DatabaseName, alert.DatabaseName, StringComparison.OrdinalIgnoreCase))
                    .TakeLast(ConsecutiveValidationFailuresForAutoRecovery)
                    .ToList();
                // Fewer than three matching events leave the flag false, as does any other status
                // among the last three.
                consecutiveValidationFailuresReached = sameTarget.Count == ConsecutiveValidationFailuresForAutoRecovery
                    && sameTarget.All(e => string.Equals(e.Status, "ValidationFailed", StringComparison.OrdinalIgnoreCase));

                // The summary is rebuilt from the whole retained log, so trimmed events drop out
                // of its counts.
                WriteJson(Path.Combine(alertsRoot, SummaryFileName), Summarize(events));
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, and the flag keeps whatever value it had when
                // the failure happened.
                Log.Warning(ex, "Mirror.Alert kaydı yazılamadı: {Root}", alertsRoot);
            }
        }
    }

    /// <summary>The summary written by the last <see cref="AppendAndSummarize"/>; null when missing or unreadable.</summary>
    public static MirrorAlertDashboardSummaryDto? TryReadDashboardSummary(string alertsRoot)
    {
        lock (Gate)
            return ReadJson<MirrorAlertDashboardSummaryDto>(Path.Combine(alertsRoot, SummaryFileName));
    }

    /// <summary>Summary computed from the alert log, for one dealer or, with null, for all.</summary>
    public static MirrorAlertDashboardSummaryDto? TryReadSummaryForDealer(string alertsRoot, Guid? dealerId)
    {
        List<MirrorAlertEvent>? events;
        // Only the file read needs the lock; filtering and summarizing work on the list just read.
        lock (Gate)
            events = ReadJson<List<MirrorAlertEvent>>(Path.Combine(alertsRoot, LogFileName));
        // A missing or unreadable log gives null, but an existing empty log gives a summary with
        // every count zero.
        if (events is null)
            return null;
        if (dealerId is { } id)
            events = events.Where(e => e.DealerId == id).ToList();
        return Summarize(events);
    }

    private static MirrorAlertDashboardSummaryDto Summarize(IReadOnlyList<MirrorAlertEvent> events)
    {
        var now = DateTime.UtcNow;
        var s = new MirrorAlertDashboardSummaryDto();
        foreach (var e in events)
        {
            var age = now - e.OccurredAtUtc;
            var order = MirrorAlertRouting.SeverityOrder(e.Severity);
            // Windows are nested: an event 30 minutes old counts in the hour, 24 hour and 7 day
            // tallies as well as the total, while one 8 days old counts only in the total. A
            // future timestamp has negative age and counts in all three.
            Count(s, order, age <= TimeSpan.FromHours(1), age <= TimeSpan.FromHours(24), age <= TimeSpan.FromDays(7));
            // Names are kept once each, compared case-insensitively, in the spelling first seen.
            if (!string.IsNullOrWhiteSpace(e.DealerName) && !s.DealerNames.Contains(e.DealerName, StringComparer.OrdinalIgnoreCase))
                s.DealerNames.Add(e.DealerName);
        }

        // The latest event is chosen by timestamp, not by log position; on equal times the stable
        // sort yields the later log entry.
        var last = events.OrderBy(e => e.OccurredAtUtc).LastOrDefault();
        if (last is not null)
        {
            s.LastMessage = string.IsNullOrWhiteSpace(last.Message)
                ? $"{last.DatabaseName} — {last.Status}"
                : last.Message;
            s.LastDealerName = last.DealerName ?? string.Empty;
        }

        return s;
    }

    private static void Count(MirrorAlertDashboardSummaryDto s, int severityOrder, bool hour, bool day, bool week)
    {
        // Order 2 is critical, 1 is warning, and any other value counts as info.
        switch (severityOrder)
        {
            case 2:
                s.Critical++;
                if (hour) s.CriticalLast1Hour++;
                if (day) s.CriticalLast24Hours++;
                if (week) s.CriticalLast7Days++;
                break;
            case 1:
                s.Warning++;
                if (hour) s.WarningLast1Hour++;
                if (day) s.WarningLast24Hours++;
                if (week) s.WarningLast7Days++;
                break;
            default:
                s.Info++;
                if (hour) s.InfoLast1Hour++;
                if (day) s.InfoLast24Hours++;
                if (week) s.InfoLast7Days++;
                break;
        }
    }

    private static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            // A missing file and a file that fails to parse both give null; only the parse failure
            // is logged.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOpts) : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Mirror.Alert dosyası okunamadı: {Path}", path);
            return null;
        }
    }

    private static void WriteJson<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // The target is replaced only after the full text is in the .tmp file, so a failed
        // serialization or write leaves the previous file as it was.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOpts));
        File.Move(tmp, path, overwrite: true);
    }
}
