using System.Runtime.CompilerServices;
using BackupClient.SqlBackup;
using BackupClient.UI.Services;
using BackupClient.UI.Views;
using Shared.Contracts.Models;

namespace BackupClient.UI.ViewModels;

/// <summary>
/// State one server backup run shares with the per-database and per-source workers in
/// ServersViewModel.SqlDatabaseBackup.cs. The workers reach it through a chain of fields:
/// setState → sqlRun → counters → log → session → owner → viewModel.
/// </summary>
public partial class ServersViewModel
{
    /// <summary>The server being backed up, the scheduler task id of a scheduled run, and the view model running it.</summary>
    private sealed class BackupRunOwnerState
    {
        public ServerConnection server = null!;
        public Guid? schedulerTaskId;
        public ServersViewModel viewModel = null!;
    }

    /// <summary>Session-wide results and diagnostics of the run.</summary>
    private sealed class BackupRunSessionState
    {
        public BackupRunOwnerState owner = null!;
        public Action<string, string> mirrorDiag = (_, _) => { };
        public string? sqlMirrorDiagRunShort;
        public string? lastSqlBackupType;
        public string? lastUserVisibleBackupError;
        public string? lastUserVisibleBackupHint;
        public string? lastTechnicalBackupError;
        public bool backupUiClosed;

        /// <summary>Runs the action on the UI thread (directly when there is no application, as in headless runs).</summary>
        internal void RunOnUiThread(Action action) => owner.viewModel.RunOnUiThread(action);
    }

    /// <summary>The run's log writer, cancellation token and progress window.</summary>
    private sealed class BackupRunLogState
    {
        public BackupRunSessionState session = null!;
        public CancellationToken backupToken;
        public Action<string> writeLog = _ => { };
        public bool isFullLog;
        public ServerBackupProgressWindow? progressWin;
        public Action<string>? restoreTailLog;
        private bool _backupStageEntered;

        /// <summary>Writes one line as given.</summary>
        internal void WriteLine(string line) => writeLog(line);

        /// <summary>Writes a localized line.</summary>
        internal void WriteLocalized(string line) => writeLog(LocalizedMessageBox.L(line));

        /// <summary>Writes a localized, formatted line.</summary>
        internal void WriteLocalizedFormat(string format, params object?[] args) => writeLog(string.Format(LocalizedMessageBox.L(format), args));

        /// <summary>Writes a technical (untranslated) formatted line.</summary>
        internal void WriteTechnicalFormat(string format, params object?[] args) => writeLog(string.Format(format, args));

        /// <summary>Marks the backup stage of the progress window as working, once per run.</summary>
        internal void EnterBackupStage()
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
        public BackupRunLogState log = null!;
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
        public BackupRunCounterState counters = null!;
        public SqlBackupService sqlBackupService = null!;
        public string sqlBackupDir = string.Empty;
        public SqlMirrorRestorePlan? mirrorPlan;
    }

    /// <summary>One SQL backup profile (set) of the run.</summary>
    private sealed class SqlBackupSetState
    {
        public SqlBackupRunState sqlRun = null!;
        public string sqlBackupName = string.Empty;
    }

    /// <summary>Per-set state of the database worker <see cref="SqlDatabaseBackupWorker.BackupDatabaseAsync"/>.</summary>
    private sealed partial class SqlDatabaseBackupWorker
    {
        public SqlBackupSetState setState = null!;
        public SqlBackupConfig sqlBackupConfig = null!;
        public Dictionary<string, SqlSmartSelectionPlanItem>? smartPlanByDb;
        public SemaphoreSlim backupSemaphore = null!;
        public SemaphoreSlim uploadSemaphore = null!;
        public int sqlSetSuccessCount;
        public int sqlSetErrorCount;
        public int[] sqlSetSkipped = { 0 };
    }

    /// <summary>Holds the run log for the file-set worker <see cref="FileBackupSetState"/>.</summary>
    private sealed class FileBackupRunLog
    {
        public BackupRunLogState log = null!;
    }

    private sealed partial class FileSourceCopyWorker
    {
        /// <summary>Copies one source of the set into the set folder and adds its result to the set counters.</summary>
        internal async Task CopySourceCoreAsync(BackupSourceConfig source)
        {
            var log = fileSet.runLog.log;
            var counters = new FileSourceCopyCounters();
            await log.session.owner.viewModel.CopyBackupSourceAsync(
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

    /// <summary>Async state machine of <see cref="FileSourceCopyWorker.CopySourceAsync"/>: awaits <see cref="FileSourceCopyWorker.CopySourceCoreAsync"/> for one source.</summary>
    private struct CopySourceStateMachine : IAsyncStateMachine
    {
        public int state;
        public AsyncTaskMethodBuilder builder;
        public FileSourceCopyWorker worker;
        public BackupSourceConfig source;
        private TaskAwaiter _awaiter;

        public void MoveNext()
        {
            try
            {
                if (state != 0)
                {
                    _awaiter = worker.CopySourceCoreAsync(source).GetAwaiter();
                    if (!_awaiter.IsCompleted)
                    {
                        state = 0;
                        builder.AwaitUnsafeOnCompleted(ref _awaiter, ref this);
                        return;
                    }
                }

                state = -1;
                _awaiter.GetResult();
            }
            catch (Exception ex)
            {
                state = -2;
                builder.SetException(ex);
                return;
            }

            state = -2;
            builder.SetResult();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
    }

    /// <summary>Endpoints gathered for a server's sibling pool and the primary connection they borrow name and certificate from.</summary>
    private struct SiblingPoolAccumulator
    {
        public List<ServerConnection> list;
        public ServerConnection primary;
    }
}
