/*
 * Unit tests pin down the SQL backup client's pure logic: the BACKUP command text, restore-chain
 * header checks, the full-or-differential policy peek, the changed-since-last-backup planner and
 * name resolver, connection strings, agent host resolution, staging-share checks, log masking and
 * the script export batch format. The policy and selection tests build an in-memory
 * SqlBackupConfig holding one Sales database state. They pass the same fixed UTC instant to the
 * code, so each outcome depends only on how far the stored timestamps sit from it.
 */
using BackupClient.Core.Sql;
using BackupClient.SqlBackup;
using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;
using Xunit;

namespace BackupClient.Tests.SqlBackup;

public class SqlBackupEngineCommandTests
{
    [Fact]
    public void Full_backup_command_carries_the_chosen_options_and_escapes_names()
    {
        // The closing bracket in the name is doubled inside the brackets, and the apostrophe in
        // the path is doubled inside the N'...' literal. The true third and fifth arguments yield
        // compression and checksum. The fourth argument, copy-only in the rejection test below,
        // stays false.
        var sql = SqlBackupEngine.BuildBackupCommand("Sa]les", @"C:\Yedek\O'Neil.bak", true, false, true, "Full");

        Assert.Contains("BACKUP DATABASE [Sa]]les]", sql);
        Assert.Contains(@"TO DISK = N'C:\Yedek\O''Neil.bak'", sql);
        Assert.Contains("WITH COMPRESSION, CHECKSUM", sql);
        Assert.DoesNotContain("DIFFERENTIAL", sql);
    }

    [Fact]
    public void Differential_backup_command_adds_differential_and_plain_command_has_no_with_clause()
    {
        // The type string is matched regardless of case, so lowercase differential is accepted.
        var diff = SqlBackupEngine.BuildBackupCommand("Sales", "x.bak", false, false, false, "differential");
        var plain = SqlBackupEngine.BuildBackupCommand("Sales", "x.bak", false, false, false, "Full");

        Assert.Contains("WITH DIFFERENTIAL", diff);
        // With every flag false and a full type, no option is emitted, so the WITH keyword is left
        // out entirely rather than written with an empty list.
        Assert.DoesNotContain("WITH", plain);
    }

    [Fact]
    public void Copy_only_differential_and_unknown_types_are_rejected()
    {
        // Copy-only combined with differential throws InvalidOperationException, while an
        // unrecognized type such as Log is an ArgumentException.
        Assert.Throws<InvalidOperationException>(() =>
            SqlBackupEngine.BuildBackupCommand("Sales", "x.bak", false, true, false, "Differential"));
        Assert.Throws<ArgumentException>(() =>
            SqlBackupEngine.BuildBackupCommand("Sales", "x.bak", false, false, false, "Log"));
    }

    [Fact]
    public void Restore_chain_accepts_a_matching_differential_and_rejects_a_foreign_one()
    {
        // The dictionaries mimic restore header rows, with BackupType 1 for the full and 5 for the
        // differential. The differential's base GUID and base LSN (100) line up with the full's
        // BackupSetGUID and CheckpointLSN, so the pair passes.
        var baseGuid = Guid.NewGuid();
        var full = new Dictionary<string, object>
        {
            ["BackupType"] = 1, ["IsCopyOnly"] = false, ["BackupSetGUID"] = baseGuid, ["CheckpointLSN"] = 100m
        };
        var diff = new Dictionary<string, object>
        {
            ["BackupType"] = 5, ["DifferentialBaseGUID"] = baseGuid, ["DifferentialBaseLSN"] = 100m
        };
        SqlBackupEngine.ValidateRestoreChainHeaders(full, diff);

        // A differential whose base GUID points at another full is rejected as invalid data.
        diff["DifferentialBaseGUID"] = Guid.NewGuid();
        Assert.Throws<InvalidDataException>(() => SqlBackupEngine.ValidateRestoreChainHeaders(full, diff));

        // With the GUID matching again, a copy-only full is still refused as a differential base.
        full["IsCopyOnly"] = true;
        diff["DifferentialBaseGUID"] = baseGuid;
        Assert.Throws<InvalidDataException>(() => SqlBackupEngine.ValidateRestoreChainHeaders(full, diff));
    }
}

public class SqlBackupPolicyTests
{
    /// <summary>
    /// One fixed UTC clock is passed into every peek, so the interval arithmetic does not depend on
    /// when the tests run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Intervals are a full every 24 hours and a differential at most every 30 minutes.
    /// </summary>
    private static SqlBackupConfig Profile(DateTime? lastFull, DateTime? lastDiff = null) => new()
    {
        Name = "p",
        ServerName = "db01",
        UseFullAndDifferential = true,
        FullBackupIntervalHours = 24,
        DifferentialBackupIntervalMinutes = 30,
        DatabaseStates =
        [
            new SqlBackupDatabaseState { DatabaseName = "Sales", LastFullBackupUtc = lastFull, LastDifferentialBackupUtc = lastDiff }
        ]
    };

    /// <summary>
    /// The plan is requested for lowercase sales. The differential outcomes below only hold if the
    /// lookup finds the Sales state regardless of case.
    /// </summary>
    private static SqlBackupService.SqlBackupPlanPeekResult Peek(SqlBackupConfig cfg, SqlBackupPolicyOverrides? o = null) =>
        new SqlBackupService().PeekPlannedBackup(cfg, "sales", o, Now);

    [Fact]
    public void Differential_follows_a_recent_full_outside_the_minimum_interval()
    {
        // The full from 2 hours ago is inside the 24-hour interval, and the differential from 60
        // minutes ago is past the 30-minute minimum, so a differential runs.
        var plan = Peek(Profile(Now.AddHours(-2), Now.AddHours(-1)));

        Assert.Equal("Differential", plan.PlannedBackupType);
        Assert.False(plan.WouldSkip);
    }

    [Fact]
    public void Differential_inside_the_minimum_interval_may_be_skipped_unless_bypassed()
    {
        // The differential from 10 minutes ago is inside the 30-minute minimum, so the peek
        // reports a skip unless the override bypasses that minimum.
        var cfg = Profile(Now.AddHours(-2), Now.AddMinutes(-10));

        Assert.True(Peek(cfg).WouldSkip);
        Assert.False(Peek(cfg, new SqlBackupPolicyOverrides { BypassDifferentialMinimumInterval = true }).WouldSkip);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(-25.0)]
    public void Full_is_taken_without_a_full_or_after_the_full_interval(double? lastFullHoursAgo)
    {
        // Null means no full is recorded. A value of -25 puts the full 25 hours back, one hour
        // past the 24-hour interval. Both cases plan a full.
        var plan = Peek(Profile(lastFullHoursAgo is null ? null : Now.AddHours(lastFullHoursAgo.Value)));

        Assert.Equal("Full", plan.PlannedBackupType);
        Assert.False(plan.WouldSkip);
    }

    [Fact]
    public void Forced_full_and_profiles_without_differential_always_take_full()
    {
        var cfg = Profile(Now.AddHours(-2), Now.AddMinutes(-10));
        // Forcing a full wins even though the last differential is only 10 minutes old.
        Assert.Equal("Full", Peek(cfg, new SqlBackupPolicyOverrides { ForceFullBackup = true }).PlannedBackupType);

        // Without full-and-differential mode, full is the only type left.
        cfg.UseFullAndDifferential = false;
        Assert.Equal("Full", Peek(cfg).PlannedBackupType);

        cfg.UseFullAndDifferential = true;
        // Enabling script export also forces a full.
        cfg.UseSqlScriptExport = true;
        Assert.Equal("Full", Peek(cfg).PlannedBackupType);
    }
}

public class SqlBackupSelectionTests
{
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    private static SqlBackupConfig SmartProfile(DateTime? lastFull, DateTime? lastDiff) => new()
    {
        Name = "p",
        ServerName = "db01",
        DatabaseSelectionMode = SqlBackupSelectionMode.ChangedSinceLastBackup,
        DatabaseStates = [new SqlBackupDatabaseState { DatabaseName = "Sales", LastFullBackupUtc = lastFull, LastDifferentialBackupUtc = lastDiff }]
    };

    /// <summary>
    /// The name is passed with surrounding spaces. maxModify is the latest modification time the
    /// planner compares against the last backup.
    /// </summary>
    private static Task<SqlSmartSelectionPlanItem> Evaluate(SqlBackupConfig cfg, DateTime maxModify) =>
        SqlBackupSmartSelectionPlanner.EvaluateChangedSinceForSingleDatabaseAsync(cfg, " Sales ", Now, maxModify, CancellationToken.None);

    [Fact]
    public async Task Unchanged_database_is_skipped_and_changed_one_runs()
    {
        // The newest backup is the differential one day back. A modification exactly one day back
        // is not after it and is skipped, while one from an hour ago runs. This shows the later of
        // the two backup times is the one compared.
        var cfg = SmartProfile(Now.AddDays(-2), Now.AddDays(-1));

        var unchanged = await Evaluate(cfg, Now.AddDays(-1));
        var changed = await Evaluate(cfg, Now.AddHours(-1));

        Assert.True(unchanged.Skip);
        Assert.Equal("no_sys_objects_changes_after_last_backup", unchanged.Reason);
        Assert.False(changed.Skip);
        Assert.Equal("sys_objects_modified_after_last_backup", changed.Reason);
    }

    [Fact]
    public async Task Never_backed_up_and_week_old_full_force_a_full_backup()
    {
        var never = await Evaluate(SmartProfile(null, null), Now.AddYears(-1));
        // A full exactly seven days old forces a new full even though the year-old modification
        // time would otherwise count as unchanged.
        var weekly = await Evaluate(SmartProfile(Now.AddDays(-7), Now.AddHours(-1)), Now.AddYears(-1));

        Assert.Equal(("never_backed_up_requires_full", true, false), (never.Reason, never.ForceFullBackup, never.Skip));
        Assert.Equal(("weekly_full_backup_required_7d", true, false), (weekly.Reason, weekly.ForceFullBackup, weekly.Skip));
    }

    [Fact]
    public async Task Other_modes_and_mdf_profiles_run_every_candidate()
    {
        var cfg = SmartProfile(null, null);
        // With MDF backup on, smart selection is off and every candidate runs with the same
        // reason.
        cfg.UseMdfBackup = true;
        var mdf = await SqlBackupSmartSelectionPlanner.BuildPlanAsync(cfg, ["A", "B"], CancellationToken.None);
        // In All mode the candidate runs with a reason naming the mode rather than a change check.
        cfg.DatabaseSelectionMode = SqlBackupSelectionMode.All;
        var all = await SqlBackupSmartSelectionPlanner.BuildPlanAsync(cfg, ["A"], CancellationToken.None);

        Assert.All(mdf, i => Assert.Equal(("smart_selection_disabled_for_mdf_or_script_export", false), (i.Reason, i.Skip)));
        Assert.Equal("mode_not_changed_since_last_backup", Assert.Single(all).Reason);
    }

    [Fact]
    public void Name_resolver_trims_and_deduplicates_configured_names()
    {
        var cfg = new SqlBackupConfig
        {
            ServerName = "db01",
            DatabaseSelectionMode = SqlBackupSelectionMode.Selected,
            Databases = [" Sales", "sales", "", "Stock "]
        };

        // Blank entries are dropped, names are trimmed, and the case-insensitive duplicate sales
        // is removed, keeping the first spelling.
        Assert.Equal(["Sales", "Stock"], SqlBackupDatabaseNameResolver.Resolve(cfg));

        // In All mode an empty configured list resolves to no names.
        cfg.DatabaseSelectionMode = SqlBackupSelectionMode.All;
        cfg.Databases = [];
        Assert.Empty(SqlBackupDatabaseNameResolver.Resolve(cfg));
    }
}

public class SqlConnectionAndMaskTests
{
    [Fact]
    public void Profile_connection_string_uses_windows_login_or_sql_login_with_port()
    {
        // Surrounding spaces in the server name are trimmed, and without SQL auth integrated
        // security is used.
        var windows = new SqlConnectionStringBuilder(SqlBackupConnectionStringHelper.Resolve(
            new SqlBackupConfig { ServerName = @" PC\SQLEXPRESS ", UseSqlAuth = false }));
        // With SQL auth the port is appended as server,port, and no initial catalog is set.
        var sqlLogin = new SqlConnectionStringBuilder(SqlBackupConnectionStringHelper.Resolve(
            new SqlBackupConfig { ServerName = "db01", Port = "1444", UseSqlAuth = true, SqlUser = "yedek" }));

        Assert.Equal(@"PC\SQLEXPRESS", windows.DataSource);
        Assert.True(windows.IntegratedSecurity);
        Assert.Equal("db01,1444", sqlLogin.DataSource);
        Assert.False(sqlLogin.IntegratedSecurity);
        Assert.Equal("yedek", sqlLogin.UserID);
        Assert.Equal(string.Empty, sqlLogin.InitialCatalog);
    }

    [Fact]
    public void Mirror_connection_string_targets_the_given_database_and_port()
    {
        // The password contains a semicolon. Reading it back intact through
        // SqlConnectionStringBuilder shows it was quoted rather than splitting the string.
        var b = new SqlConnectionStringBuilder(SqlBackupService.BuildMirrorConnectionString(
            new SqlBackupService.SqlMirrorTargetConfig { Server = "mirror", Port = 1500, UseSqlAuth = true, Username = "sa", Password = "Gizli;1" },
            "master"));

        Assert.Equal(("mirror,1500", "master", "sa", "Gizli;1"), (b.DataSource, b.InitialCatalog, b.UserID, b.Password));
    }

    /// <summary>
    /// Missing names, dot-prefixed instance names and (local) map to the loopback address. A comma
    /// port suffix is stripped, leaving the host.
    /// </summary>
    [Theory]
    [InlineData(null, "127.0.0.1")]
    [InlineData(@".\SQLEXPRESS", "127.0.0.1")]
    [InlineData("(local)", "127.0.0.1")]
    [InlineData("db01,1433", "db01")]
    public void Agent_host_comes_from_the_sql_server_name(string? serverName, string expected)
    {
        Assert.Equal(expected, SqlClientAgentHost.Resolve(serverName));
    }

    /// <summary>
    /// Only a path with both a server and a share part passes. A bare server, a drive path and the
    /// \\?\ extended-length prefix fail.
    /// </summary>
    [Theory]
    [InlineData(@"\\SUNUCU\Paylasim\Klasor", true)]
    [InlineData(@"\\SUNUCU", false)]
    [InlineData(@"D:\Yedek", false)]
    [InlineData(@"\\?\D:\Yedek", false)]
    public void Staging_share_must_be_a_unc_path(string path, bool expected)
    {
        Assert.Equal(expected, SqlBackupService.IsWellFormedMirrorStagingUnc(path));
    }

    [Fact]
    public void Sensitive_log_mask_hides_password_and_pwd_values()
    {
        // Both Password and Pwd keys, with or without spaces around the equals sign, become
        // Password=***. Other keys stay as they are, and null input gives an empty string.
        var masked = SqlSensitiveLogMask.Mask("Server=db01;User ID=sa;Password=Gizli1;Pwd = x2;Encrypt=True");

        Assert.Equal("Server=db01;User ID=sa;Password=***;Password=***;Encrypt=True", masked);
        Assert.Equal(string.Empty, SqlSensitiveLogMask.Mask(null!));
    }

    [Fact]
    public void Script_export_batches_round_trip_and_reject_tampering_or_database_switches()
    {
        var sw = new StringWriter();
        sw.WriteLine(SqlScriptExportFormat.Header);
        SqlScriptExportFormat.WriteBatch(sw, "CREATE TABLE [dbo].[T] ([Id] int NOT NULL);");
        SqlScriptExportFormat.WriteBatch(sw, "INSERT INTO [dbo].[T] ([Id]) VALUES\n(1);");
        var script = sw.ToString();

        Assert.Equal(2, SqlScriptExportFormat.ParseBatches(script).Count);
        // Editing a value after the batches were written makes parsing throw.
        Assert.Throws<InvalidDataException>(() => SqlScriptExportFormat.ParseBatches(script.Replace("(1)", "(2)")));
        // A USE statement is refused, but USE inside a string literal or a line comment is not
        // treated as one.
        Assert.Throws<InvalidDataException>(() => SqlScriptExportFormat.ValidateBatch("USE master; SELECT 1"));
        SqlScriptExportFormat.ValidateBatch("SELECT N'USE master' -- USE x");
    }
}
