using System;

namespace BackupClient.Network;

/// <summary>
/// Kayan pencere üzerinden yaklaşık yukarı aktarım hızı.
/// Son gönderim yakın zamanda olmadıkça 0 döner (kısa duraklamada “eski hız” takılmasını önler).
/// </summary>
public static class UploadTransferMetrics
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
            RollWindowIfNeeded();
            _windowBytes += byteCount;
        }
    }

    public static double GetKbps()
    {
        lock (Lock)
        {
            var elapsed = (DateTime.UtcNow - _windowStartUtc).TotalSeconds;
            // A window older than 2 s means nothing was sent recently, so 0 is shown instead of a
            // stale rate.
            if (elapsed >= 2.0)
                return 0;
            // Below 20 ms the divisor is too small: 4096 bytes over 10 ms would read as 400 KB/s.
            if (elapsed <= 0.02 || _windowBytes <= 0)
                return 0;
            return _windowBytes / 1024.0 / elapsed;
        }
    }

    private static void RollWindowIfNeeded()
    {
        var now = DateTime.UtcNow;
        // The window restarts only when bytes arrive. A read between 1 and 2 s averages the whole
        // window: 3072 bytes over 1.5 s gives 2 KB/s.
        if ((now - _windowStartUtc).TotalSeconds >= 1.0)
        {
            _windowStartUtc = now;
            _windowBytes = 0;
        }
    }

    /// <summary>Oturum başı / yanıltıcı kalıntıyı azaltmak için (isteğe bağlı).</summary>
    public static void ResetWindow()
    {
        lock (Lock)
        {
            _windowBytes = 0;
            _windowStartUtc = DateTime.UtcNow;
        }
    }
}
