using System.Globalization;
using System.Threading;

namespace BackupClient.Core.Scheduling;

/// <summary>Ortak mutex bekleme dilimi + tanılama izi (Server ve FolderSync yedeği).</summary>
public static class SchedulerMutexWait
{
    /// <summary>
    /// Dilim dilim bekler; kilit alınamayan her dilim bitince trace dosyasına tek satırlık izi yazar.
    /// Worst-case bekleme: <paramref name="totalWait"/>; dilim sayısı: ceil(total/slice).
    /// </summary>
    public static bool WaitWithPeriodicTrace(
        Mutex mutex,
        TimeSpan totalWait,
        TimeSpan slice,
        string traceSource,
        string mtxName,
        string traceContext,
        Action<TimeSpan>? afterFailedSlice)
    {
        var startedUtc = DateTime.UtcNow;
        while ((DateTime.UtcNow - startedUtc) < totalWait)
        {
            var elapsed = DateTime.UtcNow - startedUtc;
            var remaining = totalWait - elapsed;
            // The last slice is cut to what is left, so the total wait never runs past totalWait.
            // For example, 10 min total in 3 min slices waits 3, 3, 3 and then 1.
            var step = remaining > slice ? slice : remaining;
            if (step <= TimeSpan.Zero)
                break;

            bool got;
            try
            {
                got = mutex.WaitOne(step);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means its previous owner exited while holding it. The wait
                // has still given this thread ownership, so the lock counts as acquired.
                got = true;
            }

            if (got)
                return true;

            var waited = DateTime.UtcNow - startedUtc;
            // This runs only after a slice that failed to get the lock. The argument is the total
            // time waited so far, not the slice length.
            afterFailedSlice?.Invoke(waited);
            SchedulerDiagnosticsLog.Append(
                traceSource,
                $"MUTEX_WAIT_STILL name={mtxName} {traceContext} waited≈{waited.TotalMinutes.ToString("F1", CultureInfo.InvariantCulture)}min " +
                $"max≈{totalWait.TotalMinutes.ToString("F0", CultureInfo.InvariantCulture)}m lastSlice≈{step.TotalMinutes.ToString("F0", CultureInfo.InvariantCulture)}m");
        }

        // Reached only when the whole budget has passed without getting the lock.
        return false;
    }
}
