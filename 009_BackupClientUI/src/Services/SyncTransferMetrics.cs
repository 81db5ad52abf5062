namespace BackupClient.UI.Services;

/// <summary>
/// Kayan pencere üzerinden eşitleme (klasör senkronu) kopyalama hızı, bayt/sn.
/// Son yazım yakın zamanda olmadıkça 0 döner; <see cref="BackupClient.Network.UploadTransferMetrics"/> ile aynı pencere kuralı.
/// </summary>
public static class SyncTransferMetrics
{
    private static readonly object Lock = new();
    private static DateTime _windowStartUtc = DateTime.UtcNow;
    private static long _windowBytes;

    public static void RecordBytes(long byteCount)
    {
        if (byteCount <= 0)
            return;

        lock (Lock)
        {
            var now = DateTime.UtcNow;
            if ((now - _windowStartUtc).TotalSeconds >= 1.0)
            {
                _windowStartUtc = now;
                _windowBytes = 0;
            }

            _windowBytes += byteCount;
        }
    }

    public static double GetBytesPerSecond()
    {
        lock (Lock)
        {
            var elapsed = (DateTime.UtcNow - _windowStartUtc).TotalSeconds;
            if (elapsed >= 2.0 || elapsed <= 0.02 || _windowBytes <= 0)
                return 0;
            return _windowBytes / elapsed;
        }
    }

    /// <summary>Eşitleme bitince eski hızın panoda kalmaması için.</summary>
    public static void ResetWindow()
    {
        lock (Lock)
        {
            _windowBytes = 0;
            _windowStartUtc = DateTime.UtcNow;
        }
    }
}
