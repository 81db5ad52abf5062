using System.Runtime.CompilerServices;
using BackupClient.SqlBackup;
using BackupClient.UI.Services;
using BackupClient.UI.Views;
using Shared.Contracts.Models;

namespace BackupClient.UI.ViewModels;

/// <summary>
/// State one server backup run shares with the per-database and per-source workers of
/// ServersViewModel.SqlDatabaseBackup.cs (rm, rp, rq). The workers reach it through the short field names they use:
/// set (dqx) → SQL run (dqu) → counters (dqt) → log (dtl) → session (drn) → owner (dqi) → view model (dqg).
/// </summary>
public partial class ServersViewModel
{
    /// <summary>The server being backed up, the scheduler task id of a scheduled run, and the view model running it.</summary>
    private sealed class BackupRunOwnerState
    {
        public ServerConnection server = null!;
        public Guid? schedulerTaskId;
        public ServersViewModel dqg = null!;
    }

    /// <summary>Session-wide results and diagnostics of the run.</summary>
    private sealed class BackupRunSessionState
    {
        public BackupRunOwnerState dqi = null!;
        public Action<string, string> mirrorDiag = (_, _) => { };
        public string? sqlMirrorDiagRunShort;
        public string? lastSqlBackupType;
        public string? lastUserVisibleBackupError;
        public string? lastUserVisibleBackupHint;
        public string? lastTechnicalBackupError;
        public bool backupUiClosed;

        /// <summary>Runs the action on the UI thread (directly when there is no application, as in headless runs).</summary>
        internal void dqo(Action action) => dqi.dqg.RunOnUiThread(action);
    }

    /// <summary>The run's log writer, cancellation token and progress window.</summary>
    private sealed class BackupRunLogState
    {
        public BackupRunSessionState drn = null!;
        public CancellationToken backupToken;
        public Action<string> writeLog = _ => { };
        public bool isFullLog;
        public ServerBackupProgressWindow? progressWin;
        public Action<string>? dro;
        private bool _backupStageEntered;

        /// <summary>Writes one line as given.</summary>
        internal void dru(string line) => writeLog(line);

        /// <summary>Writes a localized line.</summary>
        internal void drv(string line) => writeLog(LocalizedMessageBox.L(line));

        /// <summary>Writes a localized, formatted line.</summary>
        internal void drw(string format, params object?[] args) => writeLog(string.Format(LocalizedMessageBox.L(format), args));

        /// <summary>Writes a technical (untranslated) formatted line.</summary>
        internal void dry(string format, params object?[] args) => writeLog(string.Format(format, args));

        /// <summary>Marks the backup stage of the progress window as working, once per run.</summary>
        internal void drr()
        {
            if (_backupStageEntered || progressWin == null)
            {
                return;
            }

            _backupStageEntered = true;
            progressWin.SetStageState(1, "Working");
        }
    }

    /// <summary>Run-wide SQL counters, shared by the parallel database tasks through Interlocked.</summary>
    private sealed class BackupRunCounterState
    {
        public BackupRunLogState dtl = null!;
        public string targetDirectory = string.Empty;
        public bool sqlPipelineEnabled;
        public int sqlSuccessCount;
        public int sqlErrorCount;
        public int[] sqlSkippedTotal = { 0 };
        public int[] sqlAgentDirectOnlyCount = { 0 };
        public int sqlPipelineUploadSuccessCount;
        public int sqlPipelineUploadErrorCount;
    }

    /// <summary>The SQL phase of a run: its service, session folder and optional mirror plan.</summary>
    private sealed class SqlBackupRunState
    {
        public BackupRunCounterState dqt = null!;
        public SqlBackupService sqlBackupService = null!;
        public string sqlBackupDir = string.Empty;
        public SqlMirrorRestorePlan? mirrorPlan;
    }

    /// <summary>One SQL backup profile (set) of the run.</summary>
    private sealed class SqlBackupSetState
    {
        public SqlBackupRunState dqu = null!;
        public string sqlBackupName = string.Empty;
    }

    /// <summary>Per-set state of the database worker <see cref="rm.BackupDatabaseAsync"/>.</summary>
    private sealed partial class rm
    {
        public SqlBackupSetState dqx = null!;
        public SqlBackupConfig sqlBackupConfig = null!;
        public Dictionary<string, SqlSmartSelectionPlanItem>? smartPlanByDb;
        public SemaphoreSlim backupSemaphore = null!;
        public SemaphoreSlim uploadSemaphore = null!;
        public int sqlSetSuccessCount;
        public int sqlSetErrorCount;
        public int[] sqlSetSkipped = { 0 };
    }

    /// <summary>Holds the run log for the file-set worker <see cref="rp"/>.</summary>
    private sealed class se
    {
        public BackupRunLogState dtl = null!;
    }

    private sealed partial class rq
    {
        /// <summary>Copies one source of the set into the set folder and adds its result to the set counters.</summary>
        internal async Task CopySourceAsync(BackupSourceConfig source)
        {
            var log = drg.drd.dtl;
            var counters = new FileSourceCopyCounters();
            await log.drn.dqi.dqg.CopyBackupSourceAsync(
                source,
                backupSet,
                setBackupDir,
                excludeList,
                includeOnlyList is { Count: > 0 } ? includeOnlyList : null,
                incrementalFileBackup,
                previousSetFilesRoot,
                log.writeLog,
                semaphore,
                log.backupToken,
                copyYieldDelayMs,
                counters,
                new FileSourceCopyCounters(),
                skipSentChildDir,
                null,
                () => { }).ConfigureAwait(false);
            Interlocked.Add(ref copiedCount, counters.CopiedCount);
            Interlocked.Add(ref skippedCount, counters.SkippedCount);
            Interlocked.Add(ref sourceErrorCount, counters.SourceErrorCount);
        }
    }

    /// <summary>Async state machine of <see cref="rq.drh"/>: awaits <see cref="rq.CopySourceAsync"/> for one source.</summary>
    private struct zg : IAsyncStateMachine
    {
        public int fej;
        public AsyncTaskMethodBuilder fek;
        public rq fel;
        public BackupSourceConfig source;
        private TaskAwaiter _awaiter;

        public void MoveNext()
        {
            try
            {
                if (fej != 0)
                {
                    _awaiter = fel.CopySourceAsync(source).GetAwaiter();
                    if (!_awaiter.IsCompleted)
                    {
                        fej = 0;
                        fek.AwaitUnsafeOnCompleted(ref _awaiter, ref this);
                        return;
                    }
                }

                fej = -1;
                _awaiter.GetResult();
            }
            catch (Exception ex)
            {
                fej = -2;
                fek.SetException(ex);
                return;
            }

            fej = -2;
            fek.SetResult();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine) => fek.SetStateMachine(stateMachine);
    }

    /// <summary>Endpoints gathered for a server's sibling pool and the primary connection they borrow name and certificate from.</summary>
    private struct SiblingPoolAccumulator
    {
        public List<ServerConnection> list;
        public ServerConnection primary;
    }
}
