/*
 * Manages the SQL Mirror working folders: it writes and removes a lock file that marks a folder as
 * in use, deletes a backup's working folder when it finishes, and runs a failsafe sweep that
 * removes old session folders. The lock file holds the writer's process id, which lets the sweep
 * skip folders whose process is still running. FinalizeAndDeletePrimary removes the lock before
 * deleting the folder. RunFailsafeCleanup scans each Backups root, deleting folders that have the
 * session prefix, are more than 24 hours old and have no live lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Models;

namespace BackupClient.Core.SqlMirror;

/// <summary>
/// SQL Mirror working klasörü: çalışma kilidi, yedek sonu silme, open gate sonrası sızıntı temizliği,
/// başlangıç + günlük failsafe (24 saatten eski «SQL Mirror …» oturum klasörleri).
/// </summary>
public static class SqlMirrorWorkingDirectoryCleanup
{
    /// <summary>
    /// Written by WriteWorkingLock and read back by LockIndicatesActiveProcess.
    /// </summary>
    public const string WorkingLockFileName = "working.lock";

    /// <summary>Yedek oturumu klasör adı öneki (ör. SQL Mirror 2026-08-21_…).</summary>
    public const string SqlMirrorSessionFolderPrefix = "SQL Mirror ";

    /// <summary>
    /// Creates the folder if it is missing and overwrites any existing lock. The lock holds process
    /// id, round-trip UTC timestamp and machine name, separated by tabs.
    /// </summary>
    public static void WriteWorkingLock(string workingDir)
    {
        if (string.IsNullOrWhiteSpace(workingDir)) return;
        Directory.CreateDirectory(workingDir);
        var path = Path.Combine(workingDir, WorkingLockFileName);
        var line = $"{Environment.ProcessId}\t{DateTime.UtcNow:o}\t{Environment.MachineName}";
        File.WriteAllText(path, line);
    }

    /// <summary>
    /// Every exception is swallowed, so callers can use this on exit paths without extra handling.
    /// </summary>
    public static void TryRemoveWorkingLockSilently(string workingDir)
    {
        if (string.IsNullOrWhiteSpace(workingDir)) return;
        try
        {
            var path = Path.Combine(workingDir, WorkingLockFileName);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>Planlı temizlikte aktif iş tespiti: yalın PID veya <c>pid\ttimestamp\tmachine</c>.</summary>
    public static bool LockIndicatesActiveProcess(string workingDir)
    {
        try
        {
            var lockPath = Path.Combine(workingDir, WorkingLockFileName);
            if (!File.Exists(lockPath))
                return false;

            var raw = File.ReadAllText(lockPath).Trim();
            var first = raw.IndexOf('\t');
            // For "1234\t…\tHOST" the token is "1234". A lock with no tab is parsed whole as a
            // bare PID.
            var pidToken = first >= 0 ? raw[..first] : raw;
            // A non-numeric, zero or negative id counts as "no active process".
            if (!int.TryParse(pidToken, out var pid) || pid <= 0)
                return false;

            try
            {
                // An active lock means a process with this id is running on the local machine and
                // has not exited. The stored machine name is not read.
                using var p = Process.GetProcessById(pid);
                return !p.HasExited;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that id.
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        catch
        {
            // Failing to read the lock returns false, which leaves the folder open to deletion.
            return false;
        }
    }

    public static void TryDeleteDirectorySafe(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Trailing separators are trimmed so the path in the log and the path checked with
        // Directory.Exists look the same.
        var normalized = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Up to three tries. Attempts 0 and 1 pause 500 ms after a failure. A failure on attempt 2
        // logs a warning and stops. A missing folder ends the loop without a log entry.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (!Directory.Exists(normalized))
                    break;
                Directory.Delete(normalized, recursive: true);
                Log.Information("[Mirror.Cleanup] Deleted working directory: {Dir}", normalized);
            }
            catch (Exception ex)
            {
                if (attempt == 2)
                {
                    Log.Warning(ex, "[Mirror.Cleanup.Error] Failed to delete: {Dir}", normalized);
                    break;
                }

                Thread.Sleep(500);
                continue;
            }

            break;
        }
    }

    /// <summary>Yedek hattı çıkışında ana working klasöründen iz bırakan lock temizlenir; klasör işlem sonu silinir.</summary>
    public static void FinalizeAndDeletePrimary(string workingDir)
    {
        if (string.IsNullOrWhiteSpace(workingDir)) return;
        // The lock goes first, so even if the folder delete fails, no live-looking lock is left
        // behind.
        TryRemoveWorkingLockSilently(workingDir);
        TryDeleteDirectorySafe(workingDir);
    }

    /// <summary>İki olası kök üzerinde stale «SQL Mirror …» oturumlarını siler.</summary>
    public static void RunFailsafeCleanup()
    {
        // The case-insensitive set means the root is scanned once if both paths resolve to the
        // same folder.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        roots.Add(Path.Combine(JalriDexEnvironment.ProgramDataRoot(), "Backups"));
        roots.Add(Path.Combine(AbClientPaths.AppDataAbRoot(), "Backups"));

        foreach (var root in roots)
            RunFailsafeCleanupForRoot(root);
    }

    private static void RunFailsafeCleanupForRoot(string backupsRoot)
    {
        if (string.IsNullOrWhiteSpace(backupsRoot) || !Directory.Exists(backupsRoot))
            return;

        IEnumerable<string> dirs;
        try
        {
            dirs = Directory.EnumerateDirectories(backupsRoot);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Mirror.Cleanup.Error] Failsafe listelenemedi: {Root}", backupsRoot);
            return;
        }

        // One cutoff per root. At 12:00 UTC, only folders created before 12:00 UTC the previous
        // day qualify.
        var staleUtcCutoff = DateTime.UtcNow.AddHours(-24);

        foreach (var dir in dirs)
        {
            try
            {
                var name = Path.GetFileName(dir);
                if (string.IsNullOrWhiteSpace(name) ||
                    !name.StartsWith(SqlMirrorSessionFolderPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                DateTime createdUtc;
                try
                {
                    // Age is judged by creation time. A folder whose time cannot be read is
                    // skipped.
                    createdUtc = Directory.GetCreationTimeUtc(dir);
                }
                catch
                {
                    continue;
                }

                if (createdUtc >= staleUtcCutoff)
                    continue;

                if (LockIndicatesActiveProcess(dir))
                {
                    Log.Information(
                        "[Mirror.Cleanup.SkipActive] Skipped active job: {Dir}",
                        dir);
                    continue;
                }

                TryDeleteDirectorySafe(dir);
            }
            catch (Exception ex)
            {
                // A failure on one folder is logged at Debug level, and the loop moves on to the
                // rest.
                Log.Debug(ex, "[Mirror.Cleanup.Error] Failsafe klasör işlenemedi: {Dir}", dir);
            }
        }
    }
}
