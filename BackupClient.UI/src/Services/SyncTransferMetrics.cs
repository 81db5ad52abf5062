using System.Collections.Concurrent;

namespace BackupClient.UI.Services;

/// <summary>
/// Live rate of folder sync copies: bytes recorded over the last few seconds, read by the
/// dashboard; the sync resets the window when it ends.
/// </summary>
public static class SyncTransferMetrics
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);
    private static readonly ConcurrentQueue<(DateTime AtUtc, long Bytes)> Samples = new();

    public static void RecordBytes(long bytes)
    {
        if (bytes <= 0)
            return;
        Samples.Enqueue((DateTime.UtcNow, bytes));
        Trim(DateTime.UtcNow);
    }

    /// <summary>Average over the window; 0 when nothing was copied in it.</summary>
    public static double GetBytesPerSecond()
    {
        var now = DateTime.UtcNow;
        Trim(now);
        var total = Samples.Sum(s => s.Bytes);
        return total / Window.TotalSeconds;
    }

    public static void ResetWindow() => Samples.Clear();

    private static void Trim(DateTime nowUtc)
    {
        while (Samples.TryPeek(out var head) && nowUtc - head.AtUtc > Window)
            Samples.TryDequeue(out _);
    }
}
