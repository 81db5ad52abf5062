/*
 * Copies changed files from source folders into a local staging tree, then publishes that tree to
 * the destination named by the server connection. CopyDirectoryFlatIncremental walks a folder and
 * applies exclude, date and name-pattern filters. It copies only files whose size or last-write
 * ticks differ from a cache keyed by forward-slash relative path, and it accumulates counts and
 * sent entries in one shared SyncStats. PublishFolderSyncStagingAsync dispatches on the
 * destination type. It can go to the Nexus or cloud publishers, or to the backup API as an
 * uncompressed mirror rooted at a name derived from the first usable source. It can also go to
 * FTP, with an optional compatibility retry, or to a local disk copy that can delete files missing
 * from staging. CanRunWhenUpdateLockInactive checks a global update guard.
 */
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using BackupClient.UI.Helpers;
using BackupClient.BackupEngine;
using BackupClient.Security;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BackupClient.UI.Views;
using BackupClient.SqlBackup;
using Emoji.Wpf;
using FluentFTP;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    /// <summary>
    /// Recursive incremental copy. The cache, stats and filters are passed unchanged to every
    /// level, so the counts cover the whole tree. For example, with a cache entry "Docs/a.txt" of
    /// 100 bytes, a file that now has 120 bytes is copied, while one with an equal size and equal
    /// ticks is skipped.
    /// </summary>
    private static void CopyDirectoryFlatIncremental(
        string sourceDir,
        string destDir,
        List<string> excludeList,
        bool includeSubfolders,
        Dictionary<string, SyncCacheEntry> cache,
        string relativePrefix,
        SyncStats stats,
        Action<string>? logAction,
        DateTime? modifiedAfterUtc = null,
        IReadOnlyList<string>? namePatterns = null)
    {
        // The destination folder is created before any filtering, so source folders with no copied
        // files still appear in staging.
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            var info = new FileInfo(file);
            // Excluded files are dropped before any counter is touched, so they are absent from
            // every stat.
            if (MatchesFileBackupExclude(info.Name, info.Extension, excludeList)) continue;

            // ScanTotalFound counts files before the date and pattern filters, whereas TotalFiles
            // counts only the files that pass both.
            stats.ScanTotalFound++;

            var lwUtc = File.GetLastWriteTimeUtc(file);
            // The comparison is strict, so a file whose last write equals the cutoff is kept.
            if (modifiedAfterUtc.HasValue && lwUtc < modifiedAfterUtc.Value)
            {
                stats.DateFilterSkipped++;
                continue;
            }

            // A null or empty pattern list disables name filtering entirely.
            if (namePatterns is { Count: > 0 } nps
                && !FolderSyncScanFilters.FileNameMatchesAnyPattern(Path.GetFileName(file), nps))
            {
                stats.PatternFilterSkipped++;
                continue;
            }

            stats.TotalFiles++;
            // Keys always use '/', so prefix "Docs/Sub" and file "a.txt" give "Docs/Sub/a.txt";
            // this must match how the cache keys were built, or every file looks new.
            var rel = string.IsNullOrEmpty(relativePrefix) ? info.Name : relativePrefix + "/" + info.Name;

            // A file that is missing from the cache is always copied, and a change in either size
            // or last-write ticks also triggers a copy.
            bool needsCopy = !cache.TryGetValue(rel, out var prev)
                || prev.Size != info.Length
                || prev.LastWriteUtcTicks != info.LastWriteTimeUtc.Ticks;

            if (needsCopy)
            {
                var dest = Path.Combine(destDir, info.Name);
                CopyFileStreamingRecordingSyncTransferMetrics(file, dest);
                stats.ChangedFiles++;
                stats.TransferredBytes += info.Length;
                // The new size and ticks are stored in SentFiles under the same key, while the
                // cache passed in is left untouched here.
                stats.SentFiles[rel] = new SyncCacheEntry(info.Length, info.LastWriteTimeUtc.Ticks);
                // Logged size is in KB with one decimal, so 1536 bytes shows as "1.5 KB".
                logAction?.Invoke($"    ↑ {rel} ({info.Length / 1024.0:F1} KB)");
            }
        }

        // When this is false, only the top-level files are processed; the recursion below always
        // passes true.
        if (!includeSubfolders) return;
        foreach (var subDir in Directory.EnumerateDirectories(sourceDir))
        {
            var subName = Path.GetFileName(subDir);
            var destSub = Path.Combine(destDir, subName);
            var subRel = string.IsNullOrEmpty(relativePrefix) ? subName : relativePrefix + "/" + subName;
            CopyDirectoryFlatIncremental(subDir, destSub, excludeList, true, cache, subRel, stats, logAction, modifiedAfterUtc, namePatterns);
        }
    }

    /// <summary>
    /// Chooses how the finished staging tree leaves the machine. Google Drive and OneDrive report
    /// failure as false, which is turned into an IOException so the caller sees the sync as failed.
    /// Dropbox and unknown types throw NotSupportedException.
    /// </summary>
    private async Task PublishFolderSyncStagingAsync(
        ServerConnection server,
        string stagingRoot,
        FolderSyncJobConfig job,
        BackupSetConfig backupSet,
        SyncStats stats,
        Action<string>? logAction,
        CancellationToken ct)
    {
        switch (server.BackupDestination)
        {
            case BackupDestinationType.NexusStorage:
                await NexusBackupPublisher.PublishAsync(server, stagingRoot, skipSql: false, logAction, ct);
                break;
            case BackupDestinationType.Server:
                await UploadFolderSyncMirrorToBackupServerAsync(server, stagingRoot, backupSet, logAction, ct);
                break;
            case BackupDestinationType.Ftp:
                await UploadSyncStagingToFtpAsync(server, stagingRoot, logAction, ct);
                break;
            case BackupDestinationType.GoogleDrive:
                if (!await TryUploadToGoogleDriveApiAsync(server, stagingRoot, logAction, ct))
                    throw new IOException("Google Drive eşitleme yüklemesi tamamlanamadı; yerel oturum korundu.");
                break;
            case BackupDestinationType.OneDrive:
                if (!await TryUploadToOneDriveApiAsync(server, stagingRoot, logAction, ct))
                    throw new IOException("OneDrive eşitleme yüklemesi tamamlanamadı; yerel oturum korundu.");
                break;
            case BackupDestinationType.LocalDisk:
                // A null LocalDiskPath falls back to a Backup folder under the user's Documents.
                var diskRoot = server.LocalDiskPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Backup");
                // Each job gets its own folder, <root>\BackupSync\<sanitized job name>.
                var targetDir = Path.Combine(diskRoot, "BackupSync", SanitizeFolderSyncSegment(job.Name));
                Directory.CreateDirectory(targetDir);
                logAction?.Invoke(string.Format(LocalizedMessageBox.L("    Yerel hedef eşitleme klasörü: {0}"), targetDir));
                // An empty exclude list is passed, so everything in staging is copied.
                CopyDirectory(stagingRoot, targetDir, new List<string>(), logAction);
                // Deletion runs only after the copy, comparing the complete staging tree with the
                // target.
                if (job.DeleteOnTargetWhenDeletedOnSource)
                    ApplyFolderSyncDeletesOnLocalTarget(stagingRoot, targetDir, logAction);
                break;
            case BackupDestinationType.Dropbox:
                throw new NotSupportedException(LocalizedMessageBox.L("Bu hedef türü için eşitleme henüz desteklenmiyor. Yerel disk, FTP, Backup sunucusu veya Google/OneDrive seçin."));
            default:
                throw new NotSupportedException(string.Format(LocalizedMessageBox.L("Desteklenmeyen hedef: {0}"), server.BackupDestination));
        }
    }

    /// <summary>
    /// Eşitleme: staging kökü alt klasör adını kaynak yolundan türetir (örn. kaynak B → B), geçici yedek adından değil.
    /// </summary>
    private Task UploadFolderSyncMirrorToBackupServerAsync(
        ServerConnection server,
        string stagingRoot,
        BackupSetConfig backupSet,
        Action<string>? logAction,
        CancellationToken ct)
    {
        var remoteRootFolder = ResolveFolderSyncMirrorRootFolderName(backupSet);
        logAction?.Invoke("    Backup API (eşitleme): sunucu kökü «" + remoteRootFolder + "» (sıkıştırma kapalı, alt klasör yapısı korunur).");
        // The mirror is sent uncompressed and keeps the staging subfolder layout under the derived
        // root folder.
        return UploadDirectoryToBackupServiceAsync(
            server,
            stagingRoot,
            logAction,
            ct,
            skipSqlFolder: false,
            remoteRootFolder,
            preserveUploadRelativeTree: true,
            forceUncompressed: true);
    }

    /// <summary>
    /// Önce ilk fiziksel kaynak (BackupSources sırası veya SourcePaths): dizin ise son segment;
    /// dosya ise üst klasör adı (kök sabit «Files» yerine kullanıcı klasörü görünsün).
    /// </summary>
    private static string ResolveFolderSyncMirrorRootFolderName(BackupSetConfig backupSet)
    {
        // When Sources is null or empty, configs are built from SourcePaths, and paths starting
        // with \\ are treated as NetworkLocation. For example, \\host\share\B becomes a network
        // source and D:\Data a local one.
        var list = backupSet.Sources is { Count: > 0 }
            ? backupSet.Sources
            : (backupSet.SourcePaths ?? new List<string>())
                .Select(p => new BackupSourceConfig
                {
                    SourceType = p.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase) ? "NetworkLocation" : "LocalDisk",
                    Path = p,
                    IsDirectory = Directory.Exists(p),
                })
                .ToList();

        foreach (var src in list)
        {
            var st = src.SourceType ?? "";
            // FTP sources are skipped; only paths that can be checked on disk are used to derive
            // the name.
            if (string.Equals(st, "Ftp", StringComparison.OrdinalIgnoreCase))
                continue;

            var path = (src.Path ?? "").Trim();
            if (string.IsNullOrWhiteSpace(path))
                continue;

            if (Directory.Exists(path))
            {
                // Trailing separators are trimmed so that "C:\Data\B\" yields "B" instead of an
                // empty name; a drive root gives no name, and the loop moves on.
                var dirName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(dirName))
                    return SanitizeFolderSyncSegment(dirName);
            }

            if (File.Exists(path))
            {
                // For a file source, the parent folder name is used, so "C:\Data\B\x.txt" yields
                // "B".
                var parent = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    var parentName = Path.GetFileName(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (!string.IsNullOrWhiteSpace(parentName))
                        return SanitizeFolderSyncSegment(parentName);
                }
            }
        }

        // If no source produced a name, the backup set name is used, and an empty name becomes
        // "Sync".
        return SanitizeFolderSyncSegment(backupSet.Name);
    }

    private async Task UploadSyncStagingToFtpAsync(
        ServerConnection server,
        string localDirectory,
        Action<string>? logAction,
        CancellationToken ct)
    {
        // The empty check comes before reading the FTP settings, so an empty staging tree returns
        // without requiring any FTP configuration.
        var files = CollectFilesForUpload(localDirectory, skipSqlFolder: false);
        if (files.Count == 0)
        {
            logAction?.Invoke("    FTP hedefe gönderilecek dosya bulunamadı.");
            return;
        }

        var cfg = server.FtpConfig ?? throw new InvalidOperationException("FTP ayarları bulunamadı.");
        var ftp = FtpConnectionHelper.NormalizeFtpConnectionDictionary(cfg);
        var host = ftp.GetValueOrDefault("Host", string.Empty);
        var username = ftp.GetValueOrDefault("Username", string.Empty);
        var password = ftp.GetValueOrDefault("Password", string.Empty);
        var remoteRoot = ftp.GetValueOrDefault("RemotePath", "/") ?? "/";
        // The port falls back to 21 when it is missing or unparsable, and SSL is on only when
        // UseSsl parses as true.
        var port = int.TryParse(ftp.GetValueOrDefault("Port", "21"), out var parsedPort) ? parsedPort : 21;
        var useSsl = bool.TryParse(ftp.GetValueOrDefault("UseSsl", "false"), out var ssl) && ssl;
        var transferMethod = FtpConnectionHelper.NormalizeFtpMethod(ftp.GetValueOrDefault("TransferMethod", "Modern"));

        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(username))
            throw new InvalidOperationException("FTP hedefi için Host ve Kullanıcı gereklidir.");

        logAction?.Invoke($"    FTP eşitleme: {files.Count} dosya → {host}{remoteRoot}");

        try
        {
            await UploadSyncFilesToFtpWithMethodAsync(host, port, username, password, useSsl, transferMethod, remoteRoot, localDirectory, files, logAction, ct);
        }
        catch (Exception ex) when (transferMethod == "Modern")
        {
            // Only Modern-mode failures reach this handler, because Compatibility failures
            // propagate directly. Authentication failures are never retried, since a different
            // transfer mode would not change the credentials.
            if (FtpConnectionHelper.IsAuthenticationFailure(ex))
                throw new InvalidOperationException(FtpConnectionHelper.FormatUserFacingError(ex), ex);
            if (!AskFtpCompatibilityFallback(host, "FTP eşitleme Modern modda başarısız oldu:\n" +
                FtpConnectionHelper.FormatUserFacingError(ex) + "\n\nUyumluluk moduyla tekrar denensin mi?"))
                throw new InvalidOperationException(FtpConnectionHelper.FormatUserFacingError(ex), ex);
            // The retry uploads the full file list again from the start, in Compatibility mode.
            await UploadSyncFilesToFtpWithMethodAsync(host, port, username, password, useSsl, "Compatibility", remoteRoot, localDirectory, files, logAction, ct);
        }
    }

    private static async Task UploadSyncFilesToFtpWithMethodAsync(
        string host,
        int port,
        string username,
        string password,
        bool useSsl,
        string transferMethod,
        string baseRemotePath,
        string localDirectory,
        List<string> files,
        Action<string>? logAction,
        CancellationToken ct)
    {
        // A single connection serves all files and is disposed after the loop or on any exception.
        await using var client = FtpConnectionHelper.CreateClient(host, port, username, password, useSsl, transferMethod);
        await client.AutoConnect(ct);
        await EnsureFtpDirectoryAsync(client, baseRemotePath, ct);

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // Local paths are converted to forward slashes so that "B\x.txt" becomes "B/x.txt" on
            // the server.
            var relative = Path.GetRelativePath(localDirectory, file).Replace('\\', '/');
            var remotePath = CombineFtpPath(baseRemotePath, relative);
            // The remote directory is everything before the last '/', so /backup/B/x.txt gives
            // /backup/B. Files directly under the base skip this step because the base was ensured
            // before the loop.
            var remoteDir = remotePath[..remotePath.LastIndexOf('/')];
            if (!string.Equals(remoteDir, baseRemotePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                await EnsureFtpDirectoryAsync(client, remoteDir, ct);

            await UploadFtpFileAsync(client, remotePath, file, ct, true);
            logAction?.Invoke($"    FTP eşitleme → {relative}");
        }
    }

    /// <summary>Sunucuya göndermek için kaynak klasör adını yaygın uzak sistem kısıtlamalarına uygun hale getirir.</summary>
    private static string SanitizeFolderSyncSegment(string name)
    {
        // A null or whitespace name returns "Sync".
        if (string.IsNullOrWhiteSpace(name))
            return "Sync";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name.Trim())
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        var s = sb.ToString().Trim();
        return string.IsNullOrEmpty(s) ? "Sync" : s;
    }

    /// <summary>Staging (kaynak) ile hedef eşleşmesi: hedefte olup staging'te olmayan dosyaları siler (job.DeleteOnTargetWhenDeletedOnSource ile).</summary>
    private static void ApplyFolderSyncDeletesOnLocalTarget(string stagingRoot, string destRoot, Action<string>? logAction)
    {
        // The set is case-insensitive, so a target file that differs from a staging file only in
        // letter case is not deleted.
        var sourceRelative = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.EnumerateFiles(stagingRoot, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(stagingRoot, f).Replace('\\', '/');
            sourceRelative.Add(rel);
        }

        // The file list is materialized before deleting so that removals don't disturb the
        // enumeration. Only files are removed; empty folders stay on the target.
        foreach (var destFile in Directory.EnumerateFiles(destRoot, "*", SearchOption.AllDirectories).ToList())
        {
            var relPosix = Path.GetRelativePath(destRoot, destFile).Replace('\\', '/');
            if (sourceRelative.Contains(relPosix)) continue;
            // A failed delete is logged, and the loop continues with the remaining files.
            try
            {
                File.Delete(destFile);
                logAction?.Invoke(string.Format(LocalizedMessageBox.L("    Hedeften silindi (kaynakta yok): {0}"), relPosix));
            }
            catch (Exception ex)
            {
                logAction?.Invoke(string.Format(LocalizedMessageBox.L("    ✗ Hedeften silinemedi: {0} — {1}"), relPosix, ex.Message));
            }
        }
    }

    /// <summary>
    /// Returns true only when a registered guard allows critical operations. A missing guard or a
    /// blocking guard logs a warning and returns false, while any exception while resolving or
    /// checking the guard returns true.
    /// </summary>
    private bool CanRunWhenUpdateLockInactive()
    {
        try
        {
            var guard = App.ServiceProvider.GetService<global::BackupClient.Core.Services.IGlobalUpdateGuard>();
            if (guard is not null && global::BackupClient.Core.Services.UpdateGuardNavigationPolicy.CanRunCriticalOperation(guard))
                return true;
            _logger?.Warning("[Update] navigation blocked because required update is active");
            return false;
        }
        catch
        {
            return true;
        }
    }
}
