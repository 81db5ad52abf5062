using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BackupClient.UI.Helpers;
using BackupClient.UI.Services;
using FluentFTP;
using Serilog;
using Shared.Contracts;
using Shared.Logging;
using BackupClient.Core;
using BackupClient.Core.Services;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Shared.Security;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using BackupClient.BackupEngine;
using BackupClient.BackupEngine.Providers;
using BackupClient.Network;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    /// <summary>
    /// Gives each destination type a localized label through LocalizedMessageBox.L; any enum value
    /// without its own arm gets the localized "unknown" label instead of throwing.
    /// </summary>
    private string GetBackupDestinationDisplayName(BackupDestinationType destination)
    {
        return destination switch
        {
            BackupDestinationType.NexusStorage => LocalizedMessageBox.L("JalriDex Bulut Depolama (Otomatik)"),
            BackupDestinationType.Server => LocalizedMessageBox.L("JalriDex Control Center Sunucusuna"),
            BackupDestinationType.Ftp => LocalizedMessageBox.L("FTP Sunucuya"),
            BackupDestinationType.GoogleDrive => LocalizedMessageBox.L("Google Drive"),
            BackupDestinationType.OneDrive => LocalizedMessageBox.L("OneDrive"),
            BackupDestinationType.Dropbox => LocalizedMessageBox.L("Dropbox"),
            BackupDestinationType.YandexDisk => LocalizedMessageBox.L("Yandex Disk"),
            BackupDestinationType.LocalDisk => LocalizedMessageBox.L("Yerel Diske"),
            BackupDestinationType.SqlMirror => LocalizedMessageBox.L("SQL Sunucusuna (Mirror)"),
            _ => LocalizedMessageBox.L("Bilinmeyen")
        };
    }

    /// <summary>
    /// Servers using backup SQL
    /// </summary>
    public List<string> GetServersUsingSqlBackup(string sqlBackupName)
    {
        // Returns the names of servers whose SqlBackupNames contains the given name, in
        // _config.Servers order; servers with a null list are skipped, and an empty list means no
        // server references it.
        return _config.Servers
            .Where(s => s.SqlBackupNames != null && s.SqlBackupNames.Contains(sqlBackupName))
            .Select(s => s.Name)
            .ToList();
    }

    /// <summary>
    /// Servers using set
    /// </summary>
    public List<string> GetServersUsingBackupSet(string backupSetName)
    {
        // Same lookup as GetServersUsingSqlBackup but over BackupSetNames; servers with a null
        // list are skipped.
        return _config.Servers
            .Where(s => s.BackupSetNames != null && s.BackupSetNames.Contains(backupSetName))
            .Select(s => s.Name)
            .ToList();
    }

    /// <summary>
    /// FTP kaynağını (dosya veya dizin) yerel geçici konuma indirir.
    /// </summary>
    private async Task<int> DownloadFtpSourceAsync(
        BackupSourceConfig source,
        string localTargetRoot,
        List<string> excludePatterns,
        List<string> includeOnlyExtensions,
        bool incrementalEnabled,
        string? incrementalPreviousSetRoot,
        ChangeDetectionMethod changeDetection,
        Action<string>? logAction,
        CancellationToken ct,
        FolderSyncFtpContext? folderSync = null)
    {
        // A null Connection is replaced by an empty dictionary, so every lookup below falls back
        // to its default and the Host/Username check then rejects the source.
        var connection = FtpConnectionHelper.NormalizeFtpConnectionDictionary(
            source.Connection ?? new Dictionary<string, string>());

        var host = connection.GetValueOrDefault("Host", string.Empty);
        var user = connection.GetValueOrDefault("Username", string.Empty);
        var pass = connection.GetValueOrDefault("Password", string.Empty);
        // Port falls back to 21 when the key is missing or unparsable, e.g. "abc" gives 21, while
        // "2121" gives 2121.
        var port = int.TryParse(connection.GetValueOrDefault("Port", "21"), out var parsedPort) ? parsedPort : 21;
        // SSL is on only when the value parses as a bool and is true; a missing key or a value
        // like "yes" leaves it off.
        var useSsl = bool.TryParse(connection.GetValueOrDefault("UseSsl", "false"), out var parsedUseSsl) && parsedUseSsl;
        // The normalized method is what the catch filter below compares with "Modern" to decide
        // whether a compatibility retry is possible.
        var transferMethod = FtpConnectionHelper.NormalizeFtpMethod(connection.GetValueOrDefault("TransferMethod", "Modern"));

        // Only host and user are required; an empty password is passed through as is.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user))
        {
            throw new InvalidOperationException("FTP kaynak için Host ve Kullanıcı zorunludur.");
        }

        // An empty path means the remote root, and a relative path gains a leading slash, e.g.
        // "data/x.bak" becomes "/data/x.bak".
        var normalizedPath = string.IsNullOrWhiteSpace(source.Path) ? "/" : source.Path;
        if (!normalizedPath.StartsWith("/")) normalizedPath = "/" + normalizedPath;
        // The storage name is the folder under localTargetRoot that receives this source; a blank
        // name falls back to "ftp_root".
        var sourceName = BackupFileIntegrity.SourceStorageName(source);
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            sourceName = "ftp_root";
        }
        // The baseline mirrors the local layout this method produces: a directory source reuses
        // priorSet/sourceName, and a file source reuses priorSet/sourceName/fileName. It stays
        // null when incremental mode is off, there is no prior set, or nothing exists there, which
        // forces a full download.
        string? ftpBaselineRoot = null;
        if (incrementalEnabled && !string.IsNullOrWhiteSpace(incrementalPreviousSetRoot))
        {
            var priorRoot = Path.Combine(incrementalPreviousSetRoot, sourceName);
            if (source.IsDirectory && Directory.Exists(priorRoot))
            {
                ftpBaselineRoot = priorRoot;
            }
            else if (!source.IsDirectory)
            {
                var singleFile = Path.Combine(priorRoot, Path.GetFileName(normalizedPath));
                if (File.Exists(singleFile))
                {
                    ftpBaselineRoot = singleFile;
                }
            }
        }

        try
        {
            return await DownloadFtpSourceWithMethodAsync(
                host: host,
                port: port,
                user: user,
                pass: pass,
                useSsl: useSsl,
                transferMethod: transferMethod,
                source: source,
                localTargetRoot: localTargetRoot,
                normalizedPath: normalizedPath,
                sourceName: sourceName,
                excludePatterns: excludePatterns,
                includeOnlyExtensions: includeOnlyExtensions,
                ftpBaselineRoot: ftpBaselineRoot,
                changeDetection: changeDetection,
                incrementalEnabled: incrementalEnabled,
                logAction: logAction,
                ct: ct,
                folderSync: folderSync);
        }
        catch (Exception ex) when (transferMethod == "Modern" && ex is not OperationCanceledException)
        {
            // Only Modern attempts reach this block, and cancellations pass straight through the
            // filter. Authentication failures are rethrown at once with a user-facing message,
            // because a different transfer mode would not fix credentials.
            if (FtpConnectionHelper.IsAuthenticationFailure(ex))
            {
                throw new InvalidOperationException(
                    FtpConnectionHelper.FormatUserFacingError(ex), ex);
            }

            // When the fallback is declined, the formatted error is thrown with the original
            // exception kept as the inner exception.
            if (!AskFtpCompatibilityFallback(
                    host,
                    "FTP kaynak indirimi Modern modda başarısız oldu:\n" +
                    FtpConnectionHelper.FormatUserFacingError(ex) +
                    "\n\nUyumluluk moduyla tekrar denensin mi?"))
            {
                throw new InvalidOperationException(FtpConnectionHelper.FormatUserFacingError(ex), ex);
            }

            // The retry repeats the whole download with the same baseline, filters and folder-sync
            // context; only the transfer method changes to "Compatibility".
            return await DownloadFtpSourceWithMethodAsync(
                host: host,
                port: port,
                user: user,
                pass: pass,
                useSsl: useSsl,
                transferMethod: "Compatibility",
                source: source,
                localTargetRoot: localTargetRoot,
                normalizedPath: normalizedPath,
                sourceName: sourceName,
                excludePatterns: excludePatterns,
                includeOnlyExtensions: includeOnlyExtensions,
                ftpBaselineRoot: ftpBaselineRoot,
                changeDetection: changeDetection,
                incrementalEnabled: incrementalEnabled,
                logAction: logAction,
                ct: ct,
                folderSync: folderSync);
        }
    }

    /// <summary>
    /// Opens one FTP connection for the whole source and always disposes it in the finally block.
    /// It returns the number of files placed locally: 0 or 1 for a single file, or the recursive
    /// total for a directory.
    /// </summary>
    private async Task<int> DownloadFtpSourceWithMethodAsync(
        string host,
        int port,
        string user,
        string pass,
        bool useSsl,
        string transferMethod,
        BackupSourceConfig source,
        string localTargetRoot,
        string normalizedPath,
        string sourceName,
        List<string> excludePatterns,
        List<string> includeOnlyExtensions,
        string? ftpBaselineRoot,
        ChangeDetectionMethod changeDetection,
        bool incrementalEnabled,
        Action<string>? logAction,
        CancellationToken ct,
        FolderSyncFtpContext? folderSync = null)
    {
        var ftp = FtpConnectionHelper.CreateClient(host, port, user, pass, useSsl, transferMethod);
        try
        {
            // AutoConnect is FluentFTP's connection-profile auto-detection; a connect failure
            // surfaces here and can trigger the Modern-to-Compatibility retry in the caller.
            await ftp.AutoConnect(ct);

            if (source.IsDirectory)
            {
                // The same local folder is passed as both the current folder and the sync root,
                // because the recursion starts at the top of the source.
                var localDir = Path.Combine(localTargetRoot, sourceName);
                Directory.CreateDirectory(localDir);
                return await DownloadFtpDirectoryRecursiveAsync(
                    ftp,
                    normalizedPath,
                    localDir,
                    localDir,
                    excludePatterns,
                    includeOnlyExtensions,
                    ftpBaselineRoot,
                    changeDetection,
                    incrementalEnabled,
                    logAction,
                    ct,
                    folderSync);
            }

            // A single file lands at localTargetRoot/sourceName/fileName; e.g. remote "/db/x.bak"
            // with storage name "src1" becomes root/src1/x.bak.
            var fileName = Path.GetFileName(normalizedPath);
            var localFile = Path.Combine(localTargetRoot, sourceName, fileName);
            var ext = Path.GetExtension(fileName);
            // The extension filter runs first, so an excluded file returns 0 without touching any
            // folder-sync counters.
            if (!PassesFileBackupExtensionFilters(fileName, ext, excludePatterns, includeOnlyExtensions))
            {
                logAction?.Invoke($"    FTP dosya hariç tutuldu: {sourceName}");
                return 0;
            }

            // The counters follow a funnel: ScanTotalFound counts each file past the extension
            // filter, date and pattern rejections get their own counters, and only survivors reach
            // TotalFiles.
            if (folderSync?.Stats is { } foundStats) foundStats.ScanTotalFound++;

            // The date filter needs the remote modified time; a local-kind value is converted to
            // UTC before comparing, and a throwing query leaves the file in.
            if (folderSync?.ModifiedAfterUtc is { } modifiedAfterUtcSingle)
            {
                try
                {
                    var mt = await ftp.GetModifiedTime(normalizedPath, ct);
                    var u = mt.Kind == DateTimeKind.Utc ? mt : mt.ToUniversalTime();
                    if (u < modifiedAfterUtcSingle)
                    {
                        if (folderSync?.Stats is { } dateStats) dateStats.DateFilterSkipped++;
                        return 0;
                    }
                }
                catch
                {
                    /* bazı FTP sunucuları MDTM vermiyor — filtreyi uygulayamayız */
                }
            }

            // For a single-file source the name patterns are tested against sourceName, and an
            // empty pattern list disables the filter.
            if (folderSync?.NamePatterns is { Count: > 0 } sp
                && !FolderSyncScanFilters.FileNameMatchesAnyPattern(sourceName, sp))
            {
                if (folderSync?.Stats is { } patternStats) patternStats.PatternFilterSkipped++;
                return 0;
            }

            if (folderSync?.Stats is { } totalStats) totalStats.TotalFiles++;

            Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);
            // Reuse of the previous copy happens only in incremental mode with SizeAndTimestamp
            // detection and an existing baseline file; any other detection method downloads again.
            if (incrementalEnabled &&
                changeDetection == ChangeDetectionMethod.SizeAndTimestamp &&
                ftpBaselineRoot != null &&
                File.Exists(ftpBaselineRoot))
            {
                try
                {
                    // Size must match exactly before the timestamp is even queried, which saves a
                    // round trip for changed files.
                    var remoteSize = await ftp.GetFileSize(normalizedPath, -1, ct);
                    var baselineInfo = new FileInfo(ftpBaselineRoot);
                    if (remoteSize == baselineInfo.Length)
                    {
                        var remoteModifiedTime = await ftp.GetModifiedTime(normalizedPath, ct);
                        var remoteModifiedUtc = remoteModifiedTime.Kind == DateTimeKind.Utc
                            ? remoteModifiedTime
                            : remoteModifiedTime.ToUniversalTime();
                        // Timestamps within 3 seconds count as equal; e.g. remote 10:00:02 UTC
                        // against a baseline written at 10:00:00 gives a delta of 2, so the
                        // baseline is copied and counts as one file.
                        var delta = Math.Abs((remoteModifiedUtc - baselineInfo.LastWriteTimeUtc).TotalSeconds);
                        if (delta <= 3)
                        {
                            // The copy overwrites any existing local file, and the method returns
                            // 1 just as it would for a real download.
                            File.Copy(ftpBaselineRoot, localFile, true);
                            logAction?.Invoke($"    FTP dosya önceki yedekten alındı (değişmemiş): {sourceName}");
                            return 1;
                        }
                    }
                }
                catch
                {
                    // Baseline kontrolü başarısız olursa indirmeye devam edeceğiz.
                }
            }

            await DownloadFtpFileAsync(ftp, normalizedPath, localFile, ct);
            logAction?.Invoke($"    FTP dosya indirildi: {sourceName}");
            return 1;
        }
        finally
        {
            // Disposal runs after success, failure or cancellation, so the retry in the caller
            // always starts with a fresh client.
            await ftp.DisposeAsync();
        }
    }

    /// <summary>
    /// Lists one remote folder and handles its entries in listing order, copying or downloading
    /// files and recursing into subfolders over the same client. It returns the total number of
    /// files produced at this level and below, whether they were downloaded or copied from the
    /// baseline.
    /// </summary>
    private async Task<int> DownloadFtpDirectoryRecursiveAsync(
        AsyncFtpClient ftp,
        string remoteDirectoryPath,
        string localDirectory,
        string ftpLocalSyncRoot,
        List<string> excludePatterns,
        List<string> includeOnlyExtensions,
        string? baselineRoot,
        ChangeDetectionMethod changeDetection,
        bool incrementalEnabled,
        Action<string>? logAction,
        CancellationToken ct,
        FolderSyncFtpContext? folderSync = null)
    {
        Directory.CreateDirectory(localDirectory);
        var downloadedCount = 0;
        // FtpListOption.Auto lets FluentFTP choose the listing command; entries of any other type
        // than File or Directory, such as links, fall through both branches and are ignored.
        var listing = await ftp.GetListing(remoteDirectoryPath, FtpListOption.Auto, ct);

        foreach (var entry in listing)
        {
            var localPath = Path.Combine(localDirectory, entry.Name);
            // Names that resolve outside the current folder, such as ".." or names containing path
            // separators, are logged and skipped, so writes stay under localDirectory.
            if (!IsPathInsideDirectory(localPath, localDirectory))
            {
                logAction?.Invoke($"    FTP girdi atlandı (geçersiz ad): {entry.Name}");
                continue;
            }

            if (entry.Type == FtpObjectType.File)
            {
                var ext = Path.GetExtension(entry.Name);
                // Files rejected by extension are skipped silently and are not counted in any
                // Stats field.
                if (!PassesFileBackupExtensionFilters(entry.Name, ext, excludePatterns, includeOnlyExtensions))
                {
                    continue;
                }

                if (folderSync?.Stats is { } foundStats) foundStats.ScanTotalFound++;

                // Unlike the single-file path, the date filter here uses the listing's Modified
                // value; when the server gave none (default), the file is kept.
                if (folderSync?.ModifiedAfterUtc is { } modSince)
                {
                    var ent = entry.Modified;
                    if (ent != default)
                    {
                        var u = ent.Kind == DateTimeKind.Utc ? ent : ent.ToUniversalTime();
                        if (u < modSince)
                        {
                            if (folderSync?.Stats is { } dateStats) dateStats.DateFilterSkipped++;
                            continue;
                        }
                    }
                }

                // Patterns are tested against the bare entry name, not the relative path.
                if (folderSync?.NamePatterns is { Count: > 0 } pats
                    && !FolderSyncScanFilters.FileNameMatchesAnyPattern(entry.Name, pats))
                {
                    if (folderSync?.Stats is { } patternStats) patternStats.PatternFilterSkipped++;
                    continue;
                }

                if (folderSync?.Stats is { } totalStats) totalStats.TotalFiles++;

                // The relative path is taken from the current folder, not the sync root, because
                // the baseline passed into deeper levels already points at the matching subfolder.
                var relative = Path.GetRelativePath(localDirectory, localPath);
                // With no baseline for this level, the candidate stays null and the file is always
                // downloaded.
                var candidateBaselinePath = baselineRoot == null
                    ? null
                    : Path.Combine(baselineRoot, relative);

                // Reuse depends on FtpListingMatchesLocalFile judging the listing entry against
                // the baseline file under the chosen detection method; every other case downloads.
                // Both branches add one to the count.
                if (incrementalEnabled &&
                    !string.IsNullOrWhiteSpace(candidateBaselinePath) &&
                    File.Exists(candidateBaselinePath) &&
                    FtpListingMatchesLocalFile(entry, candidateBaselinePath!, changeDetection))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                    // The copy overwrites any existing local file of the same name.
                    File.Copy(candidateBaselinePath!, localPath, true);
                    downloadedCount++;
                    logAction?.Invoke($"    FTP dosya önceki yedekten alındı: {entry.Name}");
                }
                else
                {
                    await DownloadFtpFileAsync(ftp, entry.FullName, localPath, ct);
                    downloadedCount++;
                    logAction?.Invoke($"    FTP dosya indirildi: {entry.Name}");
                }
            }
            else if (entry.Type == FtpObjectType.Directory)
            {
                // Subfolders are skipped only when a folder-sync context with non-null Stats has
                // IncludeSubfolders off; without a context, or with null Stats, recursion always
                // happens.
                if (folderSync is { Stats: { } } fs0 && !fs0.IncludeSubfolders)
                {
                    continue;
                }

                // The child baseline points at the matching subfolder of the previous set and is
                // dropped to null when that folder is missing, so everything below it downloads
                // fully.
                var childBaseline = baselineRoot == null
                    ? null
                    : Path.Combine(baselineRoot, entry.Name);
                if (childBaseline != null && !Directory.Exists(childBaseline))
                {
                    childBaseline = null;
                }

                // Subfolders are handled one at a time over the single shared connection, and
                // their counts add into this level's total.
                downloadedCount += await DownloadFtpDirectoryRecursiveAsync(
                    ftp,
                    entry.FullName,
                    localPath,
                    ftpLocalSyncRoot,
                    excludePatterns,
                    includeOnlyExtensions,
                    childBaseline,
                    changeDetection,
                    incrementalEnabled,
                    logAction,
                    ct,
                    folderSync);
            }
        }

        return downloadedCount;
    }

    /// <summary>
    /// Both paths are made absolute, and the base gets a trailing separator so that "C:\a\bc" is
    /// not taken as inside "C:\a\b". The comparison ignores case, and the base folder itself does
    /// not count as inside.
    /// </summary>
    private static bool IsPathInsideDirectory(string path, string baseDirectory)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetFullPath(baseDirectory);
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the parent folder, then downloads with FtpLocalExists.Resume and no verification.
    /// Progress increments are fed into UploadTransferMetrics.
    /// </summary>
    private static async Task DownloadFtpFileAsync(AsyncFtpClient ftp, string remoteFilePath, string localPath, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The callback turns cumulative byte counts into deltas; if the count goes backwards, as
        // when a transfer restarts, it resets to 0. E.g. 100, 250, then 40 records 100, 150 and
        // 40.
        long lastTransferred = 0;
        var transferProgress = new Progress<FtpProgress>(p =>
        {
            var transferred = p.TransferredBytes;
            if (transferred < lastTransferred)
            {
                lastTransferred = 0;
            }
            var deltaBytes = transferred - lastTransferred;
            lastTransferred = transferred;
            if (deltaBytes > 0)
            {
                UploadTransferMetrics.RecordBytes(deltaBytes);
            }
        });

        // Resume continues an existing partial local file rather than overwriting it, and
        // FtpVerify.None skips any checksum check after transfer.
        var status = await ftp.DownloadFile(
            localPath,
            remoteFilePath,
            FtpLocalExists.Resume,
            FtpVerify.None,
            transferProgress,
            ct);

        // Any status other than Success, including Skipped, becomes an IOException naming the
        // remote path and the status.
        if (status != FtpStatus.Success)
        {
            throw new IOException($"FTP indirme tamamlanamadı: {remoteFilePath} ({status})");
        }
    }

    /// <summary>
    /// Sends the local backup to the destination chosen on the server. Each callback reaches only
    /// its own destination: archive progress goes to the backup service, and the FTP callbacks go
    /// to the FTP upload. LocalDisk, SqlMirror and any other unlisted type throw
    /// NotSupportedException.
    /// </summary>
    private async Task PublishBackupToDestinationAsync(
        ServerConnection server,
        string localBackupDirectory,
        Action<string>? logAction,
        CancellationToken ct,
        bool skipSqlFolder = false,
        Func<string, Task>? onFtpLocalFileUploadedAsync = null,
        Action<int, int>? onFtpUploadProgress = null,
        Action<int, int, string>? onArchiveProgress = null)
    {
        switch (server.BackupDestination)
        {
            case BackupDestinationType.NexusStorage:
                // skipSqlFolder is passed only to the storage, backup-service and FTP publishers;
                // the cloud drive branches below do not receive it.
                await NexusBackupPublisher.PublishAsync(server, localBackupDirectory, skipSqlFolder, logAction, ct);
                break;
            case BackupDestinationType.Server:
                await UploadDirectoryToBackupServiceAsync(
                    server,
                    localBackupDirectory,
                    logAction,
                    ct,
                    skipSqlFolder,
                    onArchiveProgress: onArchiveProgress);
                break;
            case BackupDestinationType.Ftp:
                await UploadDirectoryToFtpAsync(
                    server,
                    localBackupDirectory,
                    logAction,
                    ct,
                    skipSqlFolder,
                    onFtpLocalFileUploadedAsync,
                    onFtpUploadProgress);
                break;
            case BackupDestinationType.GoogleDrive:
                // The Google Drive and OneDrive helpers report failure as false, which is turned
                // into an IOException, so a failed upload aborts publishing.
                if (!await TryUploadToGoogleDriveApiAsync(server, localBackupDirectory, logAction, ct))
                    throw new IOException("Google Drive yüklemesi tamamlanamadı. Yerel oturum korundu; bulut yedeği oluşmadı.");
                break;
            case BackupDestinationType.OneDrive:
                if (!await TryUploadToOneDriveApiAsync(server, localBackupDirectory, logAction, ct))
                    throw new IOException("OneDrive yüklemesi tamamlanamadı. Yerel oturum korundu; bulut yedeği oluşmadı.");
                break;
            case BackupDestinationType.Dropbox:
            // Dropbox and Yandex Disk share the generic path: one zip archive uploaded through a
            // provider from BackupProviderFactory.
            case BackupDestinationType.YandexDisk:
                await UploadArchiveToCloudProviderAsync(server, localBackupDirectory, logAction, ct);
                break;
            default:
                throw new NotSupportedException($"Bu hedef için yayımlama uygulanmamış: {server.BackupDestination}");
        }
    }

    /// <summary>
    /// Zips the whole directory into a temporary archive, validates it, initializes the provider
    /// with CloudConfig (or an empty config) and uploads the archive under its own file name. A
    /// false upload result becomes an IOException, and the finally block disposes the provider and
    /// deletes the temporary zip either way.
    /// </summary>
    private static async Task UploadArchiveToCloudProviderAsync(ServerConnection server, string localBackupDirectory, Action<string>? logAction, CancellationToken ct)
    {
        var provider = BackupProviderFactory.CreateProvider(server.BackupDestination);
        var archive = CreateTempBackupZip(localBackupDirectory);
        try
        {
            ValidateLocalBackupArchive(archive);
            await provider.InitializeAsync(server.CloudConfig ?? new(), ct);
            if (!await provider.UploadFileAsync(archive, Path.GetFileName(archive), null, ct))
                throw new IOException($"{server.BackupDestination} yüklemesi başarısız. Yerel oturum korundu.");
            logAction?.Invoke($"{server.BackupDestination} arşivi hedefe yüklendi: {Path.GetFileName(archive)}");
        }
        finally
        {
            await provider.DisposeAsync();
            if (File.Exists(archive)) File.Delete(archive);
        }
    }

    /// <summary>
    /// Runs in one of two modes. With transfer compression on and not forced off, it builds one
    /// archive named after the directory under the temp root's CompressedUploads folder and uploads
    /// it as set "Manual-{server}-COMPRESSED", deleting it afterwards. Otherwise it collects files
    /// and uploads them directly. Only the uncompressed branch uses skipSqlFolder,
    /// backupSetNameOverride and preserveUploadRelativeTree.
    /// </summary>
    private async Task UploadDirectoryToBackupServiceAsync(
        ServerConnection server,
        string localBackupDirectory,
        Action<string>? logAction,
        CancellationToken ct,
        bool skipSqlFolder = false,
        string? backupSetNameOverride = null,
        bool preserveUploadRelativeTree = false,
        bool forceUncompressed = false,
        Action<int, int, string>? onArchiveProgress = null)
    {
        if (server.UseTransferCompression && !forceUncompressed)
        {
            var tempArchiveRoot = Path.Combine(JalriDexEnvironment.TempRoot(), "CompressedUploads");
            Directory.CreateDirectory(tempArchiveRoot);

            var archivePath = CreateArchiveFromDirectory(
                localBackupDirectory,
                tempArchiveRoot,
                Path.GetFileName(localBackupDirectory),
                server.TransferCompressionFormat,
                logAction,
                onArchiveProgress);

            try
            {
                logAction?.Invoke(string.Format(LocalizedMessageBox.L("    Sıkıştırma aktif: {0} hazırlanıyor/gönderiliyor..."), Path.GetFileName(archivePath)));
                var archiveFiles = new List<string> { archivePath };
                // The archive's own folder becomes the base directory for the upload, so the
                // single archive is sent relative to where it was created.
                var remoteDir = Path.GetDirectoryName(archivePath) ?? localBackupDirectory;
                var backupSetName = $"Manual-{server.Name}-COMPRESSED";
                await UploadFilesToBackupServiceAsync(server, remoteDir, archiveFiles, backupSetName, logAction, ct, false, false);
            }
            finally
            {
                // The archive is removed whether the upload succeeded or threw.
                SafeDeleteFile(archivePath);
            }
        }
        else
        {
            // With no files to send, the method logs and returns without error, so publishing
            // counts as done.
            var allFiles = CollectFilesForUpload(localBackupDirectory, skipSqlFolder);
            if (allFiles.Count == 0)
            {
                logAction?.Invoke(LocalizedMessageBox.L("    Sunucuya gönderilecek dosya bulunamadı."));
                return;
            }
            
            // A non-blank override is trimmed, e.g. "  Nightly " becomes "Nightly"; otherwise the
            // set is named "Manual-{server}".
            var backupSetName = string.IsNullOrWhiteSpace(backupSetNameOverride)
                ? $"Manual-{server.Name}"
                : backupSetNameOverride.Trim();
            await UploadFilesToBackupServiceAsync(server, localBackupDirectory, allFiles, backupSetName, logAction, ct,
                preserveUploadRelativeTree, forceUncompressed);
        }
    }

    /// <summary>
    /// Builds the candidate endpoints from the server and _config.ApiEndpointServers, preflights
    /// each in order with a 5-second timeout, and keeps only the healthy ones. It then tries them
    /// one by one and returns on the first success. Errors from both phases are collected into the
    /// final exception message.
    /// </summary>
    private async Task UploadFilesToBackupServiceAsync(
        ServerConnection server,
        string localBackupDirectory,
        List<string> allFiles,
        string backupSetName,
        Action<string>? logAction,
        CancellationToken ct,
        bool preserveUploadRelativeTree = false,
        bool forceUncompressed = false)
    {
        var candidates = BackupServiceUploadEndpointPolicy
            .BuildUploadCandidates(server, _config.ApiEndpointServers)
            .ToList();

        var errors = new List<string>();
        var preflightTimeout = TimeSpan.FromSeconds(5);

        var candidates2 = new List<ServerConnection>();
        foreach (var c in candidates)
        {
            // The endpoint string is used only for logs and error text; the probe itself receives
            // the whole connection.
            var proto = c.UseTls ? "https" : "http";
            var endpoint = $"{proto}://{c.Host}:{c.Port}";

            var probeOk = await BackupServiceEndpointPreflight
                .TryProbeAsync(c, preflightTimeout, ct)
                .ConfigureAwait(false);
            if (!probeOk)
            {
                errors.Add($"{endpoint} -> preflight failed");
                logAction?.Invoke(string.Format(LocalizedMessageBox.L("    Endpoint sağlık kontrolü başarısız (atlandı): {0}"), endpoint));
                continue;
            }

            candidates2.Add(c);
        }

        // If every candidate fails its preflight, the upload is never attempted and the thrown
        // message lists each failed endpoint.
        if (candidates2.Count == 0)
        {
            throw new InvalidOperationException(
                LocalizedMessageBox.L("Backup API için uygun endpoint bulunamadı (sağlık kontrolü veya TLS uçları). Denenenler: ") +
                string.Join(" | ", errors));
        }

        logAction?.Invoke(string.Format(LocalizedMessageBox.L("Sunucuya bağlanılıyor (Backup API, {0} sağlıklı endpoint)..."), candidates2.Count));

        try
        {
        foreach (var candidate in candidates2)
        {
            var proto = candidate.UseTls ? "https" : "http";
            var endpoint = $"{proto}://{candidate.Host}:{candidate.Port}";

            try
            {
                logAction?.Invoke(string.Format(LocalizedMessageBox.L("    Endpoint deneniyor: {0}"), endpoint));
                await UploadDirectoryToBackupServiceSingleAsync(candidate, localBackupDirectory, allFiles, backupSetName, logAction, ct,
                    preserveUploadRelativeTree, forceUncompressed);

                logAction?.Invoke(string.Format(LocalizedMessageBox.L("    Endpoint başarılı: {0}"), endpoint));
                return;
            }
            catch (Exception ex)
            {
                // Each failure records the exception type and message, so the final error shows
                // why every endpoint was rejected.
                var desc = $"{endpoint} -> {ex.GetType().Name}: {ex.Message}";
                errors.Add(desc);
                _logger?.Warning(ex, "Backup service upload endpoint denemesi başarısız: {Endpoint}", endpoint);

                // Only SSL or protocol mismatches lead to BackupServiceUploadEndpointPolicy.Block;
                // other failures just move on to the next candidate.
                if (BackupServiceUploadEndpointPolicy.IsSslOrProtocolMismatch(ex))
                {
                    BackupServiceUploadEndpointPolicy.Block(candidate);
                }
            }
        }

        // This is reached only after every healthy candidate failed, and the message includes both
        // the preflight and the upload errors.
        throw new InvalidOperationException(
            LocalizedMessageBox.L("JalriDex Control Center sunucusuna gönderim başarısız. Denenen endpointler: ") +
            string.Join(" | ", errors));
        }
        finally
        {
            // The transfer-metrics window is reset once the upload loop has started, whether it
            // ended in success or in the final exception.
            UploadTransferMetrics.ResetWindow();
        }
    }
}
