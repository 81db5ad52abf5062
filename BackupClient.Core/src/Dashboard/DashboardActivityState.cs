namespace BackupClient.Core.Dashboard;

/// <summary>
/// One reading of what runs now: the live activity flags and counts, the queue the dashboard last
/// showed and the measured transfer rates (bytes per second).
/// </summary>
public sealed class DashboardActivityStateInput
{
    public bool IsBackupRunning { get; init; }
    public bool IsSyncRunning { get; init; }
    public bool IsUploadRunning { get; init; }
    public int ActiveBackupJobCount { get; init; }
    public int ActiveSyncJobCount { get; init; }
    public int ActiveUploadJobCount { get; init; }
    public int ManualQueueCount { get; init; }
    public double BackupTransferBytesPerSecond { get; init; }
    public double SyncTransferBytesPerSecond { get; init; }
}

/// <summary>The dashboard status text key, the job count for the queue tile and the combined rate.</summary>
public sealed class DashboardActivityStateResult
{
    public string StatusResourceKey { get; init; } = DashboardActivityStateCalculator.ReadyKey;
    public int ActiveJobCount { get; init; }
    public double CombinedTransferBytesPerSecond { get; init; }
}

/// <summary>
/// Turns the live activity reading into the dashboard status: ready when nothing runs, otherwise the
/// kind of work that runs (an upload that belongs to a running backup or sync counts as that work).
/// </summary>
public static class DashboardActivityStateCalculator
{
    public const string ReadyKey = "dashboard.status.ready";
    public const string BackupRunningKey = "dashboard.status.backupRunning";
    public const string SyncRunningKey = "dashboard.status.syncRunning";
    public const string UploadRunningKey = "dashboard.status.uploadRunning";
    public const string MultipleRunningKey = "dashboard.status.multipleRunning";

    public static DashboardActivityStateResult Compute(DashboardActivityStateInput input)
    {
        var backup = input.IsBackupRunning || input.ActiveBackupJobCount > 0;
        var sync = input.IsSyncRunning || input.ActiveSyncJobCount > 0;
        var upload = input.IsUploadRunning || input.ActiveUploadJobCount > 0;

        var key = backup && sync ? MultipleRunningKey
            : backup ? BackupRunningKey
            : sync ? SyncRunningKey
            : upload ? UploadRunningKey
            : ReadyKey;

        // Jobs the activity service reports; a manual run it does not report (the dashboard's own
        // all-servers backup) shows the queue the dashboard set for it, at least one. The queue is
        // never taken over the reported jobs, since it is the previous reading fed back.
        var reported = Math.Max(0, input.ActiveBackupJobCount)
                       + Math.Max(0, input.ActiveSyncJobCount)
                       + Math.Max(0, input.ActiveUploadJobCount);
        var count = reported > 0 ? reported
            : input.IsBackupRunning ? Math.Max(1, input.ManualQueueCount)
            : 0;

        return new DashboardActivityStateResult
        {
            StatusResourceKey = key,
            ActiveJobCount = count,
            CombinedTransferBytesPerSecond = Math.Max(0, input.BackupTransferBytesPerSecond)
                                             + Math.Max(0, input.SyncTransferBytesPerSecond)
        };
    }
}
