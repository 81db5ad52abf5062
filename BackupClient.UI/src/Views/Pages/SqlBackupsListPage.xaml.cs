/*
 * Lists the SQL backup entries held in the client configuration in a grid and lets the user add,
 * edit, delete, export and import them. The configuration object is resolved once when the page is
 * built and kept in a field. The grid shows that object's SqlBackups list directly, so edits to
 * the list change the shared configuration, which SaveConfiguration then writes to disk as a
 * whole. Adding and editing are handed to the dashboard window, which is found by climbing the
 * visual tree or, failing that, by scanning the application's open windows.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.Models;
using BackupClient.UI.Services;

namespace BackupClient.UI.Views.Pages;

public partial class SqlBackupsListPage : UserControl
{
    /// <summary>
    /// Stays null when the configuration could not be resolved; export and import then stop with a
    /// warning, and delete asks for confirmation but removes nothing.
    /// </summary>
    private ClientConfiguration? _config;

    public SqlBackupsListPage()
    {
        InitializeComponent();
        // Runs during construction, so the grid is filled before the page is first shown.
        LoadSqlBackups();
    }

    private void LoadSqlBackups()
    {
        try
        {
            // If resolution throws, the catch below empties the grid and this field is left null.
            _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
            // The grid shows the configuration's own list, not a copy, so removing or adding items
            // here changes the configuration that gets saved.
            SqlBackupsDataGrid.ItemsSource = _config.SqlBackups;
        }
        catch
        {
            SqlBackupsDataGrid.ItemsSource = null;
        }
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Marks the click as handled so the routed event stops bubbling to parent elements.
            e.Handled = true;
            
            // Try to find the window parent
            var window = FindParent<DashboardView>(this);
            
            // If not found via visual tree, try to find it via Application.Current.Windows
            if (window == null)
            {
                // Find the DashboardView window
                if (System.Windows.Application.Current?.Windows != null)
                {
                    // Fallback for when the page is not hosted under a DashboardView in the visual
                    // tree; the first open DashboardView is used.
                    foreach (Window w in System.Windows.Application.Current.Windows)
                    {
                        if (w is DashboardView dw)
                        {
                            window = dw;
                            break;
                        }
                    }
                }
            }
            
            if (window != null)
            {
                // Null is passed instead of a backup name, unlike the edit path, which passes the
                // selected entry's name.
                window.NavigateToSqlBackup(null);
            }
            else
            {
                LocalizedMessageBox.Show("Ana pencere bulunamadı. Lütfen uygulamayı yeniden başlatın.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (System.Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Hata: {0}", "Backup", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }

    /// <summary>
    /// Walks up one visual parent per call and returns the nearest ancestor of type T. The start
    /// element itself is never tested, and the result is null once the tree root is passed. For
    /// example, page → grid → DashboardView returns the DashboardView after two steps.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
        if (parent == null)
            return null;

        if (parent is T typedParent)
            return typedParent;

        return FindParent<T>(parent);
    }

    private void SqlBackupsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void SqlBackupsDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click on a row behaves exactly like the Edit button, including the prompt shown
        // when no row is selected.
        BtnEdit_Click(sender, e);
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        // Only a selected SqlBackupConfig counts. An empty selection or any other item type falls
        // to the prompt at the end.
        if (SqlBackupsDataGrid.SelectedItem is SqlBackupConfig selectedBackup)
        {
            var window = FindParent<DashboardView>(this);
            if (window == null)
            {
                // Try to find via Application.Current.Windows
                if (System.Windows.Application.Current?.Windows != null)
                {
                    foreach (Window w in System.Windows.Application.Current.Windows)
                    {
                        if (w is DashboardView dw)
                        {
                            window = dw;
                            break;
                        }
                    }
                }
            }
            
            if (window != null)
            {
                // The dashboard is told which entry to open by its Name alone.
                window.NavigateToSqlBackup(selectedBackup.Name);
            }
            else
            {
                LocalizedMessageBox.Show("Ana pencere bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
        {
            LocalizedMessageBox.Show("Lütfen düzenlemek istediğiniz SQL yedeklemeyi seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        var selected = SqlBackupsDataGrid.SelectedItem;
        if (selected is SqlBackupConfig selectedBackup)
        {
            // Check if SQL backup is used by any server
            if (_config != null)
            {
                // Servers refer to SQL backups by name. Any server whose SqlBackupNames list holds
                // this name blocks the delete. For example, two servers "A" and "B" that use it
                // give the list "A\n  - B".
                var usedByServers = _config.Servers
                    .Where(s => s.SqlBackupNames != null && s.SqlBackupNames.Contains(selectedBackup.Name))
                    .Select(s => s.Name)
                    .ToList();
                
                // Deletion stops here before any confirmation, so an entry still referenced by a
                // server is never removed.
                if (usedByServers.Count > 0)
                {
                    var serverList = string.Join("\n  - ", usedByServers);
                    LocalizedMessageBox.ShowFormat("'{0}' SQL yedeklemesi şu sunucularda kullanılıyor:\n\n  - {1}\n\nBu yedeklemeyi silmek için önce bu sunuculardan kaldırmanız gerekiyor.\n\nLütfen 'Sunucular' sayfasından ilgili sunucuları düzenleyip bu SQL yedeklemeyi kaldırın.", "Silme Engellendi", MessageBoxButton.OK, MessageBoxImage.Warning, selectedBackup.Name, serverList);
                    return;
                }
            }
            
            if (LocalizedMessageBox.ShowYesNoFormat("'{0}' SQL yedeklemesini silmek istediğinize emin misiniz?", "Backup — Silme Onayı", selectedBackup.Name) == MessageBoxResult.Yes)
            {
                if (_config != null)
                {
                    // The name is captured before the entry leaves the list so it can be passed to
                    // the schedule cleanup below.
                    var deletedName = selectedBackup.Name;
                    _config.SqlBackups.Remove(selectedBackup);

                    // Remove SQL backup from servers' SqlBackupNames
                    foreach (var server in _config.Servers)
                    {
                        if (server.SqlBackupNames != null)
                        {
                            server.SqlBackupNames.Remove(selectedBackup.Name);
                        }
                    }

                    // Written to disk before the schedule tasks for the deleted name are removed.
                    SaveConfiguration();
                    BackupClient.UI.Helpers.SqlMirrorScheduleSync.RemoveTasksForDeletedSqlBackup(_config, deletedName);
                    // Setting the source to null and back makes the grid rebuild its rows from the
                    // changed list.
                    SqlBackupsDataGrid.ItemsSource = null;
                    SqlBackupsDataGrid.ItemsSource = _config.SqlBackups;
                    LocalizedMessageBox.Show("SQL yedekleme silindi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        else
        {
            LocalizedMessageBox.Show("Lütfen silmek istediğiniz SQL yedeklemeyi seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnExportAllSqlBackups_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_config == null)
            {
                LocalizedMessageBox.Show("Yapılandırma yüklenemedi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default file name carries a timestamp down to the second, so repeated exports do
            // not suggest the same name.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "SQL yedeklemelerinin tümünü dışa aktar",
                Filter = "JSON dosyası (*.json)|*.json",
                FileName = $"jalridex-sql-backups-all-{DateTime.Now:yyyyMMdd-HHmmss}.json"
            };
            if (dialog.ShowDialog() != true)
                return;

            // Only the SqlBackups list is serialized, not the rest of the configuration, so an
            // import reads back a bare JSON array.
            string json = System.Text.Json.JsonSerializer.Serialize(_config.SqlBackups, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(dialog.FileName, json);
            LocalizedMessageBox.Show("SQL yedekleme listesi dışa aktarıldı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Dışa aktarma başarısız: {0}", "Backup", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }

    private void BtnImportAllSqlBackups_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_config == null)
            {
                LocalizedMessageBox.Show("Yapılandırma yüklenemedi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "SQL yedeklemelerinin tümünü içe aktar",
                Filter = "JSON dosyası (*.json)|*.json|Tüm dosyalar (*.*)|*.*"
            };
            if (dialog.ShowDialog() != true)
                return;

            string json = System.IO.File.ReadAllText(dialog.FileName);
            // A file containing JSON null gives an empty list here and takes the "no records"
            // warning. Malformed JSON throws and is reported by the catch at the end.
            var imported = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<SqlBackupConfig>>(json) ?? new System.Collections.Generic.List<SqlBackupConfig>();
            if (imported.Count == 0)
            {
                LocalizedMessageBox.Show("Dosyada SQL yedekleme kaydı bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = LocalizedMessageBox.ShowYesNo("Mevcut SQL yedekleme listesinin üzerine yazılsın mı?\n\n(Evet: tamamen değiştirir, Hayır: iptal)", "Backup", MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            // The import replaces the existing list rather than merging into it. The current list
            // is cleared only after the user confirms.
            _config.SqlBackups.Clear();
            // Entries with a missing or blank Name are dropped, so the count shown at the end can
            // be lower than the number of records in the file.
            foreach (var item in imported.Where(x => !string.IsNullOrWhiteSpace(x.Name)))
            {
                _config.SqlBackups.Add(item);
            }

            // SaveConfiguration shows its own error and does not throw, so the snapshot push and
            // the success message still run after a failed save.
            SaveConfiguration();
            // Started without being awaited, so the page does not wait for the push to finish.
            _ = BackupClient.UI.Services.ClientSettingsSnapshotService.PushSnapshotAsync(_config);
            SqlBackupsDataGrid.ItemsSource = null;
            SqlBackupsDataGrid.ItemsSource = _config.SqlBackups;
            LocalizedMessageBox.ShowFormat("Toplam {0} SQL yedekleme içe aktarıldı.", "Backup", _config.SqlBackups.Count);
        }
        catch (System.Exception ex)
        {
            LocalizedMessageBox.ShowFormat("İçe aktarma başarısız: {0}", "Backup", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }

    /// <summary>
    /// Serializes the whole configuration object, not just the SQL backups, and overwrites the
    /// client config file. Any failure is shown in a message box instead of being thrown to the
    /// caller.
    /// </summary>
    private void SaveConfiguration()
    {
        try
        {
            string configPath = Shared.Contracts.Models.AbClientPaths.ClientConfigPath();
            string? directory = System.IO.Path.GetDirectoryName(configPath);
            // Creates the config folder on first save so WriteAllText does not fail on a missing
            // directory.
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory!);
            }

            string json = System.Text.Json.JsonSerializer.Serialize(_config, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });

            System.IO.File.WriteAllText(configPath, json);
            
            // Refresh ServersViewModel.SqlBackupOptions if it exists
            try
            {
                // GetService returns null when the view model is not registered. Errors during the
                // refresh are swallowed so they cannot turn an already completed save into an
                // error message.
                var serversViewModel = App.ServiceProvider.GetService<BackupClient.UI.ViewModels.ServersViewModel>();
                serversViewModel?.RefreshSqlBackups();
            }
            catch { }
        }
        catch (System.Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Ayar dosyası kaydedilemedi: {0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }
}
