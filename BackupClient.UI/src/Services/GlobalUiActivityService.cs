namespace BackupClient.UI.Services;

/// <summary>
/// Uygulama genelinde çalışan işlerin (sunucu yedeği, eşitleme, geri yükleme, aktarım) listesi.
/// Sayfalar işe başlarken Push, bitince Pop çağırır; pano bu listeden durum ve sayaçları üretir.
/// </summary>
public sealed class GlobalUiActivityService
{
    private readonly object _sync = new();

    /// <summary>
    /// Entries in push order; a key stands at most once, a second Push for it replaces its text.
    /// </summary>
    private readonly List<Entry> _entries = new();

    private sealed class Entry
    {
        public required string Key { get; init; }
        public required string Message { get; set; }
        public required string BrushKey { get; set; }
    }

    /// <summary>Bir iş eklendiğinde, kaldırıldığında veya metni değiştiğinde; çağıranın iş parçacığında.</summary>
    public event EventHandler? Changed;

    public void Push(string key, string message, string brushKey)
    {
        lock (_sync)
        {
            var existing = _entries.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                _entries.Add(new Entry { Key = key, Message = message, BrushKey = brushKey });
            }
            else
            {
                existing.Message = message;
                existing.BrushKey = brushKey;
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Pop(string key)
    {
        int removed;
        lock (_sync)
        {
            removed = _entries.RemoveAll(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        if (removed > 0)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool ContainsKey(string key)
    {
        lock (_sync)
        {
            return _entries.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Metni <paramref name="currentMessage"/> olan işin metnini ve rengini değiştirir.</summary>
    public void ReplaceMessageByName(string currentMessage, string newMessage, string brushKey)
    {
        bool changed = false;
        lock (_sync)
        {
            foreach (var entry in _entries.Where(x => string.Equals(x.Message, currentMessage, StringComparison.Ordinal)))
            {
                entry.Message = newMessage;
                entry.BrushKey = brushKey;
                changed = true;
            }
        }

        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The newest job's text first and the one before it second; both are empty when nothing runs.
    /// </summary>
    public (string Primary, string Secondary) GetPrimaryDisplay()
    {
        lock (_sync)
        {
            var primary = _entries.Count > 0 ? _entries[^1].Message : string.Empty;
            var secondary = _entries.Count > 1 ? _entries[^2].Message : string.Empty;
            return (primary, secondary);
        }
    }

    public ActivitySnapshot GetSnapshot()
    {
        lock (_sync)
        {
            var items = _entries
                .Select(e => new ActivitySnapshot.ActivityItem(e.Key, e.Message, TypeOfKey(e.Key), e.BrushKey))
                .ToList();
            return new ActivitySnapshot(items);
        }
    }

    /// <summary>
    /// "server-backup" and other backup keys count as backup, "sync" as sync, upload and transfer
    /// keys as upload; "restore" and anything else keep their own name.
    /// </summary>
    private static string TypeOfKey(string key)
    {
        var k = (key ?? string.Empty).Trim().ToLowerInvariant();
        if (k.Contains("backup"))
            return "backup";
        if (k.Contains("sync"))
            return "sync";
        if (k.Contains("upload") || k.Contains("transfer"))
            return "upload";
        return k.Length == 0 ? "other" : k;
    }

    public sealed class ActivitySnapshot
    {
        public sealed record ActivityItem(string Key, string Name, string Type, string BrushKey);

        public ActivitySnapshot(IReadOnlyList<ActivityItem> activeItems)
        {
            ActiveItems = activeItems;
        }

        public IReadOnlyList<ActivityItem> ActiveItems { get; }

        public int ActiveJobCount => ActiveItems.Count;

        public int ActiveBackupJobCount => ActiveItems.Count(i => i.Type == "backup");

        public int ActiveSyncJobCount => ActiveItems.Count(i => i.Type == "sync");

        public int ActiveUploadJobCount => ActiveItems.Count(i => i.Type == "upload");

        public bool IsBackupRunning => ActiveBackupJobCount > 0;

        public bool IsSyncRunning => ActiveSyncJobCount > 0;

        public bool IsUploadRunning => ActiveUploadJobCount > 0;

        /// <summary>The newest job's text, or empty when nothing runs.</summary>
        public string CurrentOperationName => ActiveItems.Count > 0 ? ActiveItems[^1].Name : string.Empty;
    }
}
