/*
 * Computes the next local run time of a scheduled task from its trigger type, time of day and day
 * text. GetNextFireLocal dispatches to one search per trigger type, and each search walks forward
 * from an exclusive start moment with a bounded loop and a fixed fallback if nothing is found.
 * GetNextRunLocalForDisplay chooses that start from the last recorded run or the current time.
 * GetIntervalGridFloorLocal gives the latest interval slot at or before a moment.
 */
using System;
using System.Collections.Generic;
using Shared.Contracts.Models;

namespace BackupClient.Core.Scheduling;

/// <summary>
/// Aktif zamanlanmış görevlerde bir sonraki çalışma zamanını hesaplar (çakışma botu ve UI için).
/// </summary>
public static class SchedulerTaskPlanner
{
    public static bool IsActive(SchedulerTask t)
    {
        // A missing or blank status counts as active, as does Aktif in any case; any other text
        // means inactive.
        var s = t.Status?.Trim();
        return string.IsNullOrEmpty(s) || string.Equals(s, "Aktif", StringComparison.OrdinalIgnoreCase);
    }

    public static TimeOnly ParseTimeOfDay(string? time, TimeOnly fallback)
    {
        // TryParse follows the current culture's rules; blank or unparsable text yields the
        // fallback.
        if (TimeOnly.TryParse((time ?? string.Empty).Trim(), out var t))
            return t;
        return fallback;
    }

    /// <summary>Yerel takvimde, belirtilen andan sonraki ilk çalışma.</summary>
    public static DateTime GetNextFireLocal(SchedulerTask task, DateTime afterExclusiveLocal)
    {
        // Trigger names match exactly and case-sensitively, so a null type, "weekly" in lowercase
        // or any unknown value falls through to the daily search.
        var tt = (task.TriggerType ?? "Daily").Trim();
        return tt switch
        {
            "Weekly" => NextWeekly(task, afterExclusiveLocal),
            "Monthly" => NextMonthly(task, afterExclusiveLocal),
            "Interval" => NextInterval(task, afterExclusiveLocal),
            _ => NextDaily(task, afterExclusiveLocal)
        };
    }

    /// <summary>
    /// Sonraki planlanan çalıştırma (yerel). Aktif değilse veya hesaplanamazsa null.
    /// LastSchedulerRunUtc doluysa o andan sonraki ilk zamanı döndürür.
    /// </summary>
    public static DateTime? GetNextRunLocalForDisplay(SchedulerTask task)
    {
        if (!IsActive(task))
            return null;
        try
        {
            DateTime afterLocal;
            // Starting one tick past the last run keeps that run from being returned again.
            // Without a last run, starting two seconds in the past still lets a slot at this very
            // moment show.
            if (task.LastSchedulerRunUtc is { } raw)
                afterLocal = LastSchedulerRunUtcToLocal(raw).AddTicks(1);
            else
                afterLocal = DateTime.Now.AddSeconds(-2);

            var next = GetNextFireLocal(task, afterLocal);
            // The three-second tolerance keeps a slot that has only just passed and replaces older
            // ones with the next slot after now.
            if (SchedulerTaskNormalizer.IsIntervalLike(task))
            {
                // Izgarada geçmişte kalan tik yerine şimdiden sonraki ızgara noktası
                if (next < DateTime.Now.AddSeconds(-3))
                    next = GetNextFireLocal(task, DateTime.Now.AddSeconds(-2));
            }

            return next;
        }
        catch
        {
            // Any exception during the computation hides the next run instead of failing the
            // display.
            return null;
        }
    }

    /// <summary>Client–sunucu JSON tarihleri genelde Kind=Utc (Z); .ToLocalTime() ile yerel saate çevir.</summary>
    private static DateTime LastSchedulerRunUtcToLocal(DateTime dt)
    {
        // An Unspecified kind is treated as UTC, and a Local value converts back to the same local
        // time.
        var asUtc = dt.Kind switch
        {
            DateTimeKind.Utc => dt,
            DateTimeKind.Local => dt.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc)
        };
        return asUtc.ToLocalTime();
    }

    private static DateTime NextDaily(SchedulerTask task, DateTime afterExclusiveLocal)
    {
        // The default time is 02:00. Only a candidate strictly later than the start counts: with
        // time 02:00 and a start of exactly 02:00, today's slot fails, so tomorrow at 02:00 is
        // returned.
        var at = ParseTimeOfDay(task.Time, new TimeOnly(2, 0));
        for (var d = 0; d < 400; d++)
        {
            var dayStart = afterExclusiveLocal.Date.AddDays(d);
            var candidate = dayStart.Add(at.ToTimeSpan());
            if (candidate > afterExclusiveLocal)
                return candidate;
        }

        return afterExclusiveLocal.AddDays(1);
    }

    private static DateTime NextWeekly(SchedulerTask task, DateTime afterExclusiveLocal)
    {
        // Only days in the parsed set are candidates. The set is never empty, so some day within a
        // week matches.
        var set = ParseWeeklyDays(task.Days);
        var at = ParseTimeOfDay(task.Time, new TimeOnly(2, 0));
        for (var d = 0; d < 400; d++)
        {
            var day = afterExclusiveLocal.Date.AddDays(d);
            if (!set.Contains(day.DayOfWeek))
                continue;
            var candidate = day.Add(at.ToTimeSpan());
            if (candidate > afterExclusiveLocal)
                return candidate;
        }

        return afterExclusiveLocal.AddDays(7);
    }

    private static HashSet<DayOfWeek> ParseWeeklyDays(string? days)
    {
        var set = new HashSet<DayOfWeek>();
        // Matching is by substring, so one text such as "Pzt, Çar, Cum" can name several days;
        // "paz" inside the full name "Pazartesi" is not read as Sunday.
        var s = (days ?? string.Empty).ToLowerInvariant();
        if (s.Contains("pzt") || s.Contains("pazartesi"))
            set.Add(DayOfWeek.Monday);
        if (s.Contains("sal"))
            set.Add(DayOfWeek.Tuesday);
        if (s.Contains("çar") || s.Contains("car"))
            set.Add(DayOfWeek.Wednesday);
        if (s.Contains("per"))
            set.Add(DayOfWeek.Thursday);
        if (s.Contains("cum"))
            set.Add(DayOfWeek.Friday);
        if (s.Contains("cmt"))
            set.Add(DayOfWeek.Saturday);
        if (s.Replace("pazartesi", string.Empty).Contains("paz"))
            set.Add(DayOfWeek.Sunday);

        // When no day text is recognized, the task is treated as Monday-only.
        if (set.Count == 0)
            set.Add(DayOfWeek.Monday);
        return set;
    }

    private static DateTime NextMonthly(SchedulerTask task, DateTime afterExclusiveLocal)
    {
        var at = ParseTimeOfDay(task.Time, new TimeOnly(2, 0));
        var spec = task.Days ?? string.Empty;
        // "Son gün" selects the last day of each month. Otherwise, the first number in the text is
        // the day, defaulting to 1. A day beyond the month's length is clamped, so day 31 runs on
        // the 30th in April.
        var lastDay = spec.Contains("Son gün", StringComparison.OrdinalIgnoreCase);
        int? day = null;
        if (!lastDay)
        {
            var m = System.Text.RegularExpressions.Regex.Match(spec, @"\d+");
            day = m.Success ? int.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture) : 1;
        }

        // The search begins in the start moment's own month, so a later slot that same month is
        // found first.
        var cursor = new DateTime(afterExclusiveLocal.Year, afterExclusiveLocal.Month, 1);
        for (var i = 0; i < 48; i++)
        {
            var y = cursor.Year;
            var mo = cursor.Month;
            var dim = DateTime.DaysInMonth(y, mo);
            var dayVal = lastDay ? dim : Math.Min(day!.Value, dim);
            var candidate = new DateTime(y, mo, dayVal).Add(at.ToTimeSpan());
            if (candidate > afterExclusiveLocal)
                return candidate;
            cursor = cursor.AddMonths(1);
        }

        return afterExclusiveLocal.AddMonths(1);
    }

    private static DateTime NextInterval(SchedulerTask task, DateTime afterExclusiveLocal)
    {
        // The step is in minutes: 20 when unset or not positive, and clamped to 1..1439 so that at
        // least one slot fits in a day. The anchor time, 00:20 by default, is each day's first
        // slot. Slots repeat every step minutes until midnight, and the grid restarts at the
        // anchor the next day.
        var step = Math.Clamp(task.IntervalMinutes <= 0 ? 20 : task.IntervalMinutes, 1, 1439);
        var anchor = ParseTimeOfDay(task.Time, new TimeOnly(0, 20));
        var anchorMin = (int)Math.Floor(anchor.ToTimeSpan().TotalMinutes);
        anchorMin = Math.Clamp(anchorMin, 0, 23 * 60 + 59);

        for (var d = 0; d < 400; d++)
        {
            var dayStart = afterExclusiveLocal.Date.AddDays(d);
            var diffMin = d == 0 ? (afterExclusiveLocal - dayStart).TotalMinutes : -1;
            // kMin is the first slot index after the start. For anchor 20, step 30 and a start at
            // 01:05 (65 minutes), floor((65-20)/30)+1 = 2, which gives minute 80, 01:20. On later
            // days diffMin is -1, so the search begins at the anchor.
            var kMin = (int)Math.Floor((diffMin - anchorMin) / step) + 1;
            while (true)
            {
                var candidateMin = anchorMin + (long)kMin * step;
                // Slots at or past midnight belong to the next day's grid, so the search moves on
                // to that day; negative slots are stepped past.
                if (candidateMin >= 24 * 60)
                    break;
                if (candidateMin < 0)
                {
                    kMin++;
                    continue;
                }

                var candidate = dayStart.AddMinutes(candidateMin);
                if (candidate > afterExclusiveLocal)
                    return candidate;
                kMin++;
            }
        }

        return afterExclusiveLocal.AddMinutes(step);
    }

    /// <summary>
    /// Yerel takvim gününde, <paramref name="nowLocal"/> anında veya öncesinde kalan son aralık ızgara noktası.
    /// Izgara gün içinde çapa saatinden başlar; uygun nokta yoksa gün başlangıcı döner.
    /// </summary>
    public static DateTime GetIntervalGridFloorLocal(SchedulerTask task, DateTime nowLocal)
    {
        // Uses the same step and anchor rules as NextInterval. Example: with anchor 00:20, step 30
        // and now 01:05, k = floor(45/30) = 1 and the slot is minute 50, so 00:50 is returned. At
        // 00:10, k is -1, so the day start is returned.
        var step = Math.Clamp(task.IntervalMinutes <= 0 ? 20 : task.IntervalMinutes, 1, 1439);
        var anchor = ParseTimeOfDay(task.Time, new TimeOnly(0, 20));
        var anchorMin = (int)Math.Floor(anchor.ToTimeSpan().TotalMinutes);
        anchorMin = Math.Clamp(anchorMin, 0, 23 * 60 + 59);

        var dayStart = nowLocal.Date;
        var diffMin = (nowLocal - dayStart).TotalMinutes;
        var k = (int)Math.Floor((diffMin - anchorMin) / step);
        var cand = anchorMin + (long)k * step;
        while (cand > diffMin)
        {
            k--;
            cand = anchorMin + (long)k * step;
        }

        // Before the first slot of the day k goes negative; no slot lies at or before nowLocal,
        // so the day start is returned.
        if (k < 0)
            return dayStart;
        while (cand < 0)
        {
            k++;
            cand = anchorMin + (long)k * step;
        }

        if (cand >= 24 * 60)
            return dayStart;
        return dayStart.AddMinutes(cand);
    }
}
