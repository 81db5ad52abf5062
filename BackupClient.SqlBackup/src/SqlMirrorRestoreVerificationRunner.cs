/*
 * Runs checks on a mirror database after a restore attempt and records each check as a named
 * MirrorValidationResult on the passed-in result, which it changes in place and returns. First it
 * runs RESTORE VERIFYONLY on the full backup and the optional diff backup, and reads the newest
 * msdb restorehistory row for the database. If verification passed, it then compares the diff's
 * DifferentialBaseLSN with the full backup's CheckpointLSN through RESTORE HEADERONLY. Only when
 * all three checks pass does it capture the target catalog and compare it with the source
 * snapshot: checksum, table count, view count and an optional data-freshness maximum. Status is
 * then derived by MirrorExecutionResultRules and the outcome is logged, with all SQL work sharing
 * one linked token capped at 12 minutes.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Serilog;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

/// <summary>
/// SQL yedek kataloğundaki mirror oturumunda post-restore VERIFYONLY + kaynak/hedef katalog karşılaştırması.
/// </summary>
public static class SqlMirrorRestoreVerificationRunner
{
    private static readonly ILogger Logger = Log.ForContext(typeof(SqlMirrorRestoreVerificationRunner));
    /// <summary>
    /// Source and target freshness maximums may differ by up to this much in either direction and
    /// still match: 1.5 seconds apart passes, 3 seconds apart fails.
    /// </summary>
    private static readonly TimeSpan DataFreshnessTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Changes and returns the same seed instance. The caller must already have set
    /// RestoreCommandSucceeded, and StartedAtUtc anchors the restore-history check. On cancellation
    /// or timeout the seed is finalized and logged, and the OperationCanceledException is rethrown.
    /// </summary>
    public static async Task<MirrorExecutionResult> RunPostRestoreVerificationAsync(
        MirrorExecutionResult seed,
        string mirrorMasterConnectionString,
        string databaseName,
        string fullBackupPath,
        string? diffBackupPath,
        MirrorSourceCatalogSnapshot? sourceSnapshot,
        MirrorDataFreshnessSpec? dataFreshness,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Recorded before any check, so even a failed-restore result reports whether a usable
        // source snapshot existed.
        seed.HadSourceCatalogSnapshot = SqlMirrorCatalogSnapshot.IsSnapshotSufficientForMirror(sourceSnapshot);
        // Every later step appends to this list, so it must exist before any of them runs.
        seed.ValidationResults ??= [];
        // Source figures are copied up front so they appear on the result on every path, including
        // the early return below.
        CopySourceCatalogToResult(seed, sourceSnapshot);

        // When the restore itself failed, no SQL check runs: all check flags are forced false, and
        // an existing Status is kept unless it is blank.
        if (!seed.RestoreCommandSucceeded)
        {
            seed.VerifyOnlySucceeded = false;
            seed.RestoreHistoryConfirmed = false;
            seed.HeaderChainValid = false;
            seed.ValidationSucceeded = false;
            seed.Status = string.IsNullOrWhiteSpace(seed.Status) ? "Failed" : seed.Status;
            seed.CompletedAtUtc = DateTime.UtcNow;
            seed.ValidationPhaseMs = sw.ElapsedMilliseconds;
            // This path derives the status but does not call FillUserMessage, unlike the normal
            // completion path.
            MirrorExecutionResultRules.ApplyStatusAndValidationFlag(seed);
            LogMirrorResult(seed);
            return seed;
        }

        // Linked so that caller cancellation still applies, while CancelAfter caps the whole
        // verification phase at 12 minutes, catalog capture included.
        using var verifyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        verifyCts.CancelAfter(TimeSpan.FromMinutes(12));
        var vct = verifyCts.Token;

        try
        {
            // VERIFYONLY failures are recorded rather than thrown, so the restore-history check
            // still runs; cancellation skips this catch and reaches the outer handler.
            try
            {
                await SqlBackupEngine.VerifyBackupAsync(mirrorMasterConnectionString, fullBackupPath, vct).ConfigureAwait(false);
                seed.ValidationResults.Add(new MirrorValidationResult
                {
                    Name = "PostRestoreVerifyOnlyFull",
                    Success = true,
                    Expected = "OK",
                    Actual = "OK",
                });

                // The diff is verified only when a path is given. If the diff fails after the full
                // backup passed, the list holds both a successful PostRestoreVerifyOnlyFull entry
                // and a failed PostRestoreVerifyOnly entry.
                if (!string.IsNullOrWhiteSpace(diffBackupPath))
                {
                    await SqlBackupEngine.VerifyBackupAsync(mirrorMasterConnectionString, diffBackupPath!, vct).ConfigureAwait(false);
                    seed.ValidationResults.Add(new MirrorValidationResult
                    {
                        Name = "PostRestoreVerifyOnlyDiff",
                        Success = true,
                        Expected = "OK",
                        Actual = "OK",
                    });
                }

                // Reached only after every requested verification completed without throwing.
                seed.VerifyOnlySucceeded = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                seed.VerifyOnlySucceeded = false;
                seed.ValidationResults.Add(new MirrorValidationResult
                {
                    Name = "PostRestoreVerifyOnly",
                    Success = false,
                    Expected = "RESTORE VERIFYONLY başarılı",
                    Actual = "—",
                    Error = ex.Message,
                });
                // LogMirrorResult prefers TechnicalDetail over Suggestion when both are set.
                seed.TechnicalDetail = "Post-restore VERIFYONLY: " + ex.Message;
            }

            // Runs whatever the VERIFYONLY outcome was.
            try
            {
                await using var conn = new SqlConnection(mirrorMasterConnectionString);
                await conn.OpenAsync(vct).ConfigureAwait(false);
                await using var cmd = new SqlCommand(
                    """
                    SELECT TOP (1) rh.restore_date
                    FROM msdb.dbo.restorehistory rh WITH (NOLOCK)
                    WHERE rh.destination_database_name = @db
                    ORDER BY rh.restore_date DESC;
                    """,
                    conn)
                {
                    CommandTimeout = 60,
                };
                cmd.Parameters.Add("@db", SqlDbType.NVarChar, 256).Value = databaseName;
                // ExecuteScalarAsync yields null when no row matches, which lands in the else
                // branch below.
                var scalar = await cmd.ExecuteScalarAsync(vct).ConfigureAwait(false);
                if (scalar is DateTime lastRestore)
                {
                    // Allows 15 seconds of slack before the session start. With StartedAtUtc at
                    // 10:00:00, a restore at 09:59:50 passes and one at 09:59:40 fails.
                    // ToUniversalTime treats an unspecified-kind value as local time on this
                    // machine.
                    seed.RestoreHistoryConfirmed = lastRestore.ToUniversalTime() >= seed.StartedAtUtc.AddSeconds(-15);
                    seed.ValidationResults.Add(new MirrorValidationResult
                    {
                        Name = "RestoreHistory",
                        Success = seed.RestoreHistoryConfirmed,
                        Expected = ">=" + seed.StartedAtUtc.AddSeconds(-15).ToString("O"),
                        Actual = lastRestore.ToUniversalTime().ToString("O"),
                        Error = seed.RestoreHistoryConfirmed
                            ? string.Empty
                            : "Son restore zamanı bu oturumdan önce görünüyor (veya msdb erişimi/izin sorunu).",
                    });
                }
                else
                {
                    seed.RestoreHistoryConfirmed = false;
                    seed.ValidationResults.Add(new MirrorValidationResult
                    {
                        Name = "RestoreHistory",
                        Success = false,
                        Expected = "Satır",
                        Actual = "—",
                        Error = "restorehistory sonuç döndürmedi.",
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                seed.RestoreHistoryConfirmed = false;
                seed.ValidationResults.Add(new MirrorValidationResult
                {
                    Name = "RestoreHistory",
                    Success = false,
                    Expected = "msdb.dbo.restorehistory okunabilir",
                    Actual = "—",
                    Error = ex.Message,
                });
            }

            // The header chain is read only after VERIFYONLY passed; otherwise it is forced false
            // and no HeaderLsnChain entry is added.
            if (seed.VerifyOnlySucceeded)
            {
                try
                {
                    seed.HeaderChainValid = await ValidateHeaderLsnChainAsync(
                            mirrorMasterConnectionString,
                            fullBackupPath,
                            diffBackupPath,
                            vct)
                        .ConfigureAwait(false);
                    seed.ValidationResults.Add(new MirrorValidationResult
                    {
                        Name = "HeaderLsnChain",
                        Success = seed.HeaderChainValid,
                        Expected = string.IsNullOrWhiteSpace(diffBackupPath)
                            ? "Yalnız tam yedek"
                            : "Diff DifferentialBaseLSN = Full CheckpointLSN",
                        Actual = seed.HeaderChainValid ? "OK" : "Uyumsuz",
                        Error = seed.HeaderChainValid
                            ? string.Empty
                            : "Fark yedeği seçilen tam yedekle eşleşmiyor.",
                    });
                    if (!seed.HeaderChainValid)
                    {
                        // The same suggestion is set when headers cannot be read, in the catch
                        // below.
                        seed.Suggestion = "Tam (full) yedek alıp mirror zincirini sıfırlayın.";
                    }
                }
                catch (Exception ex)
                {
                    // This catch has no filter, so a cancellation during HEADERONLY is recorded
                    // here as a failed chain check rather than reaching the outer handler.
                    seed.HeaderChainValid = false;
                    seed.ValidationResults.Add(new MirrorValidationResult
                    {
                        Name = "HeaderLsnChain",
                        Success = false,
                        Expected = "HEADERONLY okunur",
                        Actual = "—",
                        Error = ex.Message,
                    });
                    seed.Suggestion = "Tam (full) yedek alıp mirror zincirini sıfırlayın.";
                }
            }
            else
            {
                seed.HeaderChainValid = false;
            }

            // The catalog comparison runs only when all three earlier checks pass; otherwise no
            // catalog entry is added and the seed's target figures are not set by this method.
            if (seed.VerifyOnlySucceeded && seed.RestoreHistoryConfirmed && seed.HeaderChainValid)
            {
                // A missing or insufficient snapshot adds a failing entry instead of silently
                // skipping, so the derived status can reflect that the mirror could not be
                // compared.
                if (sourceSnapshot is null || !SqlMirrorCatalogSnapshot.IsSnapshotSufficientForMirror(sourceSnapshot))
                {
                    seed.ValidationResults.Add(new MirrorValidationResult
                    {
                        Name = "CatalogSourceMissing",
                        Success = false,
                        Expected = "Kaynak katalog anlık görüntüsü (checksum/sayılar)",
                        Actual = "—",
                        Error = "Yedek sonrası kaynak katalog okunamadı veya eksik; mirror güvenli doğrulanamaz.",
                    });
                }
                else
                {
                    // The freshness spec is passed so that the target snapshot carries its own
                    // DataFreshnessMaxUtc for the comparison below. A null return is treated as a
                    // failed capture.
                    var target = await SqlMirrorCatalogSnapshot.TryCaptureAsync(
                            mirrorMasterConnectionString,
                            databaseName,
                            vct,
                            dataFreshness)
                        .ConfigureAwait(false);
                    if (target is null)
                    {
                        seed.ValidationResults.Add(new MirrorValidationResult
                        {
                            Name = "CatalogTargetCapture",
                            Success = false,
                            Expected = "Hedef katalog okunur",
                            Actual = "—",
                            Error = "Hedef veritabanında katalog sorgusu başarısız.",
                        });
                    }
                    else
                    {
                        // Writes the target figures onto the seed before comparing, and the
                        // freshness check is appended after the catalog entries.
                        CompareCatalog(sourceSnapshot, target, seed.ValidationResults, seed);
                        AppendDataFreshnessValidation(sourceSnapshot, target, dataFreshness, seed.ValidationResults);
                    }
                }
            }

            // The status must be derived before FillUserMessage, because the message is chosen
            // from Status.
            seed.CompletedAtUtc = DateTime.UtcNow;
            seed.ValidationPhaseMs = sw.ElapsedMilliseconds;
            MirrorExecutionResultRules.ApplyStatusAndValidationFlag(seed);
            FillUserMessage(seed);
            LogMirrorValidation(seed);
            LogMirrorResult(seed);
            return seed;
        }
        catch (OperationCanceledException)
        {
            // On cancellation or the 12-minute timeout, VerifyOnlySucceeded is forced false even
            // if it had already passed. No user message is filled, and the exception is rethrown
            // to the caller.
            seed.CompletedAtUtc = DateTime.UtcNow;
            seed.ValidationPhaseMs = sw.ElapsedMilliseconds;
            seed.VerifyOnlySucceeded = false;
            seed.TechnicalDetail = "Doğrulama zaman aşımı veya iptal.";
            MirrorExecutionResultRules.ApplyStatusAndValidationFlag(seed);
            LogMirrorResult(seed);
            throw;
        }
    }

    /// <summary>
    /// A null source leaves the seed's source fields as they were.
    /// </summary>
    private static void CopySourceCatalogToResult(MirrorExecutionResult seed, MirrorSourceCatalogSnapshot? source)
    {
        if (source is null)
        {
            return;
        }

        seed.SourceObjectChecksum = source.ObjectChecksumAggregate;
        seed.SourceTableCount = source.TableCount;
        seed.SourceViewCount = source.ViewCount;
        seed.SourceDataFreshnessMaxUtc = source.DataFreshnessMaxUtc;
    }

    /// <summary>
    /// Adds at most one DataFreshnessMax entry, and none when no spec is given or the spec is not
    /// configured.
    /// </summary>
    private static void AppendDataFreshnessValidation(
        MirrorSourceCatalogSnapshot source,
        MirrorSourceCatalogSnapshot target,
        MirrorDataFreshnessSpec? spec,
        List<MirrorValidationResult> results)
    {
        if (spec is null || !spec.IsConfigured)
        {
            return;
        }

        // Only whether the SQL can be built matters here; the built text is discarded. Invalid
        // identifiers produce a failing entry.
        if (!SqlMirrorCatalogSnapshot.TryBuildFreshnessSql(spec, out var _))
        {
            results.Add(new MirrorValidationResult
            {
                Name = "DataFreshnessMax",
                Success = false,
                Expected = "Geçerli şema.tablo.sütun tanımlayıcıları",
                Actual = "—",
                Error = "MirrorFreshness ayarı güvenli tanımlayıcı biçiminde değil.",
            });
            return;
        }

        var sourceMax = source.DataFreshnessMaxUtc;
        var targetMax = target.DataFreshnessMaxUtc;
        // Both sides null counts as a match.
        if (sourceMax is null && targetMax is null)
        {
            results.Add(new MirrorValidationResult
            {
                Name = "DataFreshnessMax",
                Success = true,
                Expected = "(boş)",
                Actual = "(boş)",
            });
            return;
        }

        // The is-null tests bind tighter than !=, so this compares two booleans and is true when
        // exactly one side is null.
        if (sourceMax is null != targetMax is null)
        {
            results.Add(new MirrorValidationResult
            {
                Name = "DataFreshnessMax",
                Success = false,
                Expected = sourceMax?.ToString("O") ?? "(null)",
                Actual = targetMax?.ToString("O") ?? "(null)",
                Error = "Kaynak ve hedef MAX değeri tutarsız (biri null).",
            });
            return;
        }

        // Both values are non-null here. Duration makes the check symmetric: source 12:00:03 and
        // target 12:00:02 give a delta of 1 second, which matches, and the reverse matches too.
        var delta = sourceMax!.Value - targetMax!.Value;
        var match = delta.Duration() <= DataFreshnessTolerance;
        results.Add(new MirrorValidationResult
        {
            Name = "DataFreshnessMax",
            Success = match,
            Expected = sourceMax.Value.ToString("O"),
            Actual = targetMax.Value.ToString("O"),
            Error = match ? string.Empty : "İş verisi tarihi kaynak ile eşleşmiyor (hedef geride veya farklı).",
        });
    }

    /// <summary>
    /// Always adds three entries (checksum, table count, view count) and stores the target figures
    /// on the seed for logging.
    /// </summary>
    private static void CompareCatalog(
        MirrorSourceCatalogSnapshot source,
        MirrorSourceCatalogSnapshot target,
        List<MirrorValidationResult> results,
        MirrorExecutionResult seed)
    {
        seed.TargetObjectChecksum = target.ObjectChecksumAggregate;
        seed.TargetTableCount = target.TableCount;
        seed.TargetViewCount = target.ViewCount;
        seed.TargetDataFreshnessMaxUtc = target.DataFreshnessMaxUtc;

        // Nullable equality, so two null checksums count as a match.
        var checksumMatch = source.ObjectChecksumAggregate == target.ObjectChecksumAggregate;
        results.Add(new MirrorValidationResult
        {
            Name = "CatalogObjectChecksum",
            Success = checksumMatch,
            Expected = source.ObjectChecksumAggregate?.ToString() ?? "null",
            Actual = target.ObjectChecksumAggregate?.ToString() ?? "null",
            Error = checksumMatch ? string.Empty : "CHECKSUM_AGG(sys.objects) eşleşmiyor.",
        });

        var tablesMatch = source.TableCount == target.TableCount;
        results.Add(new MirrorValidationResult
        {
            Name = "CatalogTableCount",
            Success = tablesMatch,
            Expected = source.TableCount.ToString(),
            Actual = target.TableCount.ToString(),
            Error = tablesMatch ? string.Empty : "sys.tables sayımı farklı.",
        });

        var viewsMatch = source.ViewCount == target.ViewCount;
        results.Add(new MirrorValidationResult
        {
            Name = "CatalogViewCount",
            Success = viewsMatch,
            Expected = source.ViewCount.ToString(),
            Actual = target.ViewCount.ToString(),
            Error = viewsMatch ? string.Empty : "sys.views sayımı farklı.",
        });
    }

    /// <summary>
    /// Returns true without reading any header when there is no diff, so the full backup's header
    /// is then never inspected.
    /// </summary>
    private static async Task<bool> ValidateHeaderLsnChainAsync(
        string mirrorMasterConnectionString,
        string fullPath,
        string? diffPath,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(diffPath))
        {
            return true;
        }

        // Each header is read on its own connection, one after the other. A missing first row on
        // either side fails the chain.
        var fullRow = await ReadFirstHeaderRowAsync(mirrorMasterConnectionString, fullPath, ct).ConfigureAwait(false);
        var diffRow = await ReadFirstHeaderRowAsync(mirrorMasterConnectionString, diffPath, ct).ConfigureAwait(false);
        if (fullRow is null || diffRow is null)
        {
            return false;
        }

        // Each column is looked up under both name spellings. A missing or null LSN fails the
        // chain rather than throwing.
        var checkpoint = GetDecimalColumn(fullRow, "CheckpointLSN", "checkpoint_lsn");
        var diffBase = GetDecimalColumn(diffRow, "DifferentialBaseLSN", "differential_base_lsn");
        if (checkpoint is null || diffBase is null)
        {
            return false;
        }

        // Requires exact equality: the diff must be based on this exact full backup's checkpoint.
        return checkpoint.Value == diffBase.Value;
    }

    /// <summary>
    /// Tries the names in the given order and returns the first key that matches ignoring case;
    /// null or DBNull gives null. A value that cannot be converted throws, and that exception is
    /// recorded by the caller's catch.
    /// </summary>
    private static decimal? GetDecimalColumn(IReadOnlyDictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            foreach (var pair in row)
            {
                if (!string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return pair.Value is null or DBNull
                    ? null
                    : Convert.ToDecimal(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns only the first row of HEADERONLY, so only the first backup set in a multi-set file
    /// is considered, or null if there are no rows. The 300-second command timeout still sits under
    /// the caller's token.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, object?>?> ReadFirstHeaderRowAsync(
        string connectionString,
        string backupPath,
        CancellationToken ct)
    {
        var sql = "RESTORE HEADERONLY FROM DISK = @backupPath";
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 };
        cmd.Parameters.Add("@backupPath", SqlDbType.NVarChar, 4000).Value = backupPath;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        }

        return row;
    }

    /// <summary>
    /// A message that is already set is kept. An unrecognized status becomes the message text
    /// itself.
    /// </summary>
    private static void FillUserMessage(MirrorExecutionResult r)
    {
        if (!string.IsNullOrWhiteSpace(r.UserMessage))
        {
            return;
        }

        r.UserMessage = r.Status switch
        {
            "Completed" => "Mirror restore ve doğrulama tamamlandı.",
            "CompletedButStale" => "Restore ve katalog eşleşti; yapılandırılmış iş verisi tarihi (MAX) kaynak ile tam örtüşmüyor — hedef güncelliği şüpheli.",
            "ValidationFailed" => "Restore uygulandı ancak kaynak/hedef katalog veya doğrulama başarısız.",
            "Failed" => "Mirror restore veya doğrulama başarısız.",
            "Unknown" => "Ajan sonucu okunamadı veya belirsiz.",
            _ => r.Status,
        };
    }

    /// <summary>
    /// Match is recomputed from the stored figures, so when the catalog comparison was skipped it
    /// compares against whatever target values the seed holds.
    /// </summary>
    private static void LogMirrorValidation(MirrorExecutionResult r)
    {
        var match = r.SourceObjectChecksum == r.TargetObjectChecksum
            && r.SourceTableCount == r.TargetTableCount
            && r.SourceViewCount == r.TargetViewCount;
        Logger.Information(
            "Mirror.Validation: SourceChecksum={Src} TargetChecksum={Tgt} SrcTables={St} TgtTables={Tt} SrcViews={Sv} TgtViews={Vv} Match={Match}",
            r.SourceObjectChecksum,
            r.TargetObjectChecksum,
            r.SourceTableCount,
            r.TargetTableCount,
            r.SourceViewCount,
            r.TargetViewCount,
            match);
    }

    /// <summary>
    /// Err shows TechnicalDetail when it is set, otherwise Suggestion.
    /// </summary>
    private static void LogMirrorResult(MirrorExecutionResult r)
    {
        Logger.Information(
            "Mirror.Result: JobId={JobId} Mode={Mode} BackupType={BackupType} Status={Status} RestoreMs={RestoreMs} ValidationMs={ValMs} ValidationSucceeded={ValOk} Db={Db} VerifyOnly={Vo} History={Hist} Header={Hdr} Err={Err}",
            r.JobId,
            r.Mode,
            r.BackupType,
            r.Status,
            r.RestorePhaseMs,
            r.ValidationPhaseMs,
            r.ValidationSucceeded,
            r.DatabaseName,
            r.VerifyOnlySucceeded,
            r.RestoreHistoryConfirmed,
            r.HeaderChainValid,
            string.IsNullOrWhiteSpace(r.TechnicalDetail) ? r.Suggestion : r.TechnicalDetail);
    }
}
