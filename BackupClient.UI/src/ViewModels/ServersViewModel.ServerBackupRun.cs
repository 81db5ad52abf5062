/*
 * Runs one full backup for a chosen server connection. It gathers SQL database backups, file-set
 * copies and Outlook data files into a timestamped session folder, then hands that folder to the
 * configured destination: the backup API server, FTP, a local folder with an optional archive, or
 * an SQL Mirror restore. Before any work it takes a per-server named mutex on a dedicated thread.
 * For the API server destination it also takes a license concurrency reservation, kept alive by a
 * periodic touch loop. Progress flows through local functions that batch log lines into the
 * optional progress window and a session log file, and that throttle transfer-progress updates.
 * Once past the initial checks, every exit, including early returns, cancellation and failures,
 * passes through finally blocks that release the license, the mutex, the scheduler bookkeeping and
 * the shared UI state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BackupClient.Core.Configuration;
using BackupClient.Core.Diagnostics;
using BackupClient.Core.Scheduling;
using BackupClient.Core.Services;
using BackupClient.Core.SqlMirror;
using BackupClient.Network;
using BackupClient.BackupEngine;
using BackupClient.Security;
using BackupClient.UI.Services;
using BackupClient.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentFTP;
using Microsoft.Data.SqlClient;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using BackupClient.SqlBackup;
using Serilog;
using Shared.Logging;
using SharedLog = Shared.Logging;

namespace BackupClient.UI.ViewModels
{
    public partial class ServersViewModel : ObservableObject
    {
        /// <summary>
        /// Verilen sunucu için tam akış: kaynakları toplama (SQL/dosya/Outlook) → oturum klasörü → hedef: Sunucu API / FTP / Yerel / SQL Mirror.
        /// </summary>
        public async Task RunSelectedServerBackupCoreAsync(
            ServerConnection? server,
            bool autoShowProgressWindow,
            Guid? schedulerTaskId = null,
            CancellationToken? externalBackupCancellationToken = null,
            Guid? sqlMirrorDiagnosticRunId = null,
            bool forceSqlFull = false,
            bool forceFullFileBackup = false,
            bool showGlobalStatusBar = true)
        {
            // Checked before any field is touched, so a refused start leaves the previous run's
            // Last* result properties as they were. Nothing is logged here and no dashboard result
            // is recorded.
            if (!CanRunWhenUpdateLockInactive())
            {
                return;
            }

            // Set only for SQL Mirror runs. The catch blocks treat a non-null value as the sign
            // that a mirror diagnostic file exists for this run.
            string? sqlMirrorDiagRunShort = null;
            // Starts as a no-op so every mirrorDiag call below can be made unconditionally. For an
            // SqlMirror destination it is replaced with a writer to the mirror diagnostic log.
            Action<string, string> mirrorDiag = (_, _) => { };
            // Holds the progress window in a variable declared outside the try, so the outer catch
            // can still show a start-up error in it.
            Window? progressDialog = null;
            string? sessionLogPath = null;
            // Owned by this run. It is published through _activeServerBackupCts so other code can
            // cancel the backup, and it is disposed in the last finally.
            CancellationTokenSource? backupCts = null;
            // True while work is running. The progress window's Closing handler reads it to refuse
            // a close, and every exit path sets it back to false.
            var backupInProgress = false;
            var skipClosePromptOnce = false;
            // Filled by the SQL failure handlers, including those inside the per-database tasks,
            // and copied to LastBackupUserErrorSummary/Hint at the end. When several databases
            // fail, the last writer wins.
            string? lastUserVisibleBackupError = null;
            string? lastUserVisibleBackupHint = null;
            string? lastTechnicalBackupError = null;
            var globalStatusPushed = false;
            // schedulerRunFinishPending marks that a scheduler run record is owed.
            // schedulerRunFinishWritten keeps that record to at most one write, and the finally
            // block is the fallback writer.
            var schedulerRunFinishPending = false;
            var schedulerRunFinishWritten = false;
            // The named mutex is acquired and released on mutexOwnerThread, not on the thread
            // running this async method. mutexReleaseSignal tells that thread to release it.
            // hasPerServerMutex only feeds the final diagnostic line.
            Mutex? backupMutex = null;
            ManualResetEventSlim? mutexReleaseSignal = null;
            Thread? mutexOwnerThread = null;
            var hasPerServerMutex = false;
            // Stays Guid.Empty unless a license reservation with a non-empty job id was granted.
            // The finally block releases a reservation only when this is non-empty.
            var licenseReservationId = Guid.Empty;
            // Set only by the outer catch. It decides whether the license release is reported as
            // an error.
            var backupStartFailed = false;
            CancellationTokenSource? periodicLicenseTouchCts = null;
            Task? periodicLicenseTouchTask = null;
            // Shared by the copy workers, the destination progress callback and
            // reportTransferProgress, which is why they are touched with Volatile or Interlocked
            // calls.
            var fileTransferDone = 0;
            var fileTransferTotal = 0;
            var transferPhaseLabel = string.Empty;
            // DateTime.MinValue lets the first non-forced progress report pass the 250 ms
            // throttle.
            var lastTransferProgressUtc = DateTime.MinValue;
            // Reset only after the update-lock check, so a refused start keeps the previous run's
            // values visible.
            LastServerBackupRunHadErrors = false;
            LastBackupUserErrorSummary = null;
            LastBackupUserErrorHint = null;

            // Writes the scheduler run outcome at most once, and only for scheduled runs. For
            // example, a cancelled scheduled run calls it with true in the cancel handler; the
            // later call in the finally block sees schedulerRunFinishWritten and does nothing.
            void TryWriteSchedulerRunFinishedOnce(bool hadErrors)
            {
                if (!schedulerTaskId.HasValue || schedulerRunFinishWritten)
                {
                    return;
                }

                // The flag is set before the write, so a throwing persistence call is not retried
                // by later callers in this run.
                schedulerRunFinishWritten = true;
                SchedulerTaskPersistence.TryRecordSchedulerRunFinished(schedulerTaskId.Value, DateTime.UtcNow, hadErrors, null);
            }

            // A null server stops here, before the try. No cleanup, dashboard entry or scheduler
            // record is produced, and the warning appears only for interactive runs.
            if (server == null)
            {
                if (autoShowProgressWindow)
                {
                    LocalizedMessageBox.Show("Sunucu seçilmedi.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            // Only runs that show a progress window set ActiveBackupServerName (below). This check
            // therefore blocks a second interactive run while one is active, but it does not see a
            // headless run.
            if (!string.IsNullOrEmpty(ActiveBackupServerName))
            {
                if (autoShowProgressWindow)
                {
                    LocalizedMessageBox.Show(
                        "Başka bir sunucu için yedekleme sürüyor. Önce tamamlanmasını bekleyin veya durdurun.",
                        "Yedekleme",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return;
            }

            // The outer try covers set-up. Its catch handles failures outside the inner try. Its
            // finally releases the license, the mutex, the cancellation source and the shared UI
            // state on every exit after this point, including the early returns further down.
            try
            {
                // The source is stored in _activeServerBackupCts so other code can cancel this
                // run. The finally clears that field only if it still points to this source.
                backupCts = new CancellationTokenSource();
                _activeServerBackupCts = backupCts;
                var backupToken = backupCts.Token;
                // Stays null except for SqlMirror runs. There it names the working folder that the
                // finally after the inner try removes.
                string? stagingRootCleanupTarget = null;
                // A missing list is replaced with an empty one and stored back on the server
                // object, so later code can use Count and foreach without null checks. These three
                // lists come from the object passed in, before the configuration reload below may
                // swap server for the reloaded entry.
                var sqlBackupNames = server.SqlBackupNames ?? (server.SqlBackupNames = new());
                var backupSetNames = server.BackupSetNames ?? (server.BackupSetNames = new());
                var outlookBackupNames = server.OutlookBackupNames ?? (server.OutlookBackupNames = new());
                // Stays null for headless runs. Every UI update below checks for null, so the same
                // code path works with or without a window.
                var progressWin = default(ServerBackupProgressWindow);
                var backupProgressStageEntered = false;
                var publishBlockEntered = false;
                var destShortUi = GetBackupDestinationDisplayName(server.BackupDestination);

                // Interactive runs only. The window gets a title, a summary of how many SQL, file
                // and Outlook jobs will run, and four stage labels; their indexes 0 to 3 are the
                // ones used by SetStageState and FinalizeStageState further down.
                if (autoShowProgressWindow)
                {
                    progressWin = new ServerBackupProgressWindow();
                    progressDialog = progressWin;
                    progressWin.InitializeProgress(
                        $"{LocalizedMessageBox.L("Yedekleme Başlatılıyor:")} {server.Name}",
                        string.Format(
                            LocalizedMessageBox.L(
                                "Hedef: {0}\nSQL Yedeklemeleri: {1} adet\nDosya Yedeklemeleri: {2} adet\nOutlook Yedeklemeleri: {3} adet"),
                            destShortUi,
                            sqlBackupNames.Count,
                            backupSetNames.Count,
                            outlookBackupNames.Count),
                        "Hazırlanıyor", "Yedek oluşturuluyor (SQL / dosya / Outlook)", "Paketleme (ZIP)", "Hedefe aktarım");
                    progressWin.SetButtonLabels(LocalizedMessageBox.L("Log Dosyasını Aç"), LocalizedMessageBox.L("Tamam"));
                    progressWin.ViewModel.ActiveDetail = LocalizedMessageBox.L("Yedekleme işlemi başlatılıyor...");
                    progressWin.ViewModel.FlowSubtitle = $"Hedef: {destShortUi}";
                    progressWin.ViewModel.SetActiveDetailBrush(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White));
                    // Connects the window's own chrome buttons to this view model's close
                    // handlers.
                    progressWin.WireChromeActions(CloseProgressWindow, HandleProgressWindowClosing);
                }

                // Session logs go into a ManualBackups folder under the client log directory,
                // which is created if it is missing.
                var logDir = Path.Combine(ClientLogPath.GetLogDirectory(), "ManualBackups");
                Directory.CreateDirectory(logDir);
                // Builds a file-name-safe server part by splitting on invalid file name characters
                // and joining the pieces with underscores. For example, "Main/DB" becomes
                // "Main_DB". A name made only of invalid characters falls back to "Server".
                var serverNamePart = string.Join("_", server.Name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                if (string.IsNullOrWhiteSpace(serverNamePart)) serverNamePart = "Server";
                // One log file per run, named with the local start time in yyyyMMdd_HHmmss form,
                // so runs started in different seconds never share a file.
                sessionLogPath = Path.Combine(logDir, $"manual-backup-{serverNamePart}-{DateTime.Now:yyyyMMdd_HHmmss}.log");

                // Ağır pano + dosya log I/O ile UI donmasın diye satırlar (arka planda) kuyruğa alınır; ayrı dosyada yazılır.
                var lastSessionLogFlushUtc = DateTime.UtcNow;
                // Lines waiting to be appended to the progress window. They are guarded by
                // uiLogBatchLock because writeLog is called from several threads at once, such as
                // parallel copy workers and database tasks.
                var uiLogBatch = new List<string>(48);
                var uiLogBatchLock = new object();
                // Holds 0 or 1 and is switched with Interlocked.Exchange. A value of 1 means a
                // dispatcher flush of uiLogBatch is already queued, so further lines are only
                // added to the batch.
                var uiLogFlushScheduled = 0;

                // Central logger for the run, called from the UI thread and from worker threads.
                // It stamps the UI-side last-log time, queues the raw message for the progress
                // window, and hands the version-tagged, time-stamped line to the support
                // highlighter and the session log write queue.
                void writeLog(string message)
                {
                    // Dispatcher.Invoke is synchronous, so every log call waits until the UI
                    // thread has recorded the time. A busy UI thread therefore slows down the
                    // logging caller.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        _lastLogTime = DateTime.Now;
                    });

                    // The progress window gets the bare message. The file line carries an HH:mm:ss
                    // stamp and the client version tag.
                    var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
                    var clientLine = $"{SharedLog.ClientSessionLogIdentity.VersionTag()} {entry}";
                    var flushToDisk = DateTime.UtcNow - lastSessionLogFlushUtc >= TimeSpan.FromMilliseconds(80);

                    lock (uiLogBatchLock)
                    {
                        uiLogBatch.Add(message);
                    }

                    // Only the caller that flips the flag from 0 to 1 schedules a flush. The flush
                    // runs at Background priority, drains the whole batch under the lock, then
                    // resets the flag so the next line schedules a new flush.
                    if (Interlocked.Exchange(ref uiLogFlushScheduled, 1) == 0 && Application.Current?.Dispatcher != null)
                    {
                        _ = Application.Current.Dispatcher.BeginInvoke(
                            DispatcherPriority.Background,
                            new Action(() =>
                            {
                                lock (uiLogBatchLock)
                                {
                                    foreach (var line in uiLogBatch)
                                    {
                                        progressWin?.ViewModel.AppendLog(line);
                                    }
                                    uiLogBatch.Clear();
                                }

                                Interlocked.Exchange(ref uiLogFlushScheduled, 0);
                            }));
                    }

                    // Both calls receive the same full line. The write queue takes the file output
                    // off this thread.
                    SharedLog.SupportDiagnosticHighlighter.TryAppendSupportHighlight(sessionLogPath, clientLine);
                    SessionLogWriteQueue.Enqueue(sessionLogPath, clientLine);
                    if (flushToDisk)
                    {
                        lastSessionLogFlushUtc = DateTime.UtcNow;
                    }
                }

                // Pushes fileTransferDone/Total to the window's upload bar, at most once per 250
                // ms unless force is set. For example, calls at 0, 100 and 300 ms update the bar
                // only at 0 and 300 ms. With done=30 and total=120 the bar shows 25 and the text
                // "label: 30 / 120". A total of 0 or less makes the bar indeterminate and shows
                // only the label.
                void reportTransferProgress(bool force)
                {
                    if (progressWin == null)
                    {
                        return;
                    }

                    var nowUtc = DateTime.UtcNow;
                    if (!force && nowUtc - lastTransferProgressUtc < TimeSpan.FromMilliseconds(250))
                    {
                        return;
                    }

                    lastTransferProgressUtc = nowUtc;
                    // The counters and label are captured before the UI work is queued, so the
                    // window shows a consistent pair even while workers keep counting.
                    var done = Volatile.Read(ref fileTransferDone);
                    var total = Volatile.Read(ref fileTransferTotal);
                    var label = transferPhaseLabel;
                    RunOnUiThread(() =>
                    {
                        if (progressWin == null)
                        {
                            return;
                        }

                        progressWin.ViewModel.ShowUploadDetail(true);
                        progressWin.ViewModel.IsUploadIndeterminate = total <= 0;
                        progressWin.ViewModel.UploadProgress = total > 0 ? Math.Min(100d, done * 100d / total) : 0;
                        progressWin.ViewModel.UploadDetail = total > 0 ? $"{label}: {done:N0} / {total:N0}" : label;
                    });
                }

                // Callback passed to CopyDirectory and also called after single-file copies. Each
                // staged file adds one to the done counter and requests a throttled progress
                // update.
                void onSourceFileStaged()
                {
                    Interlocked.Increment(ref fileTransferDone);
                    reportTransferProgress(false);
                }

                // Only the level "Full" (any case) turns on the extra profile dumps and backup-set
                // listings below.
                var isFullLog = string.Equals(_config.LogLevel, "Full", StringComparison.OrdinalIgnoreCase);

                // Progress window'u sadece autoShowProgressWindow true ise ayarla (manuel başlatmada)
                if (autoShowProgressWindow && progressWin != null)
                {
                    // While work is running, a close attempt is cancelled and routed through
                    // RequestCloseProgressWindow(false) instead. Once backupInProgress is false,
                    // the window closes normally.
                    progressWin.Closing += (s, e) =>
                    {
                        // İşlem bitmemişse ve kapatılmaya çalışılıyorsa
                        if (backupInProgress && !skipClosePromptOnce)
                        {
                            e.Cancel = true;
                            RequestCloseProgressWindow(false);
                        }
                    };
                }

                if (autoShowProgressWindow)
                {
                    // Marks this run as the active interactive one, which the next call's busy
                    // check reads, and starts the elapsed-time display. The finally undoes both.
                    ActiveBackupServerName = server.Name;
                    StartActiveBackupElapsedTicker();
                    _activeServerBackupProgressWindow = progressWin;
                    // Shown on the UI thread, owned by the main window while it is visible.
                    RunOnUiThread(() =>
                    {
                        // The main window becomes the owner only while it is visible, so a hidden
                        // main window is never set as owner.
                        var mainWindow = Application.Current?.MainWindow;
                        if (mainWindow is not null && mainWindow.IsVisible && progressWin is not null)
                        {
                            progressWin.Owner = mainWindow;
                        }

                        progressWin?.Show();
                    });
                }

                if (schedulerTaskId.HasValue)
                {
                    // From here on a scheduled run owes a finished record. The finally writes one
                    // with hadErrors=true if no other path has done so.
                    schedulerRunFinishPending = true;
                }

                if (autoShowProgressWindow)
                {
                    // Refreshes command CanExecute states so commands re-evaluate whether they can
                    // run now that a backup is marked active.
                    RunOnUiThread(() =>
                    {
                        InvalidateAppCommands();
                        CommandManager.InvalidateRequerySuggested();
                    });
                }

                // Set after the window is shown and before any real work, so the Closing handler
                // refuses closes from this point on.
                backupInProgress = true;
                if (showGlobalStatusBar)
                {
                    // The global status entry is pushed under the key "server-backup". The finally
                    // pops it only when globalStatusPushed is true.
                    var globalStatusMessage = $"{LocalizedMessageBox.L("Yedekleme çalışıyor")}\n{FormatBackupActivityLine()}";
                    _globalUiActivity.Push("server-backup", globalStatusMessage, "AccentWarningBrush");
                    globalStatusPushed = true;
                }
                writeLog($"Yedekleme başlatılıyor: {server.Name}");
                writeLog($"Hedef: {GetBackupDestinationDisplayName(server.BackupDestination)}");
                if (server.BackupDestination == BackupDestinationType.LocalDisk)
                {
                    writeLog(LocalizedMessageBox.L("Not: Yerel disk hedefi — yedek yalnızca seçtiğiniz klasöre (ve sıkıştırma açıksa ZIP'e) yazılır; JalriDex Control Center sunucusuna dosya gönderilmez."));
                }
                else if (server.BackupDestination == BackupDestinationType.Server)
                {
                    // Used only for the log line. An empty host is shown as localhost, and a port
                    // of 0 or less as the default API HTTPS port.
                    var host = string.IsNullOrWhiteSpace(server.Host) ? "localhost" : server.Host.Trim();
                    var portForLog = server.Port > 0 ? server.Port : JalriDexEnvironment.ApiHttpsListenPort;
                    var sch = server.UseTls ? "https" : "http";
                    writeLog(string.Format(
                        LocalizedMessageBox.L("JalriDex Control Center: {0}://{1}:{2} (TLS: {3}) — dosya gönderiminde bu adrese bağlanılacak."),
                        sch,
                        host,
                        portForLog,
                        server.UseTls ? LocalizedMessageBox.L("açık") : LocalizedMessageBox.L("kapalı")));
                }

                // SQL yedeklemelerini kontrol et
                writeLog($"SQL Yedeklemeleri: {sqlBackupNames.Count} adet");
                // Walks the selected SQL profile names to log each backup method and to note
                // whether any profile uses the remote SQL client agent. Names with no matching
                // profile are only logged here; the SQL section counts them as errors later.
                var sqlUsesSqlClientAgent = false;
                foreach (var sqlName in sqlBackupNames)
                {
                    var sqlBackup = _config.SqlBackups.FirstOrDefault(s => string.Equals(s.Name, sqlName, StringComparison.OrdinalIgnoreCase));
                    if (sqlBackup != null)
                    {
                        writeLog($"  Yedekleme türü (SQL «{sqlName}»): {GetSqlBackupMethodLabel(sqlBackup)}");
                        if (sqlBackup.UseSqlClientAgent)
                            sqlUsesSqlClientAgent = true;
                    }
                    else
                    {
                        writeLog($"  Yedekleme türü (SQL «{sqlName}»): yapılandırma bulunamadı");
                    }
                }
                if (sqlUsesSqlClientAgent)
                {
                    writeLog(LocalizedMessageBox.L("SQL Client (Remote Agent) -> Control Center akisi: (1) Uzak SQL makinesinde Backup SQL Client .bak veya MDF/ZIP uretir; (2) Control Center bu dosyalari oturum klasorundeki «SQL» altina indirir; (3) Yedek hedefi «Sunucu (Backup API)» ise bu oturum Backup Server'a yuklenir."));
                    if (server.BackupDestination == BackupDestinationType.LocalDisk)
                        writeLog(LocalizedMessageBox.L("Uyari: Hedef «Yerel disk» — adim (3) calismaz; dosyalar yalnizca bu PC'deki klasore/ZIP'e yazilir. Merkezi sunucuya aktarmak icin Sunucular'da hedefi Sunucu (Backup API) olarak secin."));
                    else if (server.BackupDestination == BackupDestinationType.Server)
                        writeLog(LocalizedMessageBox.L("Hedef Sunucu: SQL dosyalari (SQL\\...) nihai adimda API ile Backup Server'a gonderilir."));
                }

                writeLog($"Dosya Yedeklemeleri: {backupSetNames.Count} adet");
                writeLog($"Outlook Yedeklemeleri: {outlookBackupNames.Count} adet");
                writeLog("");

                // The scope returned for the normalized performance profile is disposed in the
                // finally below, however the run ends.
                var perfProfile = NormalizeBackupPerformanceProfile(_config.BackupPerformanceProfile);
                var osLowPriorityScope = EnterPerformanceMode(perfProfile, writeLog);
                try
                {
                    writeLog($"Performans profili: {GetBackupPerformanceProfileLabel(perfProfile)}");
                    _logger?.Information("Manuel yedekleme başlatıldı: {ServerName}, Hedef: {Destination}",
                        server.Name, server.BackupDestination);

                    try
                    {
                        // Inner try. Its catch blocks turn cancellation and unexpected failures
                        // into a finished run with a dashboard entry, so the outer catch only sees
                        // failures outside this block.
                        try
                        {
                            // Stage 0 (preparing) is marked as working. Each later stage is marked
                            // as its section starts.
                            RunOnUiThread(() => progressWin?.SetStageState(0, "Working"));
                            writeLog("Yedekleme motoru başlatılıyor...");

                            // Reloads the configuration before the work starts, so the lookups in
                            // _config below see the current settings.
                            ReloadConfiguration();
                            writeLog(LocalizedMessageBox.L("Yapılandırma yeniden yüklendi..."));
                            // The short delay gives the window time to render. Because backupToken
                            // is passed, a cancel during the wait throws
                            // OperationCanceledException into the cancel handler.
                            await Task.Delay(300, backupToken);
                            backupToken.ThrowIfCancellationRequested();
                            await Task.Delay(0, backupToken).ConfigureAwait(false);

                            // Yeniden yüklenen ayarlardaki aynı adlı sunucu kaydını kullan.
                            var fromConfig = _config.Servers.FirstOrDefault(s => string.Equals(s.Name, server.Name, StringComparison.OrdinalIgnoreCase));
                            // When the reloaded configuration has a server with the same name (any
                            // case), that object replaces the argument, so destination, host and
                            // the other settings come from the reload. The SQL, file and Outlook
                            // name lists were already taken from the original object above.
                            if (fromConfig != null)
                            {
                                server = fromConfig;
                            }

                            if (server.BackupDestination == BackupDestinationType.SqlMirror)
                            {
                                // A caller-supplied diagnostic run id is reused so its entries
                                // line up with the caller's; otherwise a new id is made. The short
                                // id is the first 8 characters of the 32-digit "N" form.
                                var diagRunId = sqlMirrorDiagnosticRunId ?? Guid.NewGuid();
                                sqlMirrorDiagRunShort = diagRunId.ToString("N")[..8];
                                mirrorDiag = (k, d) => SqlMirrorDiagnosticFileLog.Write(sqlMirrorDiagRunShort, k, d);
                                mirrorDiag("Run.Open", BuildSqlMirrorDiagnosticRunSummary(server, forceSqlFull, schedulerTaskId));
                            }

                            // Preflight check: Check UNC path accessibility for SQL Mirror
                            if (server.BackupDestination == BackupDestinationType.SqlMirror && sqlBackupNames.Count > 0)
                            {
                                // For SQL Mirror with at least one SQL profile, the staging path
                                // is validated before any lock or folder is created. A non-null
                                // error writes a failed Preflight report entry for each SQL
                                // profile, clears the running state, records a failed dashboard
                                // result and returns; the finally blocks still run.
                                var uncPathError = GetSqlMirrorStagingUncValidationErrorForServer(server);
                                if (uncPathError != null)
                                {
                                    mirrorDiag("Preflight.Fail", uncPathError);
                                    writeLog(uncPathError);

                                    // Write failure report and stop
                                    foreach (var sqlBackupName in sqlBackupNames)
                                    {
                                        AppendSqlMirrorReport(new SqlMirrorReportEntry
                                        {
                                            CreatedAtUtc = DateTime.UtcNow,
                                            ServerName = server.Name,
                                            SqlBackupName = sqlBackupName,
                                            DatabaseName = "—",
                                            BackupType = "Preflight",
                                            IsSuccess = false,
                                            Message = uncPathError,
                                            FullBackupPath = string.Empty,
                                            DifferentialBackupPath = string.Empty,
                                            DurationMs = 0
                                        }, schedulerTaskId);
                                    }

                                    // The running flag is cleared before the command refresh, so
                                    // the refreshed commands see the backup as finished.
                                    backupInProgress = false;
                                    RunOnUiThread(() =>
                                    {
                                        InvalidateAppCommands();
                                        CommandManager.InvalidateRequerySuggested();
                                    });
                                    CloseBackupProgress();
                                    DashboardViewModel.RecordExternalBackupResult(
                                        server.Name,
                                        false,
                                        "—",
                                        string.IsNullOrWhiteSpace(sessionLogPath) ? null : Path.GetFullPath(sessionLogPath),
                                        null,
                                        null,
                                        null);

                                    return; // Exit early - don't proceed with mirror restore attempt
                                }

                                mirrorDiag("Preflight.Ok", "UNC / Remote Agent ön kontrolü geçti.");
                            }

                            // Scheduled runs first ask the cleanup helper to end stale headless
                            // processes for the same task, passing this process's id.
                            if (schedulerTaskId.HasValue)
                            {
                                mirrorDiag("ZombieCleanup", $"TryTerminateStale headless pid={Environment.ProcessId} task={schedulerTaskId:D}");
                                HeadlessControlCenterZombieCleanup.TryTerminateStaleScheduledHeadless(schedulerTaskId.Value, Environment.ProcessId);
                            }

                            // Each server name maps to its own named mutex. Runs for different
                            // servers can overlap, while two runs for the same server are
                            // serialized, even across processes, because named mutexes are
                            // system-wide. Constructing it with initiallyOwned false does not
                            // acquire it.
                            var perServerMutexName = SchedulerGlobalMutexNames.ServerBackup(server.Name);
                            backupMutex = new Mutex(false, perServerMutexName);
                            mirrorDiag("Mutex.Wait", $"name={perServerMutexName} taskId={schedulerTaskId}");
                            SchedulerDiagnosticsLog.Append(
                                schedulerTaskId.HasValue ? "HeadlessBackup" : "BackupUi",
                                $"MUTEX_WAIT name={perServerMutexName} server={server.Name} taskId={schedulerTaskId} maxWait=00:45:00");

                            // Update progress window if visible
                            RunOnUiThread(() =>
                            {
                                if (progressWin != null)
                                {
                                    progressWin.ViewModel.ActiveDetail = LocalizedMessageBox.L("backup.mutex.waitingMain");
                                    progressWin.ViewModel.FlowSubtitle = LocalizedMessageBox.L("backup.mutex.flowSubtitle");
                                }
                            });

                            writeLog(LocalizedMessageBox.L("backup.mutex.waitingMain"));

                            // SQL Mirror: ikinci tetikleyici aynı sunucuda aktifse bekleme yok (UI + zamanlayıcı headless).
                            // The mutex is thread-affine, so one dedicated thread acquires it, holds it
                            // and releases it once mutexReleaseSignal is set.
                            Task<bool> AcquireBackupMutexOnOwnerThread(Mutex mutex, Func<Mutex, bool> acquire)
                            {
                                var acquired = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                                var releaseSignal = new ManualResetEventSlim(false);
                                mutexReleaseSignal = releaseSignal;
                                mutexOwnerThread = new Thread(() =>
                                {
                                    var owned = false;
                                    try
                                    {
                                        owned = acquire(mutex);
                                        acquired.SetResult(owned);
                                    }
                                    catch (AbandonedMutexException ex)
                                    {
                                        // WaitOne throws AbandonedMutexException when a previous
                                        // owner ended without releasing, yet ownership still
                                        // passes to this thread. That is why owned is true here
                                        // and the thread still waits to release it, while the
                                        // exception goes to the awaiting code.
                                        owned = true;
                                        acquired.SetException(ex);
                                    }
                                    catch (Exception ex)
                                    {
                                        acquired.SetException(ex);
                                    }

                                    // Without ownership there is nothing to release, so the thread
                                    // ends without waiting for the signal.
                                    if (!owned)
                                    {
                                        return;
                                    }

                                    // Blocks until the finally, or the license-denial path, sets
                                    // the signal. ReleaseMutex has to run on this same thread
                                    // because mutex ownership is tied to the acquiring thread.
                                    releaseSignal.Wait();
                                    try
                                    {
                                        mutex.ReleaseMutex();
                                    }
                                    catch
                                    {
                                        /* ignore */
                                    }
                                }) { IsBackground = true };
                                // Marked as a background thread, so a thread still waiting for the
                                // release signal does not keep the process alive at exit.
                                mutexOwnerThread.Start();
                                return acquired.Task;
                            }

                            bool gotMutex;
                            // SQL Mirror runs never wait: a held lock means another run for this
                            // server is active, and this run stops. Other destinations wait up to
                            // 45 minutes.
                            if (server.BackupDestination == BackupDestinationType.SqlMirror)
                            {
                                try
                                {
                                    // A zero timeout tests the lock and returns immediately. An
                                    // abandoned mutex still passes ownership to the owner thread, so
                                    // that case counts as acquired.
                                    gotMutex = await AcquireBackupMutexOnOwnerThread(backupMutex, m => m.WaitOne(0));
                                }
                                catch (AbandonedMutexException)
                                {
                                    mirrorDiag("Mutex.AbandonedRecovered", $"name={perServerMutexName} taskId={schedulerTaskId}");
                                    gotMutex = true;
                                }

                                // Busy path. It disposes the unowned mutex and nulls it, tells an
                                // interactive user, closes the window, marks a scheduled run as
                                // finished with errors and sets exit code 13, records a failed
                                // dashboard result and returns. The owner thread has already
                                // ended, so the finally's Join returns at once.
                                if (!gotMutex)
                                {
                                    mirrorDiag("Mutex.Busy", $"name={perServerMutexName} sqlMirrorNoWait ui={autoShowProgressWindow} taskId={schedulerTaskId}");
                                    try
                                    {
                                        // Disposed without ReleaseMutex because the mutex was never
                                        // acquired. The field is nulled so the finally does not
                                        // touch it again.
                                        backupMutex.Dispose();
                                    }
                                    catch
                                    {
                                        /* ignore */
                                    }

                                    backupMutex = null;

                                    writeLog("Bu SQL Mirror görevi zaten çalışıyor (aynı sunucu kilidi dolu).");
                                    if (autoShowProgressWindow)
                                    {
                                        LocalizedMessageBox.Show(
                                            "Bu SQL Mirror görevi zaten çalışıyor.\n\nAynı sunucu için başka bir yedekleme veya zamanlayıcı süreci sürüyor olabilir. Bitmesini bekleyin.",
                                            "SQL Mirror",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Information);
                                        RunOnUiThread(() =>
                                        {
                                            progressWin?.Close();
                                            progressWin = null;
                                        });
                                    }

                                    CloseBackupProgress();
                                    backupInProgress = false;
                                    if (schedulerTaskId.HasValue)
                                    {
                                        TryWriteSchedulerRunFinishedOnce(true);
                                        SchedulerDiagnosticsLog.Append(
                                            "Persistence",
                                            $"HEADLESS_sql_mirror_mutex_busy id={schedulerTaskId.Value:D} hadErrors=true");
                                        Environment.ExitCode = 13;
                                    }

                                    DashboardViewModel.RecordExternalBackupResult(
                                        server.Name,
                                        false,
                                        "SQL Mirror mutex — görev zaten çalışıyor",
                                        string.IsNullOrWhiteSpace(sessionLogPath) ? null : Path.GetFullPath(sessionLogPath),
                                        null,
                                        null,
                                        null);
                                    return;
                                }
                            }
                            else
                            {
                                // SchedulerMutexWait.WaitWithPeriodicTrace runs on the owner
                                // thread with a 45-minute limit and a 2-minute trace interval. Its
                                // callback receives the time waited, which the window shows as
                                // TotalMinutes through the localized format text.
                                gotMutex = await AcquireBackupMutexOnOwnerThread(backupMutex, m => SchedulerMutexWait.WaitWithPeriodicTrace(
                                    m,
                                    TimeSpan.FromMinutes(45),
                                    TimeSpan.FromMinutes(2),
                                    schedulerTaskId.HasValue ? "HeadlessBackup" : "BackupUi",
                                    perServerMutexName,
                                    $"server={server.Name} taskId={schedulerTaskId}",
                                    waited =>
                                    {
                                        RunOnUiThread(() =>
                                        {
                                            if (progressWin == null)
                                            {
                                                return;
                                            }

                                            progressWin.ViewModel.ActiveDetail = string.Format(
                                                CultureInfo.CurrentCulture,
                                                LocalizedMessageBox.L("backup.mutex.waitingBody"),
                                                waited.TotalMinutes);
                                            progressWin.ViewModel.FlowSubtitle = LocalizedMessageBox.L("backup.mutex.flowSubtitle");
                                        });
                                    }));
                            }

                            // Only the non-mirror branch can reach this with false, because the
                            // mirror branch has already returned. The timeout path logs, closes
                            // the window, records a failed run for the scheduler and the
                            // dashboard, sets exit code 11 for scheduled runs and returns through
                            // the finally blocks.
                            if (!gotMutex)
                            {
                                mirrorDiag("Mutex.Timeout", $"name={perServerMutexName} server={server.Name} taskId={schedulerTaskId}");
                                try
                                {
                                    Log.Warning(
                                        "Sunucu yedek kilidi zaman aşımı: {Server} {Mutex}",
                                        server.Name,
                                        perServerMutexName);
                                }
                                catch
                                {
                                    /* ignore */
                                }

                                SchedulerDiagnosticsLog.Append(
                                    schedulerTaskId.HasValue ? "HeadlessBackup" : "BackupUi",
                                    $"MUTEX_TIMEOUT name={perServerMutexName} server={server.Name} taskId={schedulerTaskId} waited=00:45:00");
                                RunOnUiThread(() =>
                                {
                                    progressWin?.Close();
                                    progressWin = null;
                                });
                                writeLog(LocalizedMessageBox.L("backup.mutex.timeout"));
                                CloseBackupProgress();
                                if (schedulerTaskId.HasValue)
                                {
                                    SchedulerTaskPersistence.TryRecordSchedulerRunFinished(
                                        schedulerTaskId.Value,
                                        DateTime.UtcNow,
                                        true,
                                        null);
                                    SchedulerDiagnosticsLog.Append(
                                        "Persistence",
                                        $"HEADLESS_mutex_timeout_server id={schedulerTaskId.Value:D} hadErrors=true");
                                }

                                DashboardViewModel.RecordExternalBackupResult(
                                    server.Name,
                                    false,
                                    LocalizedMessageBox.L("backup.mutex.timeout"),
                                    string.IsNullOrWhiteSpace(sessionLogPath) ? null : Path.GetFullPath(sessionLogPath),
                                    null,
                                    null,
                                    null);

                                LastServerBackupRunHadErrors = true;
                                backupInProgress = false;
                                if (schedulerTaskId.HasValue)
                                {
                                    Environment.ExitCode = 11;
                                }

                                return;
                            }

                            // From here on the run owns the per-server mutex until the finally
                            // sets the release signal.
                            hasPerServerMutex = true;
                            mirrorDiag("Mutex.Acquired", $"name={perServerMutexName}");
                            RunOnUiThread(() =>
                            {
                                if (progressWin != null)
                                {
                                    progressWin.ViewModel.ActiveDetail = LocalizedMessageBox.L("backup.mutex.lockAcquired");
                                }
                            });
                            writeLog(LocalizedMessageBox.L("backup.mutex.lockAcquired"));

                            // Only the backup API server destination reserves a license slot. The
                            // other destinations skip this step.
                            if (server.BackupDestination == BackupDestinationType.Server)
                            {
                                var reservation = await _licenseConcurrency.TryReserveAsync("backup", backupToken);
                                // Denied reservation. The user message falls back to a generic
                                // text. The error code LicenseConcurrencyLimitReached (any case)
                                // selects the quota hint and title instead of the connection ones.
                                // The mutex is released early through the signal, the window is
                                // closed, a failed dashboard result is recorded, and scheduled
                                // runs get exit code 12.
                                if (!reservation.Allowed)
                                {
                                    var reserveUser = reservation.UserMessage ?? "İşlem başlatılamadı.";

                                    var tech = reservation.TechnicalDetail ?? string.Empty;
                                    var quotaExceeded = string.Equals(
                                        reservation.ErrorCode,
                                        "LicenseConcurrencyLimitReached",
                                        StringComparison.OrdinalIgnoreCase);
                                    var hint = quotaExceeded
                                        ? "Devam eden işlemlerin bitmesini bekleyin veya lisans paketini yükseltin."
                                        : "Sunucu adresini, güvenlik duvarını ve ağ bağlantısını kontrol edin.";
                                    writeLog($"[Lisans] {reserveUser}");
                                    if (!string.IsNullOrWhiteSpace(tech))
                                    {
                                        writeLog($"[Lisans][Teknik] {tech}");
                                    }

                                    _logger?.Warning("Lisans eşzamanlılık reddi: {User} | {Tech}", reserveUser, tech);
                                    // Cleared before the signal is set, so the final diagnostic
                                    // line does not report the mutex as held.
                                    hasPerServerMutex = false;
                                    try
                                    {
                                        mutexReleaseSignal?.Set();
                                    }
                                    catch
                                    {
                                        /* ignore */
                                    }

                                    RunOnUiThread(() =>
                                    {
                                        progressWin?.Close();
                                        progressWin = null;
                                    });
                                    CloseBackupProgress();
                                    if (autoShowProgressWindow)
                                    {
                                        var techLine = string.IsNullOrWhiteSpace(tech) ? string.Empty : $"\n\nTeknik: {tech}";
                                        LocalizedMessageBox.Show(
                                            $"{reserveUser}{techLine}\n\n{hint}",
                                            quotaExceeded
                                                ? "Lisans — Client kotası"
                                                : "Lisans — Bağlantı",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);
                                    }

                                    backupInProgress = false;
                                    DashboardViewModel.RecordExternalBackupResult(
                                        server.Name,
                                        false,
                                        reserveUser,
                                        string.IsNullOrWhiteSpace(sessionLogPath) ? null : Path.GetFullPath(sessionLogPath),
                                        null,
                                        null,
                                        null);

                                    if (schedulerTaskId.HasValue)
                                    {
                                        Environment.ExitCode = 12;
                                    }

                                    return;
                                }

                                licenseReservationId = reservation.JobId;
                                // Keeps the reservation alive for the length of the run. The touch
                                // loop uses a token linked to backupToken, so cancelling the
                                // backup also stops it, and the finally stops it before releasing
                                // the reservation. An empty job id starts no loop.
                                if (reservation.JobId != Guid.Empty)
                                {
                                    periodicLicenseTouchCts = CancellationTokenSource.CreateLinkedTokenSource(backupToken);
                                    periodicLicenseTouchTask =
                                        _licenseConcurrency.RunPeriodicTouchLoopAsync(reservation.JobId, periodicLicenseTouchCts.Token);
                                }
                            }

                            string backupBaseDir;
                            // Chooses the root for session folders. LocalDisk uses the server's
                            // local disk path, or Documents\Backup when that is unset. SQL Mirror
                            // uses a SqlWork folder under the ProgramData root. Every other
                            // destination uses a Backups folder under the AppData root.
                            if (server.BackupDestination == BackupDestinationType.LocalDisk)
                                backupBaseDir = server.LocalDiskPath
                                                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Backup");
                            else if (server.BackupDestination == BackupDestinationType.SqlMirror)
                                backupBaseDir = Path.Combine(ClientPathsLayout.ProgramDataAbRoot(), "SqlWork");
                            else
                                backupBaseDir = Path.Combine(AbClientPaths.AppDataAbRoot(), "Backups");
                            var sessionTimestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                            // Same sanitizing as the log file name, with "ManualBackup" as the
                            // fallback.
                            var safeServerName = string.Join("_", server.Name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                            if (string.IsNullOrWhiteSpace(safeServerName)) safeServerName = "ManualBackup";
                            var sessionFolderBaseName = safeServerName;
                            if (server.BackupDestination == BackupDestinationType.SqlMirror)
                            {
                                // For SQL Mirror, the folder is named after the mirror host: the
                                // CloudConfig "Server" entry when present and non-blank, otherwise
                                // the server host, otherwise "mirror". For example, a Server entry
                                // of "sql01" gives the base name "SQL Mirror sql01" and a session
                                // folder "SQL Mirror sql01_<yyyyMMdd_HHmmss>".
                                var mirrorHost = server.CloudConfig != null
                                                 && server.CloudConfig.TryGetValue("Server", out var mirrorServer)
                                                 && !string.IsNullOrWhiteSpace(mirrorServer)
                                    ? mirrorServer.Trim()
                                    : string.IsNullOrWhiteSpace(server.Host) ? "mirror" : server.Host.Trim();
                                var mirrorFolderPart = string.Join("_", mirrorHost.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                                if (string.IsNullOrWhiteSpace(mirrorFolderPart)) mirrorFolderPart = "mirror";
                                sessionFolderBaseName = $"SQL Mirror {mirrorFolderPart}";
                            }
                            var targetDirectory = Path.Combine(backupBaseDir, $"{sessionFolderBaseName}_{sessionTimestamp}");

                            var newSessionDirName = Path.GetFileName(targetDirectory);
                            // Looked up before the new folder is created, and given the new
                            // folder's name to skip, so an incremental file backup never uses the
                            // fresh, empty session as its baseline.
                            var previousFileBackupSessionRoot = FindLatestPreviousFileBackupSession(backupBaseDir, sessionFolderBaseName, newSessionDirName);

                            Directory.CreateDirectory(targetDirectory);

                            if (server.BackupDestination == BackupDestinationType.SqlMirror)
                            {
                                // The mirror working folder is marked with a lock file and
                                // remembered, so the finally after the inner try can remove it.
                                stagingRootCleanupTarget = targetDirectory;
                                SqlMirrorWorkingDirectoryCleanup.WriteWorkingLock(targetDirectory);
                            }

                            writeLog($"Hedef ana klasör: {backupBaseDir}");
                            writeLog($"Oturum klasörü: {targetDirectory}");
                            if (previousFileBackupSessionRoot != null)
                                writeLog($"Önceki dosya yedek oturumu (artımlı için): {previousFileBackupSessionRoot}");

                            var sqlSuccessCount = 0;
                            var sqlErrorCount = 0;
                            // Single-element arrays act as shared counter cells that the database
                            // tasks increment with Interlocked.Increment on element 0.
                            var sqlSkippedTotal = new[] { 0 };
                            var backupSetSuccessCount = 0;
                            var backupSetErrorCount = 0;
                            var fileSourceCopiedCount = 0;
                            var fileSourceSkippedCount = 0;
                            // FTP: kaynak -> hazırlanan dosya yolu eşlemesi (yükleme sonrası taşıma için)
                            var ftpStagingToOriginal = server.BackupDestination == BackupDestinationType.Ftp
                                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                : null;
                            // The FTP staging map, created just above only for FTP, records the
                            // staged path and the original source path for each staged file. The
                            // post-FTP move fields and the move counter are reset here and again
                            // in the finally, so nothing carries over between runs; a null counter
                            // means no moves are counted.
                            _postFtpSentMoveBySourceRoot.Clear();
                            _postFtpSentCreatedDirs.Clear();
                            _backupRunFtpSentMoveCounter = server.BackupDestination == BackupDestinationType.Ftp
                                ? new[] { 0 }
                                : null;
                            // The SQL pipeline is enabled only for FTP. It uploads each database's
                            // output as soon as that database is backed up.
                            var sqlPipelineEnabled = server.BackupDestination == BackupDestinationType.Ftp;
                            var sqlPipelineUploadSuccessCount = 0;
                            var sqlPipelineUploadErrorCount = 0;
                            var sqlAgentDirectOnlyCount = new[] { 0 };

                            // SQL Yedeklemelerini Ayıkla (.bak veya .zip)
                            if (sqlBackupNames.Count > 0)
                            {
                                RunOnUiThread(() =>
                                {
                                    progressWin?.SetStageState(1, "Working");
                                    if (progressWin != null)
                                    {
                                        progressWin.ViewModel.ActiveDetail = "SQL ve dosya yedekleri hazırlanıyor…";
                                    }
                                });
                                writeLog($"SQL yedeklemeleri hazırlanıyor ({sqlBackupNames.Count} adet)...");

                                if (sqlPipelineEnabled)
                                {
                                    writeLog(LocalizedMessageBox.L("SQL pipeline modu aktif (Maksimum: 2 yedekleme + 2 hedefe gönderim paralel)."));
                                }
                                else if (server.BackupDestination == BackupDestinationType.Server)
                                {
                                    writeLog(LocalizedMessageBox.L("SQL pipeline devre dışı (Server hedefinde tek klasör modu)."));
                                }

                                await Task.Delay(300, backupToken);
                                backupToken.ThrowIfCancellationRequested();

                                var sqlBackupService = new SqlBackupService();
                                // All SQL profiles in this run write into one SQL subfolder of the
                                // session. The pipeline deletes that folder after each successful
                                // upload.
                                var sqlBackupDir = Path.Combine(targetDirectory, "SQL");
                                Directory.CreateDirectory(sqlBackupDir);

                                SqlMirrorRestorePlan? mirrorPlan = null;
                                try
                                {
                                    // The mirror restore plan is built once for the whole run. A
                                    // null plan means ProcessSingleDatabaseAsync attempts no
                                    // restore. If building throws, SQL Mirror runs get a failed
                                    // Plan entry for each SQL profile, and the exception is
                                    // rethrown to the inner general catch, which ends the run as
                                    // failed.
                                    mirrorPlan = BuildSqlMirrorRestorePlan(server);
                                    if (mirrorPlan != null)
                                    {
                                        mirrorDiag("Plan.Built", FormatSqlMirrorRestorePlanForDiag(mirrorPlan));
                                    }
                                }
                                catch (Exception planEx)
                                {
                                    mirrorDiag("Plan.Error", $"{planEx.GetType().Name}: {planEx.Message}");
                                    if (server.BackupDestination == BackupDestinationType.SqlMirror)
                                    {
                                        foreach (var sqlBackupName in sqlBackupNames)
                                        {
                                            AppendSqlMirrorReport(new SqlMirrorReportEntry
                                            {
                                                CreatedAtUtc = DateTime.UtcNow,
                                                ServerName = server.Name,
                                                SqlBackupName = sqlBackupName,
                                                DatabaseName = "—",
                                                BackupType = "Plan",
                                                IsSuccess = false,
                                                Message = $"Mirror planı oluşturulamadı: {planEx.Message}",
                                                FullBackupPath = string.Empty,
                                                DifferentialBackupPath = string.Empty,
                                                DurationMs = 0
                                            }, schedulerTaskId);
                                        }
                                    }

                                    throw;
                                }

                                // Profiles run in list order. Each profile's failures are caught
                                // at the end of its iteration, so the next profile still runs.
                                for (var i = 0; i < sqlBackupNames.Count; i++)
                                {
                                    var sqlBackupName = sqlBackupNames[i];
                                    var sqlProgressIndex = i + 1;
                                    var sqlProgressTotal = sqlBackupNames.Count;
                                    // This check sits outside the per-profile try, so its throw
                                    // reaches the run's cancel handler. A cancellation raised
                                    // inside a profile is first caught by that profile's catch,
                                    // and then surfaces here on the next iteration.
                                    backupToken.ThrowIfCancellationRequested();

                                    try
                                    {
                                        RunOnUiThread(() =>
                                        {
                                            if (progressWin != null)
                                            {
                                                progressWin.ViewModel.ActiveDetail = $"SQL yedekleme ({sqlProgressIndex}/{sqlProgressTotal}): {sqlBackupName}";
                                            }
                                        });
                                        writeLog($"SQL yedekleme başlatıldı: {sqlBackupName}");
                                        writeLog(LocalizedMessageBox.L("  Not: Aynı anda yalnızca bir SQL yedek işlemi çalışır (MDF/.bak/script sıraya girer)."));

                                        // The profile lookup ignores case. A missing profile
                                        // counts one SQL error, plus a Config report entry for SQL
                                        // Mirror, and the loop moves on.
                                        var sqlBackupConfig = _config.SqlBackups.FirstOrDefault(s => string.Equals(s.Name, sqlBackupName, StringComparison.OrdinalIgnoreCase));
                                        if (sqlBackupConfig == null)
                                        {
                                            writeLog($"✗ SQL yedekleme yapılandırması bulunamadı: {sqlBackupName}");
                                            if (server.BackupDestination == BackupDestinationType.SqlMirror)
                                            {
                                                AppendSqlMirrorReport(new SqlMirrorReportEntry
                                                {
                                                    CreatedAtUtc = DateTime.UtcNow,
                                                    ServerName = server.Name,
                                                    SqlBackupName = sqlBackupName,
                                                    DatabaseName = "—",
                                                    BackupType = "Config",
                                                    IsSuccess = false,
                                                    Message = "SQL yedekleme yapılandırması bulunamadı (client_config).",
                                                    FullBackupPath = string.Empty,
                                                    DifferentialBackupPath = string.Empty,
                                                    DurationMs = 0
                                                }, schedulerTaskId);
                                            }
                                            sqlErrorCount++;
                                            continue;
                                        }

                                        // Expands the profile into its candidate database names.
                                        // An empty result is treated as a configuration error for
                                        // this profile.
                                        var resolvedList = await SqlBackupDatabaseNameResolver.ResolveCandidatesAsync(
                                                sqlBackupConfig,
                                                sqlBackupService,
                                                backupToken,
                                                false).ConfigureAwait(false);
                                        if (resolvedList.Count == 0)
                                        {
                                            writeLog($"✗ SQL yedekleme: veritabanı listesi boş — «{sqlBackupName}» için SQL yedekleme sayfasında en az bir veritabanı ekleyin veya bağlantı dizesinde Initial Catalog / Database belirtin.");
                                            if (server.BackupDestination == BackupDestinationType.SqlMirror)
                                            {
                                                AppendSqlMirrorReport(new SqlMirrorReportEntry
                                                {
                                                    CreatedAtUtc = DateTime.UtcNow,
                                                    ServerName = server.Name,
                                                    SqlBackupName = sqlBackupName,
                                                    DatabaseName = "—",
                                                    BackupType = "Config",
                                                    IsSuccess = false,
                                                    Message = "Veritabanı listesi boş; mirror restore çalıştırılamadı.",
                                                    FullBackupPath = string.Empty,
                                                    DifferentialBackupPath = string.Empty,
                                                    DurationMs = 0
                                                }, schedulerTaskId);
                                            }
                                            sqlErrorCount++;
                                            continue;
                                        }

                                        Dictionary<string, SqlSmartSelectionPlanItem>? smartPlanByDb = null;
                                        List<string> orderedRestoreNames = resolvedList.ToList();

                                        // In ChangedSinceLastBackup mode the planner decides for
                                        // each database. Skipped items are only logged, and the
                                        // remaining names keep the planner's order.
                                        if (sqlBackupConfig.DatabaseSelectionMode == SqlBackupSelectionMode.ChangedSinceLastBackup)
                                        {
                                            var planItems = await SqlBackupSmartSelectionPlanner
                                                .BuildPlanAsync(sqlBackupConfig, resolvedList, backupToken)
                                                .ConfigureAwait(false);
                                            smartPlanByDb = planItems.ToDictionary(
                                                p => p.DatabaseName,
                                                p => p,
                                                StringComparer.OrdinalIgnoreCase);
                                            orderedRestoreNames = planItems.Where(p => !p.Skip).Select(p => p.DatabaseName).ToList();
                                            foreach (var item in planItems.Where(p => p.Skip))
                                            {
                                                writeLog($"  ⏭ Akıllı seçim (atlandı): {item.DatabaseName} — {item.Reason}");
                                            }
                                        }

                                        if (orderedRestoreNames.Count == 0)
                                        {
                                            // An empty list after smart selection, when candidates
                                            // existed, means every database was unchanged; that
                                            // case is logged and not counted. An empty list in any
                                            // other case counts as an error. Either way the
                                            // profile's databases are not processed.
                                            if (sqlBackupConfig.DatabaseSelectionMode == SqlBackupSelectionMode.ChangedSinceLastBackup
                                                && resolvedList.Count > 0)
                                            {
                                                writeLog($"SQL «{sqlBackupName}»: Akıllı seçim — yedeklenecek veritabanı yok; {resolvedList.Count} adayın tamamı son yedekten sonra sys.objects değişimi olmadığı için atlandı.");
                                            }
                                            else
                                            {
                                                writeLog($"✗ SQL yedekleme: veritabanı listesi boş — «{sqlBackupName}» için SQL yedekleme sayfasında en az bir veritabanı ekleyin veya bağlantı dizesinde Initial Catalog / Database belirtin.");
                                                if (server.BackupDestination == BackupDestinationType.SqlMirror)
                                                {
                                                    AppendSqlMirrorReport(new SqlMirrorReportEntry
                                                    {
                                                        CreatedAtUtc = DateTime.UtcNow,
                                                        ServerName = server.Name,
                                                        SqlBackupName = sqlBackupName,
                                                        DatabaseName = "—",
                                                        BackupType = "Config",
                                                        IsSuccess = false,
                                                        Message = "Veritabanı listesi boş; mirror restore çalıştırılamadı.",
                                                        FullBackupPath = string.Empty,
                                                        DifferentialBackupPath = string.Empty,
                                                        DurationMs = 0
                                                    }, schedulerTaskId);
                                                }
                                                sqlErrorCount++;
                                            }

                                            continue;
                                        }

                                        if (isFullLog)
                                        {
                                            AppendSqlBackupProfileToLog(sqlBackupConfig, writeLog);
                                        }

                                        // forceSqlFull temporarily turns off
                                        // full-plus-differential on the shared profile object, so
                                        // every database gets a full backup. The finally below
                                        // restores the saved value before the next profile and
                                        // before SaveConfiguration at the end of the SQL section.
                                        var originalUseFullAndDiff = sqlBackupConfig.UseFullAndDifferential;
                                        if (forceSqlFull)
                                        {
                                            sqlBackupConfig.UseFullAndDifferential = false;
                                        }
                                        try
                                        {
                                        var sqlSetSuccessCount = 0;
                                        var sqlSetErrorCount = 0;
                                        var sqlSetSkipped = new[] { 0 };
                                        // backupSemaphore has a single slot, so only one database
                                        // backup runs at a time even though a task is started for
                                        // each database. uploadSemaphore allows two pipeline
                                        // uploads for FTP and one otherwise.
                                        var backupSemaphore = new SemaphoreSlim(1);
                                        var uploadSemaphore = new SemaphoreSlim(sqlPipelineEnabled ? 2 : 1);

                                        // Handles one database: backup, optional mirror restore,
                                        // optional pipeline upload, then classification of the
                                        // outcome. It holds backupSemaphore from the start through
                                        // any pipeline upload, so the next database's backup
                                        // begins only when this one, upload included, is finished.
                                        // Results are counted with Interlocked because several of
                                        // these tasks exist at once.
                                        async Task ProcessSingleDatabaseAsync(string databaseName)
                                        {
                                            // The wait happens before the try, so a cancel while
                                            // queued throws without reaching the finally's
                                            // Release.
                                            await backupSemaphore.WaitAsync(backupToken).ConfigureAwait(false);
                                            // Records whether the success branch has already
                                            // released the slot, so the finally does not release
                                            // it a second time.
                                            var lockReleased = false;
                                            try
                                            {
                                                backupToken.ThrowIfCancellationRequested();
                                            // Writes the backup output into the shared SQL folder
                                            // and returns a success flag with a message. Failures
                                            // are reported mainly through the message, which the
                                            // branches below classify by substring; thrown
                                            // exceptions go to the catch further down.
                                            var (isSuccess, message) = await sqlBackupService.BackupDatabaseAsync(sqlBackupConfig, databaseName, sqlBackupDir,
                                                writeLog, backupToken).ConfigureAwait(false);

                                            // A SQL Mirror run restores each new .bak onto the mirror server, as
                                            // BackupDatabaseAsync in ServersViewModel.SqlDatabaseBackup.cs does; a failed restore counts as a SQL error.
                                            if (isSuccess && mirrorPlan != null && !sqlBackupConfig.UseSqlScriptExport && !sqlBackupConfig.UseMdfBackup)
                                            {
                                                // The backup just taken is the database's newest recorded one.
                                                var dbState = sqlBackupConfig.DatabaseStates?.FirstOrDefault(s => string.Equals(s.DatabaseName, databaseName.Trim(), StringComparison.OrdinalIgnoreCase));
                                                // Decides which file to restore from the recorded
                                                // state. Differential is chosen only when both
                                                // timestamps exist and the differential one is
                                                // later; if either is null, the lifted comparison is
                                                // false and the type is Full. For example, a full at
                                                // 02:00 and a differential at 03:00 pick the
                                                // differential path. A missing path becomes an empty
                                                // string.
                                                var isDifferential = dbState?.LastDifferentialBackupUtc > dbState?.LastFullBackupUtc;
                                                var backupType = isDifferential ? "Differential" : "Full";
                                                var backupFile = (isDifferential ? dbState?.LastDifferentialBackupPath : dbState?.LastFullBackupPath) ?? string.Empty;
                                                mirrorDiag("Restore.Queue", $"sqlProfile={sqlBackupName} db={databaseName} type={backupType} file={Path.GetFileName(backupFile)}");
                                                // Captures a catalog snapshot of the source database
                                                // at the plan's freshness setting, and passes it on
                                                // to the restore helper.
                                                var sourceSnapshot = await SqlMirrorCatalogSnapshot.TryCaptureAsync(sqlBackupConfig, databaseName, backupToken, mirrorPlan.Target.DataFreshness).ConfigureAwait(false);
                                                // Restores onto the mirror with recovery handling.
                                                // Restore tail lines go to both the mirror
                                                // diagnostic log and the session log.
                                                var mirrorOutcome = await TrySqlMirrorRestoreWithRecoveryAsync(sqlBackupService, sqlBackupConfig, mirrorPlan, server, sqlBackupName, databaseName, sqlBackupDir, backupFile, backupType, backupToken,
                                                    s => { mirrorDiag("Restore.Tail", s); writeLog(s); }, writeLog, schedulerTaskId, sqlMirrorDiagRunShort ?? string.Empty, isFullLog, sourceSnapshot).ConfigureAwait(false);
                                                // A failed restore counts as an error for the
                                                // profile and for the run, and ends this database's
                                                // work. A non-blank user brief also becomes the
                                                // run's visible error and turns the window detail
                                                // red. The finally releases the backup slot.
                                                if (!mirrorOutcome.Success)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(mirrorOutcome.UserBrief))
                                                    {
                                                        lastUserVisibleBackupError = mirrorOutcome.UserBrief;
                                                        lastUserVisibleBackupHint = mirrorOutcome.UserHint;
                                                        lastTechnicalBackupError = mirrorOutcome.TechnicalDetail;
                                                        RunOnUiThread(() =>
                                                        {
                                                            if (progressWin != null)
                                                            {
                                                                progressWin.ViewModel.ActiveDetail = mirrorOutcome.UserBrief;
                                                                progressWin.ViewModel.SetActiveDetailBrush(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54)));
                                                            }
                                                        });
                                                    }
                                                    Interlocked.Increment(ref sqlSetErrorCount);
                                                    Interlocked.Increment(ref sqlErrorCount);
                                                    return;
                                                }
                                            }

                                            // Success is counted before any upload, so a database
                                            // whose pipeline upload fails still counts as a
                                            // successful backup. Upload failures are tallied
                                            // separately.
                                            if (isSuccess)
                                            {
                                                Interlocked.Increment(ref sqlSetSuccessCount);
                                                Interlocked.Increment(ref sqlSuccessCount);

                                                // FTP hedefinde SQL çıktıları yedekleme sürerken doğrudan gönderilir.
                                                if (sqlPipelineEnabled)
                                                {
                                                    try
                                                    {
                                                        // The upload slot is taken inside the outer try, so
                                                        // a cancel while waiting is caught by the catch
                                                        // below and counted as an upload error.
                                                        await uploadSemaphore.WaitAsync(backupToken).ConfigureAwait(false);
                                                        var uploadSucceeded = false;
                                                        try
                                                        {
                                                            // Uploads whatever the SQL folder holds at this
                                                            // moment. An empty or missing folder skips the
                                                            // upload without counting a success or a failure.
                                                            var sqlFiles = Directory.Exists(sqlBackupDir)
                                                                ? Directory.GetFiles(sqlBackupDir, "*").ToList()
                                                                : new List<string>();

                                                            if (sqlFiles.Count > 0)
                                                            {
                                                                writeLog($"  Hedefe gonderim hazirlaniyor: {databaseName} ({sqlFiles.Count} dosya)");
                                                                // The SQL folder is published as its own root, with
                                                                // no SQL skipping, no sent-path observer and no
                                                                // progress callbacks.
                                                                await PublishBackupToDestinationAsync(
                                                                    server,
                                                                    sqlBackupDir,
                                                                    writeLog,
                                                                    backupToken,
                                                                    false,
                                                                    null,
                                                                    null,
                                                                    null).ConfigureAwait(false);
                                                                uploadSucceeded = true;
                                                                Interlocked.Increment(ref sqlPipelineUploadSuccessCount);
                                                                writeLog($"  Hedefe gonderim tamamlandi ✓ ({databaseName})");
                                                            }
                                                        }
                                                        catch (Exception uploadEx)
                                                        {
                                                            Interlocked.Increment(ref sqlPipelineUploadErrorCount);
                                                            writeLog($"  ✗ SQL direct agent upload hatasi ({databaseName}): {DestinationPublishErrorText.UserBrief(uploadEx)}");
                                                            _logger?.Error(uploadEx, "SQL direct agent upload hatasi Database={Database}", databaseName);
                                                        }
                                                        finally
                                                        {
                                                            uploadSemaphore.Release();
                                                        }

                                                        // The folder is deleted only after a successful
                                                        // upload, so the next database's upload does not
                                                        // resend these files. A failed upload leaves them in
                                                        // place, and the upload error count then stops the
                                                        // final publish from skipping SQL on the pipeline's
                                                        // account.
                                                        if (uploadSucceeded)
                                                        {
                                                            try
                                                            {
                                                                if (Directory.Exists(sqlBackupDir))
                                                                {
                                                                    Directory.Delete(sqlBackupDir, true);
                                                                }
                                                            }
                                                            catch (Exception cleanupEx)
                                                            {
                                                                writeLog($"  ⚠ SQL staging klasoru temizlenemedi ({databaseName}): {cleanupEx.Message}");
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Interlocked.Increment(ref sqlPipelineUploadErrorCount);
                                                        writeLog($"  ✗ SQL direct upload hatasi ({databaseName}): {DestinationPublishErrorText.UserBrief(ex)}");
                                                        _logger?.Error(ex, "SQL direct pipeline upload hatası Database={Database}", databaseName);
                                                    }
                                                }
                                                    // Releases the backup slot as soon as the upload
                                                    // part is done and records that, so the finally
                                                    // skips its own release.
                                                    lockReleased = true;
                                                    backupSemaphore.Release();
                                                return;
                                            }
                                                else
                                                {
                                                // Failures are classified by substrings of the
                                                // returned message: two critical texts, an
                                                // empty-list skip, the differential elevation-denied
                                                // fragment, and the smart-selection skip texts
                                                // checked next. The matching depends on these exact
                                                // message texts.
                                                var isCriticalError = message != null && (
                                                    message.Contains("modified_extent_page_count tabanli artimli fark tespit edilemedi", StringComparison.OrdinalIgnoreCase) );
                                                var isEmptySkip = message != null && message.Contains("veritabani listesi bos, yedekleme atlandi", StringComparison.OrdinalIgnoreCase);
                                                var isDifferentialElevationDenied = message != null && message.Contains(
                                                    BackupClient.SqlBackup.SqlDifferentialPermissionHints.ElevationDeniedMessageFragment,
                                                    StringComparison.OrdinalIgnoreCase);
                                                var isCriticalException = message != null && message.Contains("artımlı analiz sırasında kritik hata oluştu", StringComparison.OrdinalIgnoreCase);

                                                // The exception thrown here is caught by this
                                                // method's general catch below. That catch counts
                                                // the error again at set level and in the run total,
                                                // records it as the visible error and logs it; the
                                                // other databases continue.
                                                if (isCriticalError || isCriticalException)
                                                {
                                                    Interlocked.Increment(ref sqlSetErrorCount);
                                                    writeLog($"SQL kritik hata tespit edildi, backup deseni durduruluyor: {databaseName}");
                                                    writeLog($"  ⚠ Kritik Hata: {message}");

                                                    // Backup'ı durdur - kritik hata nedeniyle devam edilmiyor
                                                    throw new InvalidOperationException($"Kritik SQL hatası nedeniyle backup durduruldu: {message}");
                                                }

                                                // Akıllı seçimde execute sırasında atlanılan DB: «Hatası» sayılmaz (restore şartında da hata sayılmaz)
                                                var isSmartSkippedNotSuccess = message != null
                                                                             && (message.StartsWith("Atlandı (Akıllı seçim", StringComparison.OrdinalIgnoreCase)
                                                                                 || message.Contains(
                                                                                     "diferansiyel dilimi"
                                                                                     + " değiştirilmemiş",
                                                                                     StringComparison.OrdinalIgnoreCase));

                                                // A database that smart selection skipped while
                                                // running counts as skipped, not failed: its message
                                                // starts with the smart-selection text or mentions
                                                // the unchanged differential slice, and that phrase
                                                // is built from two pieces that match as one. Skips
                                                // increment both the profile and the run skip
                                                // counters. Anything not matched above is a plain
                                                // error.
                                                if (isEmptySkip)
                                                {
                                                    Interlocked.Increment(ref sqlSetSkipped[0]);
                                                    Interlocked.Increment(ref sqlSkippedTotal[0]);
                                                    writeLog($"  SQL {databaseName} atlandı (veritabanı listesi boş).");
                                                }
                                                else if (isSmartSkippedNotSuccess)
                                                {
                                                    Interlocked.Increment(ref sqlSetSkipped[0]);
                                                    Interlocked.Increment(ref sqlSkippedTotal[0]);
                                                    writeLog($"  SQL {databaseName} atlandı (akıllı seçim) — hata olarak sayılmaz: {message}");
                                                }
                                                else
                                                {
                                                    Interlocked.Increment(ref sqlSetErrorCount);
                                                    Interlocked.Increment(ref sqlErrorCount);
                                                    if (!string.IsNullOrWhiteSpace(message))
                                                    {
                                                        // Only the part of the message before the
                                                        // technical-detail marker is logged. When no marker
                                                        // is present, the whole message is used.
                                                        var detailMarker = BackupClient.Core.Diagnostics.SqlBackupErrorText.TechnicalDetailMarker;
                                                        var idx = message.IndexOf(detailMarker, StringComparison.Ordinal);
                                                        // Teknik gövde log dosyasında kalır; panoda kısa özet gösterilir.
                                                        var shortMsg = idx >= 0 ? message[..idx].TrimEnd() : message;
                                                        // A summary longer than 200 characters is cut to 197
                                                        // characters plus "...". For example, a
                                                        // 250-character summary is logged as exactly 200
                                                        // characters.
                                                        if (shortMsg.Length > 200)
                                                        {
                                                            shortMsg = shortMsg[..197] + "...";
                                                        }

                                                        writeLog($"  SQL {databaseName} hatası: {shortMsg}");
                                                        // For elevation-denied differential errors, the
                                                        // operator hint lines are logged after the summary.
                                                        if (isDifferentialElevationDenied)
                                                        {
                                                            foreach (var hintLine in BackupClient.SqlBackup.SqlDifferentialPermissionHints.OperatorHintLines)
                                                            {
                                                                writeLog($"  → {hintLine}");
                                                            }
                                                        }
                                                    }
                                                }
                                                return;
                                            }
                                            }
                                            catch (OperationCanceledException)
                                            {
                                                // Cancellation is rethrown, so WhenAll faults with
                                                // it. The finally still releases the slot.
                                                throw;
                                            }
                                            catch (Exception ex)
                                            {
                                                // Unexpected exceptions are counted, and their
                                                // brief, hint and technical detail become the run's
                                                // visible error. A multi-line hint is logged line by
                                                // line.
                                                Interlocked.Increment(ref sqlSetErrorCount);
                                                Interlocked.Increment(ref sqlErrorCount);
                                                var brief = BackupClient.Core.Diagnostics.SqlBackupErrorText.UserBrief(ex, databaseName);
                                                var hint = BackupClient.Core.Diagnostics.SqlBackupErrorText.UserHint(ex);
                                                lastUserVisibleBackupError = brief;
                                                lastUserVisibleBackupHint = hint;
                                                lastTechnicalBackupError = BackupClient.Core.Diagnostics.SqlBackupErrorText.TechnicalDetail(ex);

                                                writeLog($"✗ {brief}");
                                                if (!string.IsNullOrWhiteSpace(hint))
                                                {
                                                    foreach (var hl in hint.Split('\n'))
                                                    {
                                                        writeLog($"  {hl}");
                                                    }
                                                }
                                                writeLog($"  (Teknik) {ex.Message}");
                                                if (ex.InnerException != null)
                                                {
                                                    writeLog($"  Iç hata: {ex.InnerException.Message}");
                                                }
                                                _logger?.Error(ex, "SQL yedekleme hatası: {BackupName}", databaseName);
                                            }
                                            finally
                                            {
                                                // Releases the slot unless the success branch
                                                // already did. This runs on every exit from the body
                                                // after the wait, including failed restores and
                                                // early returns.
                                                if (!lockReleased)
                                                    backupSemaphore.Release();
                                            }
                                        }

                                        // Paralel DB yedeği yok: aynı anda tek SqlBackupService (.bak/MDF/script) — aksi halde
                                        // SQL Server yedek oturumu ve temp/UNC kilitleri yarışır.
                                        await Task.WhenAll(
                                            orderedRestoreNames.Select(databaseName => ProcessSingleDatabaseAsync(databaseName)));

                                        // Per-profile summary. Any error gives a partial result
                                        // (when there are successes) or a failed one. Otherwise
                                        // the result is success, all skipped, or no result at all,
                                        // each with its own log line. For example, 3 successes and
                                        // 1 error log as partial with Başarılı=3 and Hatalı=1.
                                        if (sqlSetErrorCount > 0)
                                        {
                                            if (sqlSetSuccessCount > 0)
                                            {
                                                writeLog($"SQL yedekleme kısmi tamamlandı: {sqlBackupName} ⚠ (Başarılı={sqlSetSuccessCount}, Hatalı={sqlSetErrorCount})");
                                            }
                                            else
                                            {
                                                writeLog($"SQL yedekleme başarısız: {sqlBackupName} ✗ (Başarılı=0, Hatalı={sqlSetErrorCount})");
                                            }
                                        }
                                        else if (sqlSetSuccessCount > 0)
                                        {
                                            writeLog($"SQL yedekleme tamamlandı: {sqlBackupName} ✓ (Başarılı={sqlSetSuccessCount})");
                                        }
                                        else if (sqlSetSkipped[0] > 0)
                                        {
                                            writeLog($"SQL yedekleme: Tüm veritabanları atlandı ({sqlSetSkipped[0]} adet) — hata yok; yapılandırmayı kontrol edin.");
                                        }
                                        else
                                        {
                                            writeLog($"SQL yedekleme: Sonuç üretilmedi: {sqlBackupName} (Başarılı=0, Atlanan=0, Hatalı=0). Veritabanı listesini kontrol edin.");
                                        }
                                        }
                                        finally
                                        {
                                            // Restores the profile's full-plus-differential
                                            // setting after every outcome of this profile,
                                            // exceptions included.
                                            if (forceSqlFull)
                                            {
                                                sqlBackupConfig.UseFullAndDifferential = originalUseFullAndDiff;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Catches anything that escaped the profile's work,
                                        // including cancellation rethrown through WhenAll. It logs
                                        // a brief, a hint and the technical text, adds a failed
                                        // SQL report entry for SQL Mirror, and counts one more run
                                        // error before the loop continues.
                                        var brief = BackupClient.Core.Diagnostics.SqlBackupErrorText.UserBrief(ex, sqlBackupName);
                                        var hint = BackupClient.Core.Diagnostics.SqlBackupErrorText.UserHint(ex);
                                        lastUserVisibleBackupError = brief;
                                        lastUserVisibleBackupHint = hint;
                                        lastTechnicalBackupError = BackupClient.Core.Diagnostics.SqlBackupErrorText.TechnicalDetail(ex);

                                        writeLog($"✗ {brief}");
                                        if (!string.IsNullOrWhiteSpace(hint))
                                        {
                                            writeLog($"  → {hint}");
                                        }
                                        writeLog($"  (Teknik) {ex.Message}");
                                        _logger?.Error(ex, "SQL yedekleme hatası: {BackupName}", sqlBackupName);
                                        if (server.BackupDestination == BackupDestinationType.SqlMirror)
                                        {
                                            AppendSqlMirrorReport(new SqlMirrorReportEntry
                                            {
                                                CreatedAtUtc = DateTime.UtcNow,
                                                ServerName = server.Name,
                                                SqlBackupName = sqlBackupName,
                                                DatabaseName = "—",
                                                BackupType = "SQL",
                                                IsSuccess = false,
                                                Message = brief,
                                                FullBackupPath = string.Empty,
                                                DifferentialBackupPath = string.Empty,
                                                DurationMs = 0
                                            }, schedulerTaskId);
                                        }
                                        sqlErrorCount++;
                                    }
                                }

                                // Saves the configuration once, after all SQL profiles and after
                                // any forced-full override was restored, so the override itself is
                                // not persisted.
                                SaveConfiguration();

                                if (sqlPipelineEnabled)
                                {
                                    writeLog($"SQL pipeline gönderim sonuçları: Başarılı={sqlPipelineUploadSuccessCount}, Hatalı={sqlPipelineUploadErrorCount}");
                                }
                            }

                            // File sets. Each set is copied into Files\<set name> in the session
                            // folder, as an incremental copy against the previous session when
                            // possible, and is counted per source.
                            if (backupSetNames.Count > 0)
                            {
                                RunOnUiThread(() =>
                                {
                                    if (progressWin != null)
                                    {
                                        progressWin.ViewModel.ActiveDetail = "Dosyalar hazırlanıyor…";
                                    }
                                });
                                writeLog($"Dosya yedeklemeleri hazırlanıyor ({backupSetNames.Count} adet)...");
                                await Task.Delay(300, backupToken);
                                backupToken.ThrowIfCancellationRequested();

                                var filesBackupDir = Path.Combine(targetDirectory, "Files");
                                Directory.CreateDirectory(filesBackupDir);

                                foreach (var backupSetName in backupSetNames)
                                {
                                    backupToken.ThrowIfCancellationRequested();

                                    try
                                    {
                                        RunOnUiThread(() =>
                                        {
                                            if (progressWin != null)
                                            {
                                                progressWin.ViewModel.ActiveDetail = $"Dosya yedekleme: {backupSetName}";
                                            }
                                        });
                                        writeLog($"Dosya yedekleme başlatıldı: {backupSetName}");
                                        // Unlike the SQL profile lookup, this match is
                                        // case-sensitive. A missing set logs every known set name
                                        // and counts one set error.
                                        var backupSet = _config.BackupSets.FirstOrDefault(b => b.Name == backupSetName);
                                        if (backupSet == null)
                                        {
                                            writeLog($"✗ Yedekleme seti bulunamadı: {backupSetName}");
                                            writeLog($"  Mevcut BackupSet'ler: {string.Join(", ", _config.BackupSets.Select(b => b.Name))}");
                                            backupSetErrorCount++;
                                            continue;
                                        }

                                        // A set with no Sources falls back to SourcePaths. Only
                                        // when both are null or empty is it treated as an error.
                                        if (backupSet.Sources == null || backupSet.Sources.Count == 0)
                                        {
                                            if (backupSet.SourcePaths == null || backupSet.SourcePaths.Count == 0)
                                            {
                                                writeLog($"✗ Yedekleme seti kaynak klasörü/dosyası içermiyor: {backupSetName}");
                                                writeLog(LocalizedMessageBox.L("  BackupSet bulundu ama SourcePaths boş veya null"));
                                                writeLog(LocalizedMessageBox.L("  Lütfen BackupPage'den kaynak ekleyip 'Ayarları Kaydet' butonuna basın"));
                                                if (isFullLog)
                                                {
                                                    writeLog("  Tüm BackupSet'ler:");
                                                    foreach (var b in _config.BackupSets)
                                                    {
                                                        writeLog($"    - {b.Name}: {b.SourcePaths?.Count ?? 0} kaynak");
                                                    }
                                                }
                                                backupSetErrorCount++;
                                                continue;
                                            }
                                        }

                                        var setBackupDir = Path.Combine(filesBackupDir, backupSetName);
                                        Directory.CreateDirectory(setBackupDir);

                                        var copiedCount = 0;
                                        var skippedCount = 0;
                                        var sourceErrorCount = 0;
                                        // Per-item pause used only by the async workers. Sync mode
                                        // reads its own delay value.
                                        var copyYieldDelayMs = 0;
                                        // Exclude patterns default to an empty list. The
                                        // include-only list is used only when it has entries; null
                                        // means there is no include filter.
                                        var excludeList = backupSet.ExcludePatterns ?? new List<string>();
                                        var includeOnlyList = backupSet.IncludeOnlyExtensions is { Count: > 0 }
                                            ? backupSet.IncludeOnlyExtensions
                                            : null;
                                        // When the set moves sources into a sent subfolder after
                                        // FTP, that subfolder's normalized name is passed on, so
                                        // counting and copying leave it out.
                                        var skipSentChildDir = backupSet.MoveSuccessfulSourcesToSentSubfolderAfterFtp
                                            ? NormalizeSentSubfolderSegment(backupSet.SentSubfolderName)
                                            : null;
                                        var previousSetFilesRoot = previousFileBackupSessionRoot == null
                                            ? null
                                            : Path.Combine(previousFileBackupSessionRoot, "Files", backupSetName);
                                        // An incremental copy needs all four conditions: no forced
                                        // full copy, an Incremental set type, a previous session,
                                        // and that session's folder for this set existing on disk.
                                        // For example, a first run has no previous session and
                                        // takes a full copy even for an Incremental set.
                                        var incrementalFileBackup = !forceFullFileBackup
                                                                  && backupSet.Type == BackupType.Incremental
                                                                  && previousSetFilesRoot != null
                                                                  && Directory.Exists(previousSetFilesRoot);
                                        if (backupSet.Type == BackupType.Incremental)
                                        {
                                            if (forceFullFileBackup)
                                                writeLog(LocalizedMessageBox.L("  Manuel tercih: tam kaynak kopyası (artımlı baseline kullanılmıyor)."));
                                            else if (incrementalFileBackup)
                                                writeLog($"  Artımlı dosya yedek: önceki oturum '{previousSetFilesRoot ?? ""}' ile eşleştirilecek.");
                                            else
                                                writeLog(LocalizedMessageBox.L("  Artımlı seçili; uygun önceki oturum yok — kaynaklardan tam kopya alınacak."));
                                        }

                                        // Legacy SourcePaths are turned into source records. A
                                        // path starting with \\ becomes a network location and any
                                        // other a local disk source; IsDirectory reflects the path
                                        // as it is at this moment.
                                        var sourceFiles = backupSet.Sources != null && backupSet.Sources.Count > 0
                                            ? backupSet.Sources
                                            : (backupSet.SourcePaths ?? new List<string>())
                                                .Select(p => new BackupSourceConfig
                                                {
                                                    SourceType = p.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)
                                                        ? "NetworkLocation" : "LocalDisk",
                                                    Path = p,
                                                    IsDirectory = Directory.Exists(p)
                                                })
                                                .ToList();

                                        // Show source analysis
                                        RunOnUiThread(() =>
                                        {
                                            if (progressWin != null)
                                            {
                                                progressWin.ViewModel.ActiveDetail = LocalizedMessageBox.L("Kaynak dosyalar sayılıyor (büyük klasörlerde biraz sürebilir)...");
                                            }
                                        });
                                        writeLog(LocalizedMessageBox.L("Kaynak dosyalar sayılıyor (büyük klasörlerde biraz sürebilir)..."));

                                        // The expected file count, computed with the same filters,
                                        // becomes the progress total before copying starts. When
                                        // it is 0, the counters and the label are left unchanged.
                                        var filesSourceExpectedCount = EstimateFileBackupSourceFileCount(
                                            sourceFiles, excludeList, includeOnlyList, skipSentChildDir);
                                        if (filesSourceExpectedCount > 0)
                                        {
                                            if (ftpStagingToOriginal != null)
                                            {
                                                if (!string.IsNullOrWhiteSpace(skipSentChildDir))
                                                {
                                                    writeLog($"Kaynak hazırlığı: yaklaşık {filesSourceExpectedCount:N0} dosya (FTP öncesi; «{skipSentChildDir}» klasörü sayılmaz)...");
                                                }
                                                else
                                                {
                                                    writeLog($"Kaynak hazırlığı: yaklaşık {filesSourceExpectedCount:N0} dosya yerel oturuma kopyalanacak (FTP öncesi)...");
                                                }
                                            }
                                            else
                                            {
                                                writeLog($"Kaynak hazırlığı: yaklaşık {filesSourceExpectedCount:N0} dosya kopyalanacak...");
                                            }

                                            Volatile.Write(ref fileTransferTotal, filesSourceExpectedCount);
                                            Volatile.Write(ref fileTransferDone, 0);
                                            transferPhaseLabel = LocalizedMessageBox.L("Kaynak kopyalanıyor");
                                            reportTransferProgress(true);
                                        }

                                        // Ayara göre async/sync modu
                                        if (_config.UseAsyncBackup)
                                        {
                                            // ASENKRON MOD - Paralel kopyalama
                                            var maxParallel = GetEffectiveBackupParallelism(
                                                Math.Clamp(_config.MaxParallelUploads <= 0 ? 4 : _config.MaxParallelUploads, 1, 16),
                                                perfProfile);
                                            copyYieldDelayMs = GetCopyYieldDelayMs(perfProfile);

                                            // Parallelism: a MaxParallelUploads value of 0 or less
                                            // means 4, and the value is clamped to the range 1–16
                                            // before the performance profile adjusts it. For
                                            // example, 0 becomes 4 and 40 becomes 16.
                                            writeLog($"  Asenkron mod aktif (Paralel görev: {maxParallel})");

                                            var semaphore = new SemaphoreSlim(maxParallel);

                                            // Copies one source into the set folder and updates
                                            // the shared counters with Interlocked, since several
                                            // of these run at once. A folder counts as one copied
                                            // source however many files it holds; an FTP source
                                            // adds its downloaded item count.
                                            async Task copySourceItemAsync(BackupSourceConfig sourceFile)
                                            {
                                                try
                                                {
                                                    if (string.Equals(sourceFile.SourceType, "Ftp", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        writeLog($"  FTP kaynağı işleniyor: {sourceFile.Path}...");
                                                        // FTP sources are downloaded into the set folder
                                                        // with the same filters and baseline. A count of 0
                                                        // is treated as a skip, not a failure.
                                                        var ftpItemCount = await DownloadFtpSourceAsync(
                                                            sourceFile, setBackupDir, excludeList, includeOnlyList,
                                                            incrementalFileBackup, previousSetFilesRoot, backupSet.ChangeDetection,
                                                            writeLog, backupToken, null).ConfigureAwait(false);
                                                        if (ftpItemCount > 0)
                                                        {
                                                            Interlocked.Add(ref copiedCount, ftpItemCount);
                                                            Interlocked.Add(ref fileSourceCopiedCount, ftpItemCount);
                                                            writeLog($"  FTP kaynak tamamlandı: {sourceFile.Path} ✓ ({ftpItemCount} öğe)");
                                                        }
                                                        else
                                                        {
                                                            Interlocked.Increment(ref skippedCount);
                                                            Interlocked.Increment(ref fileSourceSkippedCount);
                                                            writeLog($"  ⚠ FTP kaynak indirilemedi/boş: {sourceFile.Path}");
                                                        }
                                                    }
                                                    else if (Directory.Exists(sourceFile.Path))
                                                    {
                                                        var dirInfo = new DirectoryInfo(sourceFile.Path);
                                                        var storageName = BackupFileIntegrity.SourceStorageName(sourceFile);
                                                        var destDir = Path.Combine(setBackupDir, storageName);
                                                        writeLog($"  Klasör kopyalanıyor: {dirInfo.Name}...");
                                                        // The previous session's folder with the same
                                                        // storage name becomes the baseline only when it
                                                        // exists. Otherwise the folder is copied without a
                                                        // baseline.
                                                        var baselineDir = incrementalFileBackup && previousSetFilesRoot != null
                                                                          && Directory.Exists(Path.Combine(previousSetFilesRoot, storageName))
                                                            ? Path.Combine(previousSetFilesRoot, storageName)
                                                            : null;
                                                        // CopyDirectory runs synchronously on this worker's
                                                        // thread. It receives the FTP staging map and
                                                        // onSourceFileStaged, which advances the done
                                                        // counter.
                                                        CopyDirectory(sourceFile.Path, destDir, excludeList, writeLog, incrementalFileBackup, baselineDir,
                                                            backupSet.ChangeDetection, includeOnlyList, skipSentChildDir, ftpStagingToOriginal, onSourceFileStaged);
                                                        if (copyYieldDelayMs > 0)
                                                        {
                                                            await Task.Delay(copyYieldDelayMs, backupToken).ConfigureAwait(false);
                                                        }

                                                        Interlocked.Increment(ref copiedCount);
                                                        Interlocked.Increment(ref fileSourceCopiedCount);
                                                        writeLog($"  Klasör kopyalandı: {dirInfo.Name} ✓");
                                                    }
                                                    else if (File.Exists(sourceFile.Path))
                                                    {
                                                        var fileInfo = new FileInfo(sourceFile.Path);
                                                        var storageName = BackupFileIntegrity.SourceStorageName(sourceFile);
                                                        var destFile = Path.Combine(setBackupDir, storageName, fileInfo.Name);
                                                        // A single-file source still goes through the
                                                        // exclude and include-only filters. An excluded file
                                                        // counts as a skip, not an error.
                                                        if (!PassesFileBackupExtensionFilters(fileInfo.Name, fileInfo.Extension, excludeList, includeOnlyList))
                                                        {
                                                            writeLog($"  Dosya hariç tutuldu: {fileInfo.Name}");
                                                            Interlocked.Increment(ref skippedCount);
                                                            Interlocked.Increment(ref fileSourceSkippedCount);
                                                            return;
                                                        }

                                                        writeLog($"  Dosya kopyalanıyor: {fileInfo.Name}...");
                                                        Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                                                        var baselineFile = incrementalFileBackup && previousSetFilesRoot != null
                                                            ? Path.Combine(previousSetFilesRoot, storageName, fileInfo.Name)
                                                            : null;
                                                        // When TryCopyFromBaselineIfUnchanged returns false,
                                                        // the file is copied from the source, overwriting
                                                        // any existing target.
                                                        if (!TryCopyFromBaselineIfUnchanged(sourceFile.Path, baselineFile, destFile, backupSet.ChangeDetection, writeLog))
                                                        {
                                                            File.Copy(sourceFile.Path, destFile, true);
                                                        }

                                                        // Records the staged path against its source for the
                                                        // FTP post-send move. The map is null for every
                                                        // destination other than FTP.
                                                        RegisterStagingOriginalPath(ftpStagingToOriginal, destFile, sourceFile.Path);
                                                        onSourceFileStaged();
                                                        if (copyYieldDelayMs > 0)
                                                        {
                                                            await Task.Delay(copyYieldDelayMs, backupToken).ConfigureAwait(false);
                                                        }

                                                        Interlocked.Increment(ref copiedCount);
                                                        Interlocked.Increment(ref fileSourceCopiedCount);
                                                        writeLog($"  Dosya kopyalandı: {fileInfo.Name} ✓");
                                                    }
                                                    else
                                                    {
                                                        // A path that is neither an FTP source, a folder nor
                                                        // a file counts as a skip and as a source error, and
                                                        // the source error marks the set as having errors.
                                                        Interlocked.Increment(ref skippedCount);
                                                        Interlocked.Increment(ref fileSourceSkippedCount);
                                                        Interlocked.Increment(ref sourceErrorCount);
                                                        writeLog($"  ✗ Kaynak bulunamadı: {sourceFile.Path}");
                                                    }
                                                }
                                                catch (OperationCanceledException)
                                                {
                                                    throw;
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Cancellation leaves the worker. Any other failure
                                                    // counts as a source error plus a skip, and the
                                                    // other sources continue.
                                                    Interlocked.Increment(ref sourceErrorCount);
                                                    Interlocked.Increment(ref skippedCount);
                                                    Interlocked.Increment(ref fileSourceSkippedCount);
                                                    writeLog($"  ✗ Kopyalama hatası ({Path.GetFileName(sourceFile.Path)}): {ex.Message}");
                                                    _logger?.Error(ex, "Dosya/klasör kopyalama hatası: {Source}", sourceFile.Path);
                                                }
                                            }

                                            // All worker tasks start at once, and each waits for a
                                            // semaphore slot, so at most maxParallel sources are
                                            // copied at the same time. A cancel during the wait
                                            // throws into WhenAll.
                                            await Task.WhenAll(sourceFiles.Select(async sourceFile =>
                                            {
                                                await semaphore.WaitAsync(backupToken).ConfigureAwait(false);
                                                try
                                                {
                                                    await copySourceItemAsync(sourceFile).ConfigureAwait(false);
                                                }
                                                finally
                                                {
                                                    semaphore.Release();
                                                }
                                            }));
                                        }
                                        else
                                        {
                                            // SYNC MOD - sıralı kopyalama, yield delay'ları ile (progress bar güncellemesi için)
                                            var syncYieldDelay = GetCopyYieldDelayMs(perfProfile);

                                            // Sync mode handles sources one after another with the
                                            // same rules as the async worker. Because nothing runs
                                            // in parallel here, plain increments are enough for
                                            // its counters.
                                            foreach (var sourceFile in sourceFiles)
                                            {
                                                backupToken.ThrowIfCancellationRequested();

                                                try
                                                {
                                                    if (string.Equals(sourceFile.SourceType, "Ftp", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        writeLog($"  FTP kaynağı işleniyor: {sourceFile.Path}...");
                                                        var ftpItemCount = await DownloadFtpSourceAsync(
                                                            sourceFile, setBackupDir, excludeList, includeOnlyList,
                                                            incrementalFileBackup, previousSetFilesRoot, backupSet.ChangeDetection,
                                                            writeLog, backupToken, null);
                                                        if (ftpItemCount > 0)
                                                        {
                                                            copiedCount += ftpItemCount;
                                                            fileSourceCopiedCount += ftpItemCount;
                                                            writeLog($"  FTP kaynak tamamlandı: {sourceFile.Path} ✓ ({ftpItemCount} öğe)");
                                                        }
                                                        else
                                                        {
                                                            skippedCount++;
                                                            fileSourceSkippedCount++;
                                                            writeLog($"  ⚠ FTP kaynak indirilemedi/boş: {sourceFile.Path}");
                                                        }
                                                    }
                                                    else if (Directory.Exists(sourceFile.Path))
                                                    {
                                                        var dirInfo = new DirectoryInfo(sourceFile.Path);
                                                        var destDir = Path.Combine(setBackupDir, BackupFileIntegrity.SourceStorageName(sourceFile));
                                                        writeLog($"  Klasör kopyalanıyor: {dirInfo.Name}...");
                                                        var baselineDir = incrementalFileBackup && previousSetFilesRoot != null
                                                                          && Directory.Exists(Path.Combine(previousSetFilesRoot, BackupFileIntegrity.SourceStorageName(sourceFile)))
                                                            ? Path.Combine(previousSetFilesRoot, BackupFileIntegrity.SourceStorageName(sourceFile))
                                                            : null;
                                                        CopyDirectory(sourceFile.Path, destDir, excludeList, writeLog, incrementalFileBackup, baselineDir,
                                                            backupSet.ChangeDetection, includeOnlyList, skipSentChildDir, ftpStagingToOriginal, onSourceFileStaged);

                                                        // Kritik: Async yield olmadan UI progress bar güncellenmiyor
                                                        if (syncYieldDelay > 0)
                                                        {
                                                            await Task.Delay(syncYieldDelay, backupToken);
                                                        }

                                                        copiedCount++;
                                                        fileSourceCopiedCount++;
                                                        writeLog($"  Klasör kopyalandı: {dirInfo.Name} ✓");
                                                    }
                                                    else if (File.Exists(sourceFile.Path))
                                                    {
                                                        var fileInfo = new FileInfo(sourceFile.Path);
                                                        var destFile = Path.Combine(setBackupDir, BackupFileIntegrity.SourceStorageName(sourceFile), fileInfo.Name);
                                                        if (!PassesFileBackupExtensionFilters(fileInfo.Name, fileInfo.Extension, excludeList, includeOnlyList))
                                                        {
                                                            writeLog($"  Dosya hariç tutuldu: {fileInfo.Name}");
                                                            skippedCount++;
                                                            fileSourceSkippedCount++;
                                                        }
                                                        else
                                                        {
                                                            writeLog($"  Dosya kopyalanıyor: {fileInfo.Name}...");
                                                            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                                                            var baselineFile = incrementalFileBackup && previousSetFilesRoot != null
                                                                ? Path.Combine(previousSetFilesRoot, BackupFileIntegrity.SourceStorageName(sourceFile), fileInfo.Name)
                                                                : null;
                                                            if (!TryCopyFromBaselineIfUnchanged(sourceFile.Path, baselineFile, destFile, backupSet.ChangeDetection, writeLog))
                                                            {
                                                                File.Copy(sourceFile.Path, destFile, true);
                                                            }

                                                            RegisterStagingOriginalPath(ftpStagingToOriginal, destFile, sourceFile.Path);
                                                            onSourceFileStaged();

                                                            if (syncYieldDelay > 0)
                                                            {
                                                                await Task.Delay(syncYieldDelay, backupToken);
                                                            }

                                                            copiedCount++;
                                                            fileSourceCopiedCount++;
                                                            writeLog($"  Dosya kopyalandı: {fileInfo.Name} ✓");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        skippedCount++;
                                                        fileSourceSkippedCount++;
                                                        Interlocked.Increment(ref sourceErrorCount);
                                                        writeLog($"  ✗ Kaynak bulunamadı: {sourceFile.Path}");
                                                    }
                                                }
                                                catch (OperationCanceledException)
                                                {
                                                    throw;
                                                }
                                                catch (Exception ex)
                                                {
                                                    Interlocked.Increment(ref sourceErrorCount);
                                                    skippedCount++;
                                                    fileSourceSkippedCount++;
                                                    var fileName = Path.GetFileName(sourceFile.Path);
                                                    writeLog($"  ✗ Kopyalama hatası ({fileName}): {ex.Message}");
                                                    _logger?.Error(ex, "Dosya/klasör kopyalama hatası: {Source}", sourceFile.Path);
                                                }
                                            }
                                        }
                                        // A set can count in both totals: any source error adds a
                                        // set error, and any copied source adds a set success. For
                                        // example, 2 copied folders and 1 missing path give one
                                        // success and one error.
                                        if (sourceErrorCount > 0)
                                            backupSetErrorCount++;

                                        if (copiedCount > 0)
                                        {
                                            writeLog($"Dosya yedekleme tamamlandı: {backupSetName} ✓ ({copiedCount} kaynak kopyalandı)");
                                            backupSetSuccessCount++;
                                            if (skippedCount > 0)
                                            {
                                                writeLog($"  ⚠ {skippedCount} kaynak atlandı");
                                            }
                                        }
                                        else
                                        {
                                            writeLog($"✗ Hiçbir kaynak kopyalanamadı: {backupSetName}");
                                            backupSetErrorCount++;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Failures outside the per-source handling, such as
                                        // creating the set folder, count one set error, and the
                                        // next set continues.
                                        writeLog($"✗ Dosya yedekleme hatası ({backupSetName}): {ex.Message}");
                                        _logger?.Error(ex, "Dosya yedekleme hatası: {BackupSetName}", backupSetName);
                                        backupSetErrorCount++;
                                    }
                                }

                                // After all sets, the actual number of staged files replaces the
                                // estimate when the two differ and the actual count is positive. A
                                // forced progress update then shows the corrected total.
                                if (backupSetNames.Count > 0)
                                {
                                    var filesStagingRoot = Path.Combine(targetDirectory, "Files");
                                    if (Directory.Exists(filesStagingRoot))
                                    {
                                        var stagedFileTotal = CountStagedSessionFiles(filesStagingRoot);
                                        if (stagedFileTotal > 0 && stagedFileTotal != Volatile.Read(ref fileTransferTotal))
                                        {
                                            Volatile.Write(ref fileTransferTotal, stagedFileTotal);
                                            writeLog(string.Format(
                                                LocalizedMessageBox.L("Kaynak hazırlığı: oturumda {0:N0} dosya hazır (ilerleme sayacı güncellendi)."),
                                                stagedFileTotal));
                                            reportTransferProgress(true);
                                        }
                                    }
                                }
                            }

                            var outlookErrorCount = 0;
                            if (outlookBackupNames.Count > 0)
                            {
                                RunOnUiThread(() =>
                                {
                                    if (progressWin != null)
                                    {
                                        progressWin.ViewModel.ActiveDetail = "Outlook yedeği hazırlanıyor…";
                                    }
                                });
                                writeLog($"Outlook yedeklemeleri hazırlanıyor ({outlookBackupNames.Count} adet)...");
                                await Task.Delay(200, backupToken);
                                backupToken.ThrowIfCancellationRequested();
                                var outlookBackupDir = Path.Combine(targetDirectory, "Outlook");
                                Directory.CreateDirectory(outlookBackupDir);

                                var outlookSuccessCount = 0;
                                // Only the configured Outlook jobs whose names were selected (any
                                // case) decide how Outlook is handled. Outlook is closed if any
                                // job asks for it, force-closed if any job asks for both closing
                                // and forcing, and reopened only if it was actually closed and
                                // some job asks for reopening.
                                var outlookJobs = (_config.OutlookBackups ?? new List<OutlookBackupConfig>())
                                    .Where(x => outlookBackupNames.Contains(x.Name, StringComparer.OrdinalIgnoreCase))
                                    .ToList();
                                var wasOutlookActive = outlookJobs.Any(x => x.CloseOutlookBeforeBackup);
                                var outlookWasForceClosed = outlookJobs.Any(x => x.CloseOutlookBeforeBackup && x.ForceCloseIfNeeded);
                                var shouldReopenOutlook = outlookJobs.Any(x => x.ReopenOutlookAfterBackup);
                                var didCloseOutlook = false;

                                if (wasOutlookActive)
                                {
                                    var closed = await TryCloseOutlookForBackupAsync(outlookWasForceClosed, writeLog, backupToken);
                                    didCloseOutlook = closed;

                                    // Outlook'un dosyaları tamamen serbest bırakması için kısa bir gecikme
                                    if (didCloseOutlook)
                                    {
                                        // Waits 1.5 seconds after a successful close before
                                        // copying starts.
                                        await Task.Delay(1500, backupToken);
                                    }
                                }

                                // Duplicate names, compared in any case, are processed once. The
                                // per-set lookup below matches case-sensitively, unlike the
                                // selection above.
                                foreach (var outlookName in outlookBackupNames.Distinct(StringComparer.OrdinalIgnoreCase))
                                {
                                    backupToken.ThrowIfCancellationRequested();

                                    try
                                    {
                                        var outlookBackup = (_config.OutlookBackups ?? new List<OutlookBackupConfig>()).FirstOrDefault(o => o.Name == outlookName);
                                        if (outlookBackup == null)
                                        {
                                            writeLog($"✗ Outlook yedekleme seti bulunamadı: {outlookName}");
                                            outlookErrorCount++;
                                            continue;
                                        }

                                        var sourceFiles = ResolveOutlookSourceFiles(outlookBackup);
                                        // A set that resolves to no files counts as an Outlook
                                        // error.
                                        if (sourceFiles.Count == 0)
                                        {
                                            writeLog($"⚠ Outlook setinde kopyalanacak dosya yok: {outlookName}");
                                            outlookErrorCount++;
                                            continue;
                                        }

                                        var safeOutlookName = SanitizeFileName(outlookName);
                                        var outlookSetDir = Path.Combine(outlookBackupDir, string.IsNullOrWhiteSpace(safeOutlookName) ? "OutlookSet" : safeOutlookName);
                                        Directory.CreateDirectory(outlookSetDir);

                                        var copiedFileCount = 0;
                                        foreach (var sourceFile in sourceFiles)
                                        {
                                            backupToken.ThrowIfCancellationRequested();
                                            try
                                            {
                                                var fileName = Path.GetFileName(sourceFile);
                                                var destinationPath = Path.Combine(outlookSetDir, fileName);
                                                // When the target already exists, the copy's name
                                                // gets the time to the millisecond and a three-digit
                                                // running count. For example, a second "mail.pst"
                                                // copied at index 1 becomes
                                                // "mail_<HHmmssfff>_001.pst".
                                                if (File.Exists(destinationPath))
                                                {
                                                    var baseName = Path.GetFileNameWithoutExtension(fileName);
                                                    var ext = Path.GetExtension(fileName);
                                                    destinationPath = Path.Combine(outlookSetDir, $"{baseName}_{DateTime.Now:HHmmssfff}_{copiedFileCount:000}{ext}");
                                                }
                                                // The helper copies with file sharing and retries,
                                                // and each retry is logged through writeLog.
                                                await OutlookDataFileCopyHelper
                                                    .CopyWithSharingAndRetryAsync(sourceFile, destinationPath, backupToken, logRetry: writeLog);
                                                copiedFileCount++;
                                            }
                                            catch (OperationCanceledException)
                                            {
                                                throw;
                                            }
                                            catch (Exception ex)
                                            {
                                                outlookErrorCount++;
                                                writeLog($"  ✗ Outlook dosyası kopyalanamadı: {sourceFile} ({ex.Message})");
                                            }
                                        }

                                        // A set succeeds when at least one file was copied, and
                                        // then records its target folder and the time as
                                        // dd/MM/yyyy HH:mm:ss text. Each file that failed has
                                        // already added its own error.
                                        if (copiedFileCount > 0)
                                        {
                                            outlookBackup.LastBackupTarget = outlookSetDir;
                                            outlookBackup.LastBackupAt = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                                            outlookSuccessCount++;
                                            writeLog($"✓ Outlook set tamamlandı: {outlookName} ({copiedFileCount} dosya)");
                                        }
                                        else
                                        {
                                            outlookErrorCount++;
                                            writeLog($"✗ Outlook set başarısız: {outlookName} (kopyalanan dosya yok)");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        outlookErrorCount++;
                                        writeLog($"✗ Outlook yedekleme hatası ({outlookName}): {ex.Message}");
                                    }
                                }

                                if (didCloseOutlook && shouldReopenOutlook)
                                {
                                    TryReopenOutlook(writeLog);
                                }

                                writeLog($"Outlook yedeklemeleri: Başarılı={outlookSuccessCount}, Hatalı={outlookErrorCount}");
                                // Saves the configuration again so the Outlook last-backup fields
                                // are persisted.
                                SaveConfiguration();
                            }

                            // The manifest is written into the session folder after all sources
                            // and before publishing, so it travels with the backup.
                            await BackupSnapshotManifest.WriteAsync(targetDirectory, backupToken);

                            var destinationPublishFailedCount = 0;
                            var deleteStagingAfterServerPublish = false;
                            // SQL can be left out of the final publish in two cases: the FTP
                            // pipeline uploaded without any upload error, or the direct-agent
                            // counter equals a positive SQL success count for a Server or FTP
                            // destination. The bitwise | evaluates both sides; for bools it gives
                            // the same result as ||.
                            var skipSqlFolderInFinalUpload =
                                sqlAgentDirectOnlyCount[0] > 0
                                && sqlAgentDirectOnlyCount[0] == sqlSuccessCount
                                && sqlSuccessCount > 0
                                && (server.BackupDestination == BackupDestinationType.Server
                                    || server.BackupDestination == BackupDestinationType.Ftp);
                            var skipSqlInFinalUpload = (sqlPipelineEnabled && sqlPipelineUploadErrorCount == 0)
                                                       | skipSqlFolderInFinalUpload;
                            if (sqlPipelineEnabled && sqlPipelineUploadErrorCount > 0)
                            {
                                writeLog("SQL pipeline gönderiminde hata olduğu için final hedef gönderim SQL dosyalarını tekrar deneyecek.");
                            }

                            if (skipSqlFolderInFinalUpload)
                            {
                                writeLog("Tüm SQL yedekleri ajan doğrudan yükleme ile tamamlandı; final gönderimde SQL klasörü atlanacak.");
                            }

                            // LocalDisk and SQL Mirror do not publish. Every other destination
                            // sends the whole session folder through
                            // PublishBackupToDestinationAsync.
                            if (server.BackupDestination is not (BackupDestinationType.LocalDisk or BackupDestinationType.SqlMirror))
                            {
                                publishBlockEntered = true;

                                try
                                {
                                    // Transfer compression applies only to the API server
                                    // destination. In that case the ZIP progress callback is used
                                    // instead of the per-file counter.
                                    var remoteCompression = server.UseTransferCompression && server.BackupDestination == BackupDestinationType.Server;
                                    Action<int, int, string>? zipProgress = null;
                                    if (autoShowProgressWindow && progressWin != null && remoteCompression)
                                    {
                                        zipProgress = UpdateZipProgress;
                                    }

                                    // Counts the files to be sent, leaving out SQL when it is
                                    // skipped, to set the per-file progress total when nothing is
                                    // compressed.
                                    var uploadFilesForProgress = CollectFilesForUpload(targetDirectory, skipSqlInFinalUpload);
                                    if (!remoteCompression && uploadFilesForProgress.Count > 0)
                                    {
                                        Volatile.Write(ref fileTransferTotal, uploadFilesForProgress.Count);
                                        Volatile.Write(ref fileTransferDone, 0);
                                        transferPhaseLabel = server.BackupDestination == BackupDestinationType.Ftp
                                            ? LocalizedMessageBox.L("FTP yükleme")
                                            : LocalizedMessageBox.L("Hedefe gönderim");
                                    }

                                    RunOnUiThread(() =>
                                    {
                                        progressWin?.SetStageState(2, "Working");
                                        UpdateOverallProgress(2);
                                        reportTransferProgress(true);
                                    });
                                    writeLog($"Hedefe gönderim başlatıldı: {GetBackupDestinationDisplayName(server.BackupDestination)}");
                                    if (server.BackupDestination == BackupDestinationType.Server
                                        && sqlBackupNames.Count > 0)
                                    {
                                        writeLog("Not: Sunucu depolamada .bak dosyaları genelde yükleme ağacında 'SQL' altında olur; 'Dosya/Genel' yolu dosya yedek setlerine aittir.");
                                    }

                                    Func<string, Task>? destinationSentPathObserver = null;
                                    if (server.BackupDestination == BackupDestinationType.Ftp)
                                    {
                                        var sessionRootLocal = targetDirectory;
                                        var sentPathMapLocal = ftpStagingToOriginal;

                                        // FTP observer. Each file reported as sent is mapped back
                                        // to its original source through the staging map. Only
                                        // files under this session folder that have a mapping are
                                        // relocated; every other path completes at once.
                                        destinationSentPathObserver = absoluteSentPath =>
                                        {
                                            if (string.IsNullOrWhiteSpace(absoluteSentPath)
                                                || !absoluteSentPath.StartsWith(sessionRootLocal, StringComparison.OrdinalIgnoreCase))
                                            {
                                                return Task.CompletedTask;
                                            }

                                            if (sentPathMapLocal == null
                                                || !sentPathMapLocal.TryGetValue(absoluteSentPath, out var originalSourcePath))
                                            {
                                                return Task.CompletedTask;
                                            }

                                            return PostFtpSentCompletionRelocateAsync(originalSourcePath, absoluteSentPath);
                                        };
                                    }

                                    Action<int, int>? destinationProgressTick = null;
                                    if (autoShowProgressWindow && progressWin != null)
                                    {
                                        // The publisher reports done and total, which replace the
                                        // shared counters before a throttled progress update.
                                        destinationProgressTick = (done, total) =>
                                        {
                                            Volatile.Write(ref fileTransferDone, done);
                                            Volatile.Write(ref fileTransferTotal, total);
                                            reportTransferProgress(false);
                                        };
                                    }

                                    await PublishBackupToDestinationAsync(
                                        server,
                                        targetDirectory,
                                        writeLog,
                                        backupToken,
                                        skipSqlInFinalUpload,
                                        destinationSentPathObserver,
                                        destinationProgressTick,
                                        zipProgress);
                                    writeLog("Hedefe gönderim tamamlandı ✓");
                                    if (_backupRunFtpSentMoveCounter != null && _backupRunFtpSentMoveCounter[0] > 0)
                                    {
                                        writeLog($"FTP sonrası kaynak taşıma: {_backupRunFtpSentMoveCounter[0]:N0} dosya.");
                                    }

                                    // Marks the staging folder for deletion only after a
                                    // successful publish to the API server. The deletion happens
                                    // further down, and only when the run had no errors.
                                    deleteStagingAfterServerPublish = server.BackupDestination == BackupDestinationType.Server;
                                }
                                catch (Exception ex)
                                {
                                    // A publish failure counts as one destination error. The brief
                                    // goes to the log, followed by the full exception text.
                                    destinationPublishFailedCount++;
                                    var brief = DestinationPublishErrorText.UserBrief(ex);
                                    writeLog($"✗ Hedefe gönderim hatası: {brief}");
                                    writeLog($"    Ayrıntı (tam istisna): {ex}");
                                    _logger?.Error(ex, "Hedefe gönderim hatası Destination={Destination} Endpoint={Endpoint}",
                                        server.BackupDestination, server.TargetEndpointSummary);
                                }
                            }

                            string? localFinalArchivePath = null;
                            // LocalDisk with compression packs the session folder into one archive
                            // in the base folder, named like the session folder, validates it, and
                            // then deletes the folder. A failure at any step keeps the folder and
                            // counts a destination error.
                            if (server.BackupDestination == BackupDestinationType.LocalDisk && server.UseTransferCompression)
                            {
                                try
                                {
                                    RunOnUiThread(() => progressWin?.SetStageState(2, "Working"));
                                    writeLog("Yerel hedef (sıkıştırma açık): Oturum klasörü tek bir ZIP dosyasına alınacak; işlem sonunda bu klasör silinir. Dosyalar yalnızca ZIP içinde kalır.");
                                    Action<int, int, string>? localZipProgress = UpdateZipProgressWithStage;

                                    var localZip = CreateArchiveFromDirectory(
                                        targetDirectory,
                                        backupBaseDir,
                                        $"{safeServerName}_{sessionTimestamp}",
                                        server.TransferCompressionFormat,
                                        writeLog,
                                        localZipProgress);
                                    ValidateLocalBackupArchive(localZip);
                                    if (Directory.Exists(targetDirectory))
                                    {
                                        Directory.Delete(targetDirectory, true);
                                    }

                                    localFinalArchivePath = localZip;
                                    writeLog($"✓ Yerel sıkıştırma tamam: {localZip}");
                                }
                                catch (Exception zipEx)
                                {
                                    destinationPublishFailedCount++;
                                    writeLog($"✗ Yerel sıkıştırma başarısız (oturum klasörü korundu): {zipEx.Message}");
                                    _logger?.Error(zipEx, "Yerel hedef sıkıştırma hatası");
                                }
                            }

                            // Skipped SQL databases and skipped file sources do not fail the run.
                            // SQL pipeline upload errors are not counted here either, because the
                            // final publish then includes SQL and its own failure would count.
                            var hasErrors = sqlErrorCount > 0 || backupSetErrorCount > 0 || outlookErrorCount > 0 || destinationPublishFailedCount > 0;

                            // Results are written to the view model properties before the
                            // completion UI update is queued.
                            LastServerBackupRunHadErrors = hasErrors;
                            LastBackupUserErrorSummary = lastUserVisibleBackupError;
                            LastBackupUserErrorHint = lastUserVisibleBackupHint;
                            backupInProgress = false;

                            RunOnUiThread(() =>
                            {
                                InvalidateAppCommands();
                                CommandManager.InvalidateRequerySuggested();

                                if (progressWin == null)
                                {
                                    return;
                                }

                                progressWin.ViewModel.ActiveDetail = hasErrors
                                    ? "⚠ Yedekleme işlemi uyarılar/hatalar ile tamamlandı!"
                                    : "✓ Tüm yedekleme işlemleri tamamlandı!";
                                progressWin.ViewModel.IsOverallIndeterminate = false;
                                progressWin.ViewModel.NotifyRuntimeElapsed();
                            });

                            // The error popup appears only for runs without a progress window, and
                            // only when an SQL failure left a user-visible brief. The hint is
                            // appended when one exists.
                            if (hasErrors && sqlErrorCount > 0 && !string.IsNullOrWhiteSpace(lastUserVisibleBackupError)
                                && !autoShowProgressWindow)
                            {
                                RunOnUiThread(() =>
                                {
                                    var user = lastUserVisibleBackupError;
                                    var hint = lastUserVisibleBackupHint;
                                    var body = string.IsNullOrWhiteSpace(hint) ? user : $"{user}\n\n{hint}";
                                    body += LocalizedMessageBox.L("backup.finish.popupNote");
                                    LocalizedMessageBox.Show(
                                        body,
                                        LocalizedMessageBox.L("backup.finish.popupTitle"),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                                });
                            }

                            writeLog("");
                            if (hasErrors)
                            {
                                writeLog("⚠ Yedekleme işlemi uyarılar/hatalar ile tamamlandı.");
                            }
                            else
                            {
                                writeLog("✓ Tüm yedekleme işlemleri başarıyla tamamlandı!");
                            }

                            // Two informational notes: one for SQL runs that had only skips and no
                            // successes, and one for SQL Mirror, where a skip means no new .bak
                            // and therefore no restore.
                            if (!hasErrors && sqlSkippedTotal[0] > 0 && sqlSuccessCount == 0 && sqlErrorCount == 0)
                            {
                                writeLog("Not: SQL tarafında yalnızca atlanan adımlar var (hata sayısı 0); ayrıntı yukarıdaki satırlarda.");
                            }

                            if (server.BackupDestination == BackupDestinationType.SqlMirror
                                && sqlSkippedTotal[0] > 0
                                && sqlErrorCount == 0)
                            {
                                writeLog("Not (SQL Mirror): Fark «atlandı» ise yeni .bak üretilmez; restore çalışmaz. Atlanma artık yalnızca minimum süre dolmadan ve SQL’de modified_extent_page_count=0 iken yapılır (veri değişmişse fark yine alınır). Sorun devam ederse tam yedek veya günlükte SqlDiffIntervalGate satırlarını kontrol edin.");
                            }

                            writeLog($"SQL sonuçları: Başarılı={sqlSuccessCount}, Hatalı={sqlErrorCount}, Atlanan={sqlSkippedTotal[0]}");
                            AppendSqlBackupTypeSummaryToLog(sqlBackupNames, writeLog);
                            writeLog($"Dosya seti sonuçları: Başarılı={backupSetSuccessCount}, Hatalı={backupSetErrorCount}");
                            writeLog($"Kaynak kopyalama sonuçları: Kopyalanan={fileSourceCopiedCount}, Atlanan={fileSourceSkippedCount}");
                            writeLog($"Hedefe gönderim hataları: {destinationPublishFailedCount}");
                            // For a local archive, the log names the file and its size in MB,
                            // computed as bytes / 1024 / 1024 with two decimals; for example
                            // 5,242,880 bytes show as 5.00 MB. If the size cannot be read, only
                            // the path is logged.
                            if (!string.IsNullOrWhiteSpace(localFinalArchivePath))
                            {
                                try
                                {
                                    var zipFi = new FileInfo(localFinalArchivePath);
                                    writeLog($"Nihai yedek (ZIP): {localFinalArchivePath}");
                                    writeLog($"ZIP boyutu: {zipFi.Length / 1024.0 / 1024.0:F2} MB");
                                }
                                catch
                                {
                                    writeLog($"Nihai yedek (ZIP): {localFinalArchivePath}");
                                }

                                writeLog("Not: Oturum klasörü ZIP'e alındıktan sonra silindi; Explorer'da gördüğünüz klasör yolu artık boş olabilir. Veriler ZIP dosyasındadır (ZIP içinde genelde oturum adı → SQL → …).");
                            }
                            else
                            {
                                writeLog($"Hedef klasör (oturum): {targetDirectory}");
                            }
                            writeLog($"Detay log dosyası: {sessionLogPath}");

                            // Pano için toplam yedek boyutu (best effort)
                            var sizeText = "—";
                            // Dashboard size: the archive's length when an archive exists,
                            // otherwise the sum of all files under the session folder; any error
                            // leaves "—". It is computed before the staging folder is deleted
                            // below.
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(localFinalArchivePath) && File.Exists(localFinalArchivePath))
                                {
                                    sizeText = FormatBytesHuman(new FileInfo(localFinalArchivePath).Length);
                                }
                                else if (Directory.Exists(targetDirectory))
                                {
                                    var di = new DirectoryInfo(targetDirectory);
                                    var bytes = di.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                                    sizeText = FormatBytesHuman(bytes);
                                }
                            }
                            catch
                            {
                                // ignore size errors
                            }

                            // Dashboard content summary: up to two SQL profile names plus a count
                            // of the rest, followed by the number of file sets attempted. For
                            // example, SQL names A, B, C and D with 3 file sets give "A, B +2 | 3
                            // dosya seti".
                            var backupContentSummary = string.Join(", ", sqlBackupNames.Take(2));
                            if (sqlBackupNames.Count > 2)
                            {
                                backupContentSummary += $" +{sqlBackupNames.Count - 2}";
                            }

                            if (backupSetSuccessCount + backupSetErrorCount > 0)
                            {
                                backupContentSummary = $"{backupContentSummary}{(backupContentSummary.Length > 0 ? " | " : "")}{backupSetSuccessCount + backupSetErrorCount} dosya seti";
                            }

                            // The FTP label uses the FtpConfig "host" entry when present,
                            // otherwise the server host.
                            var destinationLabel = server.BackupDestination switch
                            {
                                BackupDestinationType.LocalDisk => server.LocalDiskPath ?? "Yerel Disk",
                                BackupDestinationType.Server => $"Sunucu ({server.Host})",
                                BackupDestinationType.Ftp => $"FTP ({(server.FtpConfig?.TryGetValue("host", out var ftpHost) == true ? ftpHost : server.Host)})",
                                BackupDestinationType.SqlMirror => $"SQL Mirror ({server.Host})",
                                _ => server.BackupDestination.ToString()
                            };

                            // Short destination category for the dashboard. The four cloud types
                            // share one label.
                            var destinationKind = server.BackupDestination switch
                            {
                                BackupDestinationType.LocalDisk => "Yerel",
                                BackupDestinationType.Ftp => "FTP",
                                BackupDestinationType.Server => "Servis",
                                BackupDestinationType.GoogleDrive or BackupDestinationType.OneDrive or BackupDestinationType.Dropbox or BackupDestinationType.YandexDisk => "Cloud",
                                BackupDestinationType.SqlMirror => "SQL Mirror",
                                _ => server.BackupDestination.ToString()
                            };

                            DashboardViewModel.RecordExternalBackupResult(
                                server.Name,
                                !hasErrors,
                                sizeText,
                                string.IsNullOrWhiteSpace(sessionLogPath) ? null : Path.GetFullPath(sessionLogPath),
                                backupContentSummary,
                                destinationLabel,
                                destinationKind);

                            // Writes the scheduler record with the run's real error state, so
                            // later calls in the catch or finally blocks do nothing.
                            TryWriteSchedulerRunFinishedOnce(hasErrors);

                            // Deletes the local staging copy only after a successful API server
                            // publish in a run without any errors, so a run with any error keeps
                            // its files on disk.
                            if (deleteStagingAfterServerPublish && !hasErrors)
                            {
                                try
                                {
                                    if (Directory.Exists(targetDirectory))
                                    {
                                        Directory.Delete(targetDirectory, true);
                                        writeLog("Geçici yerel oturum klasörü temizlendi (sunucuya gönderim başarılı).");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    writeLog($"⚠ Geçici klasör temizlenemedi: {ex.Message}");
                                }
                            }

                            CloseBackupProgress();
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation from any awaited step or token check lands here. The
                            // run is marked failed for the scheduler and the dashboard, the global
                            // status entry named after the window title gets a cancel suffix, and
                            // all four stages are shown as stopped.
                            backupInProgress = false;
                            TryWriteSchedulerRunFinishedOnce(true);
                            writeLog("⚠ Yedekleme kullanıcı isteğiyle iptal edildi.");

                            RunOnUiThread(() =>
                            {
                                var tb = progressWin?.BackupTitle;
                                if (!string.IsNullOrEmpty(tb))
                                {
                                    _globalUiActivity.ReplaceMessageByName(tb, $"{tb} — {LocalizedMessageBox.L("backup.cancel.suffix")}", "AccentWarningBrush");
                                }

                                if (progressWin == null)
                                {
                                    return;
                                }

                                progressWin.ViewModel.AppendLog(LocalizedMessageBox.L("backup.cancel.uijournal"));
                                progressWin.ViewModel.ActiveDetail = LocalizedMessageBox.L("backup.cancel.uiDetail");
                                progressWin.ViewModel.FlowSubtitle = $"{LocalizedMessageBox.L("backup.cancel.prefix")} {progressWin.ViewModel.FlowSubtitle}";
                                progressWin.ViewModel.FinalizeStageState(0, "Stopped");
                                progressWin.ViewModel.FinalizeStageState(1, "Stopped");
                                progressWin.ViewModel.FinalizeStageState(2, "Stopped");
                                progressWin.ViewModel.FinalizeStageState(3, "Stopped");
                            });
                            CloseBackupProgress();
                            LastServerBackupRunHadErrors = true;

                            var cancelDestinationKind = server.BackupDestination switch
                            {
                                BackupDestinationType.LocalDisk => "Yerel",
                                BackupDestinationType.Ftp => "FTP",
                                BackupDestinationType.Server => "Servis",
                                BackupDestinationType.GoogleDrive or BackupDestinationType.OneDrive or BackupDestinationType.Dropbox or BackupDestinationType.YandexDisk => "Cloud",
                                _ => server.BackupDestination.ToString()
                            };

                            DashboardViewModel.RecordExternalBackupResult(
                                server.Name,
                                false,
                                "—",
                                string.IsNullOrWhiteSpace(sessionLogPath) ? null : Path.GetFullPath(sessionLogPath),
                                null,
                                null,
                                cancelDestinationKind);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure inside the inner try. The exception goes to the
                            // mirror diagnostic log when one exists, the window shows an error
                            // header with the brief and marks stage 2 as failed, and a failed
                            // result is recorded.
                            if (sqlMirrorDiagRunShort is not null)
                            {
                                SqlMirrorDiagnosticFileLog.WriteException(sqlMirrorDiagRunShort, "Run.BackupEx", ex, null);
                            }

                            backupInProgress = false;
                            TryWriteSchedulerRunFinishedOnce(true);

                            _logger?.Error(ex, "Yedekleme işlemi sırasında hata: {Message}", ex.Message);

                            RunOnUiThread(() =>
                            {
                                if (progressWin == null)
                                {
                                    return;
                                }

                                progressWin.ViewModel.HeaderPrimary = LocalizedMessageBox.L("backup.errDiag.headerTitle");
                                progressWin.ViewModel.ActiveDetail = LocalizedMessageBox.L("backup.errDiag.activeDetailLine");
                                progressWin.ViewModel.FlowSubtitle = $"Hata: {ExceptionUiBrief.Describe(ex)}";
                                progressWin.ViewModel.SetActiveDetailBrush(new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(239, 83, 80))); // Red
                                progressWin.ViewModel.FinalizeStageState(2, "Error");
                            });

                            writeLog("");
                            writeLog($"✗ HATA: {ExceptionUiBrief.Describe(ex)}");
                            if (ex.InnerException != null)
                            {
                                writeLog($"   Detay: {ExceptionUiBrief.Describe(ex.InnerException)}");
                            }

                            writeLog($"Detay log dosyası: {sessionLogPath}");
                            CloseBackupProgress();

                            LastServerBackupRunHadErrors = true;

                            var errorDestinationKind = server.BackupDestination switch
                            {
                                BackupDestinationType.LocalDisk => "Yerel",
                                BackupDestinationType.Ftp => "FTP",
                                BackupDestinationType.Server => "Servis",
                                BackupDestinationType.GoogleDrive or BackupDestinationType.OneDrive or BackupDestinationType.Dropbox or BackupDestinationType.YandexDisk => "Cloud",
                                _ => server.BackupDestination.ToString()
                            };

                            DashboardViewModel.RecordExternalBackupResult(
                                server.Name,
                                false,
                                "—",
                                string.IsNullOrWhiteSpace(sessionLogPath) ? null : Path.GetFullPath(sessionLogPath),
                                null,
                                null,
                                errorDestinationKind);
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the inner try. For non-mirror runs,
                        // stagingRootCleanupTarget is null.
                        SqlMirrorWorkingDirectoryCleanup.FinalizeAndDeletePrimary(stagingRootCleanupTarget);
                    }
                }
                finally
                {
                    // Disposes the scope returned by EnterPerformanceMode, whatever the outcome of
                    // the work.
                    osLowPriorityScope?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the inner try, such as creating the log folder, the
                // progress window set-up, the performance mode scope, or the cleanup finally
                // blocks. backupStartFailed makes the license release report an error.
                backupStartFailed = true;
                if (sqlMirrorDiagRunShort is not null)
                {
                    SqlMirrorDiagnosticFileLog.WriteException(sqlMirrorDiagRunShort, "Run.OuterCatch", ex, server.Name);
                }

                // Restore UI immediately so "Yedek Başlat" is never left disabled
                backupInProgress = false;
                TryWriteSchedulerRunFinishedOnce(true);
                var diagBrief = ExceptionUiBrief.Describe(ex);
                _logger?.Error(ex, "Manuel yedekleme başlatılırken hata: {Message}", diagBrief);
                var shownDetailedError = false;

                // If a progress window exists, it shows the error, marks the stages and enables OK
                // so the user closes it. A message box is shown instead only when updating the
                // window failed or there is no window, and the run is interactive.
                if (progressDialog is ServerBackupProgressWindow backupProgress)
                {
                    try
                    {
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            backupProgress.ViewModel.HeaderPrimary = LocalizedMessageBox.L("İşlem başlatılamadı");
                            backupProgress.ViewModel.ActiveDetail = $"Hata: {diagBrief}";
                            backupProgress.ViewModel.SetActiveDetailBrush(new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(239, 83, 80)));

                            backupProgress.ViewModel.AppendLog($"\n✗ KRİTİK HATA: {diagBrief}\n");
                            if (ex.InnerException != null)
                            {
                                backupProgress.ViewModel.AppendLog(
                                    $"   Detay: {ExceptionUiBrief.Describe(ex.InnerException)}\n");
                            }

                            backupProgress.ViewModel.IsOverallIndeterminate = false;
                            backupProgress.ViewModel.OverallProgress = 0;
                            backupProgress.ViewModel.FinalizeAllStages(true, false, false);

                            // Hata özeti görünür kalsın; kullanıcı pencereyi kendisi kapatır.
                            backupProgress.ViewModel.OkEnabled = true;

                            shownDetailedError = true;
                        });
                    }
                    catch (Exception updateEx)
                    {
                        _logger?.Warning(updateEx, "Yedekleme hata diyaloğu UI iş parçacığında gösterilemedi");
                    }
                }

                if (!shownDetailedError && autoShowProgressWindow)
                {
                    LocalizedMessageBox.Show(
                        $"Yedekleme başlatılırken hata oluştu:\n{diagBrief}",
                        "Hata",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                // Log error as well
                if (!string.IsNullOrWhiteSpace(sessionLogPath))
                {
                    // Appends the error straight to the session log file, creating its folder
                    // first, because writeLog is declared inside the try and is not in scope here.
                    try
                    {
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(sessionLogPath)!);
                        System.IO.File.AppendAllText(
                            sessionLogPath!,
                            $"{System.Environment.NewLine}[{DateTime.Now:HH:mm:ss}] ✗ KRİTİK HATA: {diagBrief}{System.Environment.NewLine}");
                    }
                    catch
                    {
                        // Ignore log errors
                    }
                }

                LastServerBackupRunHadErrors = true;

                // Yedekleme başlatılamadı — gerçek zamanlı fail satırı
                DashboardViewModel.RecordExternalBackupResult(
                        server.Name,
                        false,
                        "—",
                        string.IsNullOrWhiteSpace(sessionLogPath) ? null : Path.GetFullPath(sessionLogPath),
                        null,
                        null,
                        null);
            }
            finally
            {
                // The post-FTP move state is cleared after every run, so the next run starts
                // empty.
                _backupRunFtpSentMoveCounter = null;
                _postFtpSentMoveBySourceRoot.Clear();
                _postFtpSentCreatedDirs.Clear();
                mirrorDiag("Run.Finally",
                    $"mutexHeld={hasPerServerMutex} schedFinishPending={schedulerRunFinishPending} sessionLog={(sessionLogPath != null ? "yes" : "no")}");
                // The license is released before the mutex. The touch loop is stopped first, then
                // the reservation is released with CancellationToken.None so a cancelled run still
                // releases it. For example, a user cancel reports cancelledByUser=true with no
                // error flag, while a set-up failure reports an error.
                if (licenseReservationId != Guid.Empty)
                {
                    await DisposeLicensePeriodicTouchAsync(periodicLicenseTouchCts, periodicLicenseTouchTask);
                    periodicLicenseTouchCts = null;
                    periodicLicenseTouchTask = null;
                    var cancelledByUser = backupCts?.IsCancellationRequested == true;
                    var licenseErrFlag = backupStartFailed && !cancelledByUser;
                    var licenseErrTech = cancelledByUser ? "Yedekleme kullanıcı iptali ile sonlandı." : licenseErrFlag ? "Yedekleme hata veya kesinti ile bitti." : null;
                    try
                    {
                        await _licenseConcurrency.ReleaseAsync(licenseReservationId, licenseErrFlag, cancelledByUser, licenseErrTech, CancellationToken.None);
                    }
                    catch (Exception relEx)
                    {
                        _logger?.Debug(relEx, "Lisans eşzamanlılık release atlandı");
                    }
                }

                // The owner thread releases the mutex if it holds it. Dispose follows after that
                // thread has finished, to close the handle.
                try
                {
                    // Signal first, then Join: the owner thread releases the mutex and exits
                    // before the signal is disposed. When that thread never owned the mutex, it
                    // has already ended and Join returns at once.
                    mutexReleaseSignal?.Set();
                    mutexOwnerThread?.Join();
                    mutexReleaseSignal?.Dispose();
                }
                catch
                {
                    /* ignore */
                }

                try
                {
                    // Closes the mutex handle after the owner thread has finished, or disposes a
                    // mutex that was never acquired when no owner thread ran.
                    backupMutex?.Dispose();
                }
                catch
                {
                    /* ignore */
                }

                backupMutex = null;
                // Fallback scheduler record. A scheduled run that entered the try but never wrote
                // one, for example through the preflight or license-denied returns, is recorded as
                // having errors.
                if (schedulerRunFinishPending && !schedulerRunFinishWritten)
                {
                    TryWriteSchedulerRunFinishedOnce(true);
                }

                if (globalStatusPushed)
                {
                    _globalUiActivity.Pop("server-backup");
                }

                StopActiveBackupElapsedTicker();
                // Clears the active run marker so the next call's busy check passes.
                ActiveBackupServerName = null;

                if (!autoShowProgressWindow && progressDialog != null)
                {
                    try
                    {
                        var disp = Application.Current?.Dispatcher;
                        if (disp == null || disp.CheckAccess())
                        {
                            progressDialog.Close();
                        }
                        else
                        {
                            disp.Invoke(() => progressDialog.Close());
                        }
                    }
                    catch
                    {
                        /* ignore */
                    }
                }

                _activeServerBackupProgressWindow = null;

                // Clears the shared field only if it still holds this run's source, so a field
                // that already points to a different source is left alone.
                if (ReferenceEquals(_activeServerBackupCts, backupCts))
                {
                    _activeServerBackupCts = null;
                }

                try
                {
                    // Disposed last, after the license loop and the other token users have
                    // finished.
                    backupCts?.Dispose();
                }
                catch
                {
                    /* ignore */
                }
            }
        }
    }
}
