/*
 * Fills gaps in a SchedulerTask in place so it can be recognized as an interval task from
 * TriggerType, IntervalMinutes or a minute count written in Frequency. Normalize assigns a missing
 * Id, trims SetName, infers TaskKind, derives a missing TriggerType and makes sure an Interval
 * trigger ends up with a positive IntervalMinutes.
 */
using System.Text.RegularExpressions;
using Shared.Contracts.Models;

namespace BackupClient.Core.Scheduling;

/// <summary>JSON yükü ve merkezi göreviyle uyumlu — örn. "20 Dakikada Bir".</summary>
public static class SchedulerTaskNormalizer
{
    public static bool IsIntervalLike(SchedulerTask t)
    {
        if (string.Equals((t.TriggerType ?? "").Trim(), "Interval", StringComparison.OrdinalIgnoreCase))
            return true;
        if (t.IntervalMinutes > 0)
            return true;
        return ParseIntervalMinutesFromFrequency(t.Frequency) > 0;
    }

    public static void Normalize(SchedulerTask t)
    {
        if (t.Id == Guid.Empty)
            t.Id = Guid.NewGuid();

        if (!string.IsNullOrEmpty(t.SetName))
            t.SetName = t.SetName.Trim();

        if (string.IsNullOrWhiteSpace(t.TaskKind))
        {
            // A task that carries a folder-sync job id becomes FolderSync; every other task
            // becomes ServerBackup.
            t.TaskKind = !string.IsNullOrWhiteSpace(t.FolderSyncJobId) ? "FolderSync" : "ServerBackup";
        }

        var intervalFromFreq = ParseIntervalMinutesFromFrequency(t.Frequency);

        if (string.IsNullOrWhiteSpace(t.TriggerType))
        {
            if (intervalFromFreq > 0)
            {
                t.TriggerType = "Interval";
                if (t.IntervalMinutes <= 0)
                    t.IntervalMinutes = intervalFromFreq;
            }
            else
            {
                // Maps the listed fixed Frequency strings to a trigger type, and any other text
                // becomes Daily.
                t.TriggerType = (t.Frequency ?? "").Trim() switch
                {
                    "Haftalık" => "Weekly",
                    "Aylık" => "Monthly",
                    "20 Dakikada Bir" => "Interval",
                    _ => "Daily",
                };

                if (t.TriggerType == "Interval" && t.IntervalMinutes <= 0)
                    t.IntervalMinutes = 20;
            }
        }

        // A Daily trigger whose Frequency holds a minute count becomes Interval; other explicit
        // trigger types are left unchanged.
        if (intervalFromFreq > 0 && !string.Equals(t.TriggerType, "Interval", StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(t.TriggerType, "Daily", StringComparison.OrdinalIgnoreCase))
        {
            t.TriggerType = "Interval";
            if (t.IntervalMinutes <= 0)
                t.IntervalMinutes = intervalFromFreq;
        }

        // Falls back to 20 minutes when no count comes from IntervalMinutes or Frequency.
        if (t.TriggerType == "Interval" && t.IntervalMinutes <= 0)
            t.IntervalMinutes = intervalFromFreq > 0 ? intervalFromFreq : 20;
    }

    private static int ParseIntervalMinutesFromFrequency(string? frequency)
    {
        if (string.IsNullOrWhiteSpace(frequency))
            return 0;
        // Takes the digits before "Dakik", e.g. "20 Dakikada Bir" gives 20; a number too large for
        // int fails TryParse and yields 0.
        var m = Regex.Match(frequency, @"(\d+)\s*Dakik", RegexOptions.IgnoreCase);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var n))
            return 0;
        return n;
    }
}
