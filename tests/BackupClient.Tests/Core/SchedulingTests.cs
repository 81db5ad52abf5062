/*
 * Checks the backup scheduling pieces. BackupScheduler's next-run dates are tested against the
 * real clock, and SchedulerTaskPlanner's trigger arithmetic against fixed times. Further tests
 * cover how the mutex wait helper handles an abandoned mutex, and how SchedulerTaskPersistence
 * writes a finished run back into the tasks JSON file. The planner tests pass an explicit 'after'
 * or 'now', so their expected values are exact; the BackupScheduler tests can only assert bounds
 * relative to today. The persistence tests point HOME at a throwaway folder and share a collection
 * with parallelization off, because the variables they change are process-wide.
 */
using System.Text.Json;
using BackupClient.Core.Configuration;
using BackupClient.Core.Scheduling;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Xunit;

namespace BackupClient.Tests.Core;

public class BackupSchedulerTests
{
    /// <summary>
    /// Builds a one-set config with only the scheduling fields filled and asks a new scheduler for
    /// its next run, so each test varies just frequency, time and day.
    /// </summary>
    private static DateTime NextRun(ScheduleFrequency frequency, TimeOnly time, DayOfWeek? day = null, int? dayOfMonth = null) =>
        new BackupScheduler().CalculateNextRun(new BackupSetConfig
        {
            Name = "Set",
            Schedule = frequency,
            ScheduleTime = time,
            ScheduleDayOfWeek = day,
            ScheduleDayOfMonth = dayOfMonth
        });

    [Fact]
    public void Daily_time_already_past_today_runs_tomorrow()
    {
        // Midnight has already come by the time the test runs, so the next daily run is tomorrow's
        // midnight.
        Assert.Equal(DateTime.Today.AddDays(1), NextRun(ScheduleFrequency.Daily, TimeOnly.MinValue));
    }

    [Fact]
    public void Weekly_on_todays_day_runs_today_when_the_time_is_ahead_and_next_week_when_past()
    {
        var today = DateTime.Today;
        // 23:59:59.9999999 is still ahead for nearly the whole day, so a weekly schedule on
        // today's weekday fires today. Midnight has already passed, so the same weekday at
        // midnight moves seven days on.
        Assert.Equal(today.Add(TimeOnly.MaxValue.ToTimeSpan()), NextRun(ScheduleFrequency.Weekly, TimeOnly.MaxValue, today.DayOfWeek));
        Assert.Equal(today.AddDays(7), NextRun(ScheduleFrequency.Weekly, TimeOnly.MinValue, today.DayOfWeek));
    }

    [Fact]
    public void Monthly_day_31_is_clamped_to_the_last_day_of_a_short_month()
    {
        var next = NextRun(ScheduleFrequency.Monthly, TimeOnly.MinValue, dayOfMonth: 31);

        // The clock cannot be fixed here, so the test checks bounds. The run must be in the future
        // and fall on the 31st, or on the month's last day when the month is shorter (30 in April,
        // 28 or 29 in February). It must also be in this month or the next.
        Assert.True(next > DateTime.Now);
        Assert.Equal(Math.Min(31, DateTime.DaysInMonth(next.Year, next.Month)), next.Day);
        Assert.True(next.Month == DateTime.Today.Month || next.Month == DateTime.Today.AddMonths(1).Month);
    }
}

public class SchedulerTaskPlannerTests
{
    [Theory]
    [InlineData("Daily", "", "02:00", "2024-03-10 02:00", "2024-03-11 02:00")]
    [InlineData("Daily", "", "02:00", "2024-03-10 01:59", "2024-03-10 02:00")]
    [InlineData("Weekly", "Pzt, Cum", "08:30", "2024-03-12 09:00", "2024-03-15 08:30")]
    [InlineData("Weekly", "Pazartesi", "08:30", "2024-03-09 09:00", "2024-03-11 08:30")]
    [InlineData("Monthly", "31. gün", "03:00", "2024-02-01 00:00", "2024-02-29 03:00")]
    [InlineData("Monthly", "Son gün", "03:00", "2024-04-30 03:00", "2024-05-31 03:00")]
    [InlineData("Interval", "", "00:20", "2024-03-10 09:45", "2024-03-10 10:20")]
    [InlineData("Interval", "", "00:20", "2024-03-10 23:30", "2024-03-11 00:20")]
    public void Next_fire_follows_the_trigger_type(string trigger, string days, string time, string after, string expected)
    {
        // For Interval rows, Time 00:20 with 60 minutes gives slots at twenty past each hour: from
        // 09:45 the next is 10:20, and from 23:30 it rolls over to 00:20 the next day. A fire time
        // equal to 'after' is not returned, so 02:00 gives the next day and the last-day row goes
        // from 30 April to 31 May. Day 31 in February 2024 lands on the 29th.
        var task = new SchedulerTask { TriggerType = trigger, Days = days, Time = time, IntervalMinutes = 60 };

        Assert.Equal(DateTime.Parse(expected), SchedulerTaskPlanner.GetNextFireLocal(task, DateTime.Parse(after)));
    }

    [Theory]
    [InlineData("2024-03-10 09:45", "2024-03-10 09:20")]
    [InlineData("2024-03-10 09:20", "2024-03-10 09:20")]
    [InlineData("2024-03-10 00:10", "2024-03-10 00:00")]
    public void Interval_grid_floor_is_the_last_slot_at_or_before_now(string now, string expected)
    {
        // The floor is the latest twenty-past slot at or before now, so 09:20 maps to itself. When
        // the day has no such slot yet, as at 00:10, the floor is that day's midnight rather than
        // 23:20 of the day before.
        var task = new SchedulerTask { TriggerType = "Interval", Time = "00:20", IntervalMinutes = 60 };

        Assert.Equal(DateTime.Parse(expected), SchedulerTaskPlanner.GetIntervalGridFloorLocal(task, DateTime.Parse(now)));
    }

    [Fact]
    public void Paused_task_has_no_next_run()
    {
        // A task whose status is "Pasif", with nothing else set, gets null rather than a computed
        // time.
        Assert.Null(SchedulerTaskPlanner.GetNextRunLocalForDisplay(new SchedulerTask { Status = "Pasif" }));
    }
}

public class SchedulerMutexWaitTests
{
    [Fact]
    public void An_abandoned_mutex_is_taken_once_so_one_release_frees_it()
    {
        // An unnamed mutex is owned by the thread that waited on it. The helper thread ends while
        // still holding it, which leaves it abandoned for the next waiter.
        using var mutex = new Mutex(false);
        var previousOwner = new Thread(() => mutex.WaitOne());
        previousOwner.Start();
        previousOwner.Join();

        // The helper must report success on the abandoned mutex and leave the test thread owning
        // it exactly once. Had it been acquired twice, one ReleaseMutex would leave it held and
        // the other thread's zero-timeout WaitOne below would return false.
        Assert.True(SchedulerMutexWait.WaitWithPeriodicTrace(mutex, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1), "Test", "test", "", null));
        mutex.ReleaseMutex();

        var takenByAnotherThread = false;
        var other = new Thread(() => takenByAnotherThread = mutex.WaitOne(0));
        other.Start();
        other.Join();
        Assert.True(takenByAnotherThread);
    }
}

/// <summary>
/// Members of this collection never run in parallel with each other. The persistence tests need
/// that, since they change HOME and other environment variables for the whole process.
/// </summary>
[CollectionDefinition("CoreTempHome", DisableParallelization = true)]
public class CoreTempHomeCollection
{
}

[Collection("CoreTempHome")]
public class SchedulerTaskPersistenceTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("core-home-").FullName;
    /// <summary>
    /// The previous values are captured at construction so Dispose can restore them, including null
    /// when a variable was unset.
    /// </summary>
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _oldCommon = Environment.GetEnvironmentVariable("JALRIDEX_USE_COMMON_APPDATA");
    /// <summary>
    /// A fresh id per test instance marks the row this test owns, which is how Dispose recognises a
    /// ProgramData copy it wrote itself.
    /// </summary>
    private readonly Guid _taskId = Guid.NewGuid();

    public SchedulerTaskPersistenceTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // GetFolderPath(ApplicationData) gives an empty string until ~/.config exists.
        Directory.CreateDirectory(Path.Combine(_home, ".config"));
        // Set to "0" so the tasks path resolves under the temporary home, which WriteAndRecord
        // asserts.
        Environment.SetEnvironmentVariable("JALRIDEX_USE_COMMON_APPDATA", "0");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
        Environment.SetEnvironmentVariable("JALRIDEX_USE_COMMON_APPDATA", _oldCommon);
        // The ProgramData copy is machine-wide; it is removed only when this test wrote it.
        var mirror = ClientPathsLayout.SchedulerTasksProgramDataPath();
        if (File.Exists(mirror) && File.ReadAllText(mirror).Contains(_taskId.ToString()))
            File.Delete(mirror);
        // Deleting the temp home last removes both the tasks file and the .config folder the
        // constructor created.
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>
    /// Seeds the tasks file with this test's row plus a second row, records one finished run for
    /// the first, then reads the file back. The count of two proves the write-back kept the
    /// unrelated row. The resolver check proves that readers pick up this same file.
    /// </summary>
    private SchedulerTask WriteAndRecord(bool hadErrors)
    {
        var path = AbClientPaths.SchedulerTasksPath();
        Assert.StartsWith(_home, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tasks = new List<SchedulerTask> { new() { Id = _taskId, SetName = "Gunluk" }, new() { SetName = "Diger" } };
        File.WriteAllText(path, JsonSerializer.Serialize(tasks, SchedulerTasksJsonOptions.ForFile));

        SchedulerTaskPersistence.TryRecordSchedulerRunFinished(_taskId, new DateTime(2024, 3, 10, 2, 0, 0, DateTimeKind.Utc), hadErrors, "Full");

        Assert.Equal(path, ClientPathsLayout.ResolveSchedulerTasksPathForReading());
        var read = JsonSerializer.Deserialize<List<SchedulerTask>>(File.ReadAllText(path), SchedulerTasksJsonOptions.ForFile)!;
        Assert.Equal(2, read.Count);
        return read.Single(t => t.Id == _taskId);
    }

    [Fact]
    public void Successful_run_is_written_back_into_scheduler_tasks_json()
    {
        var row = WriteAndRecord(hadErrors: false);

        // The run was recorded as a UTC DateTime and is compared here with an Unspecified one.
        // That passes because DateTime equality compares ticks and ignores Kind.
        Assert.Equal(new DateTime(2024, 3, 10, 2, 0, 0), row.LastSchedulerRunUtc);
        Assert.Equal(row.LastSchedulerRunUtc, row.LastSuccessfulRunUtc);
        Assert.False(row.LastSchedulerRunHadErrors);
        Assert.Equal("Full", row.LastBackupType);
    }

    [Fact]
    public void Failed_run_leaves_the_last_successful_run_unset()
    {
        var row = WriteAndRecord(hadErrors: true);

        Assert.True(row.LastSchedulerRunHadErrors);
        Assert.NotNull(row.LastSchedulerRunUtc);
        Assert.Null(row.LastSuccessfulRunUtc);
    }
}
