namespace BackupClient.Core.Restore;

/// <summary>
/// Serializes SQL restore execution (download → stage → disk → RESTORE) so parallel scheduler jobs do not race.
/// A single process-wide semaphore coordinates all jobs.
/// </summary>
public static class SqlRestoreConcurrencyGate
{
    /// <summary>
    /// There is one permit for the whole process, so only one restore pipeline runs at a time;
    /// other processes are not coordinated.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Each successful WaitAsync must be matched by exactly one Release; if the wait is cancelled,
    /// nothing was acquired and Release must not be called.
    /// </summary>
    public static Task WaitAsync(CancellationToken cancellationToken = default) =>
        Gate.WaitAsync(cancellationToken);

    public static void Release()
    {
        try
        {
            Gate.Release();
        }
        catch (SemaphoreFullException)
        {
            // Defensive: should not happen with try/finally pairing.
        }
    }
}
