/*
 * Builds and localizes the restore page's backup list and restore history. LoadBackupsFromDisk
 * clears the shared _allBackups list and the _selectedBackups key set, scans every root from
 * GetBackupRoots, removes duplicates, sorts newest first and refreshes the grid.
 * LoadBackupsFromRemoteAsync then asks the service, FTP, Google Drive and other cloud loaders in
 * turn, collecting their warning strings, and runs the same dedupe, prune and refresh steps. While
 * it runs, a progress bar and hint are shown, and the warnings appear afterwards in one status
 * line. When a second service report of the same backup arrives,
 * MergeServiceEndpointIntoExistingEntry chooses which endpoint stays primary, and it carries the
 * selection over to the rebuilt key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Contracts.Security;
using FluentFTP;
using BackupClient.Core.Security;
using BackupClient.Network;
using BackupClient.Security;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Win32;
using Serilog;
using Clipboard = System.Windows.Clipboard;
using FileAttributes = System.IO.FileAttributes;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using CornerRadius = System.Windows.CornerRadius;
using BackupClient.Core.Restore;

namespace BackupClient.UI.Views.Pages;

public partial class RestorePage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Writes localized text into every labelled control. Each T call takes a key and the Turkish
    /// text shown in code. Each control is null-checked, so the method does nothing harmful when a
    /// control does not exist yet.
    /// </summary>
    private void ApplyRestorePageLocalization()
    {
        if (TxtAccessDeniedTitle != null)
            TxtAccessDeniedTitle.Text = _uiLanguageService.T("restore.access.title", "Geri yükleme yetkisine sahip değilsiniz");
        if (TxtAccessDeniedBody != null)
            TxtAccessDeniedBody.Text = _uiLanguageService.T("restore.access.body", "Bu özelliği kullanabilmek için yönetici yetkisine sahip olmanız gerekmektedir.");
        if (TxtRestoreBackupsTitle != null)
            TxtRestoreBackupsTitle.Text = _uiLanguageService.T("restore.section.backups", "Mevcut Yedekler");

        if (BtnSelectAll != null) BtnSelectAll.Content = _uiLanguageService.T("restore.btn.selectAll", "☑ Tümünü Seç");
        if (BtnDeselectAll != null) BtnDeselectAll.Content = _uiLanguageService.T("restore.btn.deselectAll", "☐ Tümünü Kaldır");
        if (BtnRefreshBackups != null) BtnRefreshBackups.Content = _uiLanguageService.T("restore.btn.refresh", "🔄 Yenile");

        if (TxtDateFromLabel != null) TxtDateFromLabel.Text = _uiLanguageService.T("restore.filter.dateFrom", "Tarih (Başlangıç):");
        if (TxtDateToLabel != null) TxtDateToLabel.Text = _uiLanguageService.T("restore.filter.dateTo", "Tarih (Bitiş):");
        if (TxtTypeFilterLabel != null) TxtTypeFilterLabel.Text = _uiLanguageService.T("restore.filter.type", "Tür:");
        if (TxtExtensionFilterLabel != null) TxtExtensionFilterLabel.Text = _uiLanguageService.T("restore.filter.extension", "Uzantı:");
        if (DpDateFrom != null)
            DpDateFrom.ToolTip = _uiLanguageService.T("restore.tooltip.dateFrom", "Takvimden seçin veya yazıp Tab/Enter ile onaylayın; liste otomatik süzülür.");
        if (DpDateTo != null)
            DpDateTo.ToolTip = _uiLanguageService.T("restore.tooltip.dateTo", "Bitiş günü dahildir. Yenile yedekleri yeniden yükler, tarih sadece süzer.");
        if (TxtExtensionFilter != null)
            TxtExtensionFilter.ToolTip = _uiLanguageService.T("restore.tooltip.extension", "Örn: .sql, .bak");
        if (CmbBackupTypeFilter != null)
        {
            // The index is saved before the item contents are replaced and set back afterwards if
            // it is still in range, so the chosen filter stays selected after relabeling.
            int idx = CmbBackupTypeFilter.SelectedIndex;
            foreach (var o in CmbBackupTypeFilter.Items)
            {
                // Items are matched by their string Tag, not by their visible text, so relabeling
                // works in any language. Items without a ComboBoxItem wrapper or a string Tag are
                // left as they are.
                if (o is not ComboBoxItem cb) continue;
                if (cb.Tag is not string tag) continue;
                // The tag is trimmed and lowercased first, so a tag " SQL " still maps to "sql". A
                // tag outside the five known ones keeps its current Content.
                cb.Content = tag.Trim().ToLowerInvariant() switch
                {
                    "all" => (object)_uiLanguageService.T("restore.filter.all", "Tümü"),
                    "file" => _uiLanguageService.T("restore.filter.file", "Dosya"),
                    "sql" => _uiLanguageService.T("restore.filter.sql", "SQL"),
                    "outlook" => _uiLanguageService.T("restore.filter.outlook", "Outlook"),
                    "unknown" => _uiLanguageService.T("restore.filter.unknown", "Diğer"),
                    _ => cb.Content
                };
            }
            if (idx >= 0 && idx < CmbBackupTypeFilter.Items.Count)
                CmbBackupTypeFilter.SelectedIndex = idx;
        }
        if (TxtFilterAutoHint != null)
            TxtFilterAutoHint.Text = _uiLanguageService.T(
                "restore.filter.autoHint",
                "Tarih veya diğer süzgeçleri değiştirdiğinizde liste otomatik güncellenir (ayrı buton gerekmez). Yenile yalnızca yedekleri disk/sunucudan yeniden okur.");
        if (ChkGroupByBackupSet != null)
            ChkGroupByBackupSet.Content = _uiLanguageService.T(
                "restore.groupByBackupSet",
                "Merkez yedeklerini yedek setine göre grupla (aynı set altında toplu göster)");

        if (TxtHdrSelect != null) TxtHdrSelect.Text = _uiLanguageService.T("restore.grid.select", "Seçim");
        if (TxtHdrOperationDate != null) TxtHdrOperationDate.Text = _uiLanguageService.T("restore.grid.operationDate", "İşlem Tarihi");
        if (TxtHdrBackupName != null) TxtHdrBackupName.Text = _uiLanguageService.T("restore.col_backup_name", "Yedekleme adı");
        if (TxtHdrSource != null) TxtHdrSource.Text = _uiLanguageService.T("restore.grid.source", "Kaynak");
        if (TxtHdrCompression != null) TxtHdrCompression.Text = _uiLanguageService.T("restore.grid.compression", "Sıkıştırma");
        if (TxtHdrItemCount != null) TxtHdrItemCount.Text = _uiLanguageService.T("restore.grid.itemCount", "Öğe sayısı");
        if (TxtHdrLocation != null) TxtHdrLocation.Text = _uiLanguageService.T("restore.grid.location", "Konum");
        // The count line is rebuilt here as well, because its text is localized too.
        UpdateBackupCountLine();

        if (TxtLegendTitle != null) TxtLegendTitle.Text = _uiLanguageService.T("restore.legend.title", "Renk Açıklaması: ");
        if (TxtLegendLocal != null) TxtLegendLocal.Text = _uiLanguageService.T("restore.legend.local", "● Local");
        if (TxtLegendService != null) TxtLegendService.Text = _uiLanguageService.T("restore.legend.service", "● Servis");
        if (TxtLegendFtp != null) TxtLegendFtp.Text = _uiLanguageService.T("restore.legend.ftp", "● FTP");
        if (TxtLegendCloud != null) TxtLegendCloud.Text = _uiLanguageService.T("restore.legend.cloud", "● Cloud");
        if (TxtRemoteCheckingHint != null) TxtRemoteCheckingHint.Text = _uiLanguageService.T("restore.remote.checking", "Backup servislerinden yedekleme bilgileri kontrol ediliyor...");

        if (ExpRestoreSettings != null) ExpRestoreSettings.Header = _uiLanguageService.T("restore.settings.header", "Geri Yükleme Ayarları");
        if (TxtTargetFolderLabel != null) TxtTargetFolderLabel.Text = _uiLanguageService.T("restore.targetFolder", "Hedef Klasör:");
        if (TxtOptionsLabel != null) TxtOptionsLabel.Text = _uiLanguageService.T("restore.options", "Seçenekler:");
        if (ChkOverwriteExisting != null) ChkOverwriteExisting.Content = _uiLanguageService.T("restore.chk.overwrite", "Mevcut dosyaların üzerine yaz");
        if (ChkKeepFolderStructure != null) ChkKeepFolderStructure.Content = _uiLanguageService.T("restore.chk.keepStructure", "Orijinal klasör yapısını koru");
        if (ChkVerifyIntegrity != null) ChkVerifyIntegrity.Content = _uiLanguageService.T("restore.chk.verify", "Bütünlük doğrulaması yap");

        if (TxtRestoreTypeLabel != null) TxtRestoreTypeLabel.Text = _uiLanguageService.T("restore.mode.label", "Geri Yükleme Türü:");
        if (RbRestoreFileMode != null) RbRestoreFileMode.Content = _uiLanguageService.T("restore.mode.file", "Klasör/Dosya");
        if (RbRestoreSqlMode != null) RbRestoreSqlMode.Content = _uiLanguageService.T("restore.mode.sqlDb", "SQL Database");
        if (TxtSqlServerLabel != null) TxtSqlServerLabel.Text = _uiLanguageService.T("restore.sql.serverIp", "SQL Server/IP:");
        if (TxtSqlPortHeader != null) TxtSqlPortHeader.Text = _uiLanguageService.T("restore.sql.portShort", "Port");
        if (TxtSqlPortLabel != null) TxtSqlPortLabel.Text = _uiLanguageService.T("restore.sql.port", "Port:");
        if (BtnTestSqlConnection != null) BtnTestSqlConnection.Content = _uiLanguageService.T("restore.sql.testConnection", "Bağlantıyı Test Et");
        if (TxtSqlAuthLabel != null) TxtSqlAuthLabel.Text = _uiLanguageService.T("restore.sql.authentication", "Kimlik Doğrulama:");
        if (RbSqlWindowsAuth != null) RbSqlWindowsAuth.Content = _uiLanguageService.T("restore.sql.windowsAuth", "Windows");
        if (RbSqlAuth != null) RbSqlAuth.Content = _uiLanguageService.T("restore.sql.sqlAuth", "SQL Auth");
        if (TxtSqlUsernameLabel != null) TxtSqlUsernameLabel.Text = _uiLanguageService.T("restore.sql.username", "Kullanıcı Adı:");
        if (TxtSqlPasswordLabel != null) TxtSqlPasswordLabel.Text = _uiLanguageService.T("restore.sql.password", "Şifre:");
        if (TxtSqlBakTargetLabel != null) TxtSqlBakTargetLabel.Text = _uiLanguageService.T("restore.sql.bakTarget.label", ".bak geri yükleme hedefi:");
        if (RbSqlBakRestoreDatedNew != null)
            RbSqlBakRestoreDatedNew.Content = _uiLanguageService.T(
                "restore.sql.bak.datedNew",
                "Tarihli yeni veritabanı olarak geri yükle");
        if (TxtSqlBakDatedNewHint != null)
            TxtSqlBakDatedNewHint.Text = _uiLanguageService.T(
                "restore.sql.bak.datedNew.hint",
                "Aynı isim varsa sistem otomatik numara ekler (_1, _2, …).");
        if (RbSqlBakRestoreOverwrite != null)
            RbSqlBakRestoreOverwrite.Content = _uiLanguageService.T(
                "restore.sql.bak.overwrite",
                "Mevcut veritabanının üzerine yaz");

        // Idle text replaces the progress line only when it does not already hold a restore
        // progress status, so switching language during a restore does not wipe the live progress.
        if (TxtRestoreProgress != null && !LooksLikeRestoreProgressStatus(TxtRestoreProgress.Text))
            TxtRestoreProgress.Text = _uiLanguageService.T("restore.progress.idle", "Geri yüklenecek yedekleri seçin");
        // The operation status line is hidden and emptied only while no restore is running.
        if (TxtRestoreOperationStatus != null && !_restoreOperationUi.IsRestoring)
        {
            TxtRestoreOperationStatus.Visibility = Visibility.Collapsed;
            TxtRestoreOperationStatus.Text = string.Empty;
        }

        if (BtnRestoreSelected != null) BtnRestoreSelected.Content = _uiLanguageService.T("restore.btn.restore", "🔄 Seçilenleri Geri Yükle");
        if (BtnRestoreCancel != null) BtnRestoreCancel.Content = _uiLanguageService.T("restore.operation.cancel", "İptal");
        if (BtnDeletePermanent != null) BtnDeletePermanent.Content = _uiLanguageService.T("restore.btn.delete", "🗑\uFE0F Seçilenleri Kalıcı Sil");

        if (TxtHistoryTitle != null) TxtHistoryTitle.Text = _uiLanguageService.T("restore.history.title", "Son Geri Yükleme Geçmişi");
        if (BtnExportHistoryCsv != null) BtnExportHistoryCsv.Content = _uiLanguageService.T("restore.history.exportCsv", "CSV'ye Aktar");
        if (BtnClearHistory != null) BtnClearHistory.Content = _uiLanguageService.T("restore.history.clear", "Geçmişi Temizle");

        // Headers are set by position and only when the grid has at least six columns. They assume
        // the order time, source, backup file, type, target, status, which is also the order of
        // the CSV data columns.
        if (GridRestoreHistory != null && GridRestoreHistory.Columns.Count >= 6)
        {
            GridRestoreHistory.Columns[0].Header = _uiLanguageService.T("restore.history.col.time", "Zaman");
            GridRestoreHistory.Columns[1].Header = _uiLanguageService.T("restore.history.col.sourceKind", "Kaynak");
            GridRestoreHistory.Columns[2].Header = _uiLanguageService.T("restore.history.col.backupFile", "Yedek dosyası");
            GridRestoreHistory.Columns[3].Header = _uiLanguageService.T("restore.history.col.typeCategory", "Tür");
            GridRestoreHistory.Columns[4].Header = _uiLanguageService.T("restore.history.col.target", "Nereye Restore Edildi");
            GridRestoreHistory.Columns[5].Header = _uiLanguageService.T("restore.history.col.status", "Durum");
        }
    }

    /// <summary>
    /// Colors a history row dark green (RGB 30, 58, 40) when it records a completed local success.
    /// Any other row has its background cleared, because DataGrid reuses row containers and a
    /// reused row would otherwise keep the green.
    /// </summary>
    private void GridRestoreHistory_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.Item is not RestoreHistoryItem row)
            return;
        if (row.IsCompletedLocalSuccess)
        {
            e.Row.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(30, 58, 40));
        }
        else
            e.Row.ClearValue(DataGridRow.BackgroundProperty);
    }

    /// <summary>
    /// Clears the whole restore history after a Yes/No confirmation. Any answer other than Yes
    /// leaves the history untouched.
    /// </summary>
    private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
    {
        var confirm = LocalizedMessageBox.Show(
            "Geri yükleme geçmişindeki tüm kayıtlar silinecek.\n\nDevam etmek istiyor musunuz?",
            "Backup — Geçmişi Temizle",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // The emptied list is written to restore_history.json and read back, so the grid shows
        // what the file now holds.
        _restoreHistory.Clear();
        SaveRestoreHistory();
        LoadRestoreHistory();
    }

    private void BtnExportHistoryCsv_Click(object sender, RoutedEventArgs e)
    {
        // With no history there is nothing to export, so an information box is shown and no save
        // dialog opens.
        if (_restoreHistory.Count == 0)
        {
            LocalizedMessageBox.Show("Dışa aktarılacak geçmiş kaydı yok.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested file name carries the local time as yyyyMMdd-HHmmss, so repeated exports
        // get different default names.
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = $"restore-history-{DateTime.Now:yyyyMMdd-HHmmss}.csv" };
        if (dlg.ShowDialog() != true) return;

        // Same layout as the SQL activity export: the grid's columns, semicolon separated,
        // each field quoted, UTF-8 with a byte order mark.
        var sb = new System.Text.StringBuilder();
        // The header row comes from the grid's current column headers. Each header is passed
        // through SqlDatabaseActivityPage.Csv and wrapped in double quotes.
        sb.AppendLine(string.Join(";", GridRestoreHistory.Columns.Select(c => $"\"{SqlDatabaseActivityPage.Csv(c.Header?.ToString())}\"")));
        foreach (var h in _restoreHistory)
        {
            // The data fields are written in a fixed order. If the grid's columns are reordered or
            // renamed in XAML, this list must change too, or headers and values will no longer
            // line up.
            sb.AppendLine(string.Join(";", new[] { h.Time, h.Source, h.BackupItemName, h.Type, h.Target, h.Status }
                .Select(v => $"\"{SqlDatabaseActivityPage.Csv(v)}\"")));
        }

        try
        {
            // UTF8Encoding(true) writes a byte order mark before the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here. Any other exception leaves this
            // handler.
            LocalizedMessageBox.ShowRaw($"Kayıt hatası:\n{ex.Message}", "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        LocalizedMessageBox.Show($"Kaydedildi:\n{dlg.FileName}", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Rebuilds the backup list from local folders only. Both the backup list and the selection set
    /// are emptied first, so a reload starts from nothing and does not keep earlier checks.
    /// </summary>
    private void LoadBackupsFromDisk()
    {
        try
        {
            _allBackups.Clear();
            _selectedBackups.Clear();

            // Roots are compared case-insensitively, as Windows paths are, so the same folder
            // listed twice in different casing is scanned once. Distinct keeps the first
            // occurrence.
            var roots = GetBackupRoots()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var root in roots)
            {
                // Roots that do not exist, such as an unused default or a cloud folder that was
                // never created, are skipped without any message.
                if (!Directory.Exists(root)) continue;

                ScanBackupFiles(root);
            }

            DeduplicateRestoreList();
            PruneSelectedKeysToExistingBackups();
            // The comparer is b against a, which sorts by BackupDateTime in descending order, so
            // the newest backup comes first.
            _allBackups.Sort((a, b) => b.BackupDateTime.CompareTo(a.BackupDateTime));
            RefreshBackupList();
        }
        catch (Exception ex)
        {
            // Any failure during scanning or sorting is shown in a message box. _allBackups is
            // left with whatever had been added before the error.
            LocalizedMessageBox.ShowRaw("Yedekler yüklenirken hata oluştu:\n" + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Adds remote backups to the list without clearing it, so entries from the disk scan stay. The
    /// four loaders are awaited one after another. Each returns a warning text, or blank on
    /// success.
    /// </summary>
    private async Task LoadBackupsFromRemoteAsync()
    {
        var warnings = new List<string>();
        SetRemoteLoadingState(true);

        try
        {
            // If a loader throws instead of returning a warning, the loaders after it are skipped
            // and the catch below records the error text.
            var serviceWarning = await LoadBackupsFromServiceAsync();
            if (!string.IsNullOrWhiteSpace(serviceWarning)) warnings.Add(serviceWarning);

            var ftpWarning = await LoadBackupsFromFtpAsync();
            if (!string.IsNullOrWhiteSpace(ftpWarning)) warnings.Add(ftpWarning);

            var gdriveWarning = await LoadGoogleDriveBackupsAsync();
            if (!string.IsNullOrWhiteSpace(gdriveWarning)) warnings.Add(gdriveWarning);

            var otherCloudWarning = await LoadBackupsFromOtherCloudsAsync();
            if (!string.IsNullOrWhiteSpace(otherCloudWarning)) warnings.Add(otherCloudWarning);

            // Dedupe and prune run again because remote entries can repeat local ones or one
            // another.
            DeduplicateRestoreList();
            PruneSelectedKeysToExistingBackups();
            RefreshBackupList();
        }
        catch (Exception ex)
        {
            warnings.Add($"Uzak yedekler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            // The finally block hides the loading indicator and shows the collected warnings on
            // both paths, success and exception.
            SetRemoteLoadingState(false);
            // The status is written through the dispatcher so that the control is always updated
            // on the UI thread.
            await Dispatcher.InvokeAsync(() => SetRemoteLoadStatus(warnings));
        }
    }

    /// <summary>
    /// Shows or hides the progress bar and the checking hint together. The work runs through
    /// Dispatcher.Invoke, so callers on any thread can use it.
    /// </summary>
    private void SetRemoteLoadingState(bool isLoading)
    {
        Dispatcher.Invoke(() =>
        {
            if (RemoteLoadProgress != null)
                RemoteLoadProgress.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;

            if (TxtRemoteCheckingHint != null)
            {
                TxtRemoteCheckingHint.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
                // Opacity is reset to full each time the state changes, so the hint never starts
                // or ends partly faded.
                TxtRemoteCheckingHint.Opacity = 1;
            }

            if (isLoading)
            {
                // The timer is started only when it is not already running, so a second call while
                // loading does not restart it.
                if (!_remoteHintBlinkTimer.IsEnabled)
                    _remoteHintBlinkTimer.Start();
            }
            else
            {
                _remoteHintBlinkTimer.Stop();
            }
        });
    }

    /// <summary>
    /// Shows the collected remote warnings in one orange line, or hides the line when there are
    /// none.
    /// </summary>
    private void SetRemoteLoadStatus(IReadOnlyList<string> warnings)
    {
        if (TxtRemoteLoadStatus == null)
            return;

        // Boş olanları at, aynı satırları tekilleştir.
        var list = warnings
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Select(w => w.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // After filtering, no warnings remain, so the line is collapsed and emptied rather than
        // left with old text.
        if (list.Count == 0)
        {
            TxtRemoteLoadStatus.Visibility = Visibility.Collapsed;
            TxtRemoteLoadStatus.Text = string.Empty;
            return;
        }

        // UI’yi fazla uzatmayalım: ilk ~900 karakteri göster.
        var combined = string.Join("\n\n", list);
        // Joined text over 900 characters is cut to 900 characters and an ellipsis is added. For
        // example, a 1,200-character message ends up 901 characters long.
        if (combined.Length > 900)
            combined = combined.Substring(0, 900) + "…";

        TxtRemoteLoadStatus.Text = combined;
        try
        {
            // FindResource throws when the key is missing, and the catch then falls back to
            // orange. The ?? handles a resource that is found but null.
            TxtRemoteLoadStatus.Foreground = (System.Windows.Media.Brush)FindResource("AccentWarningBrush") ?? System.Windows.Media.Brushes.Orange;
        }
        catch
        {
            TxtRemoteLoadStatus.Foreground = System.Windows.Media.Brushes.Orange;
        }
        TxtRemoteLoadStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns null or empty input unchanged, and returns a value of up to maxChars characters
    /// unchanged. A longer value keeps its first maxChars characters plus an ellipsis, so "abcdef"
    /// with 4 becomes "abcd…".
    /// </summary>
    private static string TruncateForStatus(string value, int maxChars)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        if (value.Length <= maxChars)
            return value;

        return value.Substring(0, maxChars) + "…";
    }
    
    /// <summary>
    /// Lists the folders to scan. The two fixed roots always come first, then one entry for each
    /// LocalDisk server with a non-blank path, then one entry for each Google Drive, OneDrive,
    /// Dropbox or Yandex Disk server. The paths are not checked for existence here; the caller does
    /// that.
    /// </summary>
    private List<string> GetBackupRoots()
    {
        var roots = new List<string>();

        // Geri yükleme listesi: varsayılan yedek kökü + her LocalDisk için yalnızca o yerel yol + bulut klasörleri.
        roots.Add(Path.Combine(AbClientPaths.AppDataAbRoot(), "Backups"));
        roots.Add(@"C:\BackupStorage");

        var clientConfigPath = AbClientPaths.ClientConfigPath();

        if (File.Exists(clientConfigPath))
        {
            try
            {
                var json = File.ReadAllText(clientConfigPath);
                // If the config file cannot be read or parsed, the catch below leaves only the two
                // default roots.
                var config = JsonSerializer.Deserialize<ClientConfiguration>(json);

                if (config?.Servers is not null)
                {
                    foreach (var server in config.Servers)
                    {
                        if (server.BackupDestination == BackupDestinationType.LocalDisk &&
                            !string.IsNullOrWhiteSpace(server.LocalDiskPath))
                        {
                            roots.Add(server.LocalDiskPath);
                        }

                        if (server.BackupDestination is BackupDestinationType.GoogleDrive or BackupDestinationType.OneDrive or BackupDestinationType.Dropbox or BackupDestinationType.YandexDisk)
                        {
                            // For these four destinations ResolveLocalCloudFolder always returns a
                            // path. The blank check matters only for other destination types,
                            // where it returns null.
                            var cloudPath = ResolveLocalCloudFolder(server);
                            if (!string.IsNullOrWhiteSpace(cloudPath))
                                roots.Add(cloudPath);
                        }
                    }
                }
            }
            catch
            {
                // Config okunamazsa default rootlarla devam et.
            }
        }

        return roots;
    }

    /// <summary>
    /// Works out the local folder that mirrors a cloud destination. The sub-folder name comes from
    /// CloudConfig "Folder" and defaults to "Backup" when the config, the key or the value is
    /// missing. Each provider first tries
    /// Documents\Backup\CloudBridges\&lt;provider&gt;\&lt;folder&gt;. If that is absent, it uses
    /// the provider's own sync folder, and falls back to the CloudBridges provider folder when that
    /// does not exist either.
    /// </summary>
    private static string? ResolveLocalCloudFolder(ServerConnection server)
    {
        var folder = server.CloudConfig?.GetValueOrDefault("Folder", "Backup") ?? "Backup";
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        if (server.BackupDestination == BackupDestinationType.OneDrive)
        {
            var cloudBridgesPath = Path.Combine(
                documents,
                "Backup",
                "CloudBridges",
                "OneDrive",
                folder);
            if (Directory.Exists(cloudBridgesPath))
                return cloudBridgesPath;

            // The OneDrive environment variable wins over the profile default. For example, with
            // no bridge folder and OneDrive set to D:\OneDrive, an existing folder, the result is
            // D:\OneDrive\Backup.
            var oneDrivePath = Environment.GetEnvironmentVariable("OneDrive");
            var basePath = !string.IsNullOrWhiteSpace(oneDrivePath)
                ? oneDrivePath
                : Path.Combine(userProfile, "OneDrive");

            if (!Directory.Exists(basePath))
            {
                basePath = Path.Combine(documents, "Backup", "CloudBridges", "OneDrive");
            }

            // The joined path is returned even when that final folder does not exist.
            return Path.Combine(basePath, folder);
        }

        if (server.BackupDestination == BackupDestinationType.Dropbox)
        {
            var cloudBridgesPath = Path.Combine(
                documents,
                "Backup",
                "CloudBridges",
                "Dropbox",
                folder);
            if (Directory.Exists(cloudBridgesPath))
                return cloudBridgesPath;

            // Dropbox follows the same steps as OneDrive, reading the Dropbox environment
            // variable.
            var envPath = Environment.GetEnvironmentVariable("Dropbox");
            var basePath = !string.IsNullOrWhiteSpace(envPath)
                ? envPath
                : Path.Combine(userProfile, "Dropbox");

            if (!Directory.Exists(basePath))
            {
                basePath = Path.Combine(documents, "Backup", "CloudBridges", "Dropbox");
            }

            return Path.Combine(basePath, folder);
        }

        if (server.BackupDestination == BackupDestinationType.YandexDisk)
        {
            var folderPath = Path.Combine(
                documents,
                "Backup",
                "CloudBridges",
                "YandexDisk",
                folder);
            if (Directory.Exists(folderPath))
                return folderPath;

            // Yandex Disk has no environment variable step. It goes straight from the bridge
            // folder to the profile's YandexDisk folder.
            var yandexDiskPath = Path.Combine(userProfile, "YandexDisk");
            if (!Directory.Exists(yandexDiskPath))
            {
                yandexDiskPath = Path.Combine(
                    documents,
                    "Backup",
                    "CloudBridges",
                    "YandexDisk");
            }

            return Path.Combine(yandexDiskPath, folder);
        }

        if (server.BackupDestination == BackupDestinationType.GoogleDrive)
        {
            var cloudBridgesPath = Path.Combine(
                documents,
                "Backup",
                "CloudBridges",
                "GoogleDrive",
                folder);
            if (Directory.Exists(cloudBridgesPath))
                return cloudBridgesPath;

            // The candidates are tried in this order, and the first existing folder wins. If none
            // exists, the CloudBridges GoogleDrive folder is used.
            var googleDriveCandidates = new[]
            {
                Path.Combine(userProfile, "My Drive"),
                Path.Combine(userProfile, "Google Drive"),
                Path.Combine(userProfile, "Google Drive", "My Drive")
            };

            var googleDrivePath = googleDriveCandidates.FirstOrDefault(Directory.Exists);
            return Path.Combine(
                googleDrivePath ?? Path.Combine(
                    documents,
                    "Backup",
                    "CloudBridges",
                    "GoogleDrive"),
                folder);
        }

        // Destinations other than the four cloud types have no local folder.
        return null;
    }

    /// <summary>
    /// Aynı yedek için ikinci servis kaydı geldiyse: daha öncelikli uç nokta ana uç nokta olur,
    /// diğeri alternatif uç noktalar listesine eklenir.
    /// </summary>
    private void MergeServiceEndpointIntoExistingEntry(
        BackupEntry existing,
        string newEndpoint,
        ServiceRestoreFileDto item,
        string contentKindTag,
        string friendlyName)
    {
        // Ignores blank URLs, the current primary endpoint and any endpoint already listed,
        // comparing case-insensitively, so the alternates never hold duplicates.
        void AddAlternate(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;
            if (string.Equals(url, existing.RemoteEndpoint, StringComparison.OrdinalIgnoreCase))
                return;
            if (!existing.AlternateServiceEndpoints.Contains(url, StringComparer.OrdinalIgnoreCase))
                existing.AlternateServiceEndpoints.Add(url);
        }

        var expectedKey = item.FileId.ToString();

        // The SQL tag can only be set here, never cleared. If either report says SQL, the merged
        // entry stays SQL.
        if (string.Equals(contentKindTag, "sql", StringComparison.OrdinalIgnoreCase))
        {
            existing.ContentKindTag = "sql";
            existing.BackupType = "SQL";
        }

        // Daha açıklayıcı (daha uzun) görünen adı koru.
        if (!string.IsNullOrWhiteSpace(friendlyName))
        {
            // A name wins only when it is strictly longer. On equal length the existing name
            // stays.
            if (string.IsNullOrWhiteSpace(existing.FriendlyBackupName) ||
                friendlyName.Length > existing.FriendlyBackupName.Length)
            {
                existing.FriendlyBackupName = friendlyName;
            }
        }

        var oldEp = existing.RemoteEndpoint?.Trim() ?? string.Empty;
        var newEp = newEndpoint.Trim();
        var oldRank = RestoreBackupDisplayHelper.ServiceEndpointRank(oldEp);
        var newRank = RestoreBackupDisplayHelper.ServiceEndpointRank(newEp);

        // A lower rank means higher priority, so the new endpoint takes over only when it strictly
        // outranks the old one. On equal rank the existing primary is kept.
        if (newRank < oldRank && !string.IsNullOrWhiteSpace(newEp))
        {
            if (!string.IsNullOrWhiteSpace(oldEp))
                AddAlternate(oldEp);

            // The loop runs over a copy of the list, because removing from a List while
            // enumerating it would throw. The new primary must not also stay listed as an
            // alternate.
            foreach (var alt in existing.AlternateServiceEndpoints.ToList())
            {
                if (string.Equals(alt, newEp, StringComparison.OrdinalIgnoreCase))
                    existing.AlternateServiceEndpoints.Remove(alt);
            }

            var oldKey = existing.Key;
            existing.RemoteEndpoint = newEp;
            // The key is rebuilt as "service|<endpoint>|<FileId>", so it changes whenever the
            // primary endpoint changes. SourceFullPath is set to the same value.
            existing.Key = "service|" + newEp + "|" + expectedKey;
            existing.SourceFullPath = existing.Key;

            // The selection set holds keys, so a checked entry has its old key swapped for the new
            // one. Otherwise the row would appear unchecked after the merge.
            if (_selectedBackups.Remove(oldKey))
                _selectedBackups.Add(existing.Key);
        }
        else if (!string.IsNullOrWhiteSpace(newEp) &&
                 !string.Equals(newEp, oldEp, StringComparison.OrdinalIgnoreCase))
        {
            // A different endpoint that did not win becomes an alternate, and the primary and key
            // stay unchanged.
            AddAlternate(newEp);
        }
    }
}
