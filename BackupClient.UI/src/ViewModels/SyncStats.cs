namespace BackupClient.UI.ViewModels;

/// <summary>
/// Counters of one folder sync scan and the files it copied; only <see cref="SentFiles"/> is
/// merged into the sync cache after publishing succeeds.
/// </summary>
public sealed class SyncStats
{
    public int ScanTotalFound { get; set; }
    public int DateFilterSkipped { get; set; }
    public int PatternFilterSkipped { get; set; }
    public int TotalFiles { get; set; }
    public int ChangedFiles { get; set; }
    public long TransferredBytes { get; set; }
    public Dictionary<string, SyncCacheEntry> SentFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Size and last-write ticks a file had when it was last sent; stored as JSON in the sync cache.</summary>
public sealed record SyncCacheEntry(long Size, long LastWriteUtcTicks);
