/*
 * Backs up one SQL database per call and can then send the resulting file to the configured
 * destination. The backup step runs under backupSemaphore and ends in one of several outcomes:
 * skipped, uploaded directly by the agent, kept as a local file, passed to mirror restore, or
 * failed. Each outcome updates shared run and set counters with Interlocked, and may add a mirror
 * report entry and a linked-agent record. The backup slot is released before the upload slot is
 * taken, so one database's upload can overlap the next database's backup. The file also holds
 * per-set file backup state and a worker whose CopySourceAsync starts an async state machine for
 * one source.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BackupClient.Core.Services;
using BackupClient.Core.Diagnostics;
using BackupClient.SqlBackup;
using BackupClient.UI.Services;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    private sealed partial class SqlDatabaseBackupWorker
    {
        /// <summary>
        /// Backup errors are caught inside and recorded as counts, log lines and session error
        /// fields, so the caller sees no exception for them. A cancellation raised by either
        /// semaphore wait happens outside the try blocks and does propagate as an exception.
        /// </summary>
        internal async Task BackupDatabaseAsync(string databaseName)
        {
            // Every piece of shared state is reached through this chain from the set state, so all
            // databases in a set share one log, session, owner and view model.
            var run = setState.sqlRun.counters;
            var log = run.log;
            var session = log.session;
            var owner = session.owner;
            var viewModel = owner.viewModel;

            // sessionBackupFile stays null on every early return before the file is moved into the
            // session folder. The upload guard below relies on this. backupType keeps "Full" only
            // until a real result replaces it.
            string sessionBackupFile = null;
            string backupType = "Full";

            // The wait sits before the try. If it is cancelled, no slot was taken, and the finally
            // that calls Release is never entered.
            await backupSemaphore.WaitAsync(log.backupToken);
            try
            {
                try
                {
                    // Cancellation is checked again after the slot is granted. The exception
                    // thrown here is caught by the general catch below, so it counts as a database
                    // error.
                    log.backupToken.ThrowIfCancellationRequested();
                    log.WriteLocalizedFormat("  Veritabanı yedekleniyor: {0}...", databaseName);
                    SqlSmartSelectionPlanItem smartPlanItem = null;
                    // smartPlanByDb may be null, or may lack this database. In either case
                    // smartPlanItem stays null and no overrides are built.
                    smartPlanByDb?.TryGetValue(databaseName, out smartPlanItem);
                    // Overrides are created only when the smart plan forces a full backup.
                    // Otherwise null is passed to both the peek and the real backup.
                    SqlBackupPolicyOverrides sqlBackupPolicyOverrides = ((smartPlanItem?.ForceFullBackup == true) ? new SqlBackupPolicyOverrides
                    {
                        ForceFullBackup = true
                    } : null);
                    // The peek result is used only for the two diagnostic lines below. Whether the
                    // database is skipped is decided by the result of BackupDatabaseByPolicyAsync,
                    // which gets the same config and overrides.
                    SqlBackupService.SqlBackupPlanPeekResult sqlBackupPlanPeekResult = setState.sqlRun.sqlBackupService.PeekPlannedBackup(sqlBackupConfig, databaseName, sqlBackupPolicyOverrides);
                    session.mirrorDiag.Invoke("Backup.Decision", $"db={databaseName} planned={sqlBackupPlanPeekResult.PlannedBackupType} wouldSkip={sqlBackupPlanPeekResult.WouldSkip}");
                    // The note is added only when a skip is predicted. For example, a Diff plan
                    // that would skip produces "db=Sales type=Diff note=may_skip_min_interval".
                    string text = (sqlBackupPlanPeekResult.WouldSkip ? " note=may_skip_min_interval" : string.Empty);
                    session.mirrorDiag.Invoke("Backup.Start", $"db={databaseName} type={sqlBackupPlanPeekResult.PlannedBackupType}{text}");

                    // Progress lines from the service go straight to log.WriteLine, and the backup
                    // is written into the session backup directory.
                    SqlBackupService.SqlBackupExecutionResult result = await setState.sqlRun.sqlBackupService.BackupDatabaseByPolicyAsync(sqlBackupConfig, databaseName, setState.sqlRun.sqlBackupDir, log.backupToken, log.WriteLine, sqlBackupPolicyOverrides);
                    // A skipped database counts only as skipped, never as success or error. It
                    // returns before the configuration save and with no session file, so no upload
                    // follows.
                    if (result.IsSkipped)
                    {
                        // The skip counters are single-element arrays. Interlocked keeps them and
                        // the other counters consistent when several databases run at the same
                        // time.
                        Interlocked.Increment(ref sqlSetSkipped[0]);
                        Interlocked.Increment(ref run.sqlSkippedTotal[0]);
                        log.WriteLocalizedFormat("  ⏭ {0} atlandı: {1}", databaseName, result.Message);
                        // The explanation depends on the profile's mirror flag. The report entry
                        // below depends separately on the server's destination type, so either one
                        // can happen without the other.
                        if (sqlBackupConfig.UseSqlMirrorProfile)
                        {
                            log.WriteLocalizedFormat("  ⚠ SQL Mirror: Bu koşuda restore çalıştırılmadı (fark atlandı). Atlanma koşulu: minimum fark süresi dolmadı ve SQL modified_extent_page_count toplamı 0 (bu aralıkta diferansiyel için bekleyen extent yok).");
                            log.WriteLine("    Kaynakta yeni yazım olduysa normalde fark alınır; bu mesajı görüyorsanız büyük olasılıkla gerçekten veri değişimi yoktur. Şüphede günlükte «SqlDiffIntervalGate» satırlarına bakın.");
                        }
                        if (owner.server.BackupDestination == BackupDestinationType.SqlMirror)
                        {
                            AppendSqlMirrorReport(new SqlMirrorReportEntry
                            {
                                CreatedAtUtc = DateTime.UtcNow,
                                ServerName = owner.server.Name,
                                SqlBackupName = setState.sqlBackupName,
                                DatabaseName = databaseName,
                                BackupType = "Skipped",
                                IsSuccess = false,
                                Message = "SQL yedeği atlandı; mirror restore çalıştırılmadı: " + result.Message,
                                FullBackupPath = string.Empty,
                                DifferentialBackupPath = string.Empty,
                                DurationMs = 0L
                            }, owner.schedulerTaskId);
                        }
                        session.mirrorDiag.Invoke("Backup.Skip", "db=" + databaseName + " msg=" + result.Message);
                        return;
                    }

                    session.mirrorDiag.Invoke("Backup.Ok", $"db={databaseName} type={result.BackupType} path={result.BackupPath}");
                    // The actual type from the result replaces the default and is stored on the
                    // session as the last SQL backup type.
                    backupType = result.BackupType;
                    session.lastSqlBackupType = result.BackupType;
                    try
                    {
                        // A failed save is only logged as a warning. The database still goes on to
                        // be counted as backed up.
                        viewModel.SaveConfiguration();
                    }
                    catch (Exception ex)
                    {
                        viewModel._logger?.Warning(ex, "Backup sonrası DatabaseStates diske yazılamadı (chain senkronizasyonu bozulabilir): {Msg}", ex.Message);
                    }
                    // Smart-selection post-processing runs with the type actually produced, which
                    // can differ from the planned type seen in the peek.
                    ApplySqlSmartSelectionPostBackup(sqlBackupConfig, databaseName, smartPlanItem, result.BackupType);

                    string backupPath = result.BackupPath;
                    // When the agent has already uploaded the file, no local file exists. The
                    // database counts as a success, and as a pipeline upload success when the
                    // pipeline is on. The link is recorded as DirectToServer, and a report notes
                    // that mirror restore did not run.
                    if (result.AgentDirectUploadSucceeded)
                    {
                        log.WriteLocalizedFormat("  ✓ {0} ({1}) ajan tarafından doğrudan FTP/Backup hedefine yüklendi; Control Center dosyayı indirmedi.", databaseName, backupType);
                        Interlocked.Increment(ref run.sqlSuccessCount);
                        Interlocked.Increment(ref sqlSetSuccessCount);
                        Interlocked.Increment(ref run.sqlAgentDirectOnlyCount[0]);
                        if (run.sqlPipelineEnabled)
                        {
                            Interlocked.Increment(ref run.sqlPipelineUploadSuccessCount);
                            log.WriteLocalizedFormat("    ↥ SQL hedefe ajan üzerinden tamamlandı (CC gönderimi atlandı): {0}", databaseName);
                        }
                        viewModel.TryRecordLinkedAgentSqlBackup(sqlBackupConfig, true, null, AgentBackupPathMode.DirectToServer, setState.sqlBackupName);
                        if (setState.sqlRun.mirrorPlan != null)
                        {
                            AppendSqlMirrorReport(new SqlMirrorReportEntry
                            {
                                CreatedAtUtc = DateTime.UtcNow,
                                ServerName = owner.server.Name,
                                SqlBackupName = setState.sqlBackupName,
                                DatabaseName = databaseName,
                                BackupType = "AgentDirect",
                                IsSuccess = false,
                                Message = "Mirror restore çalıştırılmadı: .bak doğrudan ajan/FTP/API ile hedefe yüklendi; Control Center yerel dosya üzerinden SQL Mirror restore başlatmaz.",
                                FullBackupPath = string.Empty,
                                DifferentialBackupPath = string.Empty,
                                DurationMs = 0L
                            }, owner.schedulerTaskId);
                        }
                        return;
                    }

                    // A blank path or a missing file after the move throws. The catch below then
                    // counts the database as an error, even though the SQL backup itself finished.
                    sessionBackupFile = EnsureSqlBackupInSessionFolder(backupPath, setState.sqlRun.sqlBackupDir, log.writeLog);
                    if (string.IsNullOrWhiteSpace(sessionBackupFile) || !File.Exists(sessionBackupFile))
                    {
                        throw new InvalidOperationException(string.Format(LocalizedMessageBox.L("SQL yedeği oturum klasörüne taşınamadı: {0}"), backupPath));
                    }
                    // A failure to read the file size only changes the log line. Size is
                    // Length/1024/1024, so 5,242,880 bytes is logged as 5.00 MB.
                    try
                    {
                        FileInfo fileInfo = new FileInfo(sessionBackupFile);
                        log.WriteLocalizedFormat("  ✓ {0} ({1}) yedeklendi: {2} ({3:F2} MB)", databaseName, backupType, fileInfo.Name, (double)fileInfo.Length / 1024.0 / 1024.0);
                    }
                    catch
                    {
                        log.WriteLocalizedFormat("  ✓ {0} ({1}) yedeklendi: {2}", databaseName, backupType, Path.GetFileName(sessionBackupFile));
                        if (log.isFullLog)
                        {
                            log.WriteLocalized("    Not: Dosya boyutu okunamadı (erişim kısıtı olabilir)");
                        }
                    }

                    // Mirror restore runs only for native backup files. Script export and MDF
                    // profiles take the else-if branch, which only writes an explanatory report
                    // entry.
                    if (setState.sqlRun.mirrorPlan != null && !sqlBackupConfig.UseSqlScriptExport && !sqlBackupConfig.UseMdfBackup)
                    {
                        session.mirrorDiag.Invoke("Restore.Queue", $"sqlProfile={setState.sqlBackupName} db={databaseName} type={backupType} file={Path.GetFileName(sessionBackupFile)}");
                        // If capture throws, the snapshot stays null, and the sufficiency check
                        // below decides whether restore may go on.
                        MirrorSourceCatalogSnapshot sourceSnapshot = null;
                        try
                        {
                            // Because of ConfigureAwait(false), the code after this await may run
                            // off the UI thread. That is why the UI updates below go through
                            // session.RunOnUiThread.
                            sourceSnapshot = await SqlMirrorCatalogSnapshot.TryCaptureAsync(sqlBackupConfig, databaseName, log.backupToken, setState.sqlRun.mirrorPlan.Target.DataFreshness).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch (Exception ex2)
                        {
                            viewModel._logger?.Warning(ex2, "Mirror kaynak katalog anlık görüntüsü başarısız: {Db}", databaseName);
                        }

                        // An insufficient snapshot counts as an error and is reported as
                        // ValidationFailed. The method returns here, so the session file already
                        // in place is not uploaded.
                        if (!SqlMirrorCatalogSnapshot.IsSnapshotSufficientForMirror(sourceSnapshot))
                        {
                            string message2 = LocalizedMessageBox.L("SQL Mirror: kaynak katalog anlık görüntüsü zorunludur (checksum / tablo / view sayıları). Okunamadı; restore güvenli yapılamaz ve atlandı.");
                            session.mirrorDiag.Invoke("Restore.Snapshot", message2);
                            log.WriteLocalizedFormat("  ✗ {0}", message2);
                            AppendSqlMirrorReport(new SqlMirrorReportEntry
                            {
                                CreatedAtUtc = DateTime.UtcNow,
                                ServerName = owner.server.Name,
                                SqlBackupName = setState.sqlBackupName,
                                DatabaseName = databaseName,
                                BackupType = backupType,
                                IsSuccess = false,
                                Message = message2,
                                FullBackupPath = string.Empty,
                                DifferentialBackupPath = string.Empty,
                                DurationMs = 0L,
                                MirrorExecutionStatus = "ValidationFailed",
                                MirrorValidationSucceeded = false
                            }, owner.schedulerTaskId);
                            Interlocked.Increment(ref run.sqlErrorCount);
                            Interlocked.Increment(ref sqlSetErrorCount);
                            viewModel.TryRecordLinkedAgentSqlBackup(sqlBackupConfig, false, "SQL Mirror source catalog snapshot failed", AgentBackupPathMode.ViaControlCenter, setState.sqlBackupName);
                            return;
                        }

                        // The delegate is built once and cached on the log with ??=. Later
                        // databases reuse it, and each tail line goes to both the diagnostics
                        // channel and the log.
                        Action<string> restoreTailLog = log.restoreTailLog ??= s =>
                        {
                            session.mirrorDiag.Invoke("Restore.Tail", s);
                            log.WriteLocalizedFormat("{0}", s);
                        };
                        SqlMirrorRestoreOutcome mirrorOutcome = await viewModel.TrySqlMirrorRestoreWithRecoveryAsync(setState.sqlRun.sqlBackupService, sqlBackupConfig, setState.sqlRun.mirrorPlan, owner.server, setState.sqlBackupName, databaseName, setState.sqlRun.sqlBackupDir, sessionBackupFile, backupType, log.backupToken, restoreTailLog, log.WriteLine, owner.schedulerTaskId, session.sqlMirrorDiagRunShort, log.isFullLog, sourceSnapshot);
                        // A failed restore stores the session error fields and colours the
                        // progress detail red (244, 67, 54), but only when a user brief exists. In
                        // every failure case it counts an error and returns before any upload.
                        if (!mirrorOutcome.Success)
                        {
                            if (!string.IsNullOrWhiteSpace(mirrorOutcome.UserBrief))
                            {
                                session.lastUserVisibleBackupError = mirrorOutcome.UserBrief;
                                session.lastUserVisibleBackupHint = mirrorOutcome.UserHint;
                                session.lastTechnicalBackupError = mirrorOutcome.TechnicalDetail;
                                session.RunOnUiThread(() =>
                                {
                                    // The progress window may be gone or closed by the time this
                                    // runs on the UI thread, so it is checked inside the callback
                                    // rather than before scheduling.
                                    if (log.progressWin != null && !session.backupUiClosed)
                                    {
                                        log.progressWin.ViewModel.ActiveDetail = mirrorOutcome.UserBrief;
                                        log.progressWin.ViewModel.SetActiveDetailBrush(new SolidColorBrush(Color.FromRgb(244, 67, 54)));
                                    }
                                });
                            }
                            Interlocked.Increment(ref run.sqlErrorCount);
                            Interlocked.Increment(ref sqlSetErrorCount);
                            viewModel.TryRecordLinkedAgentSqlBackup(sqlBackupConfig, false, mirrorOutcome.UserBrief ?? "SQL Mirror restore failed", AgentBackupPathMode.ViaControlCenter, setState.sqlBackupName);
                            return;
                        }
                    }
                    else if (setState.sqlRun.mirrorPlan != null)
                    {
                        AppendSqlMirrorReport(new SqlMirrorReportEntry
                        {
                            CreatedAtUtc = DateTime.UtcNow,
                            ServerName = owner.server.Name,
                            SqlBackupName = setState.sqlBackupName,
                            DatabaseName = databaseName,
                            BackupType = (sqlBackupConfig.UseSqlScriptExport ? "Script" : "MDF"),
                            IsSuccess = false,
                            Message = "Mirror restore bu SQL profil modunda çalışmıyor (Script dışa aktarma veya MDF yedek); hedef SQL güncellenmedi.",
                            FullBackupPath = string.Empty,
                            DifferentialBackupPath = string.Empty,
                            DurationMs = 0L
                        }, owner.schedulerTaskId);
                    }

                    // The success counters are reached by native backups whose restore succeeded,
                    // by backups with no mirror plan, and by the Script/MDF branch.
                    Interlocked.Increment(ref run.sqlSuccessCount);
                    Interlocked.Increment(ref sqlSetSuccessCount);
                    // With the pipeline on, the linked-agent record is written after the upload
                    // attempt instead. This keeps it to one record for that outcome.
                    if (!run.sqlPipelineEnabled)
                    {
                        viewModel.TryRecordLinkedAgentSqlBackup(sqlBackupConfig, true, null, AgentBackupPathMode.ViaControlCenter, setState.sqlBackupName);
                    }
                }
                catch (Exception ex3)
                {
                    // Any exception from the steps above lands here. That includes cancellation, a
                    // failed move, snapshot or restore exceptions, and service errors.
                    session.mirrorDiag.Invoke("Backup.Error", "db=" + databaseName + " error=" + ex3.Message);
                    string userBrief = SqlBackupErrorText.UserBrief(ex3, databaseName);
                    string text2 = SqlBackupErrorText.UserHint(ex3);
                    session.lastUserVisibleBackupError = userBrief;
                    session.lastUserVisibleBackupHint = text2;
                    session.lastTechnicalBackupError = SqlBackupErrorText.TechnicalDetail(ex3);
                    log.WriteLocalizedFormat("  ✗ {0}", userBrief);
                    if (!string.IsNullOrWhiteSpace(text2))
                    {
                        log.WriteLocalized("    → " + text2);
                    }
                    log.WriteTechnicalFormat("    (Teknik) {0}", ex3.Message);
                    // As in the restore failure path, the red detail is shown only if the progress
                    // window still exists and has not been closed.
                    session.RunOnUiThread(() =>
                    {
                        if (log.progressWin != null && !session.backupUiClosed)
                        {
                            log.progressWin.ViewModel.ActiveDetail = userBrief;
                            log.progressWin.ViewModel.SetActiveDetailBrush(new SolidColorBrush(Color.FromRgb(244, 67, 54)));
                        }
                    });
                    // The login hint appears only for scheduled runs, which have a scheduler task
                    // id, and only when the message contains "Login failed", compared
                    // case-insensitively.
                    if (owner.schedulerTaskId.HasValue && ex3.Message.Contains("Login failed", StringComparison.OrdinalIgnoreCase))
                    {
                        log.WriteLine("    [!] İPUCU: Arka plan servisi (SYSTEM) SQL'e bağlanamadı. SQL Auth (sa vb.) kullanın veya servis hesabını yetkilendirin.");
                    }
                    viewModel._logger?.Error(ex3, "Veritabanı yedekleme hatası: {Database}", databaseName);
                    // The report entry is written only for servers whose destination is SqlMirror.
                    // Other destinations rely on counters and logs alone.
                    if (owner.server.BackupDestination == BackupDestinationType.SqlMirror)
                    {
                        AppendSqlMirrorReport(new SqlMirrorReportEntry
                        {
                            CreatedAtUtc = DateTime.UtcNow,
                            ServerName = owner.server.Name,
                            SqlBackupName = setState.sqlBackupName,
                            DatabaseName = databaseName,
                            BackupType = "Backup",
                            IsSuccess = false,
                            Message = userBrief,
                            FullBackupPath = string.Empty,
                            DifferentialBackupPath = string.Empty,
                            DurationMs = 0L
                        }, owner.schedulerTaskId);
                    }
                    Interlocked.Increment(ref run.sqlErrorCount);
                    Interlocked.Increment(ref sqlSetErrorCount);
                    viewModel.TryRecordLinkedAgentSqlBackup(sqlBackupConfig, false, ex3.Message, AgentBackupPathMode.ViaControlCenter, setState.sqlBackupName);
                    // This return skips the upload even when the error occurred after the file
                    // reached the session folder.
                    return;
                }
            }
            finally
            {
                // Releasing here, before the upload wait, frees the backup slot for the next
                // database while this one transfers.
                backupSemaphore.Release();
            }

            // Only a database that produced a local session file, with the pipeline enabled, goes
            // on to upload.
            if (!run.sqlPipelineEnabled || string.IsNullOrWhiteSpace(sessionBackupFile))
            {
                return;
            }

            // This wait also sits before its try, so a cancelled wait throws without calling
            // Release.
            await uploadSemaphore.WaitAsync(log.backupToken);
            try
            {
                try
                {
                    log.backupToken.ThrowIfCancellationRequested();
                    session.mirrorDiag.Invoke("Transfer.Start", "db=" + databaseName + " file=" + Path.GetFileName(sessionBackupFile));
                    // Upload errors affect only the pipeline upload counters and the link record.
                    // sqlErrorCount is left unchanged, so a database can count as a backup success
                    // with a failed upload.
                    await viewModel.UploadSingleSqlBackupToDestinationAsync(owner.server, run.targetDirectory, sessionBackupFile, log.WriteLine, log.backupToken);
                    session.mirrorDiag.Invoke("Transfer.Ok", "db=" + databaseName + " file=" + Path.GetFileName(sessionBackupFile));
                    log.WriteLocalizedFormat("    ✓ SQL hedefe gönderildi: {0}", Path.GetFileName(sessionBackupFile));
                    Interlocked.Increment(ref run.sqlPipelineUploadSuccessCount);
                    viewModel.TryRecordLinkedAgentSqlBackup(sqlBackupConfig, true, null, AgentBackupPathMode.ViaControlCenter, setState.sqlBackupName);
                }
                catch (Exception ex4)
                {
                    session.mirrorDiag.Invoke("Transfer.Error", "db=" + databaseName + " error=" + ex4.Message);
                    log.WriteLocalizedFormat("    ✗ SQL hedef gönderim hatası ({0}): {1}", databaseName, ex4.Message);
                    viewModel._logger?.Error(ex4, "SQL pipeline hedef gönderim hatası: {Database}", databaseName);
                    Interlocked.Increment(ref run.sqlPipelineUploadErrorCount);
                    viewModel.TryRecordLinkedAgentSqlBackup(sqlBackupConfig, false, ex4.Message, AgentBackupPathMode.ViaControlCenter, setState.sqlBackupName);
                }
            }
            finally
            {
                uploadSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// Carries a file backup set's name and its run log. The progress and matching helpers below
    /// both work from backupSetName.
    /// </summary>
    private sealed class FileBackupSetState
    {
        public string backupSetName;

        public FileBackupRunLog runLog;

        /// <summary>
        /// This does nothing when no progress window exists. Otherwise it enters the backup stage
        /// first and then shows the set name as the active detail.
        /// </summary>
        internal void ShowFileBackupProgress()
        {
            if (runLog.log.progressWin != null)
            {
                runLog.log.EnterBackupStage();
                runLog.log.progressWin.ViewModel.ActiveDetail = string.Format(LocalizedMessageBox.L("Dosya yedekleme yapılıyor: {0}..."), backupSetName);
            }
        }

        /// <summary>
        /// Uses string ==, an exact ordinal comparison, so names that differ only in case do not
        /// match. It suits use as a predicate when looking up the set's config.
        /// </summary>
        internal bool MatchesSetName(BackupSetConfig b)
        {
            return b.Name == backupSetName;
        }
    }

    private sealed partial class FileSourceCopyWorker
    {
        /// <summary>
        /// These fields hold per-set copy settings and running totals, shared by every
        /// CopySourceAsync call on this instance. The state machine receives the instance as its
        /// worker.
        /// </summary>
        public BackupSetConfig backupSet;

        public string setBackupDir;

        public List<string> excludeList;

        public List<string> includeOnlyList;

        public bool incrementalFileBackup;

        public string previousSetFilesRoot;

        public int copiedCount;

        public int skippedCount;

        public string skipSentChildDir;

        public int sourceErrorCount;

        public SemaphoreSlim semaphore;

        public int copyYieldDelayMs;

        public FileBackupSetState fileSet;

        [AsyncStateMachine(typeof(CopySourceStateMachine))]
        internal Task CopySourceAsync(BackupSourceConfig source)
        {
            // A CopySourceStateMachine value is given a fresh AsyncTaskMethodBuilder, this worker,
            // the source and an initial state of -1. Start runs it synchronously until its first
            // incomplete await, and the returned builder Task completes when the machine finishes.
            CopySourceStateMachine stateMachine = default(CopySourceStateMachine);
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.worker = this;
            stateMachine.source = source;
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
    }
}
