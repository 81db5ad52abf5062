using System.Threading;

namespace BackupClient.Core.Restore;

/// <summary>Geri yükleme / bakım penceresi sırasında modal olmayan pencerelerin yedek/geri-yükle akışını kilitlemesi için.</summary>
public sealed class RestoreOperationUiState
{
    /// <summary>
    /// Nesting depth, so overlapping operations keep the lock until the last one leaves.
    /// </summary>
    private int _depth;

    public bool IsRestoring => Volatile.Read(ref _depth) > 0;

    public void Enter() => Interlocked.Increment(ref _depth);

    public void Exit()
    {
        // An extra Exit call is pulled back to zero so one unmatched call cannot leave the count
        // negative.
        if (Interlocked.Decrement(ref _depth) < 0)
            Interlocked.Exchange(ref _depth, 0);
    }
}
