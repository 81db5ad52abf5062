/*
 * Shows the Outlook backup entries from the shared ClientConfiguration in a grid and lets the user
 * add, edit or delete them. On load, a legacy single OutlookBackup is moved into the list when the
 * list is empty. Add and edit hand off to the enclosing DashboardView, passing null for a new
 * entry or the selected entry's name. Delete is refused while any server still references the
 * entry by name. After any change the whole configuration is written back as JSON and the grid is
 * rebound.
 */
using BackupClient.UI.Services;
using Shared.Contracts.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;

namespace BackupClient.UI.Views.Pages
{
    public partial class OutlookBackupsListPage : UserControl
    {
        /// <summary>
        /// Instance resolved from the service provider; every change here mutates it, and
        /// SaveConfiguration persists it.
        /// </summary>
        private ClientConfiguration? _config;

        public OutlookBackupsListPage()
        {
            InitializeComponent();
            LoadOutlookBackups();
        }

        private void LoadOutlookBackups()
        {
            _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();

            _config.OutlookBackups ??= new List<OutlookBackupConfig>();
            // Migration runs only when the list is empty and a legacy entry exists, so it happens
            // at most once. Saving right away keeps the moved entry on disk.
            if (_config.OutlookBackups.Count == 0 && _config.OutlookBackup != null)
            {
                if (string.IsNullOrWhiteSpace(_config.OutlookBackup.Name))
                {
                    _config.OutlookBackup.Name = "Outlook Yedekleme 1";
                }
                _config.OutlookBackups.Add(_config.OutlookBackup);
                SaveConfiguration();
            }

            // The grid is bound to the same List instance each time, and a List raises no change
            // notifications, so clearing ItemsSource first forces the grid to re-read it.
            OutlookBackupsDataGrid.ItemsSource = null;
            OutlookBackupsDataGrid.ItemsSource = _config.OutlookBackups;
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dashboard = FindParent<DashboardView>(this);
            // A null name tells the dashboard to open an empty editor for a new entry.
            dashboard?.NavigateToOutlookBackup(null);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (OutlookBackupsDataGrid.SelectedItem is not OutlookBackupConfig selected)
            {
                LocalizedMessageBox.Show("Lütfen düzenlemek istediğiniz Outlook yedeklemeyi seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dashboard = FindParent<DashboardView>(this);
            // Entries are identified by name when handed to the editor.
            dashboard?.NavigateToOutlookBackup(selected.Name);
        }

        private void OutlookBackupsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click reuses the edit path, including the warning when no row is selected.
            BtnEdit_Click(sender, e);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null || OutlookBackupsDataGrid.SelectedItem is not OutlookBackupConfig selected)
            {
                LocalizedMessageBox.Show("Lütfen silmek istediğiniz Outlook yedeklemeyi seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Servers with a null name list count as referencing nothing. List.Contains compares
            // names exactly, so a server holding "a" does not block deleting "A".
            var usedBy = (_config.Servers ?? new List<ServerConnection>())
                .Where(s => (s.OutlookBackupNames ?? new List<string>()).Contains(selected.Name))
                .Select(s => s.Name)
                .ToList();
            if (usedBy.Count > 0)
            {
                LocalizedMessageBox.Show(
                    $"Bu Outlook seti şu sunucularda seçili:\n- {string.Join("\n- ", usedBy)}\n\nÖnce Sunucu Yönetimi'nden kaldırın.",
                    "Silme Engellendi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var confirm = LocalizedMessageBox.Show(
                $"'{selected.Name}' Outlook yedeklemesini silmek istediğinize emin misiniz?",
                "Backup — Silme Onayı",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _config.OutlookBackups.Remove(selected);
            // This comparison ignores case. Deleting "A" while the legacy entry is "a" replaces it
            // with the first remaining entry, or null if the list is now empty.
            if (_config.OutlookBackup != null &&
                string.Equals(_config.OutlookBackup.Name, selected.Name, StringComparison.OrdinalIgnoreCase))
            {
                _config.OutlookBackup = _config.OutlookBackups.FirstOrDefault();
            }

            SaveConfiguration();
            LoadOutlookBackups();
        }

        private void SaveConfiguration()
        {
            if (_config == null) return;
            // Creates the folder if it is missing, then overwrites the file with the whole
            // configuration as indented JSON.
            var configPath = AbClientPaths.ClientConfigPath();
            var directory = Path.GetDirectoryName(configPath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory!);
            var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(configPath, json);
        }

        /// <summary>
        /// Walks up the visual tree recursively. It returns null when no ancestor of type T exists,
        /// for example before the page is attached, and callers then do nothing.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            if (parentObject is T parent) return parent;
            return FindParent<T>(parentObject);
        }
    }
}
