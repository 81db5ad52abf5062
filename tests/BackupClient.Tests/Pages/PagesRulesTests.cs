/*
 * Calls the scheduling and SQL activity rules directly on hand-built models, with no page or UI
 * involved. SchedulerTaskNormalizer.Normalize changes a task in place, and the asserts read that
 * same object back. SchedulerTaskPlanner.IsActive and SqlDatabaseActivityAnalyzer.AnalyzeAsync
 * return their verdicts instead.
 */
using BackupClient.Core.Scheduling;
using BackupClient.SqlBackup;
using Shared.Contracts.Models;
using Xunit;

namespace BackupClient.Tests.Pages;

/// <summary>The task rules the Scheduler page applies to the rows it loads and runs.</summary>
public class SchedulerPageTaskRulesTests
{
    /// <summary>
    /// TaskKind is left blank, so these tasks also pass through the kind rules of Normalize.
    /// </summary>
    private static SchedulerTask LegacyTask(string frequency, string triggerType = "", int intervalMinutes = 0) =>
        new() { Frequency = frequency, TriggerType = triggerType, IntervalMinutes = intervalMinutes, TaskKind = "" };

    /// <summary>
    /// The rows trace the rules. A minute count in the text sets Interval with that count, and it
    /// overrides a stored Daily trigger ("30 dakika" gives Interval 30). An Interval trigger with 0
    /// minutes and no count in the text gets 20. Stored minutes win over the text's count: 10 stays
    /// 10 against 45.
    /// </summary>
    [Theory]
    [InlineData("15 Dakikada Bir", "", 0, "Interval", 15)]
    [InlineData("Haftalık", "", 0, "Weekly", 0)]
    [InlineData("Aylık", "", 0, "Monthly", 0)]
    [InlineData("30 dakika", "Daily", 0, "Interval", 30)]
    [InlineData("Günlük", "Interval", 0, "Interval", 20)]
    [InlineData("45 Dakikada Bir", "Interval", 10, "Interval", 10)]
    public void Legacy_frequency_text_decides_the_trigger_and_interval(string frequency, string trigger, int minutes, string expectedTrigger, int expectedMinutes)
    {
        var task = LegacyTask(frequency, trigger, minutes);

        SchedulerTaskNormalizer.Normalize(task);

        Assert.Equal(expectedTrigger, task.TriggerType);
        Assert.Equal(expectedMinutes, task.IntervalMinutes);
    }

    [Fact]
    public void Task_without_kind_is_a_folder_sync_only_with_a_job_id_and_always_gets_an_id()
    {
        // Id starts empty and SetName is padded; Normalize trims the name and assigns a new Id.
        var sync = new SchedulerTask { Id = Guid.Empty, TaskKind = "", SetName = "  Muhasebe  ", FolderSyncJobId = "job-1" };
        // A whitespace kind counts as blank, and without FolderSyncJobId the task becomes
        // ServerBackup.
        var server = new SchedulerTask { TaskKind = " " };

        SchedulerTaskNormalizer.Normalize(sync);
        SchedulerTaskNormalizer.Normalize(server);

        Assert.Equal("FolderSync", sync.TaskKind);
        Assert.Equal("Muhasebe", sync.SetName);
        Assert.NotEqual(Guid.Empty, sync.Id);
        Assert.Equal("ServerBackup", server.TaskKind);
    }

    /// <summary>
    /// Status is trimmed and compared ignoring case, so " aktif " runs, while the English "Active"
    /// does not.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("", true)]
    [InlineData(" aktif ", true)]
    [InlineData("Pasif", false)]
    [InlineData("Active", false)]
    public void Only_blank_or_aktif_status_lets_a_task_run(string? status, bool expected)
    {
        Assert.Equal(expected, SchedulerTaskPlanner.IsActive(new SchedulerTask { Status = status! }));
    }
}

/// <summary>What the SQL database activity page shows for profiles it cannot analyse.</summary>
public class SqlActivityPageAnalyzerTests
{
    /// <summary>
    /// The remote-agent flag wins over the MDF and script flags: with all three set, the reason is
    /// the remote-agent one.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, "analysis_requires_direct_sql_connection_no_mdf_script")]
    [InlineData(false, true, false, "analysis_requires_direct_sql_connection_no_mdf_script")]
    [InlineData(true, true, true, "analysis_requires_remote_agent_channel")]
    public async Task Mdf_script_and_remote_agent_profiles_give_one_error_row_without_touching_sql(bool mdf, bool script, bool agent, string reason)
    {
        // The profile points at a loopback address on port 1; the single error row comes from the
        // profile flags alone.
        var cfg = new SqlBackupConfig { Name = "p", ServerName = "127.0.0.1", Port = "1", UseMdfBackup = mdf, UseSqlScriptExport = script, UseRemoteAgent = agent };

        var result = await SqlDatabaseActivityAnalyzer.AnalyzeAsync(cfg, new SqlBackupService(), new Progress<(int, int)>());

        var row = Assert.Single(result.Rows);
        Assert.Equal(SqlDatabaseActivityDecision.Error, row.Decision);
        Assert.Equal(reason, row.LastDecisionReason);
        // There is one row in total, and it is counted as an error.
        Assert.Equal((1, 1), (result.Total, result.Error));
    }
}
