/*
 * These are the data shapes for analysing SQL database activity: one row per database, a summary
 * with per-decision counts and duration, and the request and reply exchanged with a Remote Agent.
 * The reply can carry rows on their own and also inside Summary, which has its own Rows.
 */
namespace Shared.Contracts.Models;

/// <summary>Per-database row of an SQL activity analysis (local or Remote Agent).</summary>
public sealed class SqlDatabaseActivityRow
{
    public string DatabaseName { get; set; } = string.Empty;
    public SqlDatabaseActivityDecision Decision { get; set; }
    /// <summary>
    /// These are stored as strings, unlike the Decision enum above, so any text the analysis writes
    /// is kept.
    /// </summary>
    public string? LastDecision { get; set; }
    public string? LastDecisionReason { get; set; }
    public DateTime? LastKnownModifyDate { get; set; }
    public DateTime? LastBackupTimeUtc { get; set; }
    public string? LastBackupType { get; set; }
    public bool IsChangedSinceLastBackup { get; set; }
    public double? EstimatedSizeMb { get; set; }
    public long? LastBackupDurationMs { get; set; }
    public string? LastBackupStatus { get; set; }
}

/// <summary>Rows of one analysis and the count of each decision.</summary>
public sealed class SqlDatabaseActivityAnalysisResult
{
    public List<SqlDatabaseActivityRow> Rows { get; set; } = [];
    public int Total { get; set; }
    public int ActiveChanged { get; set; }
    public int NoChange { get; set; }
    public int NeverBackedUp { get; set; }
    public int FullDue { get; set; }
    public int Error { get; set; }
    public long DurationMs { get; set; }
}

/// <summary>Remote Agent <c>sql_activity_analyze</c> request data.</summary>
public sealed class SqlDatabaseActivityAnalyzeRequestDto
{
    public string RequestId { get; set; } = string.Empty;
    public string SqlTarget { get; set; } = string.Empty;
    /// <summary>
    /// The request carries a full connection string as well as ServerName, UseSqlAuth and SqlUser,
    /// so both ways of naming the server travel together.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;
    public string? ProfileName { get; set; }
    public string ServerName { get; set; } = string.Empty;
    public bool UseSqlAuth { get; set; }
    public string? SqlUser { get; set; }
    public bool IncludeSystemDatabases { get; set; }
    public SqlBackupSelectionMode DatabaseSelectionMode { get; set; }
    /// <summary>
    /// These lists are nullable here, unlike the ones on SqlBackupConfig, so a request may omit
    /// either.
    /// </summary>
    public List<SqlBackupDatabaseState>? DatabaseStates { get; set; }
    public List<string>? Databases { get; set; }
    /// <summary>
    /// Both values default to 0 when a sender leaves them out.
    /// </summary>
    public int MaxParallelism { get; set; }
    public int TimeoutSeconds { get; set; }
}

/// <summary>Remote Agent <c>sql_activity_analyze</c> response data; the summary may be absent.</summary>
public sealed class SqlDatabaseActivityAnalyzeResponseDto
{
    public bool Success { get; set; }
    public string? UserMessage { get; set; }
    public string? TechnicalDetail { get; set; }
    public List<SqlDatabaseActivityRow>? Rows { get; set; }
    public SqlDatabaseActivityAnalysisResult? Summary { get; set; }
}
