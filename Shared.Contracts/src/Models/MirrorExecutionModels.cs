/*
 * Carries the result of restoring a database to a mirror and checking it. The types are a
 * freshness spec naming a table and column, a snapshot of source catalog counts and checksums,
 * per-check validation results, and the execution record itself. ApplyStatusAndValidationFlag
 * reads that record's restore flags, check flags and validation results to settle its final Status
 * and ValidationSucceeded.
 */
namespace Shared.Contracts.Models;

public sealed class MirrorDataFreshnessSpec
{
    public string Schema { get; set; } = "dbo";
    public string Table { get; set; } = string.Empty;
    public string Column { get; set; } = string.Empty;
    /// <summary>
    /// Schema is not checked because it defaults to "dbo". A spec with a blank Table or Column
    /// counts as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Table) && !string.IsNullOrWhiteSpace(Column);
}

public sealed class MirrorSourceCatalogSnapshot
{
    public long? ObjectChecksumAggregate { get; set; }
    public int TableCount { get; set; }
    public int ViewCount { get; set; }
    public DateTime? LatestObjectModifyUtc { get; set; }
    public DateTime? DataFreshnessMaxUtc { get; set; }
}

public sealed class MirrorValidationResult
{
    public string Name { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Expected { get; set; } = string.Empty;
    public string Actual { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

public sealed class MirrorExecutionResult
{
    public Guid JobId { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string BackupType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
    public string TechnicalDetail { get; set; } = string.Empty;
    public string Suggestion { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public DateTime CompletedAtUtc { get; set; }
    public bool RestoreCommandSucceeded { get; set; }
    public bool VerifyOnlySucceeded { get; set; }
    public bool RestoreHistoryConfirmed { get; set; }
    public bool HeaderChainValid { get; set; }
    public bool ValidationSucceeded { get; set; }
    public bool HadSourceCatalogSnapshot { get; set; }
    public long? SourceObjectChecksum { get; set; }
    public int? SourceTableCount { get; set; }
    public int? SourceViewCount { get; set; }
    public long? TargetObjectChecksum { get; set; }
    public int? TargetTableCount { get; set; }
    public int? TargetViewCount { get; set; }
    public DateTime? SourceDataFreshnessMaxUtc { get; set; }
    public DateTime? TargetDataFreshnessMaxUtc { get; set; }
    /// <summary>
    /// ApplyStatusAndValidationFlag matches these by Name, ignoring case: any name starting with
    /// "Catalog", and the exact name "DataFreshnessMax".
    /// </summary>
    public List<MirrorValidationResult> ValidationResults { get; set; } = [];
    public long RestorePhaseMs { get; set; }
    public long ValidationPhaseMs { get; set; }
}

public static class MirrorExecutionResultRules
{
    /// <summary>
    /// Sonucun <see cref="MirrorExecutionResult.Status"/> ve <see cref="MirrorExecutionResult.ValidationSucceeded"/> alanlarını belirler.
    /// Kaynak kataloğu yoksa veya Catalog* doğrulamalarından biri başarısızsa ValidationFailed; DataFreshnessMax başarısızsa CompletedButStale.
    /// </summary>
    public static void ApplyStatusAndValidationFlag(MirrorExecutionResult r)
    {
        // An Unknown status is kept unchanged and only marks validation as failed. This check runs
        // before all the others.
        if (string.Equals(r.Status, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            r.ValidationSucceeded = false;
            return;
        }

        if (!r.RestoreCommandSucceeded)
        {
            r.ValidationSucceeded = false;
            // A status the caller already set is preserved when the restore failed; only a blank
            // one becomes "Failed".
            if (string.IsNullOrWhiteSpace(r.Status))
                r.Status = "Failed";
            return;
        }

        // Unlike the restore branch above, this branch overwrites any existing status with
        // "Failed" when any of the three post-restore checks is false.
        if (!(r.VerifyOnlySucceeded && r.RestoreHistoryConfirmed && r.HeaderChainValid))
        {
            r.ValidationSucceeded = false;
            r.Status = "Failed";
            return;
        }

        if (!r.HadSourceCatalogSnapshot)
        {
            r.ValidationSucceeded = false;
            r.Status = "ValidationFailed";
            return;
        }

        // Catalog failures are checked before DataFreshnessMax. A result with both a failed
        // Catalog check and a failed DataFreshnessMax therefore ends as ValidationFailed, not
        // CompletedButStale.
        if (r.ValidationResults.Any(v =>
                v.Name.StartsWith("Catalog", StringComparison.OrdinalIgnoreCase) && !v.Success))
        {
            r.ValidationSucceeded = false;
            r.Status = "ValidationFailed";
            return;
        }

        if (r.ValidationResults.Any(v =>
                string.Equals(v.Name, "DataFreshnessMax", StringComparison.OrdinalIgnoreCase) && !v.Success))
        {
            r.ValidationSucceeded = false;
            r.Status = "CompletedButStale";
            return;
        }

        // Reached only when all of these hold: the restore and its three checks passed, a source
        // snapshot existed, and no Catalog or DataFreshnessMax result failed. Failed results under
        // other names do not block Completed.
        r.Status = "Completed";
        r.ValidationSucceeded = true;
    }
}
