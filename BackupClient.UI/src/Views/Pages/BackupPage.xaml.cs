using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupClient.Core.Services;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// Dosya yedek setini düzenler ("BackupEdit"): ad, kaynaklar, uzantı süzgeçleri ve FTP sonrası
/// "gönderildi" alt klasörü. Kayıt tüm yapılandırmayı yazar.
/// </summary>
public partial class BackupPage : UserControl
{
    private readonly ClientConfiguration _config;
    private readonly ObservableCollection<BackupSourceConfig> _sources = new();
    private BackupSetConfig? _editing;
    private bool _loading;

    /// <summary>True once a field was changed after the set was loaded or last saved.</summary>
    public bool IsDirty { get; private set; }

    public BackupPage()
    {
        InitializeComponent();
        _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        LstSources.ItemsSource = _sources;
        LstSources.DisplayMemberPath = nameof(BackupSourceConfig.Path);
        CmbSentConflictMode.ItemsSource = Enum.GetValues<SentSubfolderConflictMode>();
        // Opened through the route alone the page starts as a new set; the dashboard then loads
        // the set it was asked for.
        PrepareNewBackupSet();
    }

    public void PrepareNewBackupSet()
    {
        _editing = null;
        Fill(new BackupSetConfig { Name = $"Yedek Seti {(_config.BackupSets?.Count ?? 0) + 1}" });
    }

    public void LoadBackupSet(string setName)
    {
        var set = _config.BackupSets?.FirstOrDefault(b => string.Equals(b.Name, setName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (set == null)
        {
            LocalizedMessageBox.Show("'" + setName + "' adlı dosya yedek seti yapılandırmada bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            PrepareNewBackupSet();
            return;
        }

        _editing = set;
        Fill(set);
    }

    private void Fill(BackupSetConfig set)
    {
        _loading = true;
        try
        {
            TxtSetName.Text = set.Name;
            ChkEnabled.IsChecked = set.IsEnabled;
            ChkIncremental.IsChecked = set.Type == BackupType.Incremental;
            _sources.Clear();
            // Sets written before per-source entries keep plain paths; those are shown as local
            // sources and saved in the new form.
            var sources = set.Sources is { Count: > 0 }
                ? set.Sources
                : (set.SourcePaths ?? []).Select(p => new BackupSourceConfig { Path = p, IsDirectory = Directory.Exists(p) }).ToList();
            foreach (var s in sources)
                _sources.Add(s);
            TxtExcludeExtensions.Text = string.Join(", ", set.ExcludePatterns ?? []);
            TxtIncludeOnlyExtensions.Text = string.Join(", ", set.IncludeOnlyExtensions ?? []);
            ChkMoveToSent.IsChecked = set.MoveSuccessfulSourcesToSentSubfolderAfterFtp;
            TxtSentSubfolderName.Text = set.SentSubfolderName;
            CmbSentConflictMode.SelectedItem = set.SentSubfolderConflictMode;
        }
        finally
        {
            _loading = false;
        }

        IsDirty = false;
    }

    private BackupPageConfig ReadForm()
    {
        var include = SplitList(TxtIncludeOnlyExtensions.Text);
        return new BackupPageConfig
        {
            SetName = TxtSetName.Text.Trim(),
            Sources = _sources.Select(s => s.Path).ToList(),
            ExcludeExtensions = SplitList(TxtExcludeExtensions.Text),
            IncludeOnlyExtensions = include.Count > 0 ? include : null,
            MoveSuccessfulSourcesToSentSubfolderAfterFtp = ChkMoveToSent.IsChecked == true,
            SentSubfolderName = string.IsNullOrWhiteSpace(TxtSentSubfolderName.Text) ? null : TxtSentSubfolderName.Text.Trim(),
            SentSubfolderConflictMode = CmbSentConflictMode.SelectedItem is SentSubfolderConflictMode mode ? mode : SentSubfolderConflictMode.Overwrite
        };
    }

    private static List<string> SplitList(string? text) =>
        (text ?? string.Empty).Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Writes the form into the set (a new one is added) and saves the configuration. A blank name
    /// or one another set already uses is refused with a message and nothing is saved; false when
    /// nothing was saved.
    /// </summary>
    public bool SaveConfig()
    {
        var form = ReadForm();
        if (string.IsNullOrWhiteSpace(form.SetName))
        {
            LocalizedMessageBox.Show("Lütfen yedek seti adını girin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        _config.BackupSets ??= [];
        if (_config.BackupSets.Any(b => !ReferenceEquals(b, _editing) && string.Equals(b.Name, form.SetName, StringComparison.OrdinalIgnoreCase)))
        {
            LocalizedMessageBox.Show("'" + form.SetName + "' adlı bir dosya yedek seti zaten var.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var set = _editing ?? new BackupSetConfig { Name = form.SetName };
        var oldName = set.Name;
        set.Name = form.SetName;
        set.IsEnabled = ChkEnabled.IsChecked == true;
        set.Type = ChkIncremental.IsChecked == true ? BackupType.Incremental : BackupType.Full;
        set.Sources = _sources.ToList();
        set.SourcePaths = [];
        set.ExcludePatterns = form.ExcludeExtensions;
        set.IncludeOnlyExtensions = form.IncludeOnlyExtensions ?? [];
        set.MoveSuccessfulSourcesToSentSubfolderAfterFtp = form.MoveSuccessfulSourcesToSentSubfolderAfterFtp == true;
        set.SentSubfolderName = form.SentSubfolderName ?? "sent";
        set.SentSubfolderConflictMode = form.SentSubfolderConflictMode;
        if (_editing == null)
            _config.BackupSets.Add(set);

        // Servers and folder sync jobs refer to a set by name, so a rename is carried over to them.
        if (_editing != null && !string.Equals(oldName, set.Name, StringComparison.Ordinal))
        {
            foreach (var server in _config.Servers ?? [])
            {
                var i = server.BackupSetNames?.FindIndex(n => string.Equals(n, oldName, StringComparison.OrdinalIgnoreCase)) ?? -1;
                if (i >= 0)
                    server.BackupSetNames![i] = set.Name;
            }

            foreach (var job in (_config.FolderSyncJobs ?? []).Where(j => string.Equals(j.BackupSetSourceName, oldName, StringComparison.OrdinalIgnoreCase)))
                job.BackupSetSourceName = set.Name;
        }

        _editing = set;
        try
        {
            App.ServiceProvider.GetRequiredService<ConfigurationService>().SaveConfiguration(_config);
            IsDirty = false;
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw("Ayar dosyası kaydedilemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        _ = ClientSettingsSnapshotService.PushSnapshotAsync(_config);
        try
        {
            App.ServiceProvider.GetService<ServersViewModel>()?.RefreshBackupSets();
        }
        catch
        {
            // best-effort
        }

        return true;
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading)
            IsDirty = true;
    }

    private void AddSource(string path, bool isDirectory)
    {
        // The same path is listed once, compared as Windows does, without case.
        if (_sources.Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)))
            return;
        _sources.Add(new BackupSourceConfig { Path = path, IsDirectory = isDirectory });
        IsDirty = true;
    }

    private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Yedeklenecek klasörü seçin", Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        foreach (var folder in dialog.FolderNames)
            AddSource(folder, true);
    }

    private void BtnAddFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Yedeklenecek dosyaları seçin", Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        foreach (var file in dialog.FileNames)
            AddSource(file, false);
    }

    private void BtnRemoveSource_Click(object sender, RoutedEventArgs e)
    {
        if (LstSources.SelectedItem is not BackupSourceConfig selected) return;
        _sources.Remove(selected);
        IsDirty = true;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveConfig()) return;
        LocalizedMessageBox.Show("Dosya yedek seti kaydedildi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        NavigateBackToBackupList();
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e) => NavigateBackToBackupList();

    private void NavigateBackToBackupList()
    {
        // Navigation asks about unsaved changes itself (IsDirty).
        DependencyObject? d = this;
        while (d != null && d is not DashboardView)
            d = VisualTreeHelper.GetParent(d);
        if ((d as DashboardView)?.DataContext is DashboardViewModel vm)
            vm.NavigateCommand.Execute("Backup");
    }
}
