/*
 * Runs an operation, then runs a recovery callback under its own timeout whether the operation
 * succeeded or failed. If recovery fails, that failure and any operation failure are thrown
 * together as an AggregateException. Otherwise the operation's own exception is rethrown, or its
 * result returned.
 */
using System.Runtime.ExceptionServices;

namespace BackupClient.SqlBackup;

public static class SqlRecoveryScope
{
    public static async Task<T> RunAsync<T>(
        Func<Task<T>> operation,
        Func<CancellationToken, Task> recovery,
        TimeSpan recoveryTimeout)
    {
        // The default value is never returned, because a failed operation always leads to a throw
        // below.
        var result = default(T)!;
        Exception? operationFailure = null;
        try { result = await operation().ConfigureAwait(false); }
        catch (Exception ex) { operationFailure = ex; }

        try
        {
            // This timeout token does not depend on any caller token, so recovery still gets its
            // full time after a cancelled operation.
            using var recoveryCts = new CancellationTokenSource(recoveryTimeout);
            await recovery(recoveryCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A recovery failure takes precedence; the operation's exception, if any, comes first
            // in the inner exceptions.
            throw new AggregateException(
                "SQL kaynağı önceki çalışma durumuna döndürülemedi. Yedekleme başarılı sayılmadı; SQL kurtarma günlüğü ve hizmet durumu kontrol edilmeli.",
                operationFailure is null ? [ex] : [operationFailure, ex]);
        }

        if (operationFailure is not null)
        {
            // Rethrows the operation's exception with its original stack trace, and only after
            // recovery succeeded.
            ExceptionDispatchInfo.Capture(operationFailure).Throw();
        }

        return result;
    }
}
