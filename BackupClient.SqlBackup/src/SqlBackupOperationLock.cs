/*
 * Serializes SQL recovery operations across processes by holding an exclusive handle on a lock
 * file in the machine-wide common application data folder. Disposing the returned stream releases
 * the lock.
 */
using System.Security.AccessControl;
using BackupClient.Core;

namespace BackupClient.SqlBackup;

public static class SqlBackupOperationLock
{
    internal static string RecoveryDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalriDex", "SqlRecovery");

    public static async Task<IDisposable> AcquireAsync(CancellationToken ct = default)
    {
        EnsureRecoveryDirectory();
        var path = Path.Combine(RecoveryDirectory, "operations.lock");
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Only HResult low words 32 and 33 are retried, every 200 ms until cancelled; other IO
            // errors propagate.
            try
            {
                // The file stays on disk after release, because the lock is the open handle and
                // not the file's existence.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
            {
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }
    }

    internal static void EnsureRecoveryDirectory() => SqlRecoveryDirectorySecurity.Ensure(RecoveryDirectory);
}
