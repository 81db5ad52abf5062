/*
 * Shows a view of linked backup agents: on first load it takes the view model from the app's
 * service provider, makes it the data context and asks it to refresh. Labels, grid headers and
 * summary counters are localized through the language service and filled again whenever the
 * language changes. The summary counters are also updated when the view model raises a change for
 * one of them. Filter buttons set the view model's selected filter, and both event subscriptions
 * are removed when the page unloads.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// Row of display values, each with a settable property. The strings start empty, so bindings never
/// see null.
/// </summary>
public sealed class TicketRow
{
    public string CreatedAtText { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Response { get; set; } = string.Empty;
    public SolidColorBrush StatusBrush { get; set; } = new(Color.FromArgb(70, 239, 83, 80));
}

public partial class LinkedBackupsPage : UserControl
{
    /// <summary>
    /// Resolved when the page is constructed, so it is ready before Loaded. GetRequiredService
    /// throws if the service is not registered.
    /// </summary>
    private readonly UiLanguageService _lang = App.ServiceProvider.GetRequiredService<UiLanguageService>();
    /// <summary>
    /// Stays null until the first Loaded. ApplySummaryTexts and FilterButton_Click return early
    /// while it is null.
    /// </summary>
    private LinkedBackupsViewModel? _vm;

    public LinkedBackupsPage()
    {
        InitializeComponent();
        Loaded += LinkedBackupsPage_Loaded;
        Unloaded += LinkedBackupsPage_Unloaded;
    }

    private void LinkedBackupsPage_Loaded(object sender, RoutedEventArgs e)
    {
        // The handler removes itself, so this setup runs once per page instance even if the
        // control is loaded again.
        Loaded -= LinkedBackupsPage_Loaded;
        _vm = App.ServiceProvider.GetRequiredService<LinkedBackupsViewModel>();
        DataContext = _vm;
        _vm.PropertyChanged += VmOnPropertyChanged;
        _lang.LanguageChanged += LangOnLanguageChanged;
        // Labels are localized before Refresh, and the current counters are written here. Later
        // counter changes arrive through VmOnPropertyChanged.
        ApplyLocalizedUi();
        _vm.Refresh();
    }

    private void LinkedBackupsPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Removing both subscriptions stops the view model and the language service from calling
        // into this page after it unloads.
        Unloaded -= LinkedBackupsPage_Unloaded;
        _lang.LanguageChanged -= LangOnLanguageChanged;
        if (_vm is not null)
            _vm.PropertyChanged -= VmOnPropertyChanged;
    }

    private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the five summary counters are handled here. Other properties reach the view through
        // data binding.
        if (e.PropertyName is nameof(LinkedBackupsViewModel.SummaryTotal)
            or nameof(LinkedBackupsViewModel.SummaryOnline)
            or nameof(LinkedBackupsViewModel.SummaryOffline)
            or nameof(LinkedBackupsViewModel.SummaryFailed)
            or nameof(LinkedBackupsViewModel.SummaryNotBackedUpToday))
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, because the event
            // may be raised from another thread.
            Dispatcher.Invoke(ApplySummaryTexts);
        }
    }

    private void LangOnLanguageChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(ApplyLocalizedUi);
    }

    private void ApplyLocalizedUi()
    {
        // T takes a resource key and the fallback text to use when no translation is found.
        Func<string, string, string> T = _lang.T;
        TxtIntro.Text = T(
            "linkedBackups.intro",
            "Bu listede yalnızca bu Control Center istemci kimliğine bağlı uzak yedekleme ajanları görünür. Ajan yedeği Control Center üzerinden iletse de doğrudan merkez servise gönderse de durum burada güncellenir.");

        BtnFilterAll.Content = T("linkedBackups.filter.all", "All");
        BtnFilterOnline.Content = T("linkedBackups.filter.online", "Online");
        BtnFilterOffline.Content = T("linkedBackups.filter.offline", "Offline");
        BtnFilterFailed.Content = T("linkedBackups.filter.failed", "Failed");
        BtnFilterNotToday.Content = T("linkedBackups.filter.notToday", "Not backed up today");
        BtnRefresh.Content = T("linkedBackups.action.refresh", "Refresh");

        ApplyColumnHeaders();
        ApplySummaryTexts();
    }

    private void ApplyColumnHeaders()
    {
        Func<string, string, string> T = _lang.T;
        // The headers are set by index, so they rely on the grid's column order. A grid with fewer
        // than ten columns keeps its headers.
        if (AgentsGrid.Columns.Count < 10)
            return;

        AgentsGrid.Columns[0].Header = T("linkedBackups.col.machine", "Machine name");
        AgentsGrid.Columns[1].Header = T("linkedBackups.col.displayName", "Display name");
        AgentsGrid.Columns[2].Header = T("linkedBackups.col.status", "Status");
        AgentsGrid.Columns[3].Header = T("linkedBackups.col.lastSeen", "Last seen");
        AgentsGrid.Columns[4].Header = T("linkedBackups.col.lastBackup", "Last backup");
        AgentsGrid.Columns[5].Header = T("linkedBackups.col.result", "Result");
        AgentsGrid.Columns[6].Header = T("linkedBackups.col.lastError", "Last error");
        AgentsGrid.Columns[7].Header = T("linkedBackups.col.agentVersion", "Agent version");
        AgentsGrid.Columns[8].Header = T("linkedBackups.col.backupMode", "Backup path");
        AgentsGrid.Columns[9].Header = T("linkedBackups.col.host", "IP / host");
    }

    private void ApplySummaryTexts()
    {
        if (_vm is null)
            return;

        Func<string, string, string> T = _lang.T;
        // Each format gets a single argument, so a translation must use only the {0} placeholder.
        // For example, "Total: {0}" with 12 gives "Total: 12".
        var fmtTotal = T("linkedBackups.summary.total", "Total: {0}");
        var fmtOnline = T("linkedBackups.summary.online", "Online: {0}");
        var fmtOffline = T("linkedBackups.summary.offline", "Offline: {0}");
        var fmtFailed = T("linkedBackups.summary.failed", "Failed: {0}");
        var fmtNotToday = T("linkedBackups.summary.notToday", "Not today: {0}");

        TxtSummaryTotal.Text = string.Format(fmtTotal, _vm.SummaryTotal);
        TxtSummaryOnline.Text = string.Format(fmtOnline, _vm.SummaryOnline);
        TxtSummaryOffline.Text = string.Format(fmtOffline, _vm.SummaryOffline);
        TxtSummaryFailed.Text = string.Format(fmtFailed, _vm.SummaryFailed);
        TxtSummaryNotToday.Text = string.Format(fmtNotToday, _vm.SummaryNotBackedUpToday);
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        // All filter buttons share this handler, and a button's string Tag picks the filter. For
        // example, "NotToday" maps to NotBackedUpToday, while "All" or any unknown tag falls back
        // to All. Non-buttons and missing tags are ignored.
        if (_vm is null || sender is not Button btn || btn.Tag is not string tag)
            return;

        _vm.SelectedFilter = tag switch
        {
            "Online" => LinkedBackupsFilter.Online,
            "Offline" => LinkedBackupsFilter.Offline,
            "Failed" => LinkedBackupsFilter.Failed,
            "NotToday" => LinkedBackupsFilter.NotBackedUpToday,
            _ => LinkedBackupsFilter.All
        };
    }
}
