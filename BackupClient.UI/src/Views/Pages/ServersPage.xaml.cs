/*
 * Drives the servers page: a converter turns a server connection into a display label for its
 * backup destination, and the page code keeps the view model, two password boxes and three
 * multi-select source lists in step. Every step where the page itself pushes values into controls
 * runs inside RunLoading, which raises _loading so the change events it causes neither write back
 * into the view model nor count as edits, then clears IsDirty. Edits that reach the view model as
 * property changes, and source list selections, set IsDirty. Leaving the current server asks
 * through ConfirmLeaveEdits first, and saving reloads the list and reselects the edited entry.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// Expects the whole ServerConnection as the bound value, not the destination enum, and picks the
/// label from its BackupDestination.
/// </summary>
public class BackupDestinationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is ServerConnection server)
        {
            var destination = server.BackupDestination switch
            {
                Shared.Contracts.Enums.BackupDestinationType.Ftp => "FTP Sunucuya",
                Shared.Contracts.Enums.BackupDestinationType.LocalDisk => "Yerel Diske",
                Shared.Contracts.Enums.BackupDestinationType.SqlMirror => "SQL Sunucusuna (Mirror)",
                Shared.Contracts.Enums.BackupDestinationType.Server => "JalriDex Control Center Sunucusuna",
                Shared.Contracts.Enums.BackupDestinationType.GoogleDrive => "Google Drive",
                Shared.Contracts.Enums.BackupDestinationType.OneDrive => "OneDrive",
                Shared.Contracts.Enums.BackupDestinationType.NexusStorage => "JalriDex Bulut Depolama (Otomatik)",
                Shared.Contracts.Enums.BackupDestinationType.Dropbox => "Dropbox",
                Shared.Contracts.Enums.BackupDestinationType.YandexDisk => "Yandex Disk",
                _ => "Bilinmeyen"
            };
            return BackupClient.UI.Services.LocalizedMessageBox.L(destination);
        }
        // A null or non-server value gets the fallback label as-is, without the
        // LocalizedMessageBox.L call that the switch result goes through.
        return "Bilinmeyen";
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // One-way only; a two-way binding through this converter throws on write-back.
        throw new NotSupportedException();
    }
}

/// <summary>
/// Servers screen: the configured servers on the left, the selected (or new) server's settings on
/// the right, bound to the shared <see cref="ServersViewModel"/>. <see cref="IsDirty"/> tells the
/// dashboard about unsaved edits before it navigates away.
/// </summary>
public partial class ServersPage : UserControl
{
    private readonly ServersViewModel _viewModel;
    /// <summary>
    /// True while the page sets controls or view model state itself; every handler checks it so
    /// those events are not taken as user edits.
    /// </summary>
    private bool _loading;

    public ServersPage()
    {
        InitializeComponent();
        _viewModel = App.ServiceProvider.GetRequiredService<ServersViewModel>();
        DataContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // If the view model outlives the page, the subscription would keep the page reachable and
        // still setting IsDirty.
        Unloaded += (_, _) => _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // Starts on a blank new-server form with the list loaded, not dirty.
        RunLoading(() =>
        {
            _viewModel.LoadServers();
            _viewModel.PrepareNewServerEntry();
        });
    }

    /// <summary>True after a form field changed since the server was loaded, prepared or saved.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Saves the form; false (and still dirty) when validation or the write failed.</summary>
    public bool TrySaveChanges()
    {
        _viewModel.SaveServerCommand.Execute(null);
        // The command reports its outcome only through LastSaveSucceeded, read right after Execute
        // returns.
        if (!_viewModel.LastSaveSucceeded)
            return false;
        IsDirty = false;
        return true;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Run state and test state are not edits of the form.
        if (_loading || e.PropertyName is nameof(ServersViewModel.ActiveBackupServerName)
                or nameof(ServersViewModel.ActiveBackupElapsedDisplay)
                or nameof(ServersViewModel.IsConnectionTestBusy))
            return;
        IsDirty = true;
    }

    private void RunLoading(Action load)
    {
        _loading = true;
        try
        {
            load();
            // PasswordBox.Password is not a dependency property, so it cannot be bound and is
            // copied by hand after the load has set the view model.
            PwdFtp.Password = _viewModel.FtpPassword;
            PwdSqlMirror.Password = _viewModel.SqlMirrorPassword;
            SelectNames(LstSqlBackups, _viewModel.SelectedSqlBackupNames);
            SelectNames(LstBackupSets, _viewModel.SelectedBackupSetNames);
            SelectNames(LstOutlookBackups, _viewModel.SelectedOutlookBackupNames);
        }
        finally
        {
            // Cleared even if the load throws, but then IsDirty is left untouched because the
            // exception skips the line below.
            _loading = false;
        }

        IsDirty = false;
    }

    /// <summary>
    /// Rebuilds the list's selection from a name list. Items of other types are skipped, and the
    /// match uses the list's Contains, so for strings it is case-sensitive: names ["Db"] selects an
    /// item named "Db" but not "db".
    /// </summary>
    private static void SelectNames(ListBox list, IList names)
    {
        list.SelectedItems.Clear();
        foreach (var item in list.Items)
        {
            var name = item switch
            {
                SqlBackupConfig s => s.Name,
                BackupSetConfig b => b.Name,
                OutlookBackupConfig o => o.Name,
                _ => null
            };
            if (name != null && names.Contains(name))
                list.SelectedItems.Add(item);
        }
    }

    private bool ConfirmLeaveEdits()
    {
        if (!IsDirty)
            return true;
        var answer = LocalizedMessageBox.Show(
            "Sunucu ayarlarında kaydedilmemiş değişiklikler var.\n\nEvet: Kaydet ve devam et\nHayır: Kaydetmeden devam et\nİptal: Bu sayfada kal",
            "Backup — Kayıt Uyarısı",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);
        // A failed save on Yes returns false, keeping the user on the page with edits intact;
        // Cancel or closing the dialog also stays.
        return answer switch
        {
            MessageBoxResult.Yes => TrySaveChanges(),
            MessageBoxResult.No => true,
            _ => false
        };
    }

    private void LstServers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection cleared to null, as the new-server button does, loads nothing.
        if (_loading || LstServers.SelectedItem is not ServerConnection server)
            return;
        if (!ConfirmLeaveEdits())
        {
            // The revert assignment raises SelectionChanged again; the flag makes that nested call
            // return at once instead of prompting a second time.
            _loading = true;
            // Puts back the previously selected server, or nothing if there was none.
            LstServers.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            _loading = false;
            return;
        }

        RunLoading(() => _viewModel.LoadServerDetails(server));
    }

    private void BtnNewServer_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmLeaveEdits())
            return;
        RunLoading(() =>
        {
            LstServers.SelectedItem = null;
            _viewModel.PrepareNewServerEntry();
        });
    }

    private void BtnDuplicateServer_Click(object sender, RoutedEventArgs e)
    {
        if (LstServers.SelectedItem is not ServerConnection server)
        {
            LocalizedMessageBox.Show("Önce bir sunucu seçin.", "Sunucular", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!_viewModel.TryDuplicateServer(server.Name, out var newName, out var error))
        {
            LocalizedMessageBox.Show(error ?? "Sunucu çoğaltılamadı.", "Sunucular", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        RunLoading(() => _viewModel.LoadServers());
        // This selection runs outside RunLoading, so it raises SelectionChanged, which loads the
        // copy's details; IsDirty was just cleared, so no prompt appears. With several
        // case-insensitive matches the last one stays selected.
        foreach (var item in LstServers.Items)
        {
            if (item is ServerConnection s && string.Equals(s.Name, newName, StringComparison.OrdinalIgnoreCase))
                LstServers.SelectedItem = item;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Read before saving and reloading. It is compared trimmed and case-insensitively, so "
        // Main " reselects an entry named "main".
        var editedName = _viewModel.ServerName;
        if (!TrySaveChanges())
            return;
        RunLoading(() => _viewModel.LoadServers());
        foreach (var item in LstServers.Items)
        {
            if (item is ServerConnection s && string.Equals(s.Name, editedName?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // Selecting under the flag keeps the handler from reloading details over the form
                // that was just saved.
                _loading = true;
                LstServers.SelectedItem = item;
                _loading = false;
            }
        }
    }

    private async void BtnRunBackup_Click(object sender, RoutedEventArgs e)
    {
        if (LstServers.SelectedItem is not ServerConnection server)
        {
            LocalizedMessageBox.Show("Önce bir sunucu seçin.", "Sunucular", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // When this returns true, no new run starts for the server.
        if (_viewModel.TryActivateBackupProgressWindowIfMatches(server.Name))
            return;
        await _viewModel.RunBackupForServerCommand.ExecuteAsync(server);
    }

    private void BtnStopBackup_Click(object sender, RoutedEventArgs e) => _viewModel.RequestCancelActiveServerBackup();

    private void PwdFtp_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Ignored during RunLoading, which sets the box from the view model itself.
        if (!_loading)
            _viewModel.FtpPassword = PwdFtp.Password;
    }

    private void PwdSqlMirror_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (!_loading)
            _viewModel.SqlMirrorPassword = PwdSqlMirror.Password;
    }

    /// <summary>The three source lists write their selection back into the view model's name lists.</summary>
    private void LstSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;
        // The handler is shared by all three lists, so every list is copied whichever one raised
        // the event.
        CopyNames(LstSqlBackups, _viewModel.SelectedSqlBackupNames);
        CopyNames(LstBackupSets, _viewModel.SelectedBackupSetNames);
        CopyNames(LstOutlookBackups, _viewModel.SelectedOutlookBackupNames);
        IsDirty = true;
    }

    private static void CopyNames(ListBox list, System.Collections.ObjectModel.ObservableCollection<string> names)
    {
        // Replaces the whole name list, so a deselected item drops out; items of other types add
        // nothing.
        names.Clear();
        foreach (var item in list.SelectedItems)
        {
            switch (item)
            {
                case SqlBackupConfig s: names.Add(s.Name); break;
                case BackupSetConfig b: names.Add(b.Name); break;
                case OutlookBackupConfig o: names.Add(o.Name); break;
            }
        }
    }
}
