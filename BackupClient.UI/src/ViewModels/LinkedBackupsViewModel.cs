/*
 * Builds the linked-backups monitoring screen. Refresh loads the agents whose parent is this
 * client's trimmed ClientId from LinkedBackupAgentsStore and computes summary counters over that
 * whole list. It then fills Rows with only the agents that pass the selected filter, each turned
 * into display strings by LinkedBackupAgentRowVm.From. Changing SelectedFilter reruns Refresh
 * through the generated change hook. One "now" timestamp and one online window are captured per
 * refresh and shared by the counters, the filter and the rows, so an agent is classified the same
 * way throughout a single pass.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BackupClient.Core.Services;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Contracts.Models;

namespace BackupClient.UI.ViewModels;

/// <summary>Linked backup monitoring row.</summary>
public sealed class LinkedBackupAgentRowVm
{
    public string MachineName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string ConnectionStatusText { get; init; } = "";
    public bool IsOnline { get; init; }
    public string LastSeenText { get; init; } = "";
    public string LastBackupText { get; init; } = "";
    public string LastResultText { get; init; } = "";
    public string LastErrorText { get; init; } = "";
    public string AgentVersionText { get; init; } = "";
    public string BackupModeText { get; init; } = "";
    public string HostText { get; init; } = "";

    /// <summary>
    /// Converts a stored agent record into localized, display-ready text, replacing each blank
    /// field with emptyLabel.
    /// </summary>
    public static LinkedBackupAgentRowVm From(
        LinkedBackupAgentRecord a,
        DateTimeOffset nowUtc,
        TimeSpan onlineWindow,
        UiLanguageService lang,
        string emptyLabel)
    {
        var culture = CultureInfo.CurrentCulture;
        var online = LinkedBackupAgentsStore.IsOnline(a, nowUtc, onlineWindow);
        // A LastSeenUtc of MinValue counts as never seen and shows emptyLabel; otherwise "g" gives
        // the current culture's short date and time.
        var lastSeen = a.LastSeenUtc > DateTimeOffset.MinValue
            ? a.LastSeenUtc.ToString("g", culture)
            : emptyLabel;
        var lastBackup = a.LastBackupUtc is { } g ? g.ToString("g", culture) : emptyLabel;
        // Only "Success" and "Failed" are translated, matched ignoring case; any other non-blank
        // status is shown as stored.
        var lastResult = string.IsNullOrWhiteSpace(a.LastBackupStatus)
            ? emptyLabel
            : string.Equals(a.LastBackupStatus, "Success", StringComparison.OrdinalIgnoreCase)
                ? lang.T("linkedBackups.result.success", "Success")
                : string.Equals(a.LastBackupStatus, "Failed", StringComparison.OrdinalIgnoreCase)
                    ? lang.T("linkedBackups.result.failed", "Failed")
                    : a.LastBackupStatus;
        // Any mode other than the two named values shows the localized unknown label.
        var mode = a.LastBackupMode switch
        {
            AgentBackupPathMode.ViaControlCenter => lang.T("linkedBackups.mode.viaControlCenter", "Control Center"),
            AgentBackupPathMode.DirectToServer => lang.T("linkedBackups.mode.directToServer", "Direct to server"),
            _ => lang.T("linkedBackups.mode.unknown", "Unknown")
        };
        var err = string.IsNullOrWhiteSpace(a.LastError) ? emptyLabel : a.LastError!;
        var ver = string.IsNullOrWhiteSpace(a.AgentVersion) ? emptyLabel : a.AgentVersion!;
        var host = string.IsNullOrWhiteSpace(a.HostOrIp) ? emptyLabel : a.HostOrIp!;
        return new LinkedBackupAgentRowVm
        {
            MachineName = string.IsNullOrWhiteSpace(a.MachineName) ? emptyLabel : a.MachineName,
            DisplayName = string.IsNullOrWhiteSpace(a.DisplayName) ? emptyLabel : a.DisplayName!,
            ConnectionStatusText = online
                ? lang.T("linkedBackups.status.online", "Online")
                : lang.T("linkedBackups.status.offline", "Offline"),
            LastSeenText = lastSeen,
            LastBackupText = lastBackup,
            LastResultText = lastResult,
            LastErrorText = err,
            AgentVersionText = ver,
            BackupModeText = mode,
            HostText = host,
            IsOnline = online
        };
    }
}

public partial class LinkedBackupsViewModel : ObservableObject
{
    private readonly LinkedBackupAgentsStore _store;
    private readonly ClientConfiguration _config;
    private readonly UiLanguageService _lang;

    [ObservableProperty]
    private LinkedBackupsFilter _selectedFilter;

    [ObservableProperty] private int _summaryTotal;
    [ObservableProperty] private int _summaryOnline;
    [ObservableProperty] private int _summaryOffline;
    [ObservableProperty] private int _summaryFailed;
    [ObservableProperty] private int _summaryNotBackedUpToday;

    public ObservableCollection<LinkedBackupAgentRowVm> Rows { get; } = new();

    public LinkedBackupsViewModel(LinkedBackupAgentsStore store, ClientConfiguration config, UiLanguageService lang)
    {
        _store = store;
        _config = config;
        _lang = lang;
    }

    /// <summary>
    /// Called by the toolkit-generated setter only when the value actually changes, so each new
    /// filter rebuilds Rows immediately.
    /// </summary>
    partial void OnSelectedFilterChanged(LinkedBackupsFilter value)
    {
        Refresh();
    }

    [RelayCommand]
    public void Refresh()
    {
        // A null ClientId becomes an empty string, and trimming keeps surrounding whitespace from
        // stopping the parent match.
        var parent = (_config.ClientId ?? string.Empty).Trim();
        // Captured once so that every online and today check in this pass uses the same instant.
        var now = DateTimeOffset.UtcNow;
        var window = LinkedBackupAgentsStore.DefaultOnlineWindow;

        var list = _store.GetAgentsForParent(parent).ToList();
        // Counters use the unfiltered list, so they do not change with the filter; Offline is
        // Total minus Online, e.g. 5 agents with 3 online gives 2 offline.
        SummaryTotal = list.Count;
        SummaryOnline = list.Count(a => LinkedBackupAgentsStore.IsOnline(a, now, window));
        SummaryOffline = list.Count - SummaryOnline;
        SummaryFailed = list.Count(a => string.Equals(a.LastBackupStatus, "Failed", StringComparison.OrdinalIgnoreCase));
        // Counts agents for which HasBackupTodayUtc is false for the current UTC instant.
        SummaryNotBackedUpToday = list.Count(a => !LinkedBackupAgentsStore.HasBackupTodayUtc(a, now));

        var empty = _lang.T("linkedBackups.value.empty", "—");
        // The filtered list is built before Rows is cleared; each Clear and Add then raises its
        // own collection change notification.
        var filtered = list.Where(a => PassesFilter(a, SelectedFilter, now, window)).ToList();
        Rows.Clear();
        foreach (var a in filtered)
        {
            Rows.Add(LinkedBackupAgentRowVm.From(a, now, window, _lang, empty));
        }
    }

    /// <summary>
    /// Repeats the same tests the summary counters use, so a filter's row count matches its
    /// counter; any filter value other than the four named ones lets every agent through.
    /// </summary>
    private static bool PassesFilter(LinkedBackupAgentRecord a, LinkedBackupsFilter filter, DateTimeOffset now, TimeSpan window)
    {
        return filter switch
        {
            LinkedBackupsFilter.Online => LinkedBackupAgentsStore.IsOnline(a, now, window),
            LinkedBackupsFilter.Offline => !LinkedBackupAgentsStore.IsOnline(a, now, window),
            LinkedBackupsFilter.Failed => string.Equals(a.LastBackupStatus, "Failed", StringComparison.OrdinalIgnoreCase),
            LinkedBackupsFilter.NotBackedUpToday => !LinkedBackupAgentsStore.HasBackupTodayUtc(a, now),
            _ => true,
        };
    }
}
