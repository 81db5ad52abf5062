using System.Windows;
using System.Windows.Controls;
using BackupClient.Core.Services;
using BackupClient.UI.Helpers;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// Klasör eşitleme görevleri: bir dosya yedek setinin kaynaklarını hedef sunucuya eşitler.
/// Zamanlayıcının "FolderSync" görevleri bu görevleri kimlikleriyle çalıştırır; burada tanımlanır,
/// düzenlenir ve elle çalıştırılır.
/// </summary>
public partial class SyncPage : UserControl
{
    private readonly ClientConfiguration _config;
    private FolderSyncJobConfig? _editing;

    /// <summary>
    /// The combo boxes hold names, not objects. A job stores its source set and target server by
    /// name, so Fill selects them by string equality.
    /// </summary>
    public SyncPage()
    {
        InitializeComponent();
        // This is the shared configuration instance. Edits on this page change it in memory before
        // anything is written to disk.
        _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        CmbSourceSet.ItemsSource = (_config.BackupSets ?? []).Select(b => b.Name).ToList();
        CmbTargetServer.ItemsSource = (_config.Servers ?? []).Select(s => s.Name).ToList();
        LoadGrid();
        Fill(null);
    }

    private void LoadGrid()
    {
        JobsDataGrid.ItemsSource = null;
        JobsDataGrid.ItemsSource = (_config.FolderSyncJobs ?? []).OrderBy(j => j.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Null fills the form with a new job's defaults.</summary>
    private void Fill(FolderSyncJobConfig? job)
    {
        _editing = job;
        var j = job ?? new FolderSyncJobConfig();
        // A new job is named from the current count plus one. For example, with two jobs the
        // default is "Eşitleme 3".
        TxtName.Text = job == null ? $"Eşitleme {(_config.FolderSyncJobs?.Count ?? 0) + 1}" : j.Name;
        ChkEnabled.IsChecked = j.IsEnabled;
        // If the stored name is not in the list, the selection becomes empty, and Save then asks
        // the user to pick a set or server.
        CmbSourceSet.SelectedItem = j.BackupSetSourceName;
        CmbTargetServer.SelectedItem = j.TargetServerName;
        ChkDeleteOnTarget.IsChecked = j.DeleteOnTargetWhenDeletedOnSource;
        ChkDirectSync.IsChecked = j.DirectSyncMode;
        ChkIncludeSubfolders.IsChecked = j.IncludeSubfolders;
        ChkModifiedAfter.IsChecked = j.EnableModifiedAfterFilter;
        // The picker shows the effective UTC filter converted to a local day. It falls back to
        // ModifiedAfterLocal only when that yields nothing.
        DpModifiedAfter.SelectedDate = FolderSyncScanFilters.GetEffectiveModifiedAfterUtc(j)?.ToLocalTime().Date ?? j.ModifiedAfterLocal?.Date;
        ChkFileNameFilter.IsChecked = j.EnableFileNameFilter;
        TxtFileNamePatterns.Text = j.FileNamePatterns ?? string.Empty;
    }

    private void JobsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as the one set by New, leaves the form as it is.
        if (JobsDataGrid.SelectedItem is FolderSyncJobConfig job)
            Fill(job);
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the grid selection and passing null resets _editing, so the next Save adds a
        // job instead of overwriting the selected one.
        JobsDataGrid.SelectedItem = null;
        Fill(null);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Both combo boxes must hold a string. An empty selection is null and fails the pattern.
        if (CmbSourceSet.SelectedItem is not string sourceSet || CmbTargetServer.SelectedItem is not string targetServer)
        {
            LocalizedMessageBox.Show("Lütfen kaynak yedek setini ve hedef sunucuyu seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (ChkModifiedAfter.IsChecked == true && DpModifiedAfter.SelectedDate == null)
        {
            LocalizedMessageBox.Show("Lütfen tarih süzgeci için bir tarih seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (ChkFileNameFilter.IsChecked == true
            && !FolderSyncScanFilters.TryParseFileNamePatterns(TxtFileNamePatterns.Text, out _, out var patternError))
        {
            LocalizedMessageBox.ShowRaw(patternError ?? "Dosya adı süzgeci geçersiz.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Fields are written into the in-memory configuration before saving. If the save fails
        // they stay changed in memory, and a new job stays in the list.
        var job = _editing ?? new FolderSyncJobConfig();
        job.Name = TxtName.Text;
        job.IsEnabled = ChkEnabled.IsChecked == true;
        job.BackupSetSourceName = sourceSet;
        job.TargetServerName = targetServer;
        job.DeleteOnTargetWhenDeletedOnSource = ChkDeleteOnTarget.IsChecked == true;
        job.DirectSyncMode = ChkDirectSync.IsChecked == true;
        job.IncludeSubfolders = ChkIncludeSubfolders.IsChecked == true;
        job.EnableModifiedAfterFilter = ChkModifiedAfter.IsChecked == true;
        // The date picked is a local day; the UTC value is what the scan reads first.
        job.ModifiedAfterLocal = DpModifiedAfter.SelectedDate;
        // The picked day is midnight local time converted to UTC. For example, in a UTC+3 zone it
        // becomes 21:00 UTC on the previous day.
        job.ModifiedAfterUtc = DpModifiedAfter.SelectedDate is { } local ? DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime() : null;
        job.EnableFileNameFilter = ChkFileNameFilter.IsChecked == true;
        // Patterns are stored trimmed, and blank text is stored as null rather than an empty
        // string.
        job.FileNamePatterns = string.IsNullOrWhiteSpace(TxtFileNamePatterns.Text) ? null : TxtFileNamePatterns.Text.Trim();
        _config.FolderSyncJobs ??= [];
        if (_editing == null)
            _config.FolderSyncJobs.Add(job);

        // SaveConfiguration has already shown the error, so a failed save only skips the grid
        // refresh.
        if (!SaveConfiguration())
            return;
        // After the first save, a new job becomes the edited one, so later saves update it instead
        // of adding another.
        _editing = job;
        LoadGrid();
        JobsDataGrid.SelectedItem = job;
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_editing == null)
        {
            LocalizedMessageBox.Show("Lütfen silmek istediğiniz eşitleme görevini seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var job = _editing;
        // Scheduler tasks run a job by its id; tasks left pointing at a deleted job would only fail.
        var tasks = BackupDeletionSchedulerCleanup.FindSchedulerTasksReferencingBackupSet(_config, job.BackupSetSourceName)
            .Where(t => string.Equals(t.FolderSyncJobId, job.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var question = $"'{job.Name}' eşitleme görevini silmek istediğinize emin misiniz?";
        if (tasks.Count > 0)
            question += $"\n\nBu göreve bağlı {tasks.Count} zamanlayıcı görevi de silinecektir:\n{BackupDeletionSchedulerCleanup.FormatSchedulerTasksForMessage(tasks, 10)}";
        if (LocalizedMessageBox.Show(question, "Backup — Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The scheduler tasks are found before the job is removed. They are deleted only after the
        // save succeeds.
        _config.FolderSyncJobs?.Remove(job);
        if (!SaveConfiguration())
            return;
        BackupDeletionSchedulerCleanup.RemoveSchedulerTasks(_config, tasks);
        LoadGrid();
        Fill(null);
    }

    private bool SaveConfiguration()
    {
        try
        {
            App.ServiceProvider.GetRequiredService<ConfigurationService>().SaveConfiguration(_config);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw("Ayar dosyası kaydedilemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // The snapshot push is not awaited. Only a failure of the local write makes this method
        // return false.
        _ = ClientSettingsSnapshotService.PushSnapshotAsync(_config);
        return true;
    }

    private async void BtnRunNow_Click(object sender, RoutedEventArgs e)
    {
        if (_editing == null)
        {
            LocalizedMessageBox.Show("Lütfen çalıştırmak için kayıtlı bir eşitleme görevi seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var job = _editing;
        BtnRunNow.IsEnabled = false;
        TxtLog.Clear();
        // Log lines are queued to the UI thread through the dispatcher, so the callback can be
        // called from any thread. Lines appear in call order, slightly later.
        void AppendLog(string line) => Dispatcher.BeginInvoke(() =>
        {
            TxtLog.AppendText($"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
            TxtLog.ScrollToEnd();
        });
        try
        {
            // No cancellation token is passed, so a run cannot be stopped from this page. The
            // disabled button prevents a second run meanwhile.
            var stats = await App.ServiceProvider.GetRequiredService<ServersViewModel>().RunFolderSyncJobAsync(job, AppendLog, CancellationToken.None);
            AppendLog($"Eşitleme bitti: {stats.ChangedFiles} değişen / {stats.TotalFiles} dosya.");
            LoadGrid();
        }
        catch (Exception ex)
        {
            AppendLog("Eşitleme hatası: " + ex.Message);
        }
        finally
        {
            BtnRunNow.IsEnabled = true;
        }
    }
}
