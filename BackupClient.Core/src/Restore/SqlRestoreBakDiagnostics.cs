using Microsoft.Data.SqlClient;

namespace BackupClient.Core.Restore;

/// <summary>
/// Optional context for SQL .bak restore failures (SQL Server service account, operation scratch folder).
/// </summary>
public sealed record SqlRestoreBakDiagnostics(string? SqlEngineServiceAccount, string? ScratchOrStagingPath);
