using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace JalriDex.UninstallForceCleanup;

/// <summary>
/// Forced ("nuclear") teardown used when the MSI uninstall did not finish cleanly or left a partial
/// install behind. Every step is best-effort: a failure is written to <see cref="UninstallForceCleanupOptions.Log"/>
/// and the next step still runs.
/// </summary>
public static class UninstallForceCleanup
{
    /// <summary>
    /// This name is also the case-insensitive match for installer registrations in IsOurProductName
    /// and the per-user folder name, so renaming it changes all three.
    /// </summary>
    private const string ProductFolderName = "JalriDex";
    /// <summary>
    /// A relative path opened under HKLM and HKCU, in both the 64-bit and 32-bit registry views.
    /// </summary>
    private const string InstallerRegistryKey = @"SOFTWARE\MimeVik\JalriDex";

    /// <summary>Current and legacy product folders under Program Files and ProgramData.</summary>
    private static readonly string[] ProductFolderNames = { ProductFolderName, "Backup", "BackupPlatform" };

    /// <summary>
    /// The first entry must stay the current data root, because
    /// AreNuclearCleanupMarkersStillPresent checks only the first entry.
    /// </summary>
    private static readonly string[] ProgramDataFolderNames = { ProductFolderName, "BackupPlatform" };

    /// <summary>SCM names of the product services, current and legacy.</summary>
    private static readonly string[] ServiceNames =
    {
        "JalriDexControlCenterService",
        "BackupPlatformControlCenterService",
        "BackupControlCenterService",
        "JalriDex Service",
        "JalriDexRemoteAgentService",
        "BackupPlatformRemoteAgentService",
    };

    /// <summary>Process names (without .exe) of the product executables, current and legacy.</summary>
    private static readonly string[] ProcessNames =
    {
        "JalriDex.ControlCenter",
        "Backup.ControlCenter",
        "BackupPlatform.ControlCenter",
        "BackupClient.Service",
        "JalriDex.RecoveryUpdater",
        "Backup.RecoveryUpdater",
        "BackupPlatform.RecoveryUpdater",
        "JalriDex.RemoteAgent.Service",
        "JALRIDEX_SQL_Client.Service",
        "Backup.RemoteAgent.Service",
        "SQLClient.Service",
        "JalriDex.RemoteAgent.Settings",
        "BackupPlatform.SQLClient.Settings",
        "JalriDex-RemoteAgent-Updater",
        "BackupPlatform-RemoteAgent-Updater",
    };

    /// <summary>Backup API (current and legacy), Remote Agent and Control Center coordinator ports.</summary>
    private static readonly int[] ProductPorts = { 6443, 6442, 5443, 5442, 26162, 26163 };

    /// <summary>Scheduled task name prefixes the Control Center registers.</summary>
    private static readonly string[] ScheduledTaskPrefixes = { "Backup-", "JalriDex-" };

    public static void Run(UninstallForceCleanupOptions options)
    {
        // options must not be null. Log may be null, in which case every message is dropped.
        var log = options.Log;
        Emit(log, "Zorunlu temizlik başladı.");

        // Services are stopped before processes are killed so the SCM does not restart them; msiexec
        // runs before files and registry are removed so it can still use its own records.
        Step(log, options.RemoveServices, "Servisler", () => RemoveServices(log));
        // Runs after services are gone, so a killed process is not started again by its service.
        Step(log, options.KillNamedProcesses, "Süreçler", () => KillNamedProcesses(log));
        // Runs after the named processes are killed, so this catches listeners on product ports
        // whatever their process name.
        Step(log, options.KillListenersOnPorts, "Port dinleyicileri", () => KillListenersOnPorts(log));
        Step(log, options.RemoveScheduledTasks, "Zamanlanmış görevler", () => RemoveScheduledTasks(log));
        Step(log, options.TryQuietMsiexecPerGuid, "msiexec", () => TryQuietMsiexecPerGuid(log));
        // Runs after msiexec, so the installer registrations are still in place while msiexec uses
        // them.
        Step(log, options.CleanupInstallerProductsCache, "Windows Installer önbelleği", () => CleanupInstallerProductsCache(log));
        Step(log, options.RemoveBackupPlatformRegistryTrees, "Kayıt defteri", () => RemoveRegistryTrees(log));
        // Folders are deleted only after services and processes are stopped, because running
        // executables keep their files locked.
        Step(log, options.RemoveInstallFolders, "Kurulum klasörleri", () =>
        {
            foreach (var dir in InstallFolders())
                DeleteDirectoryBestEffort(dir, log);
        });
        Step(log, options.PurgeProgramData, "ProgramData", () =>
        {
            foreach (var dir in ProgramDataFolders())
                DeleteDirectoryBestEffort(dir, log);
        });
        Step(log, options.PurgeUserProfileFolders, "Kullanıcı profili klasörleri", () =>
        {
            foreach (var dir in UserProfileFolders())
                DeleteDirectoryBestEffort(dir, log);
        });

        // Logged even when steps failed, because Step logs and swallows each step's exception.
        Emit(log, "Zorunlu temizlik tamamlandı.");
    }

    /// <summary>
    /// True while a product service is still registered, <c>%ProgramData%\JalriDex</c> still exists or a
    /// product executable is still on disk under Program Files.
    /// </summary>
    public static bool AreNuclearCleanupMarkersStillPresent()
    {
        // Any exception ends the check with false, even if some locations were not yet looked at.
        try
        {
            // Only the current data root counts; the legacy one is removed by the forced cleanup alone.
            if (ProgramDataFolders().Take(1).Any(Directory.Exists))
                return true;

            foreach (var dir in InstallFolders())
            {
                // Looks in each folder and in its Service subfolder. Example: 15 names × 2 places
                // × 6 folders is up to 180 File.Exists calls.
                if (ProductExecutableNames().Any(exe =>
                        File.Exists(Path.Combine(dir, exe))
                        || File.Exists(Path.Combine(dir, "Service", exe))))
                    return true;
            }

            foreach (var name in ServiceNames)
            {
                // Each query may block up to 15 s, so the six service names can cost up to 90 s.
                var r = RunTool("sc.exe", $"query \"{name}\"", 15000, null);
                // sc.exe missing (not Windows) means no service can be registered either.
                if (r == null)
                    break;
                // Only exit code 0 counts as registered. A nonzero code, and -1 on a timeout,
                // moves on to the next name.
                if (r.Value.ExitCode == 0)
                    return true;
            }
        }
        catch
        {
            // An unreadable location is not proof of leftovers.
        }

        return false;
    }

    private static IEnumerable<string> ProductExecutableNames() =>
        ProcessNames.Select(n => n + ".exe");

    /// <summary>
    /// A disabled step is still logged as skipped. An exception from the action is logged with the
    /// step name and never rethrown, so the later steps run.
    /// </summary>
    private static void Step(Action<string>? log, bool enabled, string name, Action action)
    {
        if (!enabled)
        {
            Emit(log, $"{name}: atlandı.");
            return;
        }

        try
        {
            action();
        }
        catch (Exception ex)
        {
            Emit(log, $"{name}: hata: {ex.Message}");
        }
    }

    private static void Emit(Action<string>? log, string message)
    {
        try
        {
            log?.Invoke(message);
        }
        catch
        {
            // A failing log callback must not stop the cleanup.
        }
    }

    private static void RemoveServices(Action<string>? log)
    {
        foreach (var name in ServiceNames)
        {
            var query = RunTool("sc.exe", $"query \"{name}\"", 15000, log);
            // Null means sc.exe could not start. No other name can be queried either, so the whole
            // step ends.
            if (query == null)
                return;
            // 1060: the service is not installed.
            if (query.Value.ExitCode != 0)
                continue;

            // The result of stop is ignored. The wait loop below decides when to go on.
            RunTool("sc.exe", $"stop \"{name}\"", 15000, log);
            // Wait up to ~20 s for STOPPED so delete does not leave the service marked for deletion
            // while it still runs.
            for (var i = 0; i < 20; i++)
            {
                // The loop ends when the tool cannot start, the service is gone, or the output
                // shows STOPPED. Each query can block up to 15 s itself, so ~20 s holds only when
                // sc.exe answers quickly.
                var state = RunTool("sc.exe", $"query \"{name}\"", 15000, log);
                if (state == null || state.Value.ExitCode != 0
                    || state.Value.Output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase))
                    break;
                System.Threading.Thread.Sleep(1000);
            }

            // Delete runs even if the wait ran out. A null result is logged as "?".
            var del = RunTool("sc.exe", $"delete \"{name}\"", 15000, log);
            Emit(log, $"Servis silindi mi ({name}): çıkış kodu {del?.ExitCode.ToString() ?? "?"}.");
        }
    }

    private static void KillNamedProcesses(Action<string>? log)
    {
        // The own PID is skipped so the cleanup cannot kill itself when it runs under one of these
        // names.
        var self = Environment.ProcessId;
        foreach (var name in ProcessNames)
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                // Every Process returned is disposed, including the skipped one.
                using (p)
                {
                    if (p.Id == self)
                        continue;
                    try
                    {
                        // The tree kill also ends child processes. The wait result is not checked,
                        // so the message follows after at most 10 s either way.
                        p.Kill(entireProcessTree: true);
                        p.WaitForExit(10000);
                        Emit(log, $"Süreç sonlandırıldı: {name} (PID {p.Id}).");
                    }
                    catch (Exception ex)
                    {
                        Emit(log, $"Süreç sonlandırılamadı: {name} (PID {p.Id}): {ex.Message}");
                    }
                }
            }
        }
    }

    private static void KillListenersOnPorts(Action<string>? log)
    {
        var r = RunTool("netstat.exe", "-ano -p tcp", 30000, log);
        if (r == null)
            return;

        var pids = new HashSet<int>();
        foreach (var line in r.Value.Output.Split('\n'))
        {
            // "TCP  0.0.0.0:6443  0.0.0.0:0  LISTENING  1234"; the state word is localized, so a
            // listener is recognised by its ":0" remote port instead.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // The null separator also treats the '\r' left by splitting on '\n' as whitespace, so
            // it does not stick to the PID.
            if (parts.Length < 5 || !parts[0].Equals("TCP", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!parts[2].EndsWith(":0", StringComparison.Ordinal))
                continue;
            var colon = parts[1].LastIndexOf(':');
            if (colon < 0 || !int.TryParse(parts[1][(colon + 1)..], out var port) || !ProductPorts.Contains(port))
                continue;
            // PID 0/4 are the idle and System (http.sys) processes; they are never killed.
            if (int.TryParse(parts[^1], out var pid) && pid > 4 && pid != Environment.ProcessId)
                pids.Add(pid);
        }

        foreach (var pid in pids)
        {
            try
            {
                // The PID may have exited or been reused since netstat ran. GetProcessById then
                // throws, and the failure is logged.
                using var p = Process.GetProcessById(pid);
                var name = p.ProcessName;
                p.Kill(entireProcessTree: true);
                p.WaitForExit(10000);
                Emit(log, $"Ürün portunu dinleyen süreç sonlandırıldı: {name} (PID {pid}).");
            }
            catch (Exception ex)
            {
                Emit(log, $"Port dinleyicisi sonlandırılamadı (PID {pid}): {ex.Message}");
            }
        }
    }

    private static void RemoveScheduledTasks(Action<string>? log)
    {
        // CSV without a header: each task line starts with the quoted full task name, such as
        // "\Folder\JalriDex-Sync".
        var r = RunTool("schtasks.exe", "/Query /FO CSV /NH", 60000, log);
        if (r == null)
            return;

        // The set collapses names repeated in the output, so each task is deleted once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in r.Value.Output.Split('\n'))
        {
            var t = line.Trim();
            if (!t.StartsWith('"'))
                continue;
            var end = t.IndexOf('"', 1);
            // Rejects an empty quoted name (end == 1) and a quote with no closing quote (end ==
            // -1).
            if (end <= 1)
                continue;
            var fullName = t[1..end];
            // Prefixes are matched on the leaf name. Example: "\Folder\JalriDex-Sync" gives
            // "JalriDex-Sync", which matches.
            var leaf = fullName[(fullName.LastIndexOf('\\') + 1)..];
            if (ScheduledTaskPrefixes.Any(pre => leaf.StartsWith(pre, StringComparison.OrdinalIgnoreCase)))
                names.Add(fullName);
        }

        foreach (var name in names)
        {
            var del = RunTool("schtasks.exe", $"/Delete /F /TN \"{name}\"", 15000, log);
            Emit(log, $"Zamanlanmış görev silindi mi ({name}): çıkış kodu {del?.ExitCode.ToString() ?? "?"}.");
        }
    }

    private static void TryQuietMsiexecPerGuid(Action<string>? log)
    {
        var codes = MsiProductCodeDiscovery.EnumerateAllProductCodeGuids();
        if (codes.Count == 0)
        {
            Emit(log, "msiexec: ürün kodu bulunamadı.");
            return;
        }

        // A full System32 path, so the system msiexec runs rather than one found by search.
        var msiexec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
        foreach (var code in codes)
        {
            // Allows 10 minutes per product code. /qn shows no UI and REBOOT=ReallySuppress keeps
            // msiexec from rebooting. A timeout is logged as exit code -1.
            var r = RunTool(msiexec, $"/x {code} /qn REBOOT=ReallySuppress", 600000, log);
            // Null means msiexec could not start, so the remaining codes are skipped.
            if (r == null)
                return;
            Emit(log, $"msiexec /x {code} /qn: çıkış kodu {r.Value.ExitCode}.");
        }
    }

    /// <summary>Windows Installer's per-machine and per-user product registrations of the product.</summary>
    public static void CleanupInstallerProductsCache(Action<string>? log)
    {
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            var packed = DeleteMatchingProducts(hklm, @"SOFTWARE\Classes\Installer\Products", log);
            // Features entries use the same packed product code names as Products, so the names
            // just deleted are removed here too.
            using (var features = hklm.OpenSubKey(@"SOFTWARE\Classes\Installer\Features", writable: true))
            {
                foreach (var p in packed)
                    features?.DeleteSubKeyTree(p, throwOnMissingSubKey: false);
            }

            // Here the product is matched by DisplayName under InstallProperties, not by
            // ProductName.
            using var userData = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            foreach (var sid in userData?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // The null-forgiving operator holds here: the loop runs only when userData has
                // subkeys, which requires userData to be non-null.
                using var products = userData!.OpenSubKey(sid + @"\Products", writable: true);
                foreach (var p in products?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var props = products!.OpenSubKey(p + @"\InstallProperties");
                    if (!IsOurProductName(props?.GetValue("DisplayName") as string))
                        continue;
                    products.DeleteSubKeyTree(p, throwOnMissingSubKey: false);
                    Emit(log, $"Installer UserData kaydı silindi: {sid}\\{p}");
                }
            }
        }

        // Only the hive of the user running the cleanup. Per-user registrations of other users are
        // not touched here.
        using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        DeleteMatchingProducts(hkcu, @"Software\Microsoft\Installer\Products", log);
    }

    private static List<string> DeleteMatchingProducts(RegistryKey root, string path, Action<string>? log)
    {
        var deleted = new List<string>();
        using var products = root.OpenSubKey(path, writable: true);
        if (products == null)
            return deleted;
        // GetSubKeyNames returns a snapshot, so deleting keys inside the loop does not disturb it.
        foreach (var p in products.GetSubKeyNames())
        {
            // The subkey is closed before its tree is deleted.
            using (var sk = products.OpenSubKey(p))
            {
                if (!IsOurProductName(sk?.GetValue("ProductName") as string))
                    continue;
            }

            products.DeleteSubKeyTree(p, throwOnMissingSubKey: false);
            deleted.Add(p);
            Emit(log, $"Installer ürün kaydı silindi: {path}\\{p}");
        }

        return deleted;
    }

    /// <summary>
    /// A case-insensitive substring match, so any product name containing "jalridex" qualifies.
    /// </summary>
    private static bool IsOurProductName(string? name) =>
        name != null && name.Contains(ProductFolderName, StringComparison.OrdinalIgnoreCase);

    private static void RemoveRegistryTrees(Action<string>? log)
    {
        // Four hive and view combinations. Where both views resolve to the same key, the second
        // pass finds nothing and is skipped.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                // Checked first so that an absent tree is not logged as deleted.
                using var existing = root.OpenSubKey(InstallerRegistryKey);
                if (existing == null)
                    continue;
                root.DeleteSubKeyTree(InstallerRegistryKey, throwOnMissingSubKey: false);
                Emit(log, $"Kayıt defteri ağacı silindi: {hive}\\{InstallerRegistryKey} ({view}).");
            }
            catch (Exception ex)
            {
                Emit(log, $"Kayıt defteri ağacı silinemedi: {hive}\\{InstallerRegistryKey} ({view}): {ex.Message}");
            }
        }
    }

    private static IEnumerable<string> InstallFolders()
    {
        // In a 32-bit process both folders can resolve to the same path. The repeat is harmless,
        // because a folder that is already gone returns early.
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var pf = Environment.GetFolderPath(folder);
            // An unknown special folder gives "", which would turn the names into relative paths.
            if (string.IsNullOrWhiteSpace(pf))
                continue;
            foreach (var name in ProductFolderNames)
                yield return Path.Combine(pf, name);
        }
    }

    private static IEnumerable<string> ProgramDataFolders()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // With no data root, no paths are yielded, and the marker check finds nothing there.
        if (string.IsNullOrWhiteSpace(common))
            yield break;
        foreach (var name in ProgramDataFolderNames)
            yield return Path.Combine(common, name);
    }

    /// <summary>Roaming, local and temp product folders of the current user and, on Windows, of every profile.</summary>
    private static IEnumerable<string> UserProfileFolders()
    {
        var dirs = new List<string>();
        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            var root = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(root))
                dirs.Add(Path.Combine(root, ProductFolderName));
        }

        // The temp folder of the current user only.
        dirs.Add(Path.Combine(Path.GetTempPath(), ProductFolderName));

        if (OperatingSystem.IsWindows())
        {
            // The users root is the parent of the current profile. Example: C:\Users\<name> gives
            // C:\Users.
            var usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (!string.IsNullOrEmpty(usersRoot) && Directory.Exists(usersRoot))
            {
                // Every subfolder is taken, including ones that are not profiles. Paths that do
                // not exist are skipped on delete. An access error while listing ends the whole
                // step through Step's catch.
                foreach (var profile in Directory.GetDirectories(usersRoot))
                {
                    dirs.Add(Path.Combine(profile, "AppData", "Roaming", ProductFolderName));
                    dirs.Add(Path.Combine(profile, "AppData", "Local", ProductFolderName));
                }
            }
        }

        // The current user's folders also come from the profile scan, so duplicates are removed
        // case-insensitively.
        return dirs.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Deletes what it can; locked files (e.g. the running uninstaller) are left and logged.</summary>
    private static void DeleteDirectoryBestEffort(string dir, Action<string>? log)
    {
        if (!Directory.Exists(dir))
            return;

        var failed = 0;
        // Enumeration is lazy. An access error while enumerating escapes the per-file catch and
        // ends the calling step.
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try
            {
                // The read-only attribute is cleared first, because File.Delete fails on read-only
                // files.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch
            {
                failed++;
            }
        }

        // Deepest folders first, so each is empty when it is removed.
        foreach (var sub in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories)
                     .OrderByDescending(d => d.Length))
        {
            try
            {
                // A child path is always longer than its parent. Example: dir\a\b is removed
                // before dir\a.
                Directory.Delete(sub, recursive: false);
            }
            catch
            {
                // not empty: holds a locked file
            }
        }

        try
        {
            // Not recursive, so a folder still holding a locked file fails here and is reported
            // with the count of files left.
            Directory.Delete(dir, recursive: false);
            Emit(log, $"Klasör silindi: {dir}");
        }
        catch (Exception ex)
        {
            Emit(log, $"Klasör tamamen silinemedi ({failed} dosya kaldı): {dir}: {ex.Message}");
        }
    }

    /// <summary>Runs a console tool and returns its exit code and output, or null when it cannot start.</summary>
    private static (int ExitCode, string Output)? RunTool(string fileName, string arguments, int timeoutMs, Action<string>? log)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Start failures, such as a missing executable, land in the catch below and return
            // null.
            using var p = Process.Start(psi);
            if (p == null)
            {
                Emit(log, $"{fileName} başlatılamadı.");
                return null;
            }

            // Both pipes are drained asynchronously before waiting, so a tool that fills one pipe
            // cannot stall the wait.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try
                {
                    p.Kill(entireProcessTree: true);
                }
                catch
                {
                    // ignore
                }

                Emit(log, $"{fileName} {arguments}: zaman aşımı.");
                // A timeout returns -1 rather than null, so callers treat it as a started tool
                // that failed.
                return (-1, "");
            }

            // Stdout is followed by stderr, so text searches such as STOPPED see both streams.
            return (p.ExitCode, stdout.Result + stderr.Result);
        }
        catch (Exception ex)
        {
            Emit(log, $"{fileName} başlatılamadı: {ex.Message}");
            return null;
        }
    }
}
