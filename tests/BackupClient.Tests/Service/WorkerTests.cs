/*
 * Runs the background Worker end to end against a temporary HOME. Settings and scheduler tasks are
 * written as JSON where AbClientPaths looks, the worker is started, and its effect is read from
 * files its child process leaves behind. The child is a shell script placed under the expected
 * executable name beside the test binaries; each run writes its arguments, one per line, into a
 * file of its own. A test starts the worker, polls until the expected runs or log line appear,
 * then stops it. The constructor changes the environment variables the Worker reads, and Dispose
 * restores them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BackupClient.Service;
using Microsoft.Extensions.Logging;
using Shared.Contracts;
using Shared.Contracts.Models;
using Xunit;

namespace BackupClient.Tests.Service;

/// <summary>
/// The Worker reads HOME and the process environment, and its child is a file beside the test
/// binaries, so these tests run alone.
/// </summary>
[CollectionDefinition("Service worker", DisableParallelization = true)]
public sealed class ServiceWorkerCollection;

[Collection("Service worker")]
public sealed class WorkerTests : IDisposable
{
    /// <summary>
    /// These variables are saved before the constructor changes them and are put back in Dispose.
    /// </summary>
    private static readonly string[] EnvNames = ["HOME", "XDG_CONFIG_HOME", "JALRIDEX_USE_COMMON_APPDATA"];
    private readonly Dictionary<string, string?> _savedEnv = EnvNames.ToDictionary(n => n, Environment.GetEnvironmentVariable);
    private readonly string _home = Directory.CreateTempSubdirectory("h006-home-").FullName;
    private readonly string _childRecords;
    private readonly string _childExe = Path.Combine(AppContext.BaseDirectory, InstalledProductNames.ControlCenterExeFileName);
    private readonly ListLogger _log = new();

    public WorkerTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // Set to 0 so that the settings root resolves under the temporary HOME, which
        // WriteSettings asserts.
        Environment.SetEnvironmentVariable("JALRIDEX_USE_COMMON_APPDATA", "0");
        // GetFolderPath gives ~/.config only when the folder exists.
        Directory.CreateDirectory(Path.Combine(_home, ".config"));
        _childRecords = Directory.CreateDirectory(Path.Combine(_home, "child")).FullName;
        // The Control Center's stand-in: an executable script under its file name, where
        // TryResolveClientUiExePath looks, writing each argument on a line of its own file.
        File.WriteAllText(_childExe, $"#!/bin/sh\nfor a in \"$@\"; do printf '%s\\n' \"$a\"; done > '{_childRecords}'/.tmp-$$ && mv '{_childRecords}'/.tmp-$$ '{_childRecords}'/args-$$.txt\n");
        // Without the execute bit the script could not be started as a program.
        File.SetUnixFileMode(_childExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        File.Delete(_childExe);
        foreach (var (name, value) in _savedEnv)
            Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_home, true);
    }

    private void WriteSettings(string triggerMode, params SchedulerTask[] tasks)
    {
        var root = Directory.CreateDirectory(AbClientPaths.AppDataAbRoot()).FullName;
        // Stops the test before it writes into a folder outside the temporary HOME.
        Assert.StartsWith(_home, root);
        File.WriteAllText(Path.Combine(root, "client_config.json"), JsonSerializer.Serialize(new { SchedulerTriggerMode = triggerMode }));
        // Tasks are serialized as given, so the Ids and run times set here are what the worker
        // reads.
        File.WriteAllText(Path.Combine(root, "scheduler_tasks.json"), JsonSerializer.Serialize(tasks));
    }

    /// <summary>A task every minute whose last run was ten minutes ago, so a fire is due now.</summary>
    private static SchedulerTask DueTask(string setName, string status = "Aktif") => new()
    {
        SetName = setName,
        Status = status,
        TriggerType = "Interval",
        IntervalMinutes = 1,
        Time = "00:00",
        LastSchedulerRunUtc = DateTime.UtcNow.AddMinutes(-10),
    };

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls every 50 ms and fails the test after 20 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Beklenen durum 20 sn içinde oluşmadı.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Runs are sorted by their first argument. "--run-folder-sync" sorts before
    /// "--run-server-backup", which fixes which run is runs[0] and which is runs[1] below.
    /// </summary>
    private string[][] ChildRuns() => Directory.GetFiles(_childRecords, "args-*.txt").Select(File.ReadAllLines).OrderBy(a => a[0]).ToArray();

    [Fact]
    public async Task Due_tasks_start_the_control_center_with_the_launchers_arguments()
    {
        var backup = DueTask("Merkez Sunucu");
        backup.ForceSqlFull = true;
        var sync = DueTask("Paylaşım");
        sync.TaskKind = "FolderSync";
        sync.FolderSyncJobId = "job-42";
        WriteSettings("WindowsService", backup, sync);

        using var worker = new Worker(_log);
        await worker.StartAsync(CancellationToken.None);
        // Two args files mean both due tasks started a child.
        await WaitForAsync(() => ChildRuns().Length == 2);
        await worker.StopAsync(CancellationToken.None);

        var runs = ChildRuns();
        // Folder sync passes the job id rather than the set name; both runs end with the task Id
        // in D format.
        Assert.Equal(["--run-folder-sync", "job-42", "--scheduler-task-id", sync.Id.ToString("D")], runs[0]);
        // ForceSqlFull adds --force-sql-full after the set name.
        Assert.Equal(["--run-server-backup", "Merkez Sunucu", "--force-sql-full", "--scheduler-task-id", backup.Id.ToString("D")], runs[1]);
        Assert.Contains(_log.Messages, m => m.StartsWith("Zamanlanmış sunucu yedeği başlatılıyor") && m.Contains(backup.Id.ToString()));
    }

    /// <summary>
    /// The rows cover the TaskScheduler trigger mode, a Pasif task, and a task with no last run
    /// time, which the worker treats as not due.
    /// </summary>
    [Theory]
    [InlineData("TaskScheduler", "Aktif", true)]
    [InlineData("WindowsService", "Pasif", true)]
    [InlineData("WindowsService", "Aktif", false)]
    public async Task Other_trigger_mode_paused_task_and_task_not_yet_due_start_nothing(string mode, string status, bool due)
    {
        var task = DueTask("Merkez Sunucu", status);
        if (!due)
            task.LastSchedulerRunUtc = null;
        WriteSettings(mode, task);

        using var worker = new Worker(_log);
        await worker.StartAsync(CancellationToken.None);
        // Waiting for the pass log line ensures the worker looked at the tasks at least once
        // before the absence of runs is checked.
        await WaitForAsync(() => _log.Messages.Any(m => m.StartsWith("Zamanlayıcı turu")));
        await worker.StopAsync(CancellationToken.None);

        Assert.Empty(ChildRuns());
        Assert.DoesNotContain(_log.Messages, m => m.Contains("başlatılıyor"));
    }

    /// <summary>
    /// Collects formatted messages in a concurrent queue, because the worker logs from its own task
    /// while the test reads them.
    /// </summary>
    private sealed class ListLogger : ILogger<Worker>
    {
        public ConcurrentQueue<string> Messages { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Messages.Enqueue(formatter(state, exception));
    }
}
