using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using BackupClient.UI.Services;
using BackupClient.UI.Views;
using FluentFTP;
using Shared.Contracts;
using Shared.Contracts.DTOs;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;

namespace BackupClient.UI.ViewModels;

/// <summary>
/// Helpers the ServersViewModel pieces call: UI-thread dispatch, the progress window's close
/// handling, performance profile, file filters, archives and the FTP / Backup API transfer steps.
/// </summary>
public partial class ServersViewModel
{
    /// <summary>Time of the last line a server backup wrote to its log; set on the UI thread.</summary>
    private DateTime _lastLogTime;

    /// <summary>Runs the action on the UI thread; runs it directly when there is no application dispatcher.</summary>
    internal void RunOnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    // ── Progress window ─────────────────────────────────────────────────

    /// <summary>The run's progress is over for the Servers screen: the elapsed ticker stops.</summary>
    private void CloseBackupProgress() => RunOnUiThread(StopActiveBackupElapsedTicker);

    /// <summary>The progress window's OK button: a close attempt that the window's Closing handlers may turn into a hide.</summary>
    private static void CloseProgressWindow(Window window) => window.Close();

    /// <summary>
    /// Sees every close attempt; later Closing handlers may still cancel it (a running backup only
    /// hides the window), so the Servers screen lets go of the window once it has really closed.
    /// </summary>
    private void HandleProgressWindowClosing(object? sender, CancelEventArgs e)
    {
        if (sender is not Window window)
            return;
        window.Closed -= OnProgressWindowClosed;
        window.Closed += OnProgressWindowClosed;
    }

    private void OnProgressWindowClosed(object? sender, EventArgs e)
    {
        if (ReferenceEquals(sender, _activeServerBackupProgressWindow))
            _activeServerBackupProgressWindow = null;
    }

    /// <summary>
    /// Closing the window during a run hides it and lets the backup go on (it can be brought back
    /// from the Servers screen); with <paramref name="stopBackup"/> the user is asked to stop the run.
    /// </summary>
    private void RequestCloseProgressWindow(bool stopBackup)
    {
        if (stopBackup)
        {
            RequestCancelActiveServerBackup();
            return;
        }

        var window = _activeServerBackupProgressWindow;
        if (window == null)
            return;
        Application.Current?.Dispatcher.BeginInvoke(new Action(window.Hide));
    }

    /// <summary>Archive progress of the remote-compressed send, shown on the upload bar.</summary>
    private void UpdateZipProgress(int done, int total, string label)
    {
        if (_activeServerBackupProgressWindow is not ServerBackupProgressWindow window)
            return;
        RunOnUiThread(() =>
        {
            window.ViewModel.ShowUploadDetail(true);
            window.ViewModel.IsUploadIndeterminate = total <= 0;
            window.ViewModel.UploadProgress = total > 0 ? Math.Min(100d, done * 100d / total) : 0;
            window.ViewModel.UploadDetail = total > 0 ? $"{label}: {done:N0} / {total:N0}" : label;
        });
    }

    /// <summary>Archive progress of the local ZIP, shown on the zip stage and the transfer counter.</summary>
    private void UpdateZipProgressWithStage(int done, int total, string label)
    {
        if (_activeServerBackupProgressWindow is not ServerBackupProgressWindow window)
            return;
        RunOnUiThread(() =>
        {
            window.ViewModel.EnterStage("zip");
            window.ViewModel.ReportFileTransferProgress(done, total, label);
        });
    }

    /// <summary>Moves the overall bar to the start of a stage (0 prepare, 1 backup, 2 zip/transfer, 3 upload); it never goes back.</summary>
    private void UpdateOverallProgress(int stageIndex)
    {
        if (_activeServerBackupProgressWindow is not ServerBackupProgressWindow window)
            return;
        var floor = stageIndex switch { <= 0 => 5d, 1 => 10d, 2 => 64d, _ => 82d };
        window.ViewModel.IsOverallIndeterminate = false;
        window.ViewModel.OverallProgress = Math.Max(window.ViewModel.OverallProgress, floor);
    }

    /// <summary>Re-evaluates the Servers screen's commands after a run starts or ends.</summary>
    private void InvalidateAppCommands()
    {
        RunBackupForServerCommand.NotifyCanExecuteChanged();
        TestConnectionCommand.NotifyCanExecuteChanged();
        SaveServerCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ActiveBackupServerName));
    }

    /// <summary>
    /// Runs a server backup for the screen, the scheduler page and the mirror alert recovery.
    /// <paramref name="skipIfSameDayWindowAfterFullCompleted"/> skips a forced full SQL run when
    /// every database of the server's SQL sets already had a full backup today.
    /// <paramref name="skipSelectiveSqlMaintenanceExports"/> is accepted for callers; the run has no
    /// selective export step to leave out.
    /// </summary>
    public async Task RunBackupForServerAsync(
        ServerConnection server,
        bool forceSqlFull,
        bool skipIfSameDayWindowAfterFullCompleted = false,
        bool skipSelectiveSqlMaintenanceExports = false,
        Guid? schedulerTaskId = null,
        bool autoShowProgressWindow = true,
        CancellationToken? externalCancellationToken = null)
    {
        _ = skipSelectiveSqlMaintenanceExports;
        if (forceSqlFull && skipIfSameDayWindowAfterFullCompleted)
        {
            var today = DateTime.UtcNow.Date;
            var states = _config.SqlBackups
                .Where(s => server.SqlBackupNames.Contains(s.Name, StringComparer.OrdinalIgnoreCase))
                .SelectMany(s => s.DatabaseStates ?? new List<SqlBackupDatabaseState>())
                .ToList();
            if (states.Count > 0 && states.All(d => d.LastFullBackupUtc?.Date == today))
            {
                _logger?.Information("Tam SQL yedeği bugün zaten alınmış; yeniden başlatılmadı: {Server}", server.Name);
                return;
            }
        }

        await RunSelectedServerBackupCoreAsync(
            server,
            autoShowProgressWindow,
            schedulerTaskId,
            externalCancellationToken,
            forceSqlFull: forceSqlFull);
    }

    // ── Performance profile ─────────────────────────────────────────────

    /// <summary>The Settings page's rule: "Low" is "LowImpact", anything unknown is "Balanced".</summary>
    private static string NormalizeBackupPerformanceProfile(string? profile) =>
        Views.Pages.SettingsPage.NormalizeBackupPerformanceProfile(profile);

    private static string GetBackupPerformanceProfileLabel(string profile) => profile switch
    {
        "Normal" => LocalizedMessageBox.L("Normal"),
        "LowImpact" => LocalizedMessageBox.L("Düşük Etki"),
        _ => LocalizedMessageBox.L("Dengeli")
    };

    /// <summary>Low impact lowers the process priority until the returned scope is disposed.</summary>
    private static IDisposable EnterPerformanceMode(string profile, Action<string> writeLog)
    {
        if (profile != "LowImpact")
            return NoopDisposable.Instance;

        try
        {
            var process = Process.GetCurrentProcess();
            var previous = process.PriorityClass;
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
            writeLog(LocalizedMessageBox.L("Düşük Etki: işlem önceliği düşürüldü."));
            return new ProcessPriorityScope(previous);
        }
        catch (Exception ex)
        {
            writeLog(string.Format(LocalizedMessageBox.L("⚠ İşlem önceliği değiştirilemedi: {0}"), ex.Message));
            return NoopDisposable.Instance;
        }
    }

    /// <summary>Normal keeps the configured parallelism, Balanced halves it, Low impact copies one source at a time.</summary>
    private static int GetEffectiveBackupParallelism(int configured, string profile) => profile switch
    {
        "Normal" => Math.Max(1, configured),
        "LowImpact" => 1,
        _ => Math.Max(1, configured / 2)
    };

    private static int GetCopyYieldDelayMs(string profile) => profile switch
    {
        "Normal" => 0,
        "LowImpact" => 25,
        _ => 5
    };

    private static int GetUploadYieldDelayMs(string profile) => profile switch
    {
        "LowImpact" => 50,
        _ => 0
    };

    /// <summary>Second line of the global status entry of a running server backup.</summary>
    private string FormatBackupActivityLine()
    {
        var started = string.Format(LocalizedMessageBox.L("Başlangıç: {0:HH:mm}"), DateTime.Now);
        return string.IsNullOrWhiteSpace(ActiveBackupServerName) ? started : $"{ActiveBackupServerName} · {started}";
    }

    // ── File filters ────────────────────────────────────────────────────

    /// <summary>
    /// An exclude entry with * or ? is a wildcard on the file name, one starting with '.' is an
    /// extension, anything else is a case-insensitive part of the name (as folders are matched).
    /// </summary>
    private static bool MatchesFileBackupExclude(string fileName, string extension, IEnumerable<string>? excludePatterns)
    {
        if (excludePatterns == null)
            return false;
        foreach (var raw in excludePatterns)
        {
            var pattern = raw?.Trim();
            if (string.IsNullOrEmpty(pattern))
                continue;
            if (pattern.Contains('*') || pattern.Contains('?'))
            {
                var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(fileName, regex, RegexOptions.IgnoreCase))
                    return true;
            }
            else if (pattern.StartsWith('.'))
            {
                if (string.Equals(extension, pattern, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            else if (fileName.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Not excluded, and (when an include-only list is set) one of its extensions; "pdf", ".pdf" and "*.pdf" all match ".pdf".</summary>
    private static bool PassesFileBackupExtensionFilters(
        string fileName,
        string extension,
        IEnumerable<string>? excludePatterns,
        IEnumerable<string>? includeOnlyExtensions)
    {
        if (MatchesFileBackupExclude(fileName, extension, excludePatterns))
            return false;
        var includeOnly = includeOnlyExtensions?
            .Select(e => e?.Trim().TrimStart('*') ?? string.Empty)
            .Where(e => e.Length > 0)
            .Select(e => e.StartsWith('.') ? e : "." + e)
            .ToList();
        if (includeOnly == null || includeOnly.Count == 0)
            return true;
        return includeOnly.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Newest earlier session folder of the same base name ("{base}_yyyyMMdd_HHmmss") that holds a
    /// Files folder; the new session's own folder is never returned.
    /// </summary>
    private static string? FindLatestPreviousFileBackupSession(string backupBaseDir, string sessionFolderBaseName, string newSessionDirName)
    {
        try
        {
            if (!Directory.Exists(backupBaseDir))
                return null;
            return Directory.EnumerateDirectories(backupBaseDir, sessionFolderBaseName + "_*")
                .Where(d => !string.Equals(Path.GetFileName(d), newSessionDirName, StringComparison.OrdinalIgnoreCase))
                .Where(d => Directory.Exists(Path.Combine(d, "Files")))
                .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// After an FTP send of a staged file, moves its original source into the set's sent subfolder;
    /// the set is the first folder under the session's Files folder.
    /// </summary>
    private Task PostFtpSentCompletionRelocateAsync(string originalSourcePath, string absoluteSentPath)
    {
        var sent = Path.GetFullPath(absoluteSentPath);
        var dir = Path.GetDirectoryName(sent);
        while (dir != null && !string.Equals(Path.GetFileName(dir), "Files", StringComparison.OrdinalIgnoreCase))
            dir = Path.GetDirectoryName(dir);
        if (dir == null)
            return Task.CompletedTask;
        return TryMoveKnownOriginalToSentSubfolderAfterFtpAsync(sent, dir, originalSourcePath, line => _logger?.Information(line));
    }

    // ── Archives ────────────────────────────────────────────────────────

    private static void SafeDeleteFile(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Geçici dosya silinemedi: {Path}", path);
        }
    }

    /// <summary>ZIP is the only archive format written; any other stored value is read as ZIP.</summary>
    private static string NormalizeCompressionFormat(string? format) => "Zip";

    /// <summary>Zips the session folder into the temp area for a single-file cloud upload.</summary>
    private static string CreateTempBackupZip(string localBackupDirectory)
    {
        var tempRoot = Path.Combine(JalriDexEnvironment.TempRoot(), "CloudUploads");
        Directory.CreateDirectory(tempRoot);
        return CreateArchiveFromDirectory(localBackupDirectory, tempRoot, Path.GetFileName(localBackupDirectory.TrimEnd('\\', '/')), "Zip", null, null);
    }

    /// <summary>
    /// Writes <paramref name="sourceDirectory"/> (paths relative to it) into
    /// <c>{destinationDirectory}\{archiveBaseName}.zip</c>, replacing an older file of that name.
    /// </summary>
    private static string CreateArchiveFromDirectory(
        string sourceDirectory,
        string destinationDirectory,
        string archiveBaseName,
        string? compressionFormat,
        Action<string>? logAction,
        Action<int, int, string>? onProgress)
    {
        Directory.CreateDirectory(destinationDirectory);
        var archivePath = Path.Combine(destinationDirectory, archiveBaseName + ".zip");
        var files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
        var label = LocalizedMessageBox.L("Sıkıştırma");
        logAction?.Invoke(string.Format(LocalizedMessageBox.L("    {0} dosya sıkıştırılıyor: {1}"), files.Length, Path.GetFileName(archivePath)));
        SafeDeleteFile(archivePath);
        using (var zip = ZipFile.Open(archivePath, ZipArchiveMode.Create))
        {
            for (var i = 0; i < files.Length; i++)
            {
                var entryName = Path.GetRelativePath(sourceDirectory, files[i]).Replace('\\', '/');
                zip.CreateEntryFromFile(files[i], entryName, CompressionLevel.Optimal);
                onProgress?.Invoke(i + 1, files.Length, label);
            }
        }

        return archivePath;
    }

    /// <summary>Throws when the archive is missing, empty or cannot be read back entry by entry.</summary>
    private static void ValidateLocalBackupArchive(string archivePath)
    {
        var info = new FileInfo(archivePath);
        if (!info.Exists || info.Length == 0)
            throw new IOException(string.Format(LocalizedMessageBox.L("Arşiv oluşturulamadı: {0}"), archivePath));
        using var zip = ZipFile.OpenRead(archivePath);
        foreach (var entry in zip.Entries)
        {
            using var stream = entry.Open();
            stream.CopyTo(Stream.Null);
        }
    }

    // ── FTP ─────────────────────────────────────────────────────────────

    private Dictionary<string, string> BuildFtpConfigDictionary() => new()
    {
        ["Host"] = FtpConnectionHelper.NormalizeCredential(FtpHost),
        ["Port"] = FtpPort.ToString(),
        ["Username"] = FtpConnectionHelper.NormalizeCredential(FtpUsername),
        ["Password"] = FtpConnectionHelper.NormalizeCredential(FtpPassword),
        ["RemotePath"] = FtpConnectionHelper.NormalizeRemotePath(FtpRemotePath),
        ["UseSsl"] = FtpUseSsl.ToString(),
        ["TransferMethod"] = FtpConnectionHelper.NormalizeFtpMethod(FtpTransferMethod),
        [FtpUploadFlatToRemoteRootKey] = FtpUploadFlatToRemoteRoot.ToString()
    };

    /// <summary>
    /// Asks whether to retry in Compatibility mode. A headless (scheduled) run has nobody to ask
    /// and retries.
    /// </summary>
    private static bool AskFtpCompatibilityFallback(string host, string message)
    {
        if (App.IsHeadlessRun || Application.Current == null)
        {
            Serilog.Log.Warning("FTP Modern mod başarısız, uyumluluk moduyla yeniden deneniyor: {Host}", host);
            return true;
        }

        var answer = MessageBoxResult.No;
        Application.Current.Dispatcher.Invoke(() =>
            answer = LocalizedMessageBox.ShowYesNo(message, $"FTP — {host}", MessageBoxImage.Question));
        return answer == MessageBoxResult.Yes;
    }

    private static string CombineFtpPath(string basePath, string relative)
    {
        var left = string.IsNullOrWhiteSpace(basePath) ? string.Empty : basePath.Replace('\\', '/').TrimEnd('/');
        return left + "/" + relative.Replace('\\', '/').TrimStart('/');
    }

    private static async Task EnsureFtpDirectoryAsync(AsyncFtpClient client, string remoteDirectory, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(remoteDirectory) || remoteDirectory == "/")
            return;
        if (!await client.DirectoryExists(remoteDirectory, ct))
            await client.CreateDirectory(remoteDirectory, true, ct);
    }

    private static async Task UploadFtpFileAsync(AsyncFtpClient client, string remotePath, string localFile, CancellationToken ct, bool overwrite)
    {
        var status = await client.UploadFile(
            localFile,
            remotePath,
            overwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.Skip,
            true,
            FtpVerify.None,
            null,
            ct);
        if (status == FtpStatus.Failed)
            throw new IOException($"FTP yükleme tamamlanamadı: {remotePath} ({status})");
    }

    /// <summary>
    /// Sends the session folder to the server's FTP target. Without flat upload the files go under
    /// a folder named after the session; the SQL folder can be left out.
    /// </summary>
    private async Task UploadDirectoryToFtpAsync(
        ServerConnection server,
        string localBackupDirectory,
        Action<string>? logAction,
        CancellationToken ct,
        bool skipSqlFolder,
        Func<string, Task>? onFtpLocalFileUploadedAsync,
        Action<int, int>? onFtpUploadProgress)
    {
        var files = CollectFilesForUpload(localBackupDirectory, skipSqlFolder);
        if (files.Count == 0)
        {
            logAction?.Invoke(LocalizedMessageBox.L("    FTP hedefe gönderilecek dosya bulunamadı."));
            return;
        }

        await UploadFilesToFtpCoreAsync(server, localBackupDirectory, files, logAction, ct, onFtpLocalFileUploadedAsync, onFtpUploadProgress);
    }

    /// <summary>Sends the given files of the session folder to the server's FTP target.</summary>
    private Task UploadFilesToFtpAsync(ServerConnection server, string localBackupDirectory, List<string> files, Action<string>? logAction, CancellationToken ct)
        => UploadFilesToFtpCoreAsync(server, localBackupDirectory, files, logAction, ct, null, null);

    private async Task UploadFilesToFtpCoreAsync(
        ServerConnection server,
        string localBackupDirectory,
        List<string> files,
        Action<string>? logAction,
        CancellationToken ct,
        Func<string, Task>? onFileUploadedAsync,
        Action<int, int>? onProgress)
    {
        var cfg = server.FtpConfig ?? throw new InvalidOperationException("FTP ayarları bulunamadı.");
        var ftp = FtpConnectionHelper.NormalizeFtpConnectionDictionary(cfg);
        var host = ftp.GetValueOrDefault("Host", string.Empty);
        var username = ftp.GetValueOrDefault("Username", string.Empty);
        var password = ftp.GetValueOrDefault("Password", string.Empty);
        var port = int.TryParse(ftp.GetValueOrDefault("Port", "21"), out var parsedPort) ? parsedPort : 21;
        var useSsl = bool.TryParse(ftp.GetValueOrDefault("UseSsl", "false"), out var ssl) && ssl;
        var transferMethod = FtpConnectionHelper.NormalizeFtpMethod(ftp.GetValueOrDefault("TransferMethod", "Modern"));
        var remoteRoot = FtpConnectionHelper.NormalizeRemotePath(ftp.GetValueOrDefault("RemotePath", "/"));
        if (!ReadFtpUploadFlatToRemoteRoot(cfg))
            remoteRoot = CombineFtpPath(remoteRoot, Path.GetFileName(localBackupDirectory.TrimEnd('\\', '/')));
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(username))
            throw new InvalidOperationException("FTP hedefi için Host ve Kullanıcı gereklidir.");

        logAction?.Invoke(string.Format(LocalizedMessageBox.L("    FTP gönderimi: {0} dosya → {1}{2}"), files.Count, host, remoteRoot));
        var sent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await SendFilesOverFtpAsync(transferMethod);
        }
        catch (Exception ex) when (transferMethod == "Modern" && ex is not OperationCanceledException)
        {
            if (FtpConnectionHelper.IsAuthenticationFailure(ex))
                throw new InvalidOperationException(FtpConnectionHelper.FormatUserFacingError(ex), ex);
            if (!AskFtpCompatibilityFallback(host, "FTP gönderimi Modern modda başarısız oldu:\n" +
                    FtpConnectionHelper.FormatUserFacingError(ex) + "\n\nUyumluluk moduyla tekrar denensin mi?"))
                throw new InvalidOperationException(FtpConnectionHelper.FormatUserFacingError(ex), ex);
            await SendFilesOverFtpAsync("Compatibility");
        }

        async Task SendFilesOverFtpAsync(string method)
        {
            await using var client = FtpConnectionHelper.CreateClient(host, port, username, password, useSsl, method);
            await client.AutoConnect(ct);
            await EnsureFtpDirectoryAsync(client, remoteRoot, ct);
            var uploadYieldDelayMs = GetUploadYieldDelayMs(NormalizeBackupPerformanceProfile(_config.BackupPerformanceProfile));
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                if (sent.Contains(file))
                    continue;
                var relative = Path.GetRelativePath(localBackupDirectory, file).Replace('\\', '/');
                var remotePath = CombineFtpPath(remoteRoot, relative);
                await EnsureFtpDirectoryAsync(client, remotePath[..remotePath.LastIndexOf('/')], ct);
                await UploadFtpFileAsync(client, remotePath, file, ct, true);
                sent.Add(file);
                logAction?.Invoke($"    FTP → {relative}");
                onProgress?.Invoke(sent.Count, files.Count);
                if (onFileUploadedAsync != null)
                    await onFileUploadedAsync(file);
                if (uploadYieldDelayMs > 0)
                    await Task.Delay(uploadYieldDelayMs, ct);
            }
        }
    }

    // ── Backup API ──────────────────────────────────────────────────────

    /// <summary>Asks the Backup API to authorize the upload, with up to three attempts on transport errors and timeouts.</summary>
    private async Task<BackupAuthorizationResponse> RequestBackupAuthorizationWithRetryAsync(
        IBackupApiClient apiClient,
        Guid clientId,
        ServerConnection server,
        long estimatedSize,
        BackupTypeDto backupType,
        TimeSpan timeout,
        CancellationToken ct,
        Action<string>? logAction)
    {
        var request = new BackupAuthorizationRequest
        {
            ClientId = clientId.ToString(),
            ClientName = Environment.MachineName,
            BackupSetName = $"Manual-{server.Name}",
            EstimatedSize = estimatedSize,
            BackupType = backupType
        };
        var response = await ExecuteWithRetryAsync(async token => await apiClient.AuthorizeBackupAsync(request, token), ct, timeout, logAction);
        return response ?? throw new InvalidOperationException(LocalizedMessageBox.L("Sunucu yetkilendirme yanıtı alınamadı."));
    }

    /// <summary>
    /// Runs the call with its own timeout; a timeout, HTTP or IO error is retried up to three
    /// attempts in all, 2 s then 4 s apart. Cancellation by the caller is not retried.
    /// </summary>
    private static async Task<T> ExecuteWithRetryAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct, TimeSpan timeout, Action<string>? logAction = null)
    {
        const int maxAttempts = 3;
        for (var attempt = 1; ; attempt++)
        {
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(timeout);
            try
            {
                return await action(attemptCts.Token);
            }
            catch (Exception ex) when (attempt < maxAttempts && !ct.IsCancellationRequested
                                       && ex is OperationCanceledException or HttpRequestException or IOException or WebException)
            {
                logAction?.Invoke(string.Format(LocalizedMessageBox.L("    Sunucu çağrısı başarısız ({0}/{1}), yeniden deneniyor: {2}"), attempt, maxAttempts, ex.Message));
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
            }
        }
    }
}
