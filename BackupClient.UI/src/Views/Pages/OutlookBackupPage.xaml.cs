/*
 * Manages named Outlook backup sets kept in the shared client configuration, finds PST/OST data
 * files, and copies them into a timestamped folder. The constructor takes the configuration from
 * the service provider, moves a single legacy set into the set list, selects the first set and
 * fills the controls from it. Every later action works on the set returned by GetCurrentBackup.
 * The controls hold the working values: SaveConfig copies them back into the set, updates server
 * references after a rename, and writes the whole configuration as JSON. The file scan reads the
 * checkboxes directly, so it reflects unsaved choices.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using BackupClient.UI.Views;
using BackupClient.UI.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Shared.Contracts.Models;
using System.Text.Json;

namespace BackupClient.UI.Views.Pages;

public partial class OutlookBackupPage : UserControl
{
    /// <summary>
    /// Configuration object from dependency injection; the page changes it in place and serializes
    /// all of it on every save.
    /// </summary>
    private readonly ClientConfiguration _config;
    /// <summary>
    /// Raw scan results, which can hold duplicates; RefreshDetectedFiles removes them before
    /// binding.
    /// </summary>
    private readonly List<string> _detectedFiles = [];
    /// <summary>
    /// The set being edited. It can be a new set that is not yet in the list until SaveConfig adds
    /// it.
    /// </summary>
    private OutlookBackupConfig? _selectedBackup;

    public OutlookBackupPage()
    {
        InitializeComponent();
        _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        EnsureOutlookBackupSets();
        _selectedBackup = _config.OutlookBackups.FirstOrDefault();
        // LoadConfig must run before RefreshDetectedFiles, because the scan reads the PST, OST and
        // auto-detect checkboxes rather than the set.
        LoadConfig();
        RefreshDetectedFiles();
    }

    /// <summary>
    /// Creates the list when null, moves the legacy single set into an empty list, and names
    /// unnamed sets by position. Repeated calls leave a normalized list unchanged, so each entry
    /// point calls it first.
    /// </summary>
    private void EnsureOutlookBackupSets()
    {
        _config.OutlookBackups ??= [];
        // The legacy set is moved only into an empty list, so it is never added next to existing
        // sets.
        if (_config.OutlookBackups.Count == 0 && _config.OutlookBackup is not null)
        {
            var legacy = _config.OutlookBackup;
            if (string.IsNullOrWhiteSpace(legacy.Name))
                legacy.Name = "Outlook Yedekleme 1";
            _config.OutlookBackups.Add(legacy);
        }

        for (var i = 0; i < _config.OutlookBackups.Count; i++)
        {
            if (!string.IsNullOrWhiteSpace(_config.OutlookBackups[i].Name)) continue;
            // Position-based name: an unnamed third set (index 2) becomes "Outlook Yedekleme 3".
            _config.OutlookBackups[i].Name = $"Outlook Yedekleme {i + 1}";
        }
    }

    /// <summary>
    /// Falls back to the first listed set. With an empty list it creates a set that is not added to
    /// the list but is kept in _selectedBackup, so later calls return that same instance.
    /// </summary>
    private OutlookBackupConfig GetCurrentBackup()
    {
        EnsureOutlookBackupSets();
        _selectedBackup ??= _config.OutlookBackups.FirstOrDefault();
        if (_selectedBackup is null)
            _selectedBackup = new OutlookBackupConfig { Name = "Outlook Yedekleme 1" };
        return _selectedBackup;
    }

    /// <summary>
    /// The name counts existing sets: with two sets the new one is "Outlook Yedekleme 3". The set
    /// is added and selected before the controls reload.
    /// </summary>
    public void PrepareNewBackupSet()
    {
        EnsureOutlookBackupSets();
        var item = new OutlookBackupConfig
        {
            Name = $"Outlook Yedekleme {_config.OutlookBackups.Count + 1}"
        };
        _config.OutlookBackups.Add(item);
        _selectedBackup = item;
        LoadConfig();
        RefreshDetectedFiles();
    }

    /// <summary>
    /// Matches names case-insensitively. A null or unknown name selects the first set, or the
    /// fallback set from GetCurrentBackup when the list is empty.
    /// </summary>
    public void LoadBackupSet(string? backupName)
    {
        EnsureOutlookBackupSets();
        var selected = _config.OutlookBackups.FirstOrDefault(x =>
            string.Equals(x.Name, backupName, StringComparison.OrdinalIgnoreCase));
        _selectedBackup = selected ?? _config.OutlookBackups.FirstOrDefault();
        LoadConfig();
        RefreshDetectedFiles();
    }

    private void LoadConfig()
    {
        var backup = GetCurrentBackup();
        TxtBackupName.Text = backup.Name;
        ChkCloseOutlook.IsChecked = backup.CloseOutlookBeforeBackup;
        ChkForceCloseOutlook.IsChecked = backup.ForceCloseIfNeeded;
        ChkReopenOutlook.IsChecked = backup.ReopenOutlookAfterBackup;
        ChkAutoDetect.IsChecked = backup.AutoDetectPaths;
        ChkIncludePst.IsChecked = backup.IncludePstFiles;
        ChkIncludeOst.IsChecked = backup.IncludeOstFiles;
        // Clearing ItemsSource first makes the list rebind when the same collection is assigned
        // again, so edits made to CustomPaths in place become visible.
        LstCustomPaths.ItemsSource = null;
        LstCustomPaths.ItemsSource = backup.CustomPaths;
    }

    /// <summary>
    /// Writes control values into the current set, then persists the entire configuration, not just
    /// this set.
    /// </summary>
    private void SaveConfig()
    {
        var backup = GetCurrentBackup();
        var oldName = backup.Name;
        // A blank name is saved as "Outlook Yedekleme" with no number; other names are trimmed.
        backup.Name = string.IsNullOrWhiteSpace(TxtBackupName.Text)
            ? "Outlook Yedekleme"
            : TxtBackupName.Text.Trim();
        backup.CloseOutlookBeforeBackup = ChkCloseOutlook.IsChecked == true;
        backup.ForceCloseIfNeeded = ChkForceCloseOutlook.IsChecked == true;
        backup.ReopenOutlookAfterBackup = ChkReopenOutlook.IsChecked == true;
        backup.AutoDetectPaths = ChkAutoDetect.IsChecked == true;
        backup.IncludePstFiles = ChkIncludePst.IsChecked == true;
        backup.IncludeOstFiles = ChkIncludeOst.IsChecked == true;
        _config.OutlookBackups ??= [];
        // Servers refer to an Outlook set by name, so a rename of a listed set is carried over to them.
        if (_config.OutlookBackups.Contains(backup) && !string.Equals(oldName, backup.Name, StringComparison.Ordinal))
        {
            foreach (var server in _config.Servers ?? [])
            {
                // Only the first case-insensitive match in each server's list is replaced. A
                // server with no name list yields -1 and is skipped.
                var i = server.OutlookBackupNames?.FindIndex(n => string.Equals(n, oldName, StringComparison.OrdinalIgnoreCase)) ?? -1;
                if (i >= 0)
                    server.OutlookBackupNames![i] = backup.Name;
            }
        }

        // On the first save, the fallback set from GetCurrentBackup is added here. The rename step
        // above does not run for it, because it was not yet in the list.
        if (!_config.OutlookBackups.Contains(backup))
            _config.OutlookBackups.Add(backup);
        _selectedBackup = backup;
        _config.OutlookBackup = backup; // legacy uyumluluk

        var path = AbClientPaths.ClientConfigPath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // Serializing the whole configuration also writes the other sets and the server lists;
        // WriteAllText replaces the previous file.
        var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
        // The same JSON text is passed on, so the mirrored copy matches the written file.
        BackupClient.Core.Configuration.ClientPathsLayout.TryMirrorClientConfigJson(json);
        ClientSettingsSnapshotService.PushSnapshotAsync(_config);
    }

    /// <summary>
    /// Rebuilds the file list from scratch. With no extension checked, the list is cleared and no
    /// folders are scanned, so a backup started then finds zero files.
    /// </summary>
    private void RefreshDetectedFiles()
    {
        _detectedFiles.Clear();
        var exts = GetActiveExtensions();
        if (exts.Count == 0)
        {
            LstDetectedFiles.ItemsSource = null;
            TxtFoundCount.Text = "En az bir uzantı seçin (PST/OST).";
            return;
        }

        if (ChkAutoDetect.IsChecked == true)
        {
            var defaults = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Outlook Files"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Outlook"),
            };

            // Distinct stops a folder from being walked twice; each root is searched recursively.
            foreach (var root in defaults.Distinct(StringComparer.OrdinalIgnoreCase))
                AddFilesFromPath(root, exts);
        }

        // Custom paths are scanned whether or not auto-detection is on.
        if (GetCurrentBackup().CustomPaths is not null)
        {
            foreach (var customPath in GetCurrentBackup().CustomPaths)
                AddFilesFromPath(customPath, exts);
        }

        // A file found through both a default folder and a custom path appears once; the list is
        // sorted for display.
        var unique = _detectedFiles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        LstDetectedFiles.ItemsSource = unique;
        TxtFoundCount.Text = $"Bulunan dosya: {unique.Count}";
    }

    /// <summary>
    /// Built from the checkboxes, not the saved set. The comparer lets ".PST" match ".pst".
    /// </summary>
    private HashSet<string> GetActiveExtensions()
    {
        var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ChkIncludePst.IsChecked == true) list.Add(".pst");
        if (ChkIncludeOst.IsChecked == true) list.Add(".ost");
        return list;
    }

    /// <summary>
    /// A path can name a file, which is kept only with a wanted extension, or a folder, which is
    /// searched recursively. Any exception ends the scan of this path quietly. Because
    /// EnumerateFiles is lazy, files found before an inaccessible subfolder stay in the list.
    /// </summary>
    private void AddFilesFromPath(string path, HashSet<string> extensions)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            if (File.Exists(path))
            {
                if (extensions.Contains(Path.GetExtension(path)))
                    _detectedFiles.Add(path);
                return;
            }

            if (!Directory.Exists(path)) return;

            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                if (!extensions.Contains(Path.GetExtension(file))) continue;
                _detectedFiles.Add(file);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The dialog also allows any file type. Such a path is stored but ignored by the scan unless
    /// its extension matches. Changes stay in memory until a save.
    /// </summary>
    private void BtnAddFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Outlook veri dosyası seçin",
            Filter = "Outlook data (*.pst;*.ost)|*.pst;*.ost|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true) return;
        var backup = GetCurrentBackup();
        // Duplicate check ignores case, so the same file picked with different casing is stored
        // once.
        if (!backup.CustomPaths.Contains(dialog.FileName, StringComparer.OrdinalIgnoreCase))
            backup.CustomPaths.Add(dialog.FileName);

        LstCustomPaths.ItemsSource = null;
        LstCustomPaths.ItemsSource = backup.CustomPaths;
        RefreshDetectedFiles();
    }

    private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Outlook veri klasörü seçin" };
        if (dialog.ShowDialog() != true) return;
        var backup = GetCurrentBackup();
        if (!backup.CustomPaths.Contains(dialog.FolderName, StringComparer.OrdinalIgnoreCase))
            backup.CustomPaths.Add(dialog.FolderName);

        LstCustomPaths.ItemsSource = null;
        LstCustomPaths.ItemsSource = backup.CustomPaths;
        RefreshDetectedFiles();
    }

    private void BtnRemovePath_Click(object sender, RoutedEventArgs e)
    {
        // Removes the exact string shown in the list, which is the same entry held in CustomPaths.
        if (LstCustomPaths.SelectedItem is not string selected) return;
        GetCurrentBackup().CustomPaths.Remove(selected);
        LstCustomPaths.ItemsSource = null;
        LstCustomPaths.ItemsSource = GetCurrentBackup().CustomPaths;
        RefreshDetectedFiles();
    }

    private void BtnRefreshScan_Click(object sender, RoutedEventArgs e)
    {
        RefreshDetectedFiles();
    }

    /// <summary>
    /// Saves, confirms, then returns to the dashboard's backup view.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        SaveConfig();
        LocalizedMessageBox.Show("Outlook yedekleme ayarları kaydedildi.", "Backup",
            MessageBoxButton.OK, MessageBoxImage.Information);
        NavigateBackToSqlBackups();
    }

    private void BtnExportConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saving first makes the exported set match the controls. The save still happens if
            // the file dialog is cancelled.
            SaveConfig();
            var sfd = new SaveFileDialog
            {
                Title = "Outlook yedekleme ayarlarını dışa aktar",
                Filter = "JSON dosyası (*.json)|*.json",
                FileName = $"backupplatform-outlook-backup-{DateTime.Now:yyyyMMdd-HHmmss}.json"
            };
            if (sfd.ShowDialog() != true) return;
            // Only the selected set is exported, not the whole configuration.
            var json = JsonSerializer.Serialize(GetCurrentBackup(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(sfd.FileName, json);
            LocalizedMessageBox.Show("Outlook ayarları dışa aktarıldı.", "Backup",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw("Dışa aktarma başarısız: " + ex.Message, "Backup",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnImportConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new OpenFileDialog
            {
                Title = "Outlook yedekleme ayarlarını içe aktar",
                Filter = "JSON dosyası (*.json)|*.json|Tüm dosyalar (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            var json = File.ReadAllText(dlg.FileName);
            var imported = JsonSerializer.Deserialize<OutlookBackupConfig>(json);
            if (imported is null)
            {
                LocalizedMessageBox.Show("Dosyadan ayarlar okunamadı.", "Backup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Unnamed imports are numbered from the current count, as in PrepareNewBackupSet.
            if (string.IsNullOrWhiteSpace(imported.Name))
                imported.Name = $"Outlook Yedekleme {_config.OutlookBackups.Count + 1}";
            // The imported set is always appended as a new set and selected.
            _config.OutlookBackups.Add(imported);
            _selectedBackup = imported;
            _config.OutlookBackup = imported; // legacy uyumluluk
            // LoadConfig must come before SaveConfig, because SaveConfig reads the controls. In
            // the other order, the previous set's control values would overwrite the imported
            // settings.
            LoadConfig();
            SaveConfig();
            RefreshDetectedFiles();
            LocalizedMessageBox.Show("Outlook ayarları içe aktarıldı.", "Backup",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw("İçe aktarma başarısız: " + ex.Message, "Backup",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnStartBackup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveConfig();
            // The rescan after saving means the copy uses exactly the files the page now shows.
            RefreshDetectedFiles();
            // A null ItemsSource, left by the no-extension case, gives an empty list.
            var files = (LstDetectedFiles.ItemsSource as IEnumerable<string>)?.ToList() ?? [];
            if (files.Count == 0)
            {
                LocalizedMessageBox.Show("Yedeklenecek PST/OST dosyası bulunamadı.", "Backup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Whether Outlook was running before the backup decides later if it is reopened.
            var wasOutlookRunning = Process.GetProcessesByName("OUTLOOK").Any();
            if (wasOutlookRunning && (ChkCloseOutlook.IsChecked ?? false))
            {
                TxtStatus.Text = "Outlook kapatılıyor...";
                await CloseOutlookAsync(ChkForceCloseOutlook.IsChecked == true);
            }

            var root = Path.Combine(AbClientPaths.AppDataAbRoot(), "OutlookBackups");
            Directory.CreateDirectory(root);
            // Each run gets its own folder, named by date and time to the second.
            var target = Path.Combine(root, $"Outlook_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(target);

            var total = files.Count;
            for (var i = 0; i < total; i++)
            {
                var source = files[i];
                var fileName = Path.GetFileName(source);
                var dest = Path.Combine(target, fileName);

                // Aynı isim gelirse sessizce geçme; benzersiz hedef aç.
                if (File.Exists(dest))
                {
                    var name = Path.GetFileNameWithoutExtension(fileName);
                    var ext = Path.GetExtension(fileName);
                    // Two "Outlook.pst" files from different folders: the second becomes something
                    // like "Outlook_143005_01.pst". The loop index keeps names distinct within the
                    // same second.
                    dest = Path.Combine(target, $"{name}_{DateTime.Now:HHmmss}_{i:00}{ext}");
                }

                TxtStatus.Text = $"Kopyalanıyor: {fileName} ({i + 1}/{total})";
                // Progress is set before each copy: with 3 files it shows 0, 33.3 and 66.7, then
                // 100 after the loop.
                BackupProgress.Value = (double)i / total * 100;

                // Copies run one after another. A failure leaves the loop for the catch block, and
                // files already copied stay in the target folder.
                await OutlookDataFileCopyHelper.CopyWithSharingAndRetryAsync(source, dest);
            }

            BackupProgress.Value = 100;
            TxtStatus.Text = $"Outlook yedekleme tamamlandı ✓ ({total} dosya)";

            var selected = GetCurrentBackup();
            selected.LastBackupTarget = target;
            // Stored as a formatted day/month/year string, not as a DateTime.
            selected.LastBackupAt = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            _config.OutlookBackup = selected; // legacy uyumluluk
            // This second save persists LastBackupTarget and LastBackupAt.
            SaveConfig(); // tüm Outlook setlerini yaz

            // Outlook is reopened only if it was running before the backup; errors while starting
            // it are ignored.
            if (wasOutlookRunning && (ChkReopenOutlook.IsChecked ?? false))
            {
                try
                {
                    Process.Start(new ProcessStartInfo("outlook.exe") { UseShellExecute = true });
                }
                catch
                {
                }
            }

            LocalizedMessageBox.ShowRaw(
                $"Outlook yedekleme tamamlandı.\nHedef: {target}",
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // On failure the progress bar is reset and Outlook is not reopened.
            BackupProgress.Value = 0;
            TxtStatus.Text = "Hata";
            LocalizedMessageBox.ShowRaw(
                "Outlook yedekleme sırasında hata:\n" + ex.Message,
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks each Outlook process to close its main window and waits 1.5 seconds per process, so two
    /// processes take about 3 seconds. With force, a process still running is killed with its child
    /// processes. Without force, the backup continues even if Outlook stays open. Per-process
    /// errors are ignored.
    /// </summary>
    private static async Task CloseOutlookAsync(bool force)
    {
        var running = Process.GetProcessesByName("OUTLOOK");
        foreach (var p in running)
        {
            try
            {
                if (p.HasExited) continue;
                p.CloseMainWindow();
                await Task.Delay(1500);
                if (!p.HasExited && force)
                    p.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// If the page is not inside a DashboardView whose DataContext is a DashboardViewModel, nothing
    /// happens.
    /// </summary>
    private void NavigateBackToSqlBackups()
    {
        var host = FindParent<DashboardView>(this);
        if (host?.DataContext is DashboardViewModel vm)
            vm.NavigateCommand.Execute("Backup");
    }

    /// <summary>
    /// Walks up the visual tree recursively and returns the nearest ancestor of type T, or null at
    /// the root.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        if (parent is null) return null;
        if (parent is T typed) return typed;
        return FindParent<T>(parent);
    }
}
