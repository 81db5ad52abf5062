/*
 * Code-behind for the page that lists file backup sets from the shared ClientConfiguration in a
 * grid and handles add, edit and delete. Add and edit hand off to the dashboard window's
 * file-backup editor by set name, with null meaning a new set. Delete refuses sets still ticked on
 * any server. Otherwise, after confirmation, it removes the set, its folder sync jobs and the
 * scheduler tasks that reference it. It then saves the configuration to disk and reloads the grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BackupClient.UI.Helpers;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// Tüm dosya yedek setlerini grid halinde gösterir.
/// Ekle/Düzenle/Sil butonları ile setlerde işlem yapılır.
/// </summary>
public partial class FileBackupSetsListPage : UserControl
{
    /// <summary>
    /// Set by LoadGrid and read by delete and save. While it is null, delete and save do nothing.
    /// </summary>
    private ClientConfiguration? _config;

    public FileBackupSetsListPage()
    {
        InitializeComponent();
        LoadGrid();
    }

    private void LoadGrid()
    {
        try
        {
            _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
            // Sets with blank names are hidden, and rows are sorted by name without regard to
            // case.
            var items = (_config.BackupSets ?? new List<BackupSetConfig>())
                .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .Select(x => new FileBackupSetRow(x))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            FileBackupSetsDataGrid.ItemsSource = items;
        }
        catch
        {
            // Any failure, such as the configuration not being registered, leaves the grid empty
            // rather than showing stale rows.
            FileBackupSetsDataGrid.ItemsSource = null;
        }
    }

    private sealed class FileBackupSetRow
    {
        public FileBackupSetRow(BackupSetConfig set)
        {
            Set = set;
        }

        public BackupSetConfig Set { get; }
        public string Name => Set.Name;
        /// <summary>
        /// The newer Sources list wins whenever it has entries. For example, Sources with 3 entries
        /// gives 3, while empty Sources with 2 SourcePaths gives 2.
        /// </summary>
        public int SourceCount => (Set.Sources?.Count ?? 0) > 0 ? Set.Sources!.Count : (Set.SourcePaths?.Count ?? 0);
        /// <summary>
        /// Any frequency other than weekly or monthly is shown as daily.
        /// </summary>
        public string ScheduleLabel => Set.Schedule switch
        {
            Shared.Contracts.Enums.ScheduleFrequency.Weekly => "Haftalık",
            Shared.Contracts.Enums.ScheduleFrequency.Monthly => "Aylık",
            _ => "Günlük"
        };
        public string AktifText => Set.IsEnabled ? "Evet" : "Hayır";
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        NavigateToEditor(null);
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (FileBackupSetsDataGrid.SelectedItem is FileBackupSetRow row)
        {
            NavigateToEditor(row.Set.Name);
        }
        else
        {
            LocalizedMessageBox.Show("Lütfen düzenlemek istediğiniz dosya yedek setini seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void FileBackupSetsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

    private void FileBackupSetsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click acts exactly like the edit button, including the hint when nothing is
        // selected.
        BtnEdit_Click(sender, e);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (FileBackupSetsDataGrid.SelectedItem is not FileBackupSetRow row)
        {
            LocalizedMessageBox.Show("Lütfen silmek istediğiniz dosya yedek setini seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_config == null) return;
        var name = row.Set.Name;
        // Names are matched without regard to case, the same way the removal below matches them.
        var usingServers = _config.Servers
            .Where(s => s.BackupSetNames?.Contains(name, StringComparer.OrdinalIgnoreCase) == true)
            .Select(s => s.Name)
            .ToList();
        if (usingServers.Count > 0)
        {
            var serverList = string.Join("\n  - ", usingServers);
            LocalizedMessageBox.Show(
                $"'{name}' dosya yedek seti şu sunucularda kullanılıyor:\n\n  - {serverList}\n\n" +
                "Bu seti silmek için önce 'Sunucular' sayfasından ilgili sunucularda işaretini kaldırın.",
                "Silme Engellendi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The linked tasks are collected before anything is removed, so they can be listed in the
        // prompt and removed after saving.
        var linkedTasks = BackupDeletionSchedulerCleanup.FindSchedulerTasksReferencingBackupSet(_config, name).ToList();
        var confirmMsg = "'" + name + "' dosya yedek setini silmek istediğinize emin misiniz?";
        if (linkedTasks.Count > 0)
        {
            confirmMsg +=
                $"\n\nBu sete bağlı {linkedTasks.Count} zamanlayıcı görevi (klasör eşitleme) de silinecektir:" +
                $"\n{BackupDeletionSchedulerCleanup.FormatSchedulerTasksForMessage(linkedTasks, 10)}";
        }

        var confirmResult = LocalizedMessageBox.Show(confirmMsg, "Backup — Silme Onayı",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirmResult != MessageBoxResult.Yes) return;

        _config.BackupSets ??= new List<BackupSetConfig>();
        // A zero count means the set has already left the configuration, so the grid is only
        // refreshed.
        if (_config.BackupSets.RemoveAll(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            LocalizedMessageBox.Show("'" + name + "' adlı dosya yedek seti yapılandırmada bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            LoadGrid();
            return;
        }
        foreach (var srv in _config.Servers)
        {
            if (srv.BackupSetNames != null)
                srv.BackupSetNames.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }
        _config.FolderSyncJobs ??= new List<FolderSyncJobConfig>();
        // Folder sync jobs fed by this set go with it, matched by name without regard to case.
        _config.FolderSyncJobs.RemoveAll(j => string.Equals(j.BackupSetSourceName, name, StringComparison.OrdinalIgnoreCase));
        // The configuration is written first; the scheduler tasks gathered earlier are removed
        // afterwards.
        SaveConfiguration();
        BackupDeletionSchedulerCleanup.RemoveSchedulerTasks(_config, linkedTasks);
        LoadGrid();
        LocalizedMessageBox.Show(
            linkedTasks.Count > 0
                ? $"Dosya yedek seti ve bağlı {linkedTasks.Count} zamanlayıcı görevi silindi."
                : "Dosya yedek seti silindi.",
            "Backup",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void NavigateToEditor(string? setName)
    {
        // The visual-tree walk fails when the page is not hosted inside the dashboard, so open
        // windows are searched as a fallback.
        DashboardView? main = FindParent<DashboardView>(this);
        if (main == null)
        {
            if (Application.Current?.Windows is { } wins)
            {
                foreach (System.Windows.Window w in wins)
                {
                    if (w is DashboardView dv) { main = dv; break; }
                }
            }
        }
        if (main != null)
        {
            main.NavigateToFileBackup(setName);
        }
        else
        {
            LocalizedMessageBox.Show("Ana pencere bulunamadı. Lütfen uygulamayı yeniden başlatın.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // Climbs one parent per call until the requested type is found or the tree root returns
        // null.
        DependencyObject? parentObject = VisualTreeHelper.GetParent(child);
        if (parentObject == null) return null;
        if (parentObject is T typedParent) return typedParent;
        return FindParent<T>(parentObject);
    }

    private void SaveConfiguration()
    {
        if (_config == null) return;
        try
        {
            var path = AbClientPaths.ClientConfigPath();
            var dir = Path.GetDirectoryName(path);
            // Creates the folder for the settings file the first time it is missing.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir!);
            var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            // The returned task is not awaited, so the save goes on without waiting for the push.
            ClientSettingsSnapshotService.PushSnapshotAsync(_config);

            try
            {
                // Lets the servers view model reload its set list so a deleted set stops showing
                // there. Any failure is ignored.
                App.ServiceProvider?.GetService<ServersViewModel>()?.RefreshBackupSets();
            }
            catch
            {
                /* best-effort */
            }
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw(
                "Ayar dosyası kaydedilemedi: " + ex.Message,
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
