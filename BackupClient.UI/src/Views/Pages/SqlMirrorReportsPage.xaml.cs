/*
 * Shows SQL mirror restore reports from a JSON file in a grid, newest first, and opens the folder
 * holding that file in Explorer. The constructor and the refresh button both call LoadReports,
 * which replaces the grid's items on each call. The folder button creates the folder if it is
 * absent before launching Explorer. Errors on either path are caught and shown in a message box
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages
{
    public partial class SqlMirrorReportsPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The file the Servers screen appends to, under the client log folder; both the reader and
        /// the folder button derive from it.
        /// </summary>
        private static readonly string ReportsFilePath = Path.Combine(
            Shared.Logging.ClientLogPath.GetLogDirectory(),
            "SqlMirror",
            "mirror-restore-reports.json");

        public SqlMirrorReportsPage()
        {
            InitializeComponent();
            // Loading must follow InitializeComponent because it sets ReportsDataGrid.ItemsSource,
            // and the grid only exists once the markup is built.
            LoadReports();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadReports();
        }

        private void BtnOpenReportFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = Path.GetDirectoryName(ReportsFilePath);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    LocalizedMessageBox.Show("Rapor klasörü yolu oluşturulamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!Directory.Exists(folder))
                {
                    // Creating the folder first lets Explorer open it even before any report file
                    // has been written.
                    Directory.CreateDirectory(folder);
                }

                Process.Start("explorer.exe", folder);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.ShowRaw("Rapor klasörü açılırken hata: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadReports()
        {
            try
            {
                if (!File.Exists(ReportsFilePath))
                {
                    // A missing file clears the grid rather than leaving rows from an earlier
                    // load.
                    ReportsDataGrid.ItemsSource = null;
                    return;
                }

                var json = File.ReadAllText(ReportsFilePath);
                // A JSON literal null deserializes to null, so it falls back to an empty list.
                // Malformed JSON throws and lands in the catch below, which leaves the grid's
                // previous items in place.
                var items = JsonSerializer.Deserialize<List<SqlMirrorReportEntry>>(json) ?? new List<SqlMirrorReportEntry>();
                ReportsDataGrid.ItemsSource = items.OrderByDescending(x => x.CreatedAtUtc).ToList();
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.ShowRaw("SQL Mirror raporları yüklenemedi: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
