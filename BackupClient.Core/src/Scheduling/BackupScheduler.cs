using System;
using System.Collections.Generic;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.Core.Scheduling;

/// <summary>
/// One one-shot timer per backup set name, re-armed after each firing. The dictionary is
/// guarded by a lock, since concurrent callers and timer callbacks share it.
/// </summary>
public sealed class BackupScheduler : IDisposable
{
    private readonly Dictionary<string, Timer> _timers = new();
    private readonly object _lock = new();
    private readonly Serilog.ILogger _logger = Serilog.Log.ForContext<BackupScheduler>();

    public event EventHandler<BackupSetConfig>? BackupTriggered;

    public void ScheduleBackup(BackupSetConfig backupSet)
    {
        // Dropping any existing timer first keeps a set to exactly one pending timer, so
        // rescheduling never doubles the runs.
        RemoveSchedule(backupSet.Name);

        var nextRun = CalculateNextRun(backupSet);
        var delay = nextRun - DateTime.Now;
        // A next run already in the past (clock change, slow calculation) fires one minute from
        // now rather than immediately or never.
        if (delay < TimeSpan.Zero) delay = TimeSpan.FromMinutes(1);

        _logger.Information("Zamanlama oluşturuldu: {BackupSet}, sonraki çalışma: {NextRun}",
            backupSet.Name, nextRun);

        var timer = new Timer(_ =>
        {
            _logger.Information("Zamanlanmış yedekleme tetiklendi: {BackupSet}", backupSet.Name);
            try
            {
                BackupTriggered?.Invoke(this, backupSet);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Zamanlanmış yedekleme işleyicisi hata verdi: {BackupSet}", backupSet.Name);
            }

            // The timer fires once, so the next occurrence is only armed here, after the handlers
            // return. A handler that throws is logged and the chain continues for this set.
            ScheduleBackup(backupSet);
        }, null, delay, Timeout.InfiniteTimeSpan);

        // Disposes any timer stored for the set since RemoveSchedule ran, so the key always maps
        // to the newest timer.
        lock (_lock)
        {
            if (_timers.TryGetValue(backupSet.Name, out var existing)) existing.Dispose();
            _timers[backupSet.Name] = timer;
        }
    }

    public void RemoveSchedule(string backupSetName)
    {
        lock (_lock)
        {
            if (_timers.TryGetValue(backupSetName, out var timer))
            {
                timer.Dispose();
                _timers.Remove(backupSetName);
            }
        }
    }

    /// <summary>
    /// Verilen backup set tanımına göre bir sonraki yedekleme zamanını hesaplar.
    /// </summary>
    public DateTime CalculateNextRun(BackupSetConfig backupSet)
    {
        var now = DateTime.Now;
        var timeOfDay = backupSet.ScheduleTime;

        // Today's date plus the configured time of day, e.g. 02:30 today. Daily picks tomorrow at
        // 02:30 once that moment is no longer in the future.
        var scheduledToday = now.Date.Add(timeOfDay.ToTimeSpan());

        return backupSet.Schedule switch
        {
            ScheduleFrequency.Daily => scheduledToday > now ? scheduledToday : scheduledToday.AddDays(1),

            ScheduleFrequency.Weekly => CalculateNextWeeklyRun(now, timeOfDay, backupSet.ScheduleDayOfWeek ?? DayOfWeek.Sunday),

            ScheduleFrequency.Monthly => CalculateNextMonthlyRun(now, timeOfDay, backupSet.ScheduleDayOfMonth ?? 1),

            _ => scheduledToday.AddDays(1),
        };
    }

    private static DateTime CalculateNextWeeklyRun(DateTime now, TimeOnly scheduleTime, DayOfWeek targetDay)
    {
        // Adding 7 before the modulo keeps the result between 0 and 6. For example, target Monday
        // (1) on a Friday (5) gives (1-5+7)%7 = 3 days.
        int daysUntilTarget = ((int)targetDay - (int)now.DayOfWeek + 7) % 7;
        // On the target day itself, a time at or past the scheduled time pushes the run a full
        // week ahead.
        if (daysUntilTarget == 0 && now.TimeOfDay >= scheduleTime.ToTimeSpan())
            daysUntilTarget = 7;

        var nextRun = now.Date.AddDays(daysUntilTarget);
        return nextRun.Add(scheduleTime.ToTimeSpan());
    }

    private static DateTime CalculateNextMonthlyRun(DateTime now, TimeOnly scheduleTime, int targetDay)
    {
        // The target day is clamped to the month length, so day 31 runs on 30 April or on 28 or 29
        // February.
        var thisMonth = new DateTime(now.Year, now.Month, Math.Min(targetDay, DateTime.DaysInMonth(now.Year, now.Month)))
            .Add(scheduleTime.ToTimeSpan());

        if (thisMonth > now)
            return thisMonth;

        // AddMonths keeps the year rollover correct, with December moving to January of the next
        // year. The day is clamped again for the new month.
        var nextMonth = now.AddMonths(1);
        return new DateTime(nextMonth.Year, nextMonth.Month,
            Math.Min(targetDay, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)))
            .Add(scheduleTime.ToTimeSpan());
    }

    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var timer in _timers.Values)
                timer.Dispose();
            _timers.Clear();
        }
    }
}
