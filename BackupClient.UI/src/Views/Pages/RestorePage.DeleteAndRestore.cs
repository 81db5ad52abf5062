/*
 * Deletes and restores backups chosen on the restore page, and keeps the restore history list.
 * Deletion first widens the selection with copies of the same backup kept at other destinations,
 * then removes each one locally, through the service API, over FTP or through the cloud providers,
 * showing progress in a dialog that can't be closed until the loop ends. Restore runs in a fixed
 * order: entries the server can batch are downloaded first, then schedule-config snapshots, then
 * every other entry one at a time, all feeding one shared progress counter and result list. The
 * operation flag in _restoreOperationUi spans the whole restore, and deletion checks it and
 * refuses to start while it is set.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BackupClient.Core.Services;
using BackupClient.UI.Services;
using BackupClient.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.DTOs;
using Microsoft.Win32;
using Serilog;

namespace BackupClient.UI.Views.Pages;

public partial class RestorePage : UserControl
{
    /// <summary>
    /// Deletes the selected backups, plus their matching copies at other destinations, after a
    /// Yes/No confirmation. A failure on one entry is recorded and the loop moves on to the next.
    /// Both backup lists are reloaded at the end.
    /// </summary>
    private async void BtnDeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBackups.Count == 0)
        {
            LocalizedMessageBox.Show("Lütfen silinecek en az bir yedek seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Deletion is refused while a restore holds the operation flag.
        if (_restoreOperationUi.IsRestoring)
        {
            LocalizedMessageBox.Show(
                _uiLanguageService.T("restore.operation.deleteBlockedWhileRestoring", "Geri yükleme devam ederken silme başlatılamaz."),
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        // Keeps _allBackups order and drops selected keys that no longer match any loaded entry.
        var explicitlySelected = _allBackups.Where(x => _selectedBackups.Contains(x.Key)).ToList();
        // The expanded list can be longer than the selection; for example 2 picked entries with
        // one FTP copy each give 4 targets and extraCopies = 2.
        var selectedList = ExpandDeleteTargets(explicitlySelected);
        var extraCopies = Math.Max(0, selectedList.Count - explicitlySelected.Count);

        var confirm = LocalizedMessageBox.Show(
            $"Seçili/ilişkili toplam {selectedList.Count} yedek kalıcı olarak silinecek.\n" +
            (extraCopies > 0 ? $"(Aynı yedeğin diğer kopyalarından otomatik eklenen: {extraCopies})\n" : string.Empty) +
            "Bu işlem geri alınamaz.\n\nDevam etmek istiyor musunuz?",
            "Backup — Kalıcı Silme",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Shared with the Closing handler and the OK button; it stays false until the loop
        // finishes so the dialog can't be closed mid-delete.
        bool deleteCompleted = false;
        var progressDialog = new Window
        {
            Title = "Backup - Kalıcı Silme İşlemi",
            Width = 760,
            Height = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanMinimize,
            Background = new SolidColorBrush(Color.FromRgb(22, 30, 72))
        };
        // The owner is set only when the main window is visible, because CenterOwner has nothing
        // to centre on otherwise.
        var mainWindow = Application.Current?.MainWindow;
        if (mainWindow is not null && mainWindow.IsVisible)
        {
            progressDialog.Owner = mainWindow;
        }

        // Cancels every close attempt, including the title-bar button, until deleteCompleted is
        // true.
        progressDialog.Closing += (_, args) =>
        {
            if (!deleteCompleted)
            {
                args.Cancel = true;
            }
        };

        var dialogStatus = new TextBlock
        {
            Text = "Silme işlemi hazırlanıyor...",
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var dialogProgress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 10,
            Value = 0,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var dialogLog = new TextBox
        {
            IsReadOnly = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.Wrap,
            Background = new SolidColorBrush(Color.FromRgb(18, 26, 64)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(60, 70, 120)),
            Padding = new Thickness(8),
            Height = 290
        };
        var btnClose = new Button
        {
            Content = "Tamam",
            IsEnabled = false,
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Sets the flag before closing so the Closing handler lets the window go.
        btnClose.Click += (_, _) =>
        {
            deleteCompleted = true;
            progressDialog.Close();
        };
        var dialogRoot = new StackPanel
        {
            Margin = new Thickness(16)
        };
        dialogRoot.Children.Add(dialogStatus);
        dialogRoot.Children.Add(dialogProgress);
        dialogRoot.Children.Add(dialogLog);
        dialogRoot.Children.Add(btnClose);
        progressDialog.Content = dialogRoot;
        // Show is non-modal, so this method keeps running and updates the dialog while each await
        // yields.
        progressDialog.Show();

        // Adds a time-stamped line and scrolls so the newest entry stays in view.
        void AppendDialogLog(string line)
        {
            var stamp = DateTime.Now.ToString("HH:mm:ss");
            dialogLog.AppendText($"[{stamp}] {line}{Environment.NewLine}");
            dialogLog.ScrollToEnd();
        }

        int deletedCount = 0;
        var failed = new List<string>();
        var total = selectedList.Count;
        for (int i = 0; i < total; i++)
        {
            var backup = selectedList[i];
            try
            {
                // Progress is set before entry i is deleted, so with total = 4 the bar shows 0,
                // 25, 50 and 75, and reaches 100 only after the loop.
                RestoreProgressBar.Value = (double)i / total * 100;
                TxtRestoreProgress.Text = string.Format(
                    _uiLanguageService.T("restore.progress.deleting", "Siliniyor: {0} ({1}/{2})"),
                    backup.BackupName,
                    i + 1,
                    total);
                dialogProgress.Value = (double)i / total * 100;
                dialogStatus.Text = $"Siliniyor: {backup.BackupName} ({i + 1}/{total})";
                AppendDialogLog("• Başladı: " + backup.BackupName);
                // Throws on any failure; the exception is turned into a log line and a failed
                // entry instead of stopping the loop.
                await DeleteBackupEntryAsync(backup);
                deletedCount++;
                AppendDialogLog("✓ Silindi: " + backup.BackupName);
            }
            catch (Exception ex)
            {
                // Each failure is stored as "name: message" for the summary box shown after the
                // loop.
                failed.Add(backup.BackupName + ": " + ex.Message);
                AppendDialogLog("✗ Hata: " + backup.BackupName + " -> " + ex.Message);
            }
        }

        RestoreProgressBar.Value = 100;
        TxtRestoreProgress.Text = string.Format(
            _uiLanguageService.T("restore.progress.deleteDone", "Silme tamamlandı — Başarılı: {0}, Hatalı: {1}"),
            deletedCount,
            failed.Count);
        dialogProgress.Value = 100;
        dialogStatus.Text = $"Silme tamamlandı — Başarılı: {deletedCount}, Hatalı: {failed.Count}";
        AppendDialogLog($"İşlem tamamlandı. Başarılı={deletedCount}, Hatalı={failed.Count}");

        // Setting the flag here also lets the title-bar close button work once the loop has ended.
        deleteCompleted = true;
        btnClose.IsEnabled = true;

        // Lists at most 10 failures; with 13 failures the box shows the first 10 and then "+3".
        if (failed.Count > 0)
        {
            LocalizedMessageBox.Show(
                "Bazı yedekler silinemedi:\n\n" + string.Join("\n", failed.Take(10)) + (failed.Count > 10 ? $"\n... +{failed.Count - 10} kayıt" : string.Empty),
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // Reloads local and remote lists so deleted entries disappear; the final summary box opens
        // only after the remote load finishes.
        LoadBackupsFromDisk();
        await LoadBackupsFromRemoteAsync();

        LocalizedMessageBox.Show(
            $"Kalıcı silme tamamlandı.\nBaşarılı: {deletedCount}\nHatalı: {failed.Count}",
            "Backup",
            MessageBoxButton.OK,
            failed.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Removes one entry from its storage, choosing the method by IsRemote and RemoteProvider
    /// (compared case-insensitively). Missing data or an unsupported provider throws
    /// InvalidOperationException, which the caller records as a failure.
    /// </summary>
    private async Task DeleteBackupEntryAsync(BackupEntry entry)
    {
        // A local path that is neither a file nor a directory is taken as already gone and returns
        // without error.
        if (!entry.IsRemote)
        {
            if (File.Exists(entry.SourceFullPath))
            {
                File.Delete(entry.SourceFullPath);
            }
            else if (Directory.Exists(entry.SourceFullPath))
            {
                Directory.Delete(entry.SourceFullPath, recursive: true);
            }
            return;
        }

        // Service entries need both the endpoint and the file id to build the delete request.
        if (string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(entry.RemoteEndpoint) || string.IsNullOrWhiteSpace(entry.RemoteFileId))
            {
                throw new InvalidOperationException("Servis silme için endpoint/fileId bilgisi eksik.");
            }

            // Trailing slashes are trimmed from the endpoint so it joins the API path with exactly
            // one slash.
            var url = $"{entry.RemoteEndpoint.TrimEnd('/')}/api/backup/restore-files/{entry.RemoteFileId}";
            using var client = CreateServiceHttpClientForRequestUrl(url, TimeSpan.FromSeconds(30));
            using var response = await client.DeleteAsync(url);
            // A 404 counts as success, so deleting something the server no longer has does not
            // count as a failure.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                var body = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException($"Servis silme hatası: {(int)response.StatusCode} {body}");
            }
            return;
        }

        if (string.Equals(entry.RemoteProvider, "FTP", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(entry.RemoteEndpoint) || string.IsNullOrWhiteSpace(entry.RemotePath))
            {
                throw new InvalidOperationException("FTP silme için endpoint/path bilgisi eksik.");
            }

            // The endpoint is read as "host:port"; the host is the first non-empty part.
            var hostPort = entry.RemoteEndpoint.Split(':', StringSplitOptions.RemoveEmptyEntries);
            var host = hostPort.FirstOrDefault() ?? throw new InvalidOperationException("FTP host yok.");
            // The port falls back to 21 when there is no second part or it isn't a valid integer.
            var port = hostPort.Length > 1 && int.TryParse(hostPort[1], out var p) ? p : 21;
            var ftp = FtpConnectionHelper.CreateClient(
                host,
                port,
                entry.RemoteUsername ?? string.Empty,
                entry.RemotePassword ?? string.Empty,
                entry.RemoteUseSsl,
                FtpConnectionHelper.NormalizeFtpMethod(entry.RemoteTransferMethod));
            // The client is disposed when this block ends, whether the connect or the delete
            // succeeds or throws.
            await using (ftp)
            {
                await ftp.AutoConnect();
                await ftp.DeleteFile(entry.RemotePath);
            }
            return;
        }

        if (string.Equals(entry.RemoteProvider, "GoogleDrive", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(entry.RemoteFileId) || string.IsNullOrWhiteSpace(entry.RemoteEndpoint))
                throw new InvalidOperationException("Google Drive silme için sunucu adı veya dosya kimliği eksik.");
            // RemoteEndpoint is passed on as the server name; there is no cancellation here.
            await DeleteGoogleDriveFileAsync(entry.RemoteEndpoint, entry.RemoteFileId, CancellationToken.None);
            return;
        }

        throw new InvalidOperationException("Bu uzak kaynak için silme desteği yok.");
    }

    /// <summary>
    /// Fetches one value from CloudContentCipher and passes it, with the server name and file id,
    /// to each provider in _cloudProviders in turn. The first provider whose DeleteAsync returns
    /// ends the method.
    /// </summary>
    private async Task DeleteGoogleDriveFileAsync(string serverName, string fileId, CancellationToken ct)
    {
        var cloudCipher = App.ServiceProvider!.GetRequiredService<CloudContentCipher>();
        string keep = await cloudCipher.GetKeepCipherForDeleteAsync(ct).ConfigureAwait(false);
        // An exception from a provider is discarded and the next provider is tried; the exception
        // below is thrown only when every provider has thrown, or when the list is empty.
        foreach (var provider in _cloudProviders)
        {
            try
            {
                await provider.DeleteAsync(serverName, fileId, keep, ct);
                return;
            }
            catch { }
        }
        throw new InvalidOperationException("Google Drive dosyası silinemedi.");
    }

    /// <summary>
    /// Returns the selection, made unique by key, plus every other loaded entry that
    /// IsSameBackupAcrossDestinations matches with a selected entry.
    /// </summary>
    private List<BackupEntry> ExpandDeleteTargets(List<BackupEntry> explicitlySelected)
    {
        // Duplicate keys, compared case-insensitively, keep their first occurrence so ToDictionary
        // cannot throw.
        var expanded = explicitlySelected
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToDictionary(x => x.Key, x => x, StringComparer.OrdinalIgnoreCase);

        // Candidates are compared only with the explicitly selected entries, not with copies added
        // during this loop, so matching does not chain through added copies.
        foreach (var selected in explicitlySelected)
        {
            foreach (var candidate in _allBackups)
            {
                if (expanded.ContainsKey(candidate.Key))
                {
                    continue;
                }

                if (IsSameBackupAcrossDestinations(selected, candidate))
                {
                    expanded[candidate.Key] = candidate;
                }
            }
        }

        // Newest first, so deletion and its progress lines run from the most recent backup down.
        return expanded.Values.OrderByDescending(x => x.BackupDateTime).ToList();
    }

    /// <summary>
    /// Decides whether two entries with different keys are copies of one backup. Two service
    /// entries that both have a job id match only when the ids are equal. In every other case the
    /// backup type and the file name must both match and the times must be within one minute.
    /// </summary>
    private static bool IsSameBackupAcrossDestinations(BackupEntry a, BackupEntry b)
    {
        // Aynı birleşik satıra düşen varyantlar bu fonksiyona çağrılmamalı.
        if (string.Equals(a.Key, b.Key, StringComparison.OrdinalIgnoreCase))
        {
            // Entries with the same key are never counted as copies of each other.
            return false;
        }

        // Servis sonuçlarında JobId birebir güvenilir.
        if (string.Equals(a.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(b.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(a.RemoteJobId) &&
            !string.IsNullOrWhiteSpace(b.RemoteJobId))
        {
            // When both sides are service entries with job ids, the result rests on the id alone;
            // type, name and time are not checked.
            return string.Equals(a.RemoteJobId, b.RemoteJobId, StringComparison.OrdinalIgnoreCase);
        }

        // Aynı tip + aynı kaynak adı + dakika bazında yakın zaman:
        // yerel/FTP/Google Drive birleşik kopyalarını tek silme akışında topla.
        if (!string.Equals(a.BackupType, b.BackupType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the last path segment is compared, so the same file name under different folders on
        // local, FTP or cloud still matches.
        var aName = Path.GetFileName(a.BackupName ?? string.Empty);
        var bName = Path.GetFileName(b.BackupName ?? string.Empty);
        if (!string.Equals(aName, bName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Seconds are dropped before comparing, so 10:00:59 and 10:01:10 become 10:00 and 10:01,
        // one minute apart, and match, while 10:00:05 and 10:02:00 are two minutes apart and do
        // not.
        var aMinute = TrimToMinute(a.BackupDateTime);
        var bMinute = TrimToMinute(b.BackupDateTime);
        // The check is inclusive: exactly one whole minute apart still counts as the same backup.
        return Math.Abs((aMinute - bMinute).TotalMinutes) <= 1;
    }

    /// <summary>
    /// Drops seconds and smaller units and keeps Kind, so local and UTC values stay
    /// distinguishable.
    /// </summary>
    private static DateTime TrimToMinute(DateTime dt)
    {
        return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, dt.Kind);
    }

    /// <summary>
    /// When the group-by-set checkbox is ticked, service entries that carry a non-empty BackupSetId
    /// are grouped per set; every other case uses the per-run key.
    /// </summary>
    private string ResolveBackupGroupKey(BackupEntry entry)
    {
        if (ChkGroupByBackupSet?.IsChecked == true &&
            entry.BackupSetId is { } sid &&
            sid != Guid.Empty &&
            string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase))
        {
            // The "N" format writes the Guid as 32 hex digits without hyphens.
            return "svc-set:" + sid.ToString("N");
        }

        return GetBackupGroupKey(entry);
    }

    /// <summary>
    /// Builds a grouping key in priority order: service job id, then a run token taken from the
    /// paths, then source kind plus the backup time to the second.
    /// </summary>
    private static string GetBackupGroupKey(BackupEntry entry)
    {
        if (string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.RemoteJobId))
        {
            return "service-job:" + entry.RemoteJobId;
        }

        // Paths are tried in the order SourceFullPath, RemotePath, SourcePath, and the first one
        // that yields a token wins.
        var runToken = ExtractRunToken(entry.SourceFullPath) ?? ExtractRunToken(entry.RemotePath) ?? ExtractRunToken(entry.SourcePath);
        if (!string.IsNullOrWhiteSpace(runToken))
        {
            return "run:" + runToken;
        }

        // The fallback key is, for example, "ftp:" or "local:" followed by the time in
        // yyyyMMdd_HHmmss, so entries from one source are grouped only when their times match to
        // the second.
        var sourceKey = entry.IsRemote ? (string.IsNullOrWhiteSpace(entry.RemoteProvider) ? "remote" : entry.RemoteProvider.ToLowerInvariant()) : "local";
        return $"{sourceKey}:{entry.BackupDateTime:yyyyMMdd_HHmmss}";
    }

    /// <summary>
    /// Returns the first path segment, lower-cased, that ends in an underscore, 8 digits, an
    /// underscore and 6 digits, or null.
    /// </summary>
    private static string? ExtractRunToken(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Backslashes become slashes so Windows and FTP-style paths split the same way; empty
        // segments are dropped.
        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        foreach (var segment in segments)
        {
            // Segments are scanned from the root down, so an outer matching folder wins over an
            // inner one; for "Backups/Docs_12345678_123456/a.zip" the result is
            // "docs_12345678_123456".
            if (Regex.IsMatch(segment, @".*_\d{8}_\d{6}$", RegexOptions.IgnoreCase))
            {
                return segment.ToLowerInvariant();
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the chosen folder to the target box only when the dialog returns true; cancelling
    /// leaves the box unchanged.
    /// </summary>
    private void BtnSelectRestoreFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Geri Yükleme Hedef Klasörünü Seçin"
        };

        if (dialog.ShowDialog() == true)
        {
            TxtRestoreTarget.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Restores the selected backups into the target folder and then shows a summary, records
    /// history and may open the folder. Service jobs and schedule configs are handled in a server
    /// batch first; the loop afterwards restores the rest and skips those.
    /// </summary>
    private async void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click while a restore is already running.
        if (_restoreOperationUi.IsRestoring)
        {
            return;
        }

        // Enter comes before the try so the finally's Exit runs on every early return and on
        // exceptions.
        _restoreOperationUi.Enter();
        try
        {
        // A required update blocks the restore; the update window has already been shown in that
        // case.
        if (!EnsureUpdateGuardAllowsCriticalAction())
        {
            return;
        }

        var selectedBackups = _allBackups.Where(x => _selectedBackups.Contains(x.Key)).ToList();
        if (selectedBackups.Count == 0)
        {
            LocalizedMessageBox.Show("Lütfen geri yüklenecek en az bir yedek seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var targetRoot = TxtRestoreTarget.Text?.Trim();
        if (string.IsNullOrWhiteSpace(targetRoot))
        {
            LocalizedMessageBox.Show("Lütfen geri yükleme hedef klasörünü seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Creates the target folder when it is missing; a failure shows a warning and stops
            // before any restore work.
            Directory.CreateDirectory(targetRoot);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show("Geri yükleme hedef klasörü oluşturulamadı:\n" + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        bool installBackupSetChainEachLink = false;
        // The chain question is asked only when a server is configured and at least one selected
        // entry has backup-set history. Yes sends those entries through the server batch with the
        // linked chain; No leaves them for the per-entry loop.
        if (_serviceRestoreClient.TryGetServerConfig(out _, out _))
        {
            var setIds = selectedBackups
                .Where(x => x.HasBackupSetHistory)
                .Select(x => x.BackupSetId!.Value)
                .Distinct()
                .ToList();
            if (setIds.Count > 0)
            {
                var mixed = LocalizedMessageBox.Show(
                    _uiLanguageService.T(
                        "restore.chain.restoreMixedType",
                        "Geri yükleme türü:\n\nEvet — Tam (ilk) veriyi tüm temelleriyle (tam → artan → fark) önce geri yükle, ardından incremental/fark farklarıyla güncelle.\nHayır — En son noktaya kadar aynı set için dosyalardaki birleştirilmiş sürüm.\nHer zincir yedeği ayrı sunucu istemi.\n\nAynı işin farklı aşamalarını tekrar tekrar indirilmesin diye artan/fark için hayır'ı seçin.\n\nTüm yedeğin zincir geçmişine kapsamlı olarak ilerlemek ister misiniz?"),
                    _uiLanguageService.T("restore.chain.mixedTypeTitle", "Artış türü"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                installBackupSetChainEachLink = mixed == MessageBoxResult.Yes;
            }
        }

        var result = new List<string>();
        var done = 0;
        var successCount = 0;
        var failedCount = 0;
        var skippedCount = 0;
        string? lastSuccessRestoredFolderForExplorerOpen = null;
        HashSet<string>? restoreServiceJobCompleteLogMessages = null;
        RestorePage.RestoreServiceJobDownloadOneBatch? restoreServiceBatchThunk = null;
        HashSet<string>? restoreSchedSkipLogMessages = null;
        RestorePage.RestoreScheduleSnapshotsOneBatch? restoreScheduleBatchThunk = null;
        // The whole server phase is skipped when no server config is available, and then the loop
        // below handles every entry.
        if (_serviceRestoreClient.TryGetServerConfig(out var baseUrl, out var apiKey))
        {
            try
            {
                // Service entries that are not schedule configs and carry a job id; set-history
                // entries are included only when the chain was requested. The loop below uses the
                // same test to skip them.
                var remoteJobIds = selectedBackups
                    .Where(entry =>
                        string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(entry.RemoteType, "ScheduleConfig", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(entry.RemoteJobId) &&
                        (!entry.HasBackupSetHistory || installBackupSetChainEachLink))
                    .Select(entry => entry.RemoteJobId!)
                    .ToList();

                // Schedule-config entries are identified by RemoteFileId, or by RemoteSource when
                // the file id is null.
                var remoteScheduleIds = selectedBackups
                    .Where(entry =>
                        string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(entry.RemoteType, "ScheduleConfig", StringComparison.OrdinalIgnoreCase) &&
                        (!string.IsNullOrWhiteSpace(entry.RemoteFileId) ||
                         !string.IsNullOrWhiteSpace(entry.RemoteSource)))
                    .Select(entry => entry.RemoteFileId ?? entry.RemoteSource!)
                    .ToList();

                // Shared by the completion callback to avoid adding the same server log line
                // twice.
                restoreServiceJobCompleteLogMessages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // ReSharper disable AccessToModifiedClosure — batch ad dosyalarında done/RestoreProgress güncellenir
                async Task ServiceJobCompleteAsync(RestoreServiceJobCompleteMessage m)
                {
                    var line = $"Sunucu: {m.SourceScheduleName} — {m.JobCompleteLogLine()}";

                    // The set is cleared once it reaches 1000 lines to bound its size; a line seen
                    // before the clear can be added again after it.
                    if (restoreServiceJobCompleteLogMessages.Count >= 1000)
                    {
                        restoreServiceJobCompleteLogMessages.Clear();
                    }

                    var inserted = restoreServiceJobCompleteLogMessages.Add(line);
                    if (inserted)
                    {
                        result.Add(line);
                    }

                    // Only per-scope completions advance done, capped at the selection count so
                    // the bar never passes 100.
                    if (m.IsPerScopeCompletion)
                    {
                        done = Math.Min(selectedBackups.Count, done + 1);
                    }

                    RestoreProgressBar.Value = (double)done / selectedBackups.Count * 100;
                    TxtRestoreProgress.Text = string.Format(
                        _uiLanguageService.T("restore.progress.restoring", "Geri yükleniyor... {0}/{1}"),
                        done,
                        selectedBackups.Count);
                    await Task.CompletedTask;
                }

                // Reports one server archive batch: up to three names, then a count, e.g. five
                // names give "a, b, c (+2)".
                restoreServiceBatchThunk = async names =>
                {
                    if (names.Count == 0)
                    {
                        return;
                    }

                    result.Add(
                        $"Toplu arşiv: {string.Join(", ", names.Take(3))}{(names.Count > 3 ? $" (+{names.Count - 3})" : "")}");
                    // Previews done plus the batch size on the bar without changing done, which
                    // advances later as each downloaded entry is restored.
                    RestoreProgressBar.Value = (double)Math.Min(selectedBackups.Count, done + names.Count) / selectedBackups.Count * 100;
                    TxtRestoreProgress.Text = string.Format(
                        _uiLanguageService.T("restore.progress.serviceJobBatch", "Sunucu arşivi açılıyor... (parça {0})"),
                        names.Count);
                    await Task.CompletedTask;
                };
                // ReSharper restore AccessToModifiedClosure

                var serviceDownloaded = await _serviceRestoreClient.DownloadJobsAsRestoreEntriesAsync(
                    baseUrl,
                    apiKey,
                    remoteJobIds,
                    targetRoot,
                    (ct, refreshFirstPair) => _serviceStorageBrowse.GetRestoreFilesCachedOrFetchAsync(refreshFirstPair, ct),
                    ServiceJobCompleteAsync,
                    restoreBatch: restoreServiceBatchThunk,
                    cancellationToken: default,
                    includeLinkedBackupChain: installBackupSetChainEachLink);

                // Downloaded entries are restored with RestoreEntry, the local path; each one
                // advances done whether it succeeds or fails.
                foreach (var downloaded in serviceDownloaded)
                {
                    try
                    {
                        // The last success decides which folder may be opened in Explorer: a
                        // restored directory itself, or the parent of a restored file.
                        var restoredPath = RestoreEntry(downloaded, targetRoot);
                        lastSuccessRestoredFolderForExplorerOpen = Directory.Exists(restoredPath)
                            ? restoredPath
                            : Path.GetDirectoryName(restoredPath);
                        successCount++;
                        result.Add($"{downloaded.BackupName} -> {Path.GetFileName(restoredPath)}");
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        result.Add($"Hata: {downloaded.BackupName} -> {ex.Message}");
                    }

                    done++;
                    RestoreProgressBar.Value = (double)done / selectedBackups.Count * 100;
                }

                // A separate dedupe set for schedule snapshot lines, capped at 500.
                restoreSchedSkipLogMessages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                async Task ScheduleConfigSnapshotRowAsync(RestoreScheduleConfigSnapshotMessage msg)
                {
                    // Only rows marked as counting toward progress advance done; other rows still
                    // update the text and may add a log line.
                    if (msg.CountsTowardProgressBar)
                    {
                        done++;
                    }

                    RestoreProgressBar.Value = (double)done / selectedBackups.Count * 100;
                    TxtRestoreProgress.Text = string.Format(
                        _uiLanguageService.T("restore.progress.restoring", "Geri yükleniyor... {0}/{1}"),
                        done,
                        selectedBackups.Count);
                    var line = msg.LogLine();
                    if (restoreSchedSkipLogMessages.Count >= 500)
                    {
                        restoreSchedSkipLogMessages.Clear();
                    }
                    if (restoreSchedSkipLogMessages.Add(line))
                    {
                        result.Add(line);
                    }
                    await Task.CompletedTask;
                }

                // A snapshot batch advances done by its size once and adds one summary line
                // instead of a line per item.
                restoreScheduleBatchThunk = async names =>
                {
                    var n = names.Count;
                    if (n <= 0)
                    {
                        return;
                    }

                    // done is raised by the full count; only the bar value below is capped, the
                    // text shows done as it is.
                    done += n;
                    result.Add(string.Format(
                        _uiLanguageService.T(
                            "restore.schedule.batchScheduleymoved",
                            "• Artış Toplu bant kaydı: {0} adet (ayrı satır yerine özet; günlükte de tek bant)"),
                        n));
                    RestoreProgressBar.Value = (double)Math.Min(selectedBackups.Count, done) / selectedBackups.Count * 100;
                    TxtRestoreProgress.Text = string.Format(
                        _uiLanguageService.T("restore.progress.restoring", "Geri yükleniyor... {0}/{1}"),
                        done,
                        selectedBackups.Count);
                    await Task.CompletedTask;
                };

                await _serviceRestoreClient.RestoreScheduleSnapshotsAsync(
                    baseUrl,
                    apiKey,
                    remoteScheduleIds,
                    targetRoot,
                    ScheduleConfigSnapshotRowAsync,
                    scheduleRestoreBatch: restoreScheduleBatchThunk);
            }
            catch (Exception ex)
            {
                // Any exception in the server phase counts as a single failure, however many
                // entries were in the batch.
                failedCount++;
                result.Add($"Hata: Sunucu toplu arşiv açılamadı -> {ex.Message}");
                // Advances done by the number of entries the server phase was handling, the same
                // tests as the two id lists, so the bar still reflects them; both steps are capped
                // at the selection count.
                done = Math.Min(selectedBackups.Count, done + selectedBackups.Count(x =>
                    string.Equals(x.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(x.RemoteType, "ScheduleConfig", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(x.RemoteJobId) &&
                    (!x.HasBackupSetHistory || installBackupSetChainEachLink)));
                done = Math.Min(selectedBackups.Count, done + selectedBackups.Count(x =>
                    string.Equals(x.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.RemoteType, "ScheduleConfig", StringComparison.OrdinalIgnoreCase) &&
                    (!string.IsNullOrWhiteSpace(x.RemoteFileId) || !string.IsNullOrWhiteSpace(x.RemoteSource))));
                // Math.Max keeps the divisor at least 1.
                RestoreProgressBar.Value = (double)done / Math.Max(selectedBackups.Count, 1) * 100;
            }
        }

        // Runs over the whole selection; entries handled by the server phase are counted as
        // skipped here even when that phase succeeded.
        for (int i = 0; i < selectedBackups.Count; i++)
        {
            var backup = selectedBackups[i];
            // Same test as remoteJobIds above; the two must stay in step or an entry is restored
            // twice or not at all.
            if (string.Equals(backup.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(backup.RemoteType, "ScheduleConfig", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(backup.RemoteJobId) &&
                (!backup.HasBackupSetHistory || installBackupSetChainEachLink))
            {
                skippedCount++;
                continue;
            }

            // Same test as remoteScheduleIds above.
            if (string.Equals(backup.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(backup.RemoteType, "ScheduleConfig", StringComparison.OrdinalIgnoreCase) &&
                (!string.IsNullOrWhiteSpace(backup.RemoteFileId) || !string.IsNullOrWhiteSpace(backup.RemoteSource)))
            {
                skippedCount++;
                continue;
            }

            try
            {
                // Remote entries go through the async remote restore; local ones are copied or
                // extracted straight from disk.
                var restoredPath = backup.IsRemote
                    ? await RestoreRemoteEntryAsync(backup, targetRoot)
                    : RestoreEntry(backup, targetRoot);
                lastSuccessRestoredFolderForExplorerOpen = Directory.Exists(restoredPath)
                    ? restoredPath
                    : Path.GetDirectoryName(restoredPath);
                successCount++;
                result.Add($"{backup.BackupName} -> {Path.GetFileName(restoredPath)}");
            }
            catch (Exception ex)
            {
                failedCount++;
                result.Add($"Hata: {backup.BackupName} -> {ex.Message}");
            }

            // Progress here is taken from the loop index over the whole selection, replacing the
            // done-based value set during the server phase.
            RestoreProgressBar.Value = (i + 1) / (double)selectedBackups.Count * 100;
            TxtRestoreProgress.Text = string.Format(
                _uiLanguageService.T("restore.progress.restoring", "Geri yükleniyor... {0}/{1}"),
                i + 1,
                selectedBackups.Count);
        }

        TxtRestoreProgress.Text = string.Format(
            _uiLanguageService.T("restore.progress.restoreDone", "Geri yükleme tamamlandı — Başarılı: {0}, Hatalı: {1}, Atlandı: {2}"),
            successCount,
            failedCount,
            skippedCount);

        // The same summary text goes into the history status and the final message box.
        var summary = FormatRestoreOutcomeSummary(successCount, failedCount, skippedCount);
        await _catalogService.AddRestoreHistoryAsync(new RestoreHistoryItem
        {
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            BackupItemName = string.Join(", ", selectedBackups.Take(3).Select(x => x.BackupName)) + (selectedBackups.Count > 3 ? $" (+{selectedBackups.Count - 3})" : ""),
            Source = string.Join(", ", selectedBackups.Select(GetRestoreHistorySourceKindLabel).Distinct(StringComparer.OrdinalIgnoreCase)),
            Target = targetRoot,
            Status = string.Format(_uiLanguageService.T("restore.status.summary", "Tamamlandı ({0})"), summary)
        }, default);

        // Rebuilds the in-memory history from the catalog, newest first, with each item
        // normalized, so the grid shows the record just added.
        var historyItems = await _catalogService.GetHistoryAsync(default);
        _restoreHistory.Clear();
        foreach (var h in historyItems.OrderByDescending(x => ParseHistoryTime(x.Time)))
        {
            NormalizeLegacyRestoreHistoryItem(h);
            _restoreHistory.Add(h);
        }

        // Adds up to 10 result lines; for 14 lines the tail reads "+4".
        var message = $"{selectedBackups.Count} yedek öğesinin geri yüklenmesi tamamlandı.\n\n" + FormatRestoreOutcomeSummary(successCount, failedCount, skippedCount);
        if (result.Count > 0)
        {
            message += "\n\n" + string.Join("\n", result.Take(10));
            if (result.Count > 10)
            {
                message += $"\n... +{result.Count - 10} satır daha";
            }
        }

        // The preference is read before the blocking box, and the folder opens only after the box
        // is dismissed.
        var restoreOpenPref = _restoreUxSettings.GetPreference();
        LocalizedMessageBox.ShowRaw(message, "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        if (_restoreUxSettings.ShouldOpenFolderInExplorer(restoreOpenPref) &&
            !string.IsNullOrWhiteSpace(lastSuccessRestoredFolderForExplorerOpen))
        {
            TryOpenFolderInExplorer(lastSuccessRestoredFolderForExplorerOpen!);
        }
        }
        finally
        {
            // Clears the operation flag so deletion and a new restore are allowed again.
            _restoreOperationUi.Exit();
        }
    }

    /// <summary>
    /// Returns false, after showing the update window, when the update guard forbids critical
    /// operations. Any exception while checking or showing the window returns true, so the restore
    /// continues.
    /// </summary>
    private bool EnsureUpdateGuardAllowsCriticalAction()
    {
        try
        {
            // GetService may return null; the policy call receives it as is.
            var updateGuard = App.ServiceProvider!.GetService<IGlobalUpdateGuard>();
            if (UpdateGuardNavigationPolicy.CanRunCriticalOperation(updateGuard))
            {
                return true;
            }

            Log.Warning("[Update] navigation blocked because required update is active");
            // With no current guard data, a minimal required-update response is built so the
            // window still has something to show.
            var updateInfo = updateGuard?.Current ?? new UpdateCheckResponse
            {
                IsUpdateRequired = true,
                MessageKey = "update.policy.requiredMessage"
            };

            var autoUpdateService = App.ServiceProvider!.GetRequiredService<AutoUpdateService>();
            var languageService = App.ServiceProvider!.GetRequiredService<UiLanguageService>();
            new UpdateRequiredWindow(updateInfo, autoUpdateService, languageService).ShowDialog();
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Picks one of three texts: (3,0,0) gives success only, (3,1,0) gives success and failed, and
    /// (3,0,2) gives all three because skipped is non-zero.
    /// </summary>
    private string FormatRestoreOutcomeSummary(int successCount, int failedCount, int skippedCount)
    {
        if (failedCount == 0 && skippedCount == 0)
        {
            return string.Format(_uiLanguageService.T("restore.operation.summarySuccessOnly", "{0} başarılı"), successCount);
        }

        if (skippedCount == 0)
        {
            return string.Format(
                _uiLanguageService.T("restore.operation.summarySuccessFail", "{0} başarılı, {1} başarısız"),
                successCount,
                failedCount);
        }

        return string.Format(
            _uiLanguageService.T("restore.operation.summarySuccessFailSkipped", "{0} başarılı, {1} başarısız, {2} atlandı"),
            successCount,
            failedCount,
            skippedCount);
    }

    /// <summary>
    /// Opens an existing folder in Explorer; a missing folder or any start failure is silently
    /// ignored.
    /// </summary>
    private static void TryOpenFolderInExplorer(string? folderPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return;
            }

            // Trailing backslashes are trimmed before the path is wrapped in quotes.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folderPath.TrimEnd('\\')}\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // kullanıcı deneyimi için sessiz devam
        }
    }

    /// <summary>
    /// Restores a local entry under a new prefixed name in targetRoot and returns the created path.
    /// Directories are copied, archives are extracted, and other files are copied without
    /// overwriting anything.
    /// </summary>
    private static string RestoreEntry(BackupEntry entry, string targetRoot, List<string>? selectedZipEntries = null)
    {
        if (entry.IsDirectory)
        {
            var sourceDir = entry.SourceFullPath;
            // Trailing separators are trimmed first, so "C:\B\Docs\" yields "Docs" instead of an
            // empty name.
            var folderName = Path.GetFileName(sourceDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var destinationDir = BuildPrefixedTargetPath(targetRoot, folderName, string.Empty, isDirectory: true);
            CopyDirectory(sourceDir, destinationDir);
            return destinationDir;
        }

        // A missing backup file throws, and the caller records it as a failure.
        if (!File.Exists(entry.SourceFullPath))
        {
            throw new FileNotFoundException("Yedek dosyası bulunamadı.", entry.SourceFullPath);
        }

        var ext = Path.GetExtension(entry.SourceFullPath);
        var baseName = Path.GetFileNameWithoutExtension(entry.SourceFullPath);

        // The extension test is case-insensitive, so ".ZIP" and ".7Z" also count as archives.
        if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".rar", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".7z", StringComparison.OrdinalIgnoreCase))
        {
            return RestoreCompressedArchive(entry.SourceFullPath, targetRoot, baseName, ext, selectedZipEntries);
        }

        // BuildPrefixedTargetPath returns a free name, so overwrite: false does not clash with a
        // file that already exists.
        var destinationFile = BuildPrefixedTargetPath(targetRoot, baseName, ext, isDirectory: false);
        File.Copy(entry.SourceFullPath, destinationFile, overwrite: false);
        return destinationFile;
    }

    /// <summary>
    /// Extracts an archive into a fresh prefixed folder. Zip archives are handled in process, fully
    /// or only the selected entries. Other archives go to an external tool; if that fails, the user
    /// is warned and the archive file is copied instead.
    /// </summary>
    private static string RestoreCompressedArchive(string archivePath, string targetRoot, string baseName, string ext, List<string>? selectedZipEntries = null)
    {
        // The folder is created before any branch, so when the external tool fails it stays behind
        // empty next to the copied archive.
        var extractDir = BuildPrefixedTargetPath(targetRoot, baseName, string.Empty, isDirectory: true);
        Directory.CreateDirectory(extractDir);

        // ZIP: tüm entry'leri listele, seçilmemiş olanları atla
        if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Selected names are matched case-insensitively against entry names that use forward
            // slashes, so the caller must pass them in that form.
            if (selectedZipEntries != null && selectedZipEntries.Count > 0)
            {
                using var zip = System.IO.Compression.ZipFile.OpenRead(archivePath);
                var selected = new HashSet<string>(selectedZipEntries, StringComparer.OrdinalIgnoreCase);
                foreach (var entry in zip.Entries)
                {
                    // Entries with an empty Name are folder entries and hold no data.
                    if (string.IsNullOrWhiteSpace(entry.Name))
                    {
                        continue;
                    }

                    // Backslashes become slashes so entries written either way match the
                    // selection.
                    var normalizedFullName = entry.FullName.Replace('\\', '/');
                    var isSelected = selected.Contains(normalizedFullName);
                    if (!isSelected)
                    {
                        continue;
                    }

                    // The full destination must lie inside the extract folder; an entry whose path
                    // resolves outside it, e.g. through "..", is skipped.
                    var destinationPath = Path.GetFullPath(Path.Combine(extractDir, normalizedFullName));
                    var baseFull = Path.GetFullPath(extractDir);
                    // Adding the separator stops a sibling like "Docs2" from passing the prefix
                    // test for "Docs".
                    if (!destinationPath.StartsWith(baseFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var destDir = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrWhiteSpace(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    // An existing file is left untouched, and the entry is skipped without an
                    // error.
                    if (!File.Exists(destinationPath))
                    {
                        entry.ExtractToFile(destinationPath, overwrite: false);
                    }
                }
            }
            else
            {
                // Without a selection, the whole archive is extracted; overwriteFiles false makes
                // a clash throw, though the prefixed folder is new.
                ZipFile.ExtractToDirectory(archivePath, extractDir, overwriteFiles: false);
            }

            return extractDir;
        }

        // Only this branch is used for .rar and .7z.
        if (TryExtractArchiveWithExternalTool(archivePath, extractDir))
        {
            return extractDir;
        }

        // Fallback: the archive itself lands in the target under a prefixed name, and the method
        // returns that file path instead of a folder.
        ShowArchiveExtractionWarning(archivePath);
        var destinationFile = BuildPrefixedTargetPath(targetRoot, baseName, ext, isDirectory: false);
        File.Copy(archivePath, destinationFile, overwrite: false);
        return destinationFile;
    }

    /// <summary>
    /// Adds the prefix and, on a clash, _1, _2, and so on: with "x.zip" and "JALRIDEX_x.zip" both
    /// present, the second becomes "JALRIDEX_x_1.zip".
    /// </summary>
    private static string BuildPrefixedTargetPath(string targetRoot, string baseName, string extension, bool isDirectory)
    {
        // The extension is added only for files; directory names get the prefix and suffix alone.
        var prefixedBaseName = "JALRIDEX_" + baseName;
        var candidate = isDirectory
            ? Path.Combine(targetRoot, prefixedBaseName)
            : Path.Combine(targetRoot, prefixedBaseName + extension);

        var suffix = 1;
        // Both file and directory existence block a name, so a folder named like the candidate
        // file also forces the next suffix.
        while (File.Exists(candidate) || Directory.Exists(candidate))
        {
            var suffixText = $"_{suffix}";
            candidate = isDirectory
                ? Path.Combine(targetRoot, prefixedBaseName + suffixText)
                : Path.Combine(targetRoot, prefixedBaseName + suffixText + extension);
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// Copies files first, then recurses into each subfolder, building the same tree under
    /// destinationDir.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destinationDir, Path.GetFileName(file));
            // Copying without overwrite throws if a file is already present; an exception stops
            // the copy part way.
            File.Copy(file, destFile, overwrite: false);
        }

        // Each subdirectory is copied by a recursive call, so deep trees nest calls to the same
        // depth.
        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destinationDir, Path.GetFileName(subDir));
            CopyDirectory(subDir, destSubDir);
        }
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at TB, e.g. 1536 gives "1.50 KB" and 0 gives "0.00 B";
    /// the decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] suffix = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var i = 0;
        // The index stops at the last unit, so very large sizes stay in TB with a value above
        // 1024.
        while (size >= 1024 && i < suffix.Length - 1)
        {
            size /= 1024;
            i++;
        }

        return $"{size:F2} {suffix[i]}";
    }

    /// <summary>
    /// Moves an item name that was stored in Source into BackupItemName, then sets Source from
    /// IsLocalSource. Items that already have a name, have an empty Source or hold a known source
    /// label in Source are left unchanged.
    /// </summary>
    private static void NormalizeLegacyRestoreHistoryItem(RestoreHistoryItem item)
    {
        static bool LooksLikeSourceKind(string s) =>
            s.Equals("Local", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Servis", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Service", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("FTP", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Cloud", StringComparison.OrdinalIgnoreCase);

        // An item that already has a name needs no change.
        if (!string.IsNullOrWhiteSpace(item.BackupItemName))
        {
            return;
        }

        var legacyItemName = (item.Source ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(legacyItemName))
        {
            return;
        }

        // A Source that is already a source label is not an item name, so nothing is moved.
        if (LooksLikeSourceKind(legacyItemName))
        {
            return;
        }

        // Source becomes "Local" or "Service" only; FTP and cloud items written this way are shown
        // as "Service".
        item.BackupItemName = legacyItemName;
        item.Source = item.IsLocalSource ? "Local" : "Service";
    }

    /// <summary>
    /// Loads history from the JSON file, newest first, normalizing each item.
    /// </summary>
    private void LoadRestoreHistory()
    {
        try
        {
            _restoreHistory.Clear();
            if (File.Exists(RestoreHistoryPath))
            {
                // A file that holds JSON null gives an empty list rather than an exception.
                var items = JsonSerializer.Deserialize<List<RestoreHistoryItem>>(File.ReadAllText(RestoreHistoryPath)) ?? new List<RestoreHistoryItem>();
                foreach (var item in items.OrderByDescending(i => ParseHistoryTime(i.Time)))
                {
                    NormalizeLegacyRestoreHistoryItem(item);
                    _restoreHistory.Add(item);
                }
            }

            // The grid is bound on success and on failure; after a failure it shows whatever items
            // were added before the error.
            GridRestoreHistory.ItemsSource = _restoreHistory;
        }
        catch
        {
            // Any read or parse error is swallowed.
            GridRestoreHistory.ItemsSource = _restoreHistory;
        }
    }

    /// <summary>
    /// Writes the history as indented JSON, creating the folder if needed; any I/O or serialization
    /// error is ignored.
    /// </summary>
    private void SaveRestoreHistory()
    {
        try
        {
            var folder = Path.GetDirectoryName(RestoreHistoryPath);
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Keeps the first 300 items, which are the newest ones because the list is kept sorted
            // newest first.
            var safe = _restoreHistory.Take(300).ToList();
            var json = JsonSerializer.Serialize(safe, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(RestoreHistoryPath, json);
        }
        catch
        {
            // swallow
        }
    }

    /// <summary>
    /// Gives the source text written to each restore-history record, which this file builds from
    /// the distinct labels of the selected entries.
    /// </summary>
    private string GetRestoreHistorySourceKindLabel(BackupEntry entry)
    {
        return GetSourceKindLabel(ClassifyBackupSource(entry));
    }

}
