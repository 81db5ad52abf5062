/*
 * Lists the file, SQL and Outlook backup definitions from the shared client configuration in one
 * sorted grid and dispatches edit, delete and SQL import/export actions for them. LoadGrid
 * resolves the configuration from the service provider into _config and rebuilds the grid rows,
 * and every later handler works on that same object. Each delete path checks that no server
 * references the entry, asks for confirmation, edits the lists, calls SaveConfiguration and then
 * reloads the grid. SaveConfiguration writes the JSON, pushes a snapshot and asks the servers view
 * model to refresh its lists.
 */
using BackupClient.UI.Helpers;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BackupClient.UI.Views.Pages;

public partial class UnifiedBackupSourcesListPage : UserControl
{
    /// <summary>
    /// Holds the configuration instance resolved from the service provider, so edits here change
    /// the same object other consumers see. It stays null until LoadGrid resolves it, and the
    /// handlers check for that before acting.
    /// </summary>
    private ClientConfiguration? _config;

    public UnifiedBackupSourcesListPage()
    {
        InitializeComponent();
        // Runs after InitializeComponent because LoadGrid assigns to the grid control that it
        // creates.
        LoadGrid();
    }

    /// <summary>
    /// Rebuilds the rows from scratch on each call, so it is also used after every delete and
    /// import to show the new state.
    /// </summary>
    private void LoadGrid()
    {
        try
        {
            _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
            var list = new List<UnifiedBackupRow>();
            // A null list counts as empty, and entries with a blank name are left out of the grid,
            // so they can never be selected for edit or delete.
            foreach (var f in _config.BackupSets ?? new List<BackupSetConfig>())
            {
                if (!string.IsNullOrWhiteSpace(f.Name))
                    list.Add(UnifiedBackupRow.FromFile(f));
            }
            foreach (var s in _config.SqlBackups ?? new List<SqlBackupConfig>())
            {
                if (!string.IsNullOrWhiteSpace(s.Name))
                    list.Add(UnifiedBackupRow.FromSql(s));
            }
            // Creating the Outlook list here means the migration below and DeleteOutlook can add
            // to it without null checks.
            _config.OutlookBackups ??= new List<OutlookBackupConfig>();
            // Tekil → liste migrasyonu (ilk açılış)
            if (_config.OutlookBackups.Count == 0 && _config.OutlookBackup != null)
            {
                // A legacy entry with a blank name gets a default name; otherwise the name filter
                // below would hide the migrated item.
                if (string.IsNullOrWhiteSpace(_config.OutlookBackup.Name))
                    _config.OutlookBackup.Name = "Outlook Yedekleme 1";
                _config.OutlookBackups.Add(_config.OutlookBackup);
                // Saving here persists the migration immediately, so the next load sees a
                // non-empty list and skips this branch.
                SaveConfiguration();
            }
            foreach (var o in _config.OutlookBackups)
            {
                if (!string.IsNullOrWhiteSpace(o.Name))
                    list.Add(UnifiedBackupRow.FromOutlook(o));
            }
            // Rows of all three kinds are merged into one list sorted by name, ignoring case, so
            // kinds are interleaved alphabetically.
            UnifiedBackupsDataGrid.ItemsSource = list.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            // Any failure, including a missing service registration, leaves the grid empty;
            // _config may already be set if the failure happened later.
            UnifiedBackupsDataGrid.ItemsSource = null;
        }
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var dash = FindDashboard();
        // Always starts on the file backup page with a null name; without a dashboard the click
        // does nothing.
        dash?.NavigateToFileBackup(null);
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (UnifiedBackupsDataGrid.SelectedItem is not UnifiedBackupRow row)
        {
            LocalizedMessageBox.Show("Lütfen düzenlemek istediğiniz kaydı seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dash = FindDashboard();
        if (dash == null)
        {
            LocalizedMessageBox.Show("Ana pencere bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The row's kind selects the dashboard editor, and the name is passed on so that page can
        // locate the entry.
        switch (row.Kind)
        {
            case UnifiedBackupKind.File:
                dash.NavigateToFileBackup(row.Name);
                break;
            case UnifiedBackupKind.Sql:
                dash.NavigateToSqlBackup(row.Name);
                break;
            case UnifiedBackupKind.Outlook:
                dash.NavigateToOutlookBackup(row.Name);
                break;
        }
    }

    private void UnifiedBackupsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Reuses the edit handler, so a double-click with no selected row shows the same prompt as the
    /// Edit button.
    /// </summary>
    private void UnifiedBackupsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        BtnEdit_Click(sender, e);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        // A missing configuration gets the same "select a record" prompt as a missing selection.
        if (_config == null || UnifiedBackupsDataGrid.SelectedItem is not UnifiedBackupRow row)
        {
            LocalizedMessageBox.Show("Lütfen silmek istediğiniz kaydı seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        switch (row.Kind)
        {
            case UnifiedBackupKind.File:
                DeleteFileSet(row.Name);
                break;
            case UnifiedBackupKind.Sql:
                DeleteSql(row.Name);
                break;
            case UnifiedBackupKind.Outlook:
                DeleteOutlook(row.Name);
                break;
        }
    }

    /// <summary>
    /// Deletion order matters: block on server use, collect dependent scheduler tasks, confirm,
    /// remove from configuration, save, then remove the tasks.
    /// </summary>
    private void DeleteFileSet(string name)
    {
        if (_config == null) return;
        // 1) Bu seti kullanan sunucular var mı? — varsa silmeyi engelle ve listele.
        var usingServers = _config.Servers
            .Where(s => s.BackupSetNames != null &&
                        s.BackupSetNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            .Select(s => s.Name)
            .ToList();
        // Server references block the delete outright, so the user must clear them on the servers
        // page first.
        if (usingServers.Count > 0)
        {
            var msg = $"'{name}' dosya yedek seti şu sunucularda kullanılıyor:\n\n  - {string.Join("\n  - ", usingServers)}\n\n" +
                      "Bu seti silmek için önce 'Sunucular' sayfasından ilgili sunucularda işaretini kaldırın.";
            LocalizedMessageBox.Show(msg, "Silme Engellendi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 2) Bu yedeklemeye bağlı zamanlayıcı görevleri (mirror/klasör eşitleme) varsa önceden uyar
        //    ve onayla birlikte onları da sil — aksi halde görev artık geçersiz bir kaynağa bakmaya devam eder.
        var tasks = BackupDeletionSchedulerCleanup.FindSchedulerTasksReferencingBackupSet(_config, name).ToList();

        var question = $"'{name}' dosya yedek setini silmek istediğinize emin misiniz?";
        // The confirmation lists the dependent tasks, so a Yes also approves their removal.
        if (tasks.Count > 0)
        {
            question += $"\n\nBu sete bağlı {tasks.Count} zamanlayıcı görevi (klasör eşitleme) de silinecektir:" +
                        $"\n{BackupDeletionSchedulerCleanup.FormatSchedulerTasksForMessage(tasks, 10)}";
        }
        if (LocalizedMessageBox.Show(question, "Backup — Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _config.BackupSets ??= new List<BackupSetConfig>();
        // RemoveAll drops every case-insensitive name match; zero removals means the grid was
        // stale, so it reloads instead of reporting success.
        if (_config.BackupSets.RemoveAll(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            LocalizedMessageBox.Show($"'{name}' adlı dosya yedek seti yapılandırmada bulunamadı (liste güncellenmiş olabilir).", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            LoadGrid();
            return;
        }

        // Server references are stripped again with the same case-insensitive rule, after the
        // earlier check found none.
        foreach (var server in _config.Servers)
        {
            if (server.BackupSetNames != null)
                server.BackupSetNames.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }
        _config.FolderSyncJobs ??= new List<FolderSyncJobConfig>();
        // Folder sync jobs whose source is this set are removed with it, without being listed in
        // the confirmation.
        _config.FolderSyncJobs.RemoveAll(j => string.Equals(j.BackupSetSourceName, name, StringComparison.OrdinalIgnoreCase));
        SaveConfiguration();
        // Scheduler tasks are removed only after the configuration has been saved, using the list
        // captured before the set was deleted.
        BackupDeletionSchedulerCleanup.RemoveSchedulerTasks(_config, tasks);
        LoadGrid();
        LocalizedMessageBox.Show(tasks.Count > 0
            ? $"Dosya yedek seti ve bağlı {tasks.Count} zamanlayıcı görevi silindi."
            : "Dosya yedek seti silindi.",
            "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void DeleteSql(string name)
    {
        if (_config == null) return;

        // Only the first case-insensitive match is removed; if none is found the method returns
        // without any message.
        var selectedBackup = _config.SqlBackups.FirstOrDefault(x =>
            string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (selectedBackup == null) return;

        // Bu SQL yedeklemesini kullanan sunucular var mı?
        var usingServers = _config.Servers
            .Where(s => s.SqlBackupNames != null && s.SqlBackupNames.Contains(selectedBackup.Name))
            .Select(s => s.Name)
            .ToList();

        if (usingServers.Count > 0)
        {
            var serverList = string.Join("\n  - ", usingServers);
            LocalizedMessageBox.ShowFormat(
                "'{0}' SQL yedeklemesi şu sunucularda kullanılıyor:\n\n  - {1}\n\n" +
                "Bu yedeklemeyi silmek için önce bu sunuculardan kaldırmanız gerekiyor.\n\n" +
                "Lütfen 'Sunucular' sayfasından ilgili sunucuları düzenleyip bu SQL yedeklemeyi kaldırın.",
                "Silme Engellendi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                selectedBackup.Name, serverList);
            return;
        }

        var deleteResult = LocalizedMessageBox.ShowYesNoFormat(
            "'{0}' SQL yedeklemesini silmek istediğinize emin misiniz?",
            "Backup — Silme Onayı",
            selectedBackup.Name);
        if (deleteResult != MessageBoxResult.Yes) return;

        // The name is kept in a local for the schedule cleanup that runs after the list has been
        // edited.
        var deletedName = selectedBackup.Name;
        _config.SqlBackups.Remove(selectedBackup);
        foreach (var server in _config.Servers)
        {
            if (server.SqlBackupNames != null)
            {
                server.SqlBackupNames.Remove(selectedBackup.Name);
            }
        }

        SaveConfiguration();
        // Mirror schedule tasks for this SQL backup are cleaned up after saving, keyed by the
        // deleted name.
        SqlMirrorScheduleSync.RemoveTasksForDeletedSqlBackup(_config, deletedName);
        LoadGrid();
        LocalizedMessageBox.Show("SQL yedekleme silindi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void DeleteOutlook(string name)
    {
        if (_config == null) return;
        _config.OutlookBackups ??= new List<OutlookBackupConfig>();

        var selected = _config.OutlookBackups.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (selected == null) return;

        // Null server and name lists are treated as empty, so a missing list never blocks the
        // delete.
        var usingServers = (_config.Servers ?? new List<ServerConnection>())
            .Where(s => (s.OutlookBackupNames ?? new List<string>()).Contains(selected.Name))
            .Select(s => s.Name)
            .ToList();
        if (usingServers.Count > 0)
        {
            LocalizedMessageBox.Show($"'{selected.Name}' Outlook yedeklemesi şu sunucularda kullanılıyor:\n\n  - {string.Join("\n  - ", usingServers)}\n\nÖnce Sunucular sayfasından kaldırın.", "Silme Engellendi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (LocalizedMessageBox.Show($"'{selected.Name}' Outlook yedeklemesini silmek istediğinize emin misiniz?", "Backup — Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _config.OutlookBackups.Remove(selected);
        // If the legacy single Outlook field named the deleted entry, it is repointed to the first
        // remaining one, or null. Otherwise, once the list is empty, LoadGrid would migrate the
        // deleted entry back in.
        if (string.Equals(_config.OutlookBackup?.Name, selected.Name, StringComparison.OrdinalIgnoreCase))
            _config.OutlookBackup = _config.OutlookBackups.FirstOrDefault();

        foreach (var server in _config.Servers ?? new List<ServerConnection>())
        {
            server.OutlookBackupNames?.Remove(selected.Name);
        }

        SaveConfiguration();
        LoadGrid();
        LocalizedMessageBox.Show("Outlook yedekleme silindi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Writes only the SQL backup list as indented JSON to the chosen file; the configuration
    /// itself is not changed or saved.
    /// </summary>
    private void BtnExportAllSqlBackups_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_config == null)
            {
                LocalizedMessageBox.Show("Yapılandırma yüklenemedi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "SQL yedeklemelerinin tümünü dışa aktar",
                Filter = "JSON dosyası (*.json)|*.json",
                FileName = $"jalridex-sql-backups-all-{DateTime.Now:yyyyMMdd-HHmmss}.json"
            };
            // ShowDialog returns a nullable bool, so cancel and close both end here without
            // writing.
            if (dlg.ShowDialog() != true) return;
            var json = System.Text.Json.JsonSerializer.Serialize(_config.SqlBackups, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(dlg.FileName, json);
            LocalizedMessageBox.Show("SQL yedekleme listesi dışa aktarıldı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Dışa aktarma başarısız: {0}", "Backup", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }

    /// <summary>
    /// Replaces the whole SQL backup list with the file's contents after confirmation; there is no
    /// merge with existing entries.
    /// </summary>
    private void BtnImportAllSqlBackups_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_config == null)
            {
                LocalizedMessageBox.Show("Yapılandırma yüklenemedi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "SQL yedeklemelerinin tümünü içe aktar",
                Filter = "JSON dosyası (*.json)|*.json|Tüm dosyalar (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            var json = System.IO.File.ReadAllText(dlg.FileName);
            // A JSON null literal becomes an empty list, so it hits the "no records" warning
            // instead of clearing the current list.
            var imported = System.Text.Json.JsonSerializer.Deserialize<List<SqlBackupConfig>>(json) ?? new List<SqlBackupConfig>();
            if (imported.Count == 0)
            {
                LocalizedMessageBox.Show("Dosyada SQL yedekleme kaydı bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (LocalizedMessageBox.ShowYesNo("Mevcut SQL yedekleme listesinin üzerine yazılsın mı?\n\n(Evet: tamamen değiştirir, Hayır: iptal)", "Backup", MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The old list is cleared before adding, and imported entries with blank names are
            // dropped. For example, 5 records with 1 blank name leave 4, and that count is what
            // the final message reports.
            _config.SqlBackups.Clear();
            foreach (var one in imported.Where(x => !string.IsNullOrWhiteSpace(x.Name)))
            {
                _config.SqlBackups.Add(one);
            }
            SaveConfiguration();
            ClientSettingsSnapshotService.PushSnapshotAsync(_config);
            LoadGrid();
            // The count is read after filtering, so it reflects what was actually stored.
            LocalizedMessageBox.ShowFormat("Toplam {0} SQL yedekleme içe aktarıldı.", "Backup", _config.SqlBackups.Count);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowFormat("İçe aktarma başarısız: {0}", "Backup", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }

    /// <summary>
    /// Every change made on this page is persisted through here, and it also runs from LoadGrid
    /// during the Outlook migration.
    /// </summary>
    private void SaveConfiguration()
    {
        if (_config == null) return;
        try
        {
            var configPath = Shared.Contracts.Models.AbClientPaths.ClientConfigPath();
            var dir = Path.GetDirectoryName(configPath)!;
            // The target directory is created first so the write does not fail on a first run.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var json = System.Text.Json.JsonSerializer.Serialize(_config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(configPath, json);
            // The same JSON text that was written to the main path is handed on for mirroring, so
            // both copies match.
            BackupClient.Core.Configuration.ClientPathsLayout.TryMirrorClientConfigJson(json);
            // The snapshot push is started without awaiting it, so it does not hold up the UI
            // thread or the rest of the save.
            _ = ClientSettingsSnapshotService.PushSnapshotAsync(_config);
            try
            {
                // Refreshes the servers view model's lists so its backup choices reflect additions
                // and deletions made here.
                var sv = App.ServiceProvider.GetService<ServersViewModel>();
                sv?.RefreshBackupSets();
                sv?.RefreshSqlBackups();
                sv?.RefreshOutlookBackups();
            }
            catch { }
        }
        catch (Exception ex)
        {
            // Serialization, directory and write errors are reported here; the in-memory changes
            // stay in _config even when the file was not written.
            LocalizedMessageBox.ShowRaw("Ayar dosyası kaydedilemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Walks up the visual tree from the parent of start to the first DashboardView. If none is
    /// found, it scans the application's open windows, which covers a page not yet attached to that
    /// window's tree.
    /// </summary>
    private static DashboardView? FindDashboard(DependencyObject? start)
    {
        if (start == null)
            return null;
        DependencyObject? d = VisualTreeHelper.GetParent(start);
        while (d != null)
        {
            if (d is DashboardView dv)
                return dv;
            d = VisualTreeHelper.GetParent(d);
        }
        if (Application.Current?.Windows != null)
        {
            foreach (Window w in Application.Current.Windows)
            {
                if (w is DashboardView dv)
                    return dv;
            }
        }
        return null;
    }

    /// <summary>
    /// Starts the search from this page; callers must handle a null result.
    /// </summary>
    private DashboardView? FindDashboard() => FindDashboard(this);
}
