namespace BackupClient.UI.Services;

/// <summary>
/// One server job (or one scope of it) downloaded for restore.
/// </summary>
public sealed record RestoreServiceJobCompleteMessage(string JobId, string SourceScheduleName, int FileCount, bool IsPerScopeCompletion)
{
    public string JobCompleteLogLine() => $"iş {JobId}: {FileCount} dosya indirildi";
}

/// <summary>
/// One scheduler configuration snapshot restored from the service (or the failure to do so).
/// </summary>
public sealed record RestoreScheduleConfigSnapshotMessage(string SnapshotId, string? RestoredPath, string? Error, bool CountsTowardProgressBar)
{
    public string LogLine() => Error == null
        ? $"Zamanlama yapılandırması geri yüklendi: {SnapshotId} -> {RestoredPath}"
        : $"Hata: zamanlama yapılandırması {SnapshotId} -> {Error}";
}
