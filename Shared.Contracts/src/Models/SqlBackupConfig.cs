using System.Text.Json.Serialization;

namespace Shared.Contracts.Models;

/// <summary>
/// One named SQL Server backup target: connection, database selection and the full/differential
/// policy. The Control Center saves these in <c>ClientConfiguration.SqlBackups</c>.
/// </summary>
public sealed class SqlBackupConfig
{
    public string Name { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    /// <summary>TCP port as typed in the settings; empty uses the instance's default or the SQL Browser.</summary>
    public string Port { get; set; } = string.Empty;
    public bool UseSqlAuth { get; set; }
    public string? SqlUser { get; set; }

    /// <summary>DPAPI-protected SQL password (see SqlConnectionPasswordVault).</summary>
    public string? SqlPasswordProtected { get; set; }

    public SqlBackupSelectionMode DatabaseSelectionMode { get; set; } = SqlBackupSelectionMode.All;
    public List<string> Databases { get; set; } = [];

    /// <summary>Per-database chain state (last full / differential), written after each backup.</summary>
    public List<SqlBackupDatabaseState> DatabaseStates { get; set; } = [];

    public bool UseCompression { get; set; } = true;
    public bool UseChecksum { get; set; } = true;
    public bool UseCopyOnly { get; set; }

    public bool UseFullAndDifferential { get; set; }
    public int FullBackupIntervalHours { get; set; } = 24;
    public int DifferentialBackupIntervalHours { get; set; }
    public int DifferentialBackupIntervalMinutes { get; set; }

    public bool UseMdfBackup { get; set; }
    public bool MdfFileBackupIncludeLogFiles { get; set; }
    public bool UseSqlScriptExport { get; set; }
    public bool UseSqlMirrorProfile { get; set; }

    /// <summary>
    /// Lets a mirror profile keep its full/differential scheduler tasks in step with the profile;
    /// on unless turned off.
    /// </summary>
    public bool MirrorScheduleEnabled { get; set; } = true;
    public bool BackupToUncShare { get; set; }

    public bool UseRemoteAgent { get; set; }
    public string? RemoteAgentAuth { get; set; }
    public bool UseSqlClientAgent { get; set; }
    public int SqlClientAgentPort { get; set; } = JalriDexEnvironment.RemoteAgentTcpPort;
    public string? SqlClientAgentAuth { get; set; }

    /// <summary>Differential interval as one figure: hours and minutes added together.</summary>
    public int GetDifferentialIntervalTotalMinutes() =>
        Math.Max(0, DifferentialBackupIntervalHours) * 60 + Math.Max(0, DifferentialBackupIntervalMinutes);
}

/// <summary>Backup chain state of one database inside a <see cref="SqlBackupConfig"/>.</summary>
public sealed class SqlBackupDatabaseState
{
    public string DatabaseName { get; set; } = string.Empty;
    public DateTime? LastFullBackupUtc { get; set; }
    public string? LastFullBackupPath { get; set; }
    public DateTime? LastDifferentialBackupUtc { get; set; }
    public string? LastDifferentialBackupPath { get; set; }

    /// <summary>Newest object modify date seen by the smart selection at the last backup.</summary>
    public DateTime? LastKnownMaxObjectModifyDateUtc { get; set; }
}
