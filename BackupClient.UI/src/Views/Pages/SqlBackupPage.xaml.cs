using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupClient.Core.Services;
using BackupClient.Core.Sql;
using BackupClient.SqlBackup;
using BackupClient.UI.Helpers;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// SQL yedekleme profilini düzenler ("SqlBackup"): bağlantı, veritabanı seçimi, yedek türleri ve
/// aralıkları. Kayıt yapılandırmayı yazar ve Mirror zamanlayıcı görevlerini profile göre eşitler.
/// </summary>
public partial class SqlBackupPage : UserControl
{
    /// <summary>
    /// Key is the enum stored in the profile and Value is the text shown. With SelectedValuePath
    /// set to "Key", Fill and SaveConfig pass the enum straight through SelectedValue.
    /// </summary>
    private static readonly KeyValuePair<SqlBackupSelectionMode, string>[] SelectionModes =
    [
        new(SqlBackupSelectionMode.All, "Tüm kullanıcı veritabanları"),
        new(SqlBackupSelectionMode.Selected, "Yalnızca seçilenler"),
        new(SqlBackupSelectionMode.ChangedSinceLastBackup, "Son yedekten beri değişenler")
    ];

    private readonly ClientConfiguration _config;
    private SqlBackupConfig? _editing;
    /// <summary>
    /// True while Fill or a database reload sets controls, so the change events they raise do not
    /// mark the page dirty.
    /// </summary>
    private bool _loading;

    /// <summary>True once a field was changed after the profile was loaded or last saved.</summary>
    public bool IsDirty { get; private set; }

    public SqlBackupPage()
    {
        InitializeComponent();
        _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        CmbSelectionMode.ItemsSource = SelectionModes;
        CmbSelectionMode.DisplayMemberPath = "Value";
        CmbSelectionMode.SelectedValuePath = "Key";
        ClearForm();
    }

    /// <summary>Starts a new profile with the model's defaults.</summary>
    public void ClearForm()
    {
        _editing = null;
        // A missing profile list counts as zero, so the first suggestion is "SQL Yedekleme 1".
        // With two profiles it is "SQL Yedekleme 3".
        Fill(new SqlBackupConfig { Name = $"SQL Yedekleme {(_config.SqlBackups?.Count ?? 0) + 1}" });
    }

    public void LoadBackupConfig(string backupName)
    {
        var cfg = _config.SqlBackups?.FirstOrDefault(x => string.Equals(x.Name, backupName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (cfg == null)
        {
            LocalizedMessageBox.Show("'" + backupName + "' adlı SQL yedekleme yapılandırmada bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            // An unknown name leaves the page on a new profile, so a later save adds a profile
            // instead of overwriting one.
            ClearForm();
            return;
        }

        // _editing is the very object in the configuration list, and SaveConfig writes the form
        // into it in place.
        _editing = cfg;
        Fill(cfg);
    }

    private void Fill(SqlBackupConfig cfg)
    {
        _loading = true;
        try
        {
            TxtName.Text = cfg.Name;
            TxtServerName.Text = cfg.ServerName;
            TxtPort.Text = cfg.Port;
            ChkSqlAuth.IsChecked = cfg.UseSqlAuth;
            TxtSqlUser.Text = cfg.SqlUser ?? string.Empty;
            // The stored password is never shown. An empty box at save time keeps the stored one,
            // as WriteConnection shows.
            PwdSqlPassword.Clear();
            CmbSelectionMode.SelectedValue = cfg.DatabaseSelectionMode;
            // Until databases are loaded from the server, the list holds only the saved names, and
            // all of them are selected.
            ShowDatabases(cfg.Databases, cfg.Databases);
            TxtStatus.Text = string.Empty;
            ChkCompression.IsChecked = cfg.UseCompression;
            ChkChecksum.IsChecked = cfg.UseChecksum;
            ChkCopyOnly.IsChecked = cfg.UseCopyOnly;
            ChkFullAndDifferential.IsChecked = cfg.UseFullAndDifferential;
            TxtFullIntervalHours.Text = cfg.FullBackupIntervalHours.ToString();
            TxtDiffIntervalHours.Text = cfg.DifferentialBackupIntervalHours.ToString();
            TxtDiffIntervalMinutes.Text = cfg.DifferentialBackupIntervalMinutes.ToString();
            ChkMdfBackup.IsChecked = cfg.UseMdfBackup;
            ChkMdfIncludeLogs.IsChecked = cfg.MdfFileBackupIncludeLogFiles;
            ChkScriptExport.IsChecked = cfg.UseSqlScriptExport;
            ChkMirrorProfile.IsChecked = cfg.UseSqlMirrorProfile;
            ChkMirrorSchedule.IsChecked = cfg.MirrorScheduleEnabled;
            ChkBackupToUncShare.IsChecked = cfg.BackupToUncShare;
            ChkUseRemoteAgent.IsChecked = cfg.UseRemoteAgent;
            TxtRemoteAgentAuth.Text = cfg.RemoteAgentAuth ?? string.Empty;
            ChkUseSqlClientAgent.IsChecked = cfg.UseSqlClientAgent;
            TxtSqlClientAgentPort.Text = cfg.SqlClientAgentPort.ToString();
            TxtSqlClientAgentAuth.Text = cfg.SqlClientAgentAuth ?? string.Empty;
        }
        finally
        {
            _loading = false;
        }

        IsDirty = false;
    }

    /// <summary>The list shows the given names plus the saved ones, with the saved ones selected.</summary>
    private void ShowDatabases(IEnumerable<string> names, IReadOnlyCollection<string> selected)
    {
        // Saved names stay listed even when the server no longer reports them. For example, names
        // ["b", "A"] with selected ["a"] give ["A", "b"], and the first spelling of a duplicate
        // wins.
        LstDatabases.ItemsSource = names.Concat(selected).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        LstDatabases.SelectedItems.Clear();
        foreach (var name in LstDatabases.Items.Cast<string>().Where(n => selected.Contains(n, StringComparer.OrdinalIgnoreCase)))
            LstDatabases.SelectedItems.Add(name);
    }

    /// <summary>
    /// Blank, non-numeric or negative text keeps the fallback, which is the value already in the
    /// profile. " 12 " gives 12, while "-5" or "abc" leaves the value unchanged.
    /// </summary>
    private static int ParseNonNegative(string text, int fallback) =>
        int.TryParse(text.Trim(), out var value) && value >= 0 ? value : fallback;

    /// <summary>The connection part of the form; a typed password replaces the stored one.</summary>
    private void WriteConnection(SqlBackupConfig cfg)
    {
        cfg.ServerName = TxtServerName.Text.Trim();
        cfg.Port = TxtPort.Text.Trim();
        cfg.UseSqlAuth = ChkSqlAuth.IsChecked == true;
        cfg.SqlUser = string.IsNullOrWhiteSpace(TxtSqlUser.Text) ? null : TxtSqlUser.Text.Trim();
        // An empty box leaves SqlPasswordProtected as it was, so this form cannot clear a stored
        // password.
        if (!string.IsNullOrEmpty(PwdSqlPassword.Password))
            cfg.SqlPasswordProtected = SqlConnectionPasswordVault.Protect(PwdSqlPassword.Password);
    }

    /// <summary>
    /// Writes the form into the profile (a new one is added), saves the configuration and brings
    /// the mirror scheduler tasks in line. A blank name, a name another profile uses or a missing
    /// server is refused with a message and nothing is saved; false when nothing was saved.
    /// </summary>
    public bool SaveConfig()
    {
        var name = TxtName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(TxtServerName.Text))
        {
            LocalizedMessageBox.Show("Lütfen yedekleme adını ve SQL sunucusunu girin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        _config.SqlBackups ??= [];
        // ReferenceEquals leaves out the profile being edited, so it can keep its name or change
        // only its case. A new profile is checked against every profile.
        if (_config.SqlBackups.Any(x => !ReferenceEquals(x, _editing) && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            LocalizedMessageBox.Show("'" + name + "' adlı bir SQL yedekleme zaten var.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var cfg = _editing ?? new SqlBackupConfig();
        var oldName = cfg.Name;
        cfg.Name = name;
        cfg.JobName = name;
        WriteConnection(cfg);
        cfg.DatabaseSelectionMode = CmbSelectionMode.SelectedValue is SqlBackupSelectionMode mode ? mode : SqlBackupSelectionMode.All;
        // Only the selected entries are kept. Names that are merely listed are dropped.
        cfg.Databases = LstDatabases.SelectedItems.Cast<string>().ToList();
        cfg.UseCompression = ChkCompression.IsChecked == true;
        cfg.UseChecksum = ChkChecksum.IsChecked == true;
        cfg.UseCopyOnly = ChkCopyOnly.IsChecked == true;
        cfg.UseFullAndDifferential = ChkFullAndDifferential.IsChecked == true;
        cfg.FullBackupIntervalHours = ParseNonNegative(TxtFullIntervalHours.Text, cfg.FullBackupIntervalHours);
        cfg.DifferentialBackupIntervalHours = ParseNonNegative(TxtDiffIntervalHours.Text, cfg.DifferentialBackupIntervalHours);
        cfg.DifferentialBackupIntervalMinutes = ParseNonNegative(TxtDiffIntervalMinutes.Text, cfg.DifferentialBackupIntervalMinutes);
        cfg.UseMdfBackup = ChkMdfBackup.IsChecked == true;
        cfg.MdfFileBackupIncludeLogFiles = ChkMdfIncludeLogs.IsChecked == true;
        cfg.UseSqlScriptExport = ChkScriptExport.IsChecked == true;
        cfg.UseSqlMirrorProfile = ChkMirrorProfile.IsChecked == true;
        cfg.MirrorScheduleEnabled = ChkMirrorSchedule.IsChecked == true;
        cfg.BackupToUncShare = ChkBackupToUncShare.IsChecked == true;
        cfg.UseRemoteAgent = ChkUseRemoteAgent.IsChecked == true;
        cfg.RemoteAgentAuth = string.IsNullOrWhiteSpace(TxtRemoteAgentAuth.Text) ? null : TxtRemoteAgentAuth.Text.Trim();
        cfg.UseSqlClientAgent = ChkUseSqlClientAgent.IsChecked == true;
        cfg.SqlClientAgentPort = ParseNonNegative(TxtSqlClientAgentPort.Text, cfg.SqlClientAgentPort);
        cfg.SqlClientAgentAuth = string.IsNullOrWhiteSpace(TxtSqlClientAgentAuth.Text) ? null : TxtSqlClientAgentAuth.Text.Trim();
        if (_editing == null)
            _config.SqlBackups.Add(cfg);

        // The ordinal comparison makes a case-only change a rename too. The server lists are then
        // matched case-insensitively. A new profile is never treated as renamed.
        var renamed = _editing != null && !string.Equals(oldName, name, StringComparison.Ordinal);
        // Servers refer to a profile by name, so a rename is carried over to them.
        if (renamed)
        {
            foreach (var server in _config.Servers ?? [])
            {
                var i = server.SqlBackupNames?.FindIndex(n => string.Equals(n, oldName, StringComparison.OrdinalIgnoreCase)) ?? -1;
                if (i >= 0)
                    server.SqlBackupNames![i] = name;
            }
        }

        // Set before writing, so a retry after a failed save edits this object instead of adding a
        // second copy of a new profile.
        _editing = cfg;
        try
        {
            App.ServiceProvider.GetRequiredService<ConfigurationService>().SaveConfiguration(_config);
            IsDirty = false;
            // Cleared only on success, so after a failed write the typed password is still there
            // for another attempt.
            PwdSqlPassword.Clear();
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw("Ayar dosyası kaydedilemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            // The in-memory configuration already holds the changes at this point, but the mirror
            // tasks are synced only after a successful write.
            return false;
        }

        // Mirror tasks are keyed by the profile name: the old name's tasks go before the new ones
        // are built.
        if (renamed)
            SqlMirrorScheduleSync.RemoveTasksForDeletedSqlBackup(_config, oldName);
        SqlMirrorScheduleSync.SyncAfterSqlBackupSave(_config, name);
        _ = ClientSettingsSnapshotService.PushSnapshotAsync(_config);
        try
        {
            App.ServiceProvider.GetService<ServersViewModel>()?.RefreshSqlBackups();
        }
        catch
        {
            // best-effort
        }

        return true;
    }

    private async void BtnLoadDatabases_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtServerName.Text))
        {
            LocalizedMessageBox.Show("Lütfen SQL sunucusunu girin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The list is read with the connection on screen, so a typed password is used before it is
        // saved; the stored profile is not touched.
        var probe = new SqlBackupConfig { SqlPasswordProtected = _editing?.SqlPasswordProtected };
        WriteConnection(probe);
        // Taken before the list is rebuilt, so the selection survives the reload and stays listed
        // even if the server no longer has it.
        var selected = LstDatabases.SelectedItems.Cast<string>().ToList();
        var button = sender as Button;
        try
        {
            if (button != null) button.IsEnabled = false;
            TxtStatus.Text = "Veritabanları okunuyor...";
            var names = await new SqlBackupService(null).DiscoverDatabasesAsync(SqlBackupConnectionStringHelper.Resolve(probe), false, CancellationToken.None);
            // The previous flag is restored rather than cleared, so a reload during Fill does not
            // end Fill's suppression early.
            var wasLoading = _loading;
            _loading = true;
            ShowDatabases(names, selected);
            _loading = wasLoading;
            TxtStatus.Text = $"Bulunan veritabanı: {names.Count}";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Bağlantı kurulamadı: " + ex.Message;
        }
        finally
        {
            if (button != null) button.IsEnabled = true;
        }
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading)
            IsDirty = true;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveConfig()) return;
        LocalizedMessageBox.Show("SQL yedekleme kaydedildi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        NavigateBackToBackupList();
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e) => NavigateBackToBackupList();

    private void NavigateBackToBackupList()
    {
        // Navigation asks about unsaved changes itself (IsDirty).
        DependencyObject? d = this;
        // Walks up the visual tree to the hosting DashboardView. Outside one, nothing happens.
        while (d != null && d is not DashboardView)
            d = VisualTreeHelper.GetParent(d);
        if ((d as DashboardView)?.DataContext is DashboardViewModel vm)
            vm.NavigateCommand.Execute("Backup");
    }
}
