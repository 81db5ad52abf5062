/*
 * Drives the client's main window. It handles page navigation, the dashboard cards, the manual run
 * over all named servers, update checks and a download progress window built in code. Live state
 * comes from GlobalUiActivityService snapshots and the transfer metrics, which
 * BuildDashboardActivityState combines into one computed result. ApplyGlobalActivityToStatus
 * spreads that result over the status, active-job, card-hint, activity-stream and health
 * properties, and it runs on activity events, language changes and a 500 ms timer. Job history and
 * the mirror health and alert summaries are read from files, and every change to RecentJobs
 * recomputes the today counts, the error list and the stream. A status hold time lets manual
 * backups and update failures keep their own text briefly before the computed status takes over
 * again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BackupClient.Core.Models;
using BackupClient.Core.Orchestration;
using BackupClient.Core.Dashboard;
using BackupClient.Core.Services;
using BackupClient.Security;
using BackupClient.UI.Helpers;
using BackupClient.UI.Services;
using BackupClient.UI.Views;
using BackupClient.UI.Views.Pages;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;
using BackupClient.Network;
using System.Linq;

namespace BackupClient.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// JSON file that holds the last backup time and the recent jobs. LoadDashboardState reads it
    /// and the static RecordExternalBackupResult writes it through DashboardHistoryStore, so both
    /// use this one path under roaming AppData.
    /// </summary>
    private static readonly string DashboardStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Backup", "dashboard_state.json");

    private readonly BackupOrchestrator _orchestrator;
    private readonly ClientAuthService _authService;
    private readonly AutoUpdateService _updateService;
    private readonly UiLanguageService _uiLanguageService;
    private readonly GlobalUiActivityService _globalUiActivity;
    private readonly BackupClient.Core.Services.LicenseProfileClientService _licenseProfile;
    private readonly BackupClient.Core.Services.IGlobalUpdateGuard _globalUpdateGuard;
    private readonly BackupClient.Core.Services.LicenseConcurrentJobCoordinator _licenseConcurrency;
    private readonly BackupClient.Core.Services.LinkedBackupAgentsStore _linkedAgents;
    private readonly ClientConfiguration _clientConfig;
    /// <summary>
    /// Both timers stay null when no application dispatcher exists at construction, which is why
    /// DetachLanguageEvents checks them for null before stopping them.
    /// </summary>
    private readonly DispatcherTimer? _clientUsageTimer;
    private readonly Serilog.ILogger _logger = Log.ForContext<DashboardViewModel>();
    /// <summary>
    /// Status resource key that was last logged, so the debug line is written only when the
    /// computed status key changes.
    /// </summary>
    private string _lastDashboardStatusKey = string.Empty;
    /// <summary>
    /// Count last passed to FormatQueueCount. It is reused as ManualQueueCount in the activity
    /// input and to reformat the queue text after a language change.
    /// </summary>
    private int _lastQueueCount;
    /// <summary>
    /// Combined rate that was last logged; a new debug line is written only when the rate moves by
    /// more than 256 bytes/s.
    /// </summary>
    private double _lastCombinedTransferBps;
    private readonly DispatcherTimer? _transferSpeedTicker;
    /// <summary>
    /// Calendar day the today counters were computed for. The 500 ms tick compares it with
    /// DateTime.Today and recounts after midnight.
    /// </summary>
    private DateTime _statsDay = DateTime.Today;
    /// <summary>
    /// Signature of the inputs behind ActivityStream. An equal signature skips the rebuild, and
    /// clearing it to empty forces one.
    /// </summary>
    private string _lastActivitySignature = string.Empty;
    /// <summary>
    /// Set only while BackupNowAsync runs; the active-job elapsed time is measured from it.
    /// </summary>
    private DateTime? _manualBackupStartedUtc;
    /// <summary>
    /// While UtcNow is before this instant, ApplyGlobalActivityToStatus leaves Status and
    /// StatusColor alone. MaxValue holds with no end (manual backup), MinValue releases at once,
    /// and now plus 2 s keeps a final or error message visible for a short time.
    /// </summary>
    private DateTime _statusHoldUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Rolling MB/s samples for the transfer sparkline: at most 60 of them, and at most one every 5
    /// seconds.
    /// </summary>
    private readonly List<double> _transferSparklineMbps = new();
    private DateTime _lastSparkSampleUtc = DateTime.MinValue;
    /// <summary>
    /// Static, so only one update check runs at a time across all instances; a second entry is
    /// skipped, not queued.
    /// </summary>
    private static readonly SemaphoreSlim UpdateCheckUiGate = new(1, 1);
    /// <summary>
    /// The FileShares page is created once and reused on later visits, while the other pages are
    /// rebuilt on each navigation.
    /// </summary>
    private FileSharesPage? _cachedFileSharesPage;

    [ObservableProperty]
    private string _lastBackupTime = "Henüz yok";

    [ObservableProperty]
    private string _status = "Hazır";

    [ObservableProperty]
    private string _statusColor = "AccentBrush";

    [ObservableProperty]
    private string _transferSpeed = "0 KB/s";

    /// <summary>
    /// Set from GetCurrentVersion at construction; RefreshVersion reads it again.
    /// </summary>
    [ObservableProperty]
    private string _version = GetCurrentVersion();

    [ObservableProperty]
    private string _queueCount = string.Empty;

    [ObservableProperty]
    private string _activeOperationDisplay = string.Empty;

    /// <summary>
    /// One of Ready, Running, Warning or Error, set by UpdateStatusVisualTone.
    /// </summary>
    [ObservableProperty]
    private string _statusVisualTone = "Ready";

    [ObservableProperty]
    private bool _hasActiveJob;

    [ObservableProperty]
    private bool _isActiveProgressIndeterminate;

    [ObservableProperty]
    private string _activeJobTypeLabel = string.Empty;

    [ObservableProperty]
    private string _activeJobTitle = string.Empty;

    [ObservableProperty]
    private string _activeJobPhase = string.Empty;

    /// <summary>
    /// Elapsed time of the manual backup as hh:mm:ss, or a dash when no manual backup runs.
    /// </summary>
    [ObservableProperty]
    private string _activeJobElapsedDisplay = "—";

    [ObservableProperty]
    private string _lastBackupCardSubtitle = string.Empty;

    [ObservableProperty]
    private string _statusCardSubtitle = string.Empty;

    [ObservableProperty]
    private string _transferCardSubtitle = string.Empty;

    [ObservableProperty]
    private string _queueCardSubtitle = string.Empty;

    [ObservableProperty]
    private string _clientUsageActiveVsLimit = "—";

    [ObservableProperty]
    private string _clientUsageFootnote = string.Empty;

    /// <summary>
    /// True when the client limit is reached; it raises the global health to at least Warning.
    /// </summary>
    [ObservableProperty]
    private bool _clientUsageLimitWarning;

    [ObservableProperty]
    private string _todaySuccessCardSubtitle = string.Empty;

    [ObservableProperty]
    private string _todayFailCardSubtitle = string.Empty;

    [ObservableProperty]
    private int _todaySuccessCount;

    [ObservableProperty]
    private int _todayFailureCount;

    [ObservableProperty]
    private bool _hasMirrorHealthCard;

    [ObservableProperty]
    private string _mirrorHealthCardTitle = string.Empty;

    [ObservableProperty]
    private string _mirrorHealthCardLine1 = string.Empty;

    [ObservableProperty]
    private string _mirrorHealthCardLine2 = string.Empty;

    [ObservableProperty]
    private Brush _mirrorHealthCardLine1Foreground = Brushes.Gainsboro;

    [ObservableProperty]
    private bool _hasMirrorAlertCard;

    [ObservableProperty]
    private int _mirrorAlertCountCritical;

    [ObservableProperty]
    private int _mirrorAlertCountWarning;

    [ObservableProperty]
    private int _mirrorAlertCountInfo;

    [ObservableProperty]
    private string _mirrorAlertCardTitle = "SQL Mirror Uyarıları";

    [ObservableProperty]
    private string _mirrorAlertCountsLine = string.Empty;

    [ObservableProperty]
    private string _mirrorAlertTrendLine = string.Empty;

    [ObservableProperty]
    private string _lastMirrorAlertMessage = string.Empty;

    [ObservableProperty]
    private Brush _mirrorAlertCountsForeground = Brushes.Gainsboro;

    /// <summary>
    /// None when no mirror health record exists; otherwise Completed, Stale or Critical, as mapped
    /// in ApplyMirrorHealthCardFromDisk.
    /// </summary>
    [ObservableProperty]
    private string _mirrorHealthStatusKey = "None";

    /// <summary>
    /// Healthy, Warning or Critical, recomputed in RecomputeCcDashboardChrome.
    /// </summary>
    [ObservableProperty]
    private string _ccGlobalHealthLevel = "Healthy";

    [ObservableProperty]
    private string _ccGlobalHealthTitle = "";

    [ObservableProperty]
    private string _ccGlobalHealthSubtitle = "";

    [ObservableProperty]
    private string _ccTransferMbpsDisplay = "0.00";

    /// <summary>
    /// Polyline points in a 100 by 36 box, built from the sparkline samples.
    /// </summary>
    [ObservableProperty]
    private PointCollection _ccTransferSparklinePoints = new();

    /// <summary>
    /// A line needs two points, so the shape is shown only from the second sample on.
    /// </summary>
    [ObservableProperty]
    private bool _ccTransferSparklineHasShape;

    [ObservableProperty]
    private int _ccActiveJobsCount;

    [ObservableProperty]
    private string _ccActiveJobsBreakdown = string.Empty;

    [ObservableProperty]
    private string _ccActiveJobsLongestLine = string.Empty;

    [ObservableProperty]
    private string _ccUpdateContextLine = string.Empty;

    [ObservableProperty]
    private string _ccMirrorStatusHeadline = string.Empty;

    /// <summary>
    /// Percent of the client limit in use, capped at 100; it only means something while the quota
    /// bar is visible.
    /// </summary>
    [ObservableProperty]
    private double _clientUsageQuotaPercent;

    [ObservableProperty]
    private bool _clientUsageQuotaBarVisible;

    /// <summary>
    /// Job history as loaded from the state file. Every change recomputes the derived cards through
    /// OnRecentJobsCollectionChanged.
    /// </summary>
    public ObservableCollection<BackupJobItem> RecentJobs { get; } = new();

    [ObservableProperty]
    private int _dashboardSelectedTabIndex;

    /// <summary>
    /// Keeps the menu tag and page title in step when the user switches the dashboard tab: tab 1
    /// shows the SQL database activity title and the other tabs show the dashboard title. It does
    /// nothing unless the last route is Dashboard, so a tab index change made while another page is
    /// shown does not rename that page.
    /// </summary>
    partial void OnDashboardSelectedTabIndexChanged(int value)
    {
        try
        {
            if (!string.Equals(_lastNavigationRoute, "Dashboard", StringComparison.OrdinalIgnoreCase))
                return;

            ActiveMenuTag = "Dashboard";
            CurrentPageName = value == 1
                ? ResolvePageTitle("SqlDbActivity")
                : ResolvePageTitle("Dashboard");
        }
        catch
        {
            // UI binding geçişi sırasında ızgara hazır değilse sessizce geç.
        }
    }

    [ObservableProperty]
    private bool _hasRecentJobs;

    [ObservableProperty]
    private bool _hasDashboardErrors;

    [ObservableProperty]
    private bool _hasActivityStream;

    /// <summary>
    /// Rebuilt from scratch by RebuildActivityStreamIfNeeded: up to 8 live items followed by up to
    /// 12 recent jobs.
    /// </summary>
    public ObservableCollection<DashboardActivityLine> ActivityStream { get; } = new();

    /// <summary>
    /// At most three recent error or warning jobs, newest first, built by RebuildRecentErrorsList.
    /// </summary>
    public ObservableCollection<DashboardErrorItem> RecentDashboardErrors { get; } = new();

    /// <summary>
    /// Percentage from 0 to 100 for the manual backup only; it is reset to 0 two seconds after the
    /// run ends.
    /// </summary>
    [ObservableProperty]
    private double _backupProgress;

    [ObservableProperty]
    private bool _isBackupRunning;

    /// <summary>
    /// Herhangi bir sayfadan tüm Dashboard örneklerine mirror uyarı özetini yazar (geçişlerde DataContext farklı olabilir).
    /// </summary>
    public static void RequestMirrorAlertRefresh()
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app is null)
                return;

            // Posted at Background priority so it can be called from any thread and runs after
            // pending UI work. Only the first DashboardView whose DataContext is a
            // DashboardViewModel is refreshed, and every error is swallowed so the caller never
            // sees one.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    foreach (Window w in app.Windows)
                    {
                        if (w is not DashboardView dv)
                            continue;
                        if (dv.DataContext is DashboardViewModel dvm)
                        {
                            dvm.ApplyMirrorAlertDashboardFromDisk();
                            break;
                        }
                    }
                }
                catch
                {
                    // Sessizce
                }
            }), DispatcherPriority.Background);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Page shown in the content area. Navigate replaces it, and
    /// TryConfirmPendingChangesBeforeNavigate checks its type for unsaved changes.
    /// </summary>
    [ObservableProperty]
    private UserControl? _currentPage;

    [ObservableProperty]
    private string _currentPageName = "Dashboard";

    [ObservableProperty]
    private string _activeMenuTag = "Dashboard";

    /// <summary>
    /// Route used for the title after a language change and by the tab handler. It holds the
    /// resolved page name, so SqlDbActivity is stored here as Dashboard.
    /// </summary>
    private string _lastNavigationRoute = "Dashboard";

    /// <summary>
    /// Raised by Logout after the auth service logout call.
    /// </summary>
    public event EventHandler? LogoutRequested;

    public DashboardViewModel(
        BackupOrchestrator orchestrator,
        ClientAuthService authService,
        AutoUpdateService updateService,
        UiLanguageService uiLanguageService,
        GlobalUiActivityService globalUiActivity,
        BackupClient.Core.Services.LicenseProfileClientService licenseProfile,
        BackupClient.Core.Services.IGlobalUpdateGuard globalUpdateGuard,
        BackupClient.Core.Services.LicenseConcurrentJobCoordinator licenseConcurrency,
        BackupClient.Core.Services.LinkedBackupAgentsStore linkedAgents,
        ClientConfiguration clientConfig)
    {
        _orchestrator = orchestrator;
        _authService = authService;
        _updateService = updateService;
        _uiLanguageService = uiLanguageService;
        _globalUiActivity = globalUiActivity;
        _licenseProfile = licenseProfile;
        _globalUpdateGuard = globalUpdateGuard;
        _licenseConcurrency = licenseConcurrency;
        _linkedAgents = linkedAgents;
        _clientConfig = clientConfig;
        // Writes the backing field directly, so no change notification fires during construction;
        // FormatQueueCount also records 0 as the last queue count.
        _queueCount = FormatQueueCount(0);

        // The services hold a reference to this instance through these handlers until
        // DetachLanguageEvents removes them.
        _uiLanguageService.LanguageChanged += OnUiLanguageChanged;
        _globalUiActivity.Changed += OnGlobalUiActivityChanged;
        // Timers are bound to the application dispatcher so their ticks run on the UI thread;
        // without a running Application neither timer is created.
        var appDispatcher = System.Windows.Application.Current?.Dispatcher;
        if (appDispatcher is not null)
        {
            // Every 500 ms the tick checks for a day change, refreshes the transfer speed and
            // recomputes all activity-driven properties.
            _transferSpeedTicker = new DispatcherTimer(DispatcherPriority.Normal, appDispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _transferSpeedTicker.Tick += OnTransferSpeedTickerTick;
            _transferSpeedTicker.Start();

            // The client usage summary is refreshed every 45 seconds, and once right away below.
            _clientUsageTimer = new DispatcherTimer(DispatcherPriority.Normal, appDispatcher)
            {
                Interval = TimeSpan.FromSeconds(45)
            };
            _clientUsageTimer.Tick += OnClientUsageTimerTick;
            _clientUsageTimer.Start();
        }

        // Fire-and-forget call. RefreshClientUsageAsync catches its own fetch errors and sends its
        // UI update through the dispatcher.
        _ = RefreshClientUsageAsync();

        // Subscribed before LoadDashboardState so that filling RecentJobs from the file already
        // computes the derived cards.
        RecentJobs.CollectionChanged += OnRecentJobsCollectionChanged;

        LoadDashboardState();
        // Sets the first computed status so the cards are filled before the first timer tick.
        ApplyGlobalActivityToStatus();

        // Arka planda güncelleme kontrolü; çağrı UI iş parçacığına aktarılır.
        _ = Task.Run(async () =>
        {
            // Waits off the UI thread, then starts the automatic check on the dispatcher without
            // awaiting it; a null Application.Current skips the check.
            await Task.Delay(2000);
            Application.Current?.Dispatcher.Invoke(() => _ = CheckForUpdatesInternalAsync(isAutomaticCheck: true));
        });
    }

    [RelayCommand]
    private void Navigate(string pageName)
    {
        // Empty names are ignored without any dialog.
        if (string.IsNullOrEmpty(pageName)) return;

        // The update guard is checked first, before aliasing or unsaved-change prompts. While a
        // required update is active no page changes and the update window opens instead.
        if (!BackupClient.Core.Services.UpdateGuardNavigationPolicy.CanNavigate(_globalUpdateGuard))
        {
            _logger.Warning("[Update] navigation blocked because required update is active");
            ShowUpdateRequiredWindowFromGuard();
            return;
        }

        // Aliases collapse in two steps: SqlBackupsList becomes SqlBackups, and SqlBackups or
        // OutlookBackup then become the unified Backup list page.
        if (string.Equals(pageName, "SqlBackupsList", StringComparison.OrdinalIgnoreCase))
        {
            pageName = "SqlBackups";
        }
        if (string.Equals(pageName, "SqlBackups", StringComparison.OrdinalIgnoreCase)
            || string.Equals(pageName, "OutlookBackup", StringComparison.OrdinalIgnoreCase))
        {
            pageName = "Backup";
        }

        // Unsaved changes are settled before the license check, so a user who saves and then hits
        // the mirror license block stays on the saved page.
        if (!TryConfirmPendingChangesBeforeNavigate())
            return;

        // Mirror reports need the mirror module in the license profile; otherwise an info box is
        // shown and the current page stays.
        if (string.Equals(pageName, "SqlMirrorReports", StringComparison.OrdinalIgnoreCase) &&
            !_licenseProfile.IsModuleEnabled("mirror"))
        {
            LocalizedMessageBox.ShowRaw(
                _uiLanguageService.T("license.module.mirror.blocked", "Bu özellik lisans profilinizde etkin değil."),
                _uiLanguageService.T("license.module.blockedTitle", "Lisans"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Keeps the requested route, after aliasing, for the menu tag and title, because pageName
        // may be rewritten to Dashboard below.
        var navigationRoute = pageName;

        // SqlDbActivity is not a page of its own: it opens the dashboard page with its second tab
        // selected. Every other route resets the tab to the first one.
        if (string.Equals(pageName, "SqlDbActivity", StringComparison.OrdinalIgnoreCase))
        {
            pageName = "Dashboard";
            DashboardSelectedTabIndex = 1;
        }
        else if (string.Equals(pageName, "Dashboard", StringComparison.OrdinalIgnoreCase))
        {
            DashboardSelectedTabIndex = 0;
        }
        else if (!string.Equals(pageName, "Dashboard", StringComparison.OrdinalIgnoreCase))
        {
            DashboardSelectedTabIndex = 0;
        }

        // Reading the state file again on every dashboard visit picks up jobs recorded while
        // another page was shown.
        if (string.Equals(pageName, "Dashboard", StringComparison.OrdinalIgnoreCase))
        {
            LoadDashboardState();
        }

        _lastNavigationRoute = pageName;

        // Edit pages highlight their parent menu entry; for example BackupEdit highlights Backup,
        // and SqlDbActivity highlights Dashboard.
        var activeTag = navigationRoute switch
        {
            "BackupEdit" => "Backup",
            "SqlBackup" => "Backup",
            "OutlookBackupEdit" => "Backup",
            "SqlDbActivity" => "Dashboard",
            _ => pageName
        };
        ActiveMenuTag = activeTag;
        CurrentPageName = string.Equals(navigationRoute, "SqlDbActivity", StringComparison.OrdinalIgnoreCase)
            ? ResolvePageTitle("SqlDbActivity")
            : ResolvePageTitle(pageName);

        try
        {
            // A new page instance is built on each navigation, except FileShares, which is cached.
            // Restore gets true when the license service reports IsNexusManaged or the user has
            // the restore permission. An unknown name keeps the current page, while the menu tag
            // and title already show that name.
            CurrentPage = pageName switch
            {
                "Dashboard" => new DashboardPage(),
                // Yedekleme menüsü: tek sayfa
                "Backup" => new UnifiedBackupSourcesListPage(),
                "BackupEdit" => new BackupPage(),
                "SqlBackup" => new SqlBackupPage(),
                "OutlookBackupEdit" => new OutlookBackupPage(),
                "Restore" => new RestorePage(
                    App.ServiceProvider.GetRequiredService<BackupClient.Core.Services.LicenseService>().IsNexusManaged
                    || _authService.HasPermission("restore")),
                "FileShares" => _cachedFileSharesPage ?? (_cachedFileSharesPage = new FileSharesPage()),
                "Scheduler" => new SchedulerPage(),
                "Servers" => new ServersPage(),
                "Sync" => new SyncPage(),
                "SqlMirrorReports" => new SqlMirrorReportsPage(),
                "BackupSetUnified" => new BackupSetUnifiedPage(),
                "LinkedBackups" => new LinkedBackupsPage(),
                "Settings" => new SettingsPage(),
                "Help" => new HelpPage(),
                _ => CurrentPage
            };
        }
        catch (Exception ex)
        {
            // If building a page throws, the view falls back to a fresh dashboard with route,
            // title and menu tag reset to match. The box then shows the exception chain built by
            // FormatPageNavigationException.
            _logger.Error(ex, "Sayfa açılamadı: {Page}", pageName);

            CurrentPage = new DashboardPage();
            _lastNavigationRoute = "Dashboard";
            CurrentPageName = ResolvePageTitle("Dashboard");
            ActiveMenuTag = "Dashboard";

            LocalizedMessageBox.ShowRaw(
                "Sayfa açılırken hata oluştu (" + pageName + "):\n" + FormatPageNavigationException(ex),
                "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Logged on both the success and the fallback path, with the name that was requested.
        _logger.Information("Sayfa değiştirildi: {Page}", pageName);
    }

    /// <summary>
    /// Kaydedilmemiş Backup / SQL Backup / Sunucular sayfası değişikliklerini Evet / Hayır / İptal ile ele al.
    /// </summary>
    private bool TryConfirmPendingChangesBeforeNavigate()
    {
        // Returns false to keep the user on the current page. For each page type with IsDirty set:
        // Cancel stays, Yes saves and stays if the save reports failure, and No goes ahead without
        // saving. Only one branch can match, because CurrentPage has one type.
        try
        {
            if (CurrentPage is BackupPage backupPage && backupPage.IsDirty)
            {
                var response = LocalizedMessageBox.Show(
                    "Kaydedilmemiş değişiklikler var.\n\nEvet: Kaydet ve devam et\nHayır: Kaydetmeden devam et\nİptal: Bu sayfada kal",
                    "Backup — Kayıt Uyarısı",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (response == MessageBoxResult.Cancel)
                    return false;
                if (response == MessageBoxResult.Yes && !backupPage.SaveConfig())
                    return false;
            }

            if (CurrentPage is SqlBackupPage sqlPage && sqlPage.IsDirty)
            {
                var response = LocalizedMessageBox.Show(
                    "Kaydedilmemiş SQL yedekleme değişiklikleri var.\n\nEvet: Kaydet ve devam et\nHayır: Kaydetmeden devam et\nİptal: Bu sayfada kal",
                    "Backup — Kayıt Uyarısı",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (response == MessageBoxResult.Cancel)
                    return false;
                if (response == MessageBoxResult.Yes && !sqlPage.SaveConfig())
                    return false;
            }

            if (CurrentPage is ServersPage serversPage && serversPage.IsDirty)
            {
                var response = LocalizedMessageBox.Show(
                    "Sunucu ayarlarında kaydedilmemiş değişiklikler var.\n\nEvet: Kaydet ve devam et\nHayır: Kaydetmeden devam et\nİptal: Bu sayfada kal",
                    "Backup — Kayıt Uyarısı",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (response == MessageBoxResult.Cancel)
                    return false;
                // A failed save cancels navigation and keeps the user on the page.
                if (response == MessageBoxResult.Yes && !serversPage.TrySaveChanges())
                    return false;
            }

            if (CurrentPage is SettingsPage settingsPage && settingsPage.IsDirty)
            {
                var response = LocalizedMessageBox.Show(
                    "Ayarlar sayfasında kaydedilmemiş değişiklikler var.\n\nEvet: Kaydet ve devam et\nHayır: Kaydetmeden devam et\nİptal: Bu sayfada kal",
                    "Backup — Kayıt Uyarısı",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (response == MessageBoxResult.Cancel)
                    return false;
                if (response == MessageBoxResult.Yes && !settingsPage.TrySaveChanges())
                    return false;
            }
        }
        catch (Exception ex)
        {
            // If prompting or saving throws, the error is only logged and the method still returns
            // true, so navigation goes ahead.
            _logger.Warning(ex, "Sayfa geçişi öncesi kayıt kontrolünde hata");
        }

        return true;
    }

    [RelayCommand]
    private async Task BackupNowAsync()
    {
        // Critical operations are refused while a required update holds the guard, and the update
        // window opens instead.
        if (!BackupClient.Core.Services.UpdateGuardNavigationPolicy.CanRunCriticalOperation(_globalUpdateGuard))
        {
            _logger.Warning("[Update] navigation blocked because required update is active");
            ShowUpdateRequiredWindowFromGuard();
            return;
        }

        // A MaxValue hold stops ApplyGlobalActivityToStatus, called from the timer and from
        // events, from overwriting the running text until the finally block.
        IsBackupRunning = true;
        _manualBackupStartedUtc = DateTime.UtcNow;
        _statusHoldUntilUtc = DateTime.MaxValue;
        Status = "Çalışıyor...";
        StatusColor = "AccentWarningBrush";
        BackupProgress = 0;

        try
        {
            var clientConfig = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
            // Only servers with a non-blank name count, and a null server list is treated as
            // empty.
            var servers = (clientConfig.Servers ?? new List<ServerConnection>())
                .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .ToList();

            // With no servers the hold is lifted at once, so the computed status comes back before
            // the warning box. The finally block still runs after the return.
            if (servers.Count == 0)
            {
                _statusHoldUntilUtc = DateTime.MinValue;
                ApplyGlobalActivityToStatus();
                LocalizedMessageBox.Show(
                    "Kayıtlı sunucu bulunamadı. Lütfen önce Sunucu Yönetimi bölümünden sunucu ekleyin.",
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var serversViewModel = App.ServiceProvider.GetRequiredService<ServersViewModel>();
            int successCount = 0;
            int failCount = 0;
            // The queue shows the servers still to do, including the current one: with 4 servers
            // it reads 4, 3, 2, 1 and then 0 at the end.
            QueueCount = FormatQueueCount(servers.Count);

            // Servers run one after another. Progress is set before each server, so with 4 servers
            // it shows 0, 25, 50, 75 and then 100 once the loop is done.
            for (int i = 0; i < servers.Count; i++)
            {
                var server = servers[i];
                BackupProgress = ((double)i / servers.Count) * 100;
                Status = $"Yedekleniyor: {server.Name} ({i + 1}/{servers.Count})";
                QueueCount = FormatQueueCount(servers.Count - i);

                try
                {
                    // Her sunucu için kendi planlarındaki backup/sync görevlerini çalıştır.
                    await serversViewModel.RunBackupForServerAsync(server);
                    // A run that finishes but reports errors counts as a failure, the same as a
                    // thrown exception; one server failing does not stop the rest.
                    if (serversViewModel.LastServerBackupRunHadErrors)
                        failCount++;
                    else
                        successCount++;
                }
                catch (Exception serverEx)
                {
                    failCount++;
                    _logger.Warning(serverEx, "Dashboard manuel yedekleme sunucu bazında hata: {Server}", server.Name);
                }
            }

            BackupProgress = 100;
            // Any failure turns the final status into a warning that shows both counts, for
            // example "Başarılı=3, Hata=1".
            Status = failCount == 0
                ? "Tamamlandı ✓"
                : $"Uyarı: Başarılı={successCount}, Hata={failCount}";
            StatusColor = failCount == 0 ? "AccentBrush" : "AccentWarningBrush";
            LastBackupTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            // Reloads the history so jobs recorded during the run appear in the recent list.
            LoadDashboardState();

            QueueCount = FormatQueueCount(0);
            TransferSpeed = "0 KB/s";
        }
        catch (Exception ex)
        {
            // Reached only for errors outside the per-server try, such as resolving services.
            Status = "Hata!";
            StatusColor = "ErrorBrush";
            _logger.Error(ex, "Yedekleme hatası");
        }
        finally
        {
            // Keeps the final text for two seconds, the delay below, then releases the hold and
            // lets the computed status take over. IsBackupRunning is cleared first, so the
            // activity-driven cards stop treating the manual run as active.
            _statusHoldUntilUtc = DateTime.UtcNow.AddSeconds(2);
            IsBackupRunning = false;
            _manualBackupStartedUtc = null;
            await Task.Delay(2000);
            _statusHoldUntilUtc = DateTime.MinValue;
            ApplyGlobalActivityToStatus();
            BackupProgress = 0;
        }
    }

    [RelayCommand]
    private void Refresh()
    {
        LastBackupTime = LastBackupTime == "Henüz yok" ? "Henüz yok" : LastBackupTime;
        // Recomputes status and cards from the current snapshot. The transfer text is reset, and
        // the next timer tick fills it in again.
        ApplyGlobalActivityToStatus();
        TransferSpeed = "0 KB/s";
        _logger.Information("Dashboard yenilendi");
    }

    [RelayCommand]
    private void OpenRecentJobLog(BackupJobItem? item)
    {
        // Nothing happens for a null item or a job without a log path.
        if (item is null || string.IsNullOrWhiteSpace(item.LogFilePath))
            return;

        try
        {
            var path = item.LogFilePath.Trim();
            if (!File.Exists(path))
            {
                LocalizedMessageBox.Show(
                    string.Format(LocalizedMessageBox.L("Log dosyası bulunamadı:\n{0}"), path),
                    LocalizedMessageBox.L("Log"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Shell execute opens the log with whatever application the system associates with its
            // extension.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(
                string.Format(LocalizedMessageBox.L("Log açılamadı:\n{0}"), ex.Message),
                LocalizedMessageBox.L("Log"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void Logout()
    {
        // Logs out first, then raises LogoutRequested, so listeners already see the logged-out
        // state.
        _authService.Logout();
        _logger.Information("Çıkış yapıldı");
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void OpenBackupSetupWizard()
    {
        if (!BackupClient.Core.Services.UpdateGuardNavigationPolicy.CanRunCriticalOperation(_globalUpdateGuard))
        {
            _logger.Warning("[Update] navigation blocked because required update is active");
            ShowUpdateRequiredWindowFromGuard();
            return;
        }

        try
        {
            // The wizard comes from the service container and is shown modally, with an owner
            // chosen by WindowOwnerHelper or centered.
            var wizard = App.ServiceProvider.GetRequiredService<BackupSetupWizardWindow>();
            AssignSafeOwnerOrCenter(wizard);
            wizard.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Yedekleme sihirbazı açılamadı");
            LocalizedMessageBox.Show(
                "Yedekleme sihirbazı açılırken hata oluştu:\n" + ex.Message,
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void NavigateToBackupSetUnified()
    {
        // Command wrappers without parameters let buttons bind without a command parameter. They
        // go through Navigate, so the update guard and the unsaved-change checks still apply.
        Navigate("BackupSetUnified");
    }

    [RelayCommand]
    private void NavigateToBackupSourcesPage()
    {
        Navigate("Backup");
    }

    [RelayCommand]
    private void NavigateToServersPage()
    {
        Navigate("Servers");
    }

    [RelayCommand]
    private void NavigateToRestorePage()
    {
        Navigate("Restore");
    }

    [RelayCommand]
    private void OpenBackupLogsFolder()
    {
        try
        {
            // Uses the directory of the first recent job whose log folder still exists. RecentJobs
            // keeps the file's order, and RecordExternalBackupResult inserts new jobs at the
            // front.
            string? dir = null;
            foreach (var job in RecentJobs)
            {
                if (string.IsNullOrWhiteSpace(job.LogFilePath))
                    continue;
                var d = Path.GetDirectoryName(job.LogFilePath.Trim());
                if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d))
                {
                    dir = d;
                    break;
                }
            }

            // Falls back to the Backup folder under roaming AppData, the same folder that holds
            // the dashboard state file.
            dir ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Backup");

            if (!Directory.Exists(dir))
            {
                LocalizedMessageBox.ShowRaw(
                    _uiLanguageService.T("dashboard.logs.folderMissing", "Log klasörü bulunamadı."),
                    _uiLanguageService.T("dashboard.logs.title", "Loglar"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Shell execute on a directory opens it in the system file browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = dir,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw(
                string.Format(
                    _uiLanguageService.T("dashboard.logs.openFailed", "Klasör açılamadı:\n{0}"),
                    ex.Message),
                _uiLanguageService.T("dashboard.logs.title", "Loglar"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void OpenDashboardErrorDetail(DashboardErrorItem? item)
    {
        if (item is null)
            return;

        // Detail falls back to Message when blank. A non-blank UserMessage, which
        // RebuildRecentErrorsList fills with the raw job status, is placed above it after a blank
        // line.
        var detail = string.IsNullOrWhiteSpace(item.Detail) ? item.Message : item.Detail;
        if (!string.IsNullOrWhiteSpace(item.UserMessage))
            detail = item.UserMessage!.Trim() + "\n\n" + detail;
        LocalizedMessageBox.ShowRaw(
            detail,
            _uiLanguageService.T("dashboard.error.detailTitle", "Detay"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // The manual command: unlike the automatic check, it shows failures and policy messages to
        // the user.
        await CheckForUpdatesInternalAsync(isAutomaticCheck: false);
    }

    [RelayCommand]
    private void ShowTodaySuccessfulJobs()
    {
        ShowTodayJobs(success: true);
    }

    [RelayCommand]
    private void ShowTodayFailedJobs()
    {
        ShowTodayJobs(success: false);
    }

    private async Task CheckForUpdatesInternalAsync(bool isAutomaticCheck)
    {
        // WaitAsync(0) tries the gate without waiting. If a check is already running, this call
        // logs and returns instead of queueing a second one, and only the path that took the gate
        // reaches the finally that releases it.
        if (!await UpdateCheckUiGate.WaitAsync(0).ConfigureAwait(true))
        {
            _logger.Information("Güncelleme kontrolü zaten sürüyor, ikinci giriş atlandı. Otomatik: {Automatic}", isAutomaticCheck);
            return;
        }

        try
        {
            _logger.Information("Kullanıcı arayüzünde güncelleme kontrolü başlatıldı. Otomatik: {Automatic}", isAutomaticCheck);
            var response = await _updateService.CheckForUpdatesAsync();

            // A failed check returns before the update guard is touched, so any existing guard
            // lock stays as it was.
            if (response.Outcome == UpdateCheckOutcome.CheckFailed)
            {
                _logger.Warning("Güncelleme kontrolü başarısız: {Msg}", response.CheckFailureMessage);
                Status = "Hazır";
                StatusColor = "AccentBrush";

                if (!isAutomaticCheck)
                {
                    LocalizedMessageBox.Show(
                        response.CheckFailureMessage ?? "Güncelleme kontrolü yapılamadı.",
                        "Güncelleme",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                return;
            }

            // A required update holds the guard (pages and critical work wait for it) until a
            // later check no longer requires one.
            if (response.IsUpdateRequired && response.IsUpdateAvailable)
                _globalUpdateGuard.Activate(response);
            else if (_globalUpdateGuard.IsLocked)
                _globalUpdateGuard.Clear();

            // Policy refusal is checked after the guard update, so a required and available update
            // still locks the guard even when installing is not allowed here.
            if (!response.IsUpdateAllowed)
            {
                _logger.Information("[Update] skipped because updates disabled by policy");
                Status = "Hazır";
                StatusColor = "AccentBrush";

                if (!isAutomaticCheck)
                {
                    LocalizedMessageBox.Show(
                        ResolveUpdatePolicyMessage(response),
                        "Güncelleme",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return;
            }

            // The dialog title treats both mandatory and required updates as compulsory, but only
            // IsMandatory overrides a No answer and starts the download anyway.
            if (response.IsUpdateAvailable)
            {
                var answer = LocalizedMessageBox.Show(
                    $"Yeni bir versiyon mevcut: v{response.LatestVersion}\n\n" +
                    $"Yenilikler:\n{response.ReleaseNotes}\n\n" +
                    "Şimdi indirip kurmak ister misiniz?",
                    response.IsMandatory || response.IsUpdateRequired ? "Zorunlu Güncelleme!" : "Yeni Güncelleme Mevcut",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (answer == MessageBoxResult.Yes || response.IsMandatory)
                {
                    Status = "Güncelleme İndiriliyor...";
                    StatusColor = "AccentWarningBrush";

                    // In async backup mode the download runs in StartBackgroundUpdateDownload,
                    // which is not awaited. This method then returns and releases the gate while
                    // the download window is still open.
                    if (IsGlobalAsyncModeEnabled())
                    {
                        StartBackgroundUpdateDownload(response.DownloadUrl);
                        Status = "Güncelleme arka planda sürüyor...";
                        StatusColor = "AccentWarningBrush";
                    }
                    else
                    {
                        // Otherwise the download is awaited here, so the gate stays held until it
                        // finishes. A false result shows an error box and holds the error status
                        // for two seconds.
                        bool success = await DownloadAndInstallWithProgressDialogAsync(response.DownloadUrl);
                        if (!success)
                        {
                            LocalizedMessageBox.Show(
                                "Güncelleme dosyası indirilemedi. Lütfen internet bağlantınızı kontrol edip tekrar deneyin.",
                                "Hata",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);

                            _statusHoldUntilUtc = DateTime.UtcNow.AddSeconds(2);
                            Status = "Güncelleme Hatası!";
                            StatusColor = "ErrorBrush";
                        }
                    }
                }
            }
            else
            {
                Status = "Hazır";
                StatusColor = "AccentBrush";
            }
        }
        catch (Exception updateEx)
        {
            // Automatic checks only log. Manual checks get a connectivity dialog when the
            // classifier recognizes a network failure, and a generic warning otherwise.
            _logger.Warning(updateEx, "Güncelleme kontrolü başarısız oldu. Otomatik: {Automatic}", isAutomaticCheck);
            if (!isAutomaticCheck)
            {
                if (UpdateCheckConnectivityClassifier.IsConnectivityFailure(updateEx))
                {
                    UpdateCheckFailureDialogPresenter.ShowForConnectivityFailure(System.Windows.Application.Current?.MainWindow);
                }
                else
                {
                    LocalizedMessageBox.ShowRaw(
                        "Güncelleme kontrolü tamamlanamadı. Ayrıntılar günlükte.",
                        "Güncelleme",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }
        finally
        {
            UpdateCheckUiGate.Release();
        }
    }

    private static string ResolveUpdatePolicyMessage(UpdateCheckResponse response)
    {
        // Precedence: a non-blank MessageFallback is shown as is. Otherwise MessageKey, then
        // Message, is looked up as a localization key, and the default disabled-policy key is used
        // when both are blank.
        if (!string.IsNullOrWhiteSpace(response.MessageFallback))
            return response.MessageFallback;

        var key = string.IsNullOrWhiteSpace(response.MessageKey)
            ? response.Message
            : response.MessageKey;

        return LocalizedMessageBox.L(string.IsNullOrWhiteSpace(key) ? "update.policy.disabledMessage" : key);
    }

    private void ShowUpdateRequiredWindowFromGuard()
    {
        try
        {
            // When the guard holds no response, a minimal one marked required with the
            // required-policy message key is built, so the window still has content.
            var response = _globalUpdateGuard.Current ?? new UpdateCheckResponse
            {
                IsUpdateRequired = true,
                MessageKey = "update.policy.requiredMessage"
            };
            var updateService = App.ServiceProvider.GetRequiredService<AutoUpdateService>();
            var uiLanguage = App.ServiceProvider.GetRequiredService<UiLanguageService>();
            var dlg = System.Windows.Application.Current?.MainWindow;
            // The window is shown modally on the UI thread: directly when the main window's
            // dispatcher belongs to the current thread, otherwise through a blocking dispatcher
            // call.
            if (dlg is not null && dlg.Dispatcher.CheckAccess())
            {
                var window = new UpdateRequiredWindow(response, updateService, uiLanguage);
                window.ShowDialog();
            }
            else
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    var window = new UpdateRequiredWindow(response, updateService, uiLanguage);
                    window.ShowDialog();
                });
            }
        }
        catch
        {
            // Politika dialog hatası cihaz bloklamasını bozmasın.
        }
    }

    private async Task<bool> DownloadAndInstallWithProgressDialogAsync(string downloadUrl)
    {
        // The token source is disposed when the method returns; every exit path disables the
        // cancel button first, so no click can reach it afterwards.
        using var cts = new CancellationTokenSource();
        // Built in code and shown modeless with Show, so this method can await the download while
        // the window stays responsive. It is not closed automatically; the user closes it with the
        // close button once that is enabled.
        var progressWindow = new System.Windows.Window
        {
            Title = "Güncelleme İndiriliyor",
            Width = 620,
            Height = 500,
            ResizeMode = ResizeMode.CanResize,
            MinWidth = 560,
            MinHeight = 420
        };
        // The owner is assigned before Show, so the window opens over the app or centered.
        AssignSafeOwnerOrCenter(progressWindow);

        var ui = progressWindow.Dispatcher;
        var stopwatch = Stopwatch.StartNew();
        var panel = new StackPanel { Margin = new Thickness(16) };
        var headerText = new TextBlock
        {
            Text = "Güncelleme indiriliyor, lütfen bekleyin...",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        var statusText = new TextBlock { Text = "Başlatılıyor...", Margin = new Thickness(0, 0, 0, 8) };
        var metricsText = new TextBlock
        {
            Text = "Hız: - | Kalan süre: -",
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = Brushes.DimGray
        };
        var progress = new ProgressBar
        {
            Height = 24,
            IsIndeterminate = true,
            Margin = new Thickness(0, 0, 0, 10)
        };
        var logText = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Height = 280
        };
        var cancelButton = new Button
        {
            Content = "İptal",
            Width = 110,
            Height = 34,
            IsEnabled = true,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var closeButton = new Button
        {
            Content = "Kapat",
            Width = 110,
            Height = 34,
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Appends a line with a timestamp, switching to the window's dispatcher when called from
        // another thread.
        void AppendLog(string message)
        {
            if (ui.CheckAccess())
            {
                logText.AppendText($"{DateTime.Now:HH:mm:ss} - {message}{Environment.NewLine}");
                logText.ScrollToEnd();
                return;
            }

            ui.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                logText.AppendText($"{DateTime.Now:HH:mm:ss} - {message}{Environment.NewLine}");
                logText.ScrollToEnd();
            }));
        }

        // Runs on the UI thread. With a known positive total the bar becomes determinate and the
        // speed is the average since the stopwatch started; without a total the bar stays
        // indeterminate.
        void ApplyProgress((long BytesDownloaded, long? TotalBytes, string Stage) p)
        {
            statusText.Text = p.Stage;
            AppendLog(p.Stage);

            if (p.TotalBytes.HasValue && p.TotalBytes.Value > 0)
            {
                progress.IsIndeterminate = false;
                progress.Maximum = p.TotalBytes.Value;
                progress.Value = Math.Min(p.BytesDownloaded, p.TotalBytes.Value);

                // Elapsed time has a floor of 0.1 s so the division is safe early on. Example: 50
                // MiB of 100 MiB after 10 s gives 5 MiB/s and 10 s remaining; at 1 byte/s or less
                // the remaining time shows as zero.
                var elapsedSeconds = Math.Max(0.1, stopwatch.Elapsed.TotalSeconds);
                var speedBytesPerSecond = p.BytesDownloaded / elapsedSeconds;
                var remainingBytes = Math.Max(0, p.TotalBytes.Value - p.BytesDownloaded);
                var remainingSeconds = speedBytesPerSecond > 1 ? remainingBytes / speedBytesPerSecond : 0;

                var remainingTime = TimeSpan.FromSeconds(Math.Max(0, remainingSeconds));
                var speedMbPerSecond = speedBytesPerSecond / 1024 / 1024;
                metricsText.Text = $"Hız: {speedMbPerSecond:F2} MB/s | Kalan süre: {remainingTime:hh\\:mm\\:ss}";
            }
            else
            {
                progress.IsIndeterminate = true;
                metricsText.Text = "Hız: hesaplanıyor... | Kalan süre: -";
            }
        }

        // Handles a call made from another thread by sending it to the window's dispatcher.
        void OnProgress((long BytesDownloaded, long? TotalBytes, string Stage) p)
        {
            if (ui.CheckAccess())
            {
                ApplyProgress(p);
                return;
            }

            ui.BeginInvoke(DispatcherPriority.Normal, new Action(() => ApplyProgress(p)));
        }

        // Cancel signals the token only once. The outcome is shown by the
        // OperationCanceledException handler when the download call throws it.
        cancelButton.Click += (_, _) =>
        {
            if (cts.IsCancellationRequested)
                return;
            cts.Cancel();
            cancelButton.IsEnabled = false;
            statusText.Text = "İptal ediliyor...";
            AppendLog("Kullanıcı tarafından iptal istendi.");
        };
        closeButton.Click += (_, _) => progressWindow.Close();

        panel.Children.Add(headerText);
        panel.Children.Add(statusText);
        panel.Children.Add(metricsText);
        panel.Children.Add(progress);
        panel.Children.Add(logText);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        actions.Children.Add(cancelButton);
        actions.Children.Add(new System.Windows.Controls.Border { Width = 8 });
        actions.Children.Add(closeButton);
        panel.Children.Add(actions);
        progressWindow.Content = panel;

        // Constructed on the UI thread, so its reports arrive through the UI synchronization
        // context.
        var progressReporter = new Progress<(long BytesDownloaded, long? TotalBytes, string Stage)>(OnProgress);

        progressWindow.Show();
        try
        {
            // The update service returns true or false; either way the close button is enabled,
            // and a false result adds a failure line.
            var result = await _updateService.DownloadAndInstallUpdateAsync(downloadUrl, progressReporter, cts.Token);
            // When the await resumes on the UI thread, Invoke runs the update inline.
            ui.Invoke(() =>
            {
                cancelButton.IsEnabled = false;
                closeButton.IsEnabled = true;
                if (!result)
                {
                    statusText.Text = "İndirme/kurulum başarısız.";
                    AppendLog("Güncelleme tamamlanamadı.");
                }
            });
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false, the same as a failed download, so callers show the same
            // failure handling.
            ui.Invoke(() =>
            {
                statusText.Text = "İndirme iptal edildi.";
                metricsText.Text = "Hız: - | Kalan süre: -";
                AppendLog("İndirme kullanıcı tarafından iptal edildi.");
                cancelButton.IsEnabled = false;
                closeButton.IsEnabled = true;
            });
            return false;
        }
        catch (Exception ex)
        {
            // Other exceptions are shown in the window and then rethrown;
            // CheckForUpdatesInternalAsync and StartBackgroundUpdateDownload both catch them.
            ui.Invoke(() =>
            {
                statusText.Text = "Hata oluştu.";
                AppendLog($"Hata: {ex.Message}");
                cancelButton.IsEnabled = false;
                closeButton.IsEnabled = true;
            });
            throw;
        }
    }

    private void LoadDashboardState()
    {
        try
        {
            // Mirror cards are refreshed even when no state file exists or it deserializes to
            // null, because they come from their own files.
            if (!File.Exists(DashboardStatePath))
            {
                ApplyMirrorHealthCardFromDisk();
                ApplyMirrorAlertDashboardFromDisk();
                return;
            }

            var json = File.ReadAllText(DashboardStatePath);
            var state = JsonSerializer.Deserialize<DashboardState>(json);
            if (state is null)
            {
                ApplyMirrorHealthCardFromDisk();
                ApplyMirrorAlertDashboardFromDisk();
                return;
            }

            // A blank saved time maps to the "Henüz yok" marker.
            LastBackupTime = string.IsNullOrWhiteSpace(state.LastBackupTime) ? "Henüz yok" : state.LastBackupTime;

            // A null job list is treated as empty, and EnsureIds runs before the items reach
            // RecentJobs.
            state.RecentJobs ??= new List<BackupJobItem>();
            DashboardHistoryStore.EnsureIds(state.RecentJobs);
            // Clear and each Add raise CollectionChanged, so the derived cards are recomputed once
            // per change: a file with 5 jobs triggers 6 recomputes.
            RecentJobs.Clear();
            foreach (var item in state.RecentJobs)
                RecentJobs.Add(item);

            ApplyMirrorHealthCardFromDisk();
            ApplyMirrorAlertDashboardFromDisk();
        }
        catch (Exception ex)
        {
            // A read or parse error is only logged and leaves the previous values in place,
            // including the mirror cards.
            _logger.Warning(ex, "Dashboard state yuklenemedi.");
        }
    }

    private void ApplyMirrorHealthCardFromDisk()
    {
        // With no stored health record, the card is hidden and its texts and color are reset.
        var h = MirrorDashboardHealthPersistence.TryRead();
        if (h is null)
        {
            HasMirrorHealthCard = false;
            MirrorHealthStatusKey = "None";
            MirrorHealthCardTitle = string.Empty;
            MirrorHealthCardLine1 = string.Empty;
            MirrorHealthCardLine2 = string.Empty;
            MirrorHealthCardLine1Foreground =
                System.Windows.Application.Current?.TryFindResource("DashTextPrimaryBrush") as Brush
                ?? Brushes.Gainsboro;
            RecomputeCcDashboardChrome();
            return;
        }

        HasMirrorHealthCard = true;
        MirrorHealthCardTitle = _uiLanguageService.T("license.module.mirror", "SQL Kopyalama");
        MirrorHealthCardLine1 = $"{h.ServerName} · {h.DatabaseName} — {h.Status} ({h.BackupType}, {h.Mode})";
        var validation = h.ValidationSucceeded ? "Doğrulama: tamam" : "Doğrulama: eksik veya başarısız";
        MirrorHealthCardLine2 = $"UTC {h.LastUpdateUtc:yyyy-MM-dd HH:mm} · {validation}";
        var textPrimary = System.Windows.Application.Current?.TryFindResource("DashTextPrimaryBrush") as Brush
                          ?? Brushes.Gainsboro;
        // Mapping, case-insensitive after trimming: Completed with failed validation,
        // ValidationFailed, Failed, Unknown, blank and any unrecognized value are Critical;
        // CompletedButStale is Stale; Completed with successful validation is Completed.
        var st = (h.Status ?? string.Empty).Trim();
        if (!h.ValidationSucceeded && string.Equals(st, "Completed", StringComparison.OrdinalIgnoreCase))
            MirrorHealthStatusKey = "Critical";
        else if (string.Equals(st, "ValidationFailed", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(st, "Failed", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(st, "Unknown", StringComparison.OrdinalIgnoreCase))
            MirrorHealthStatusKey = "Critical";
        else if (string.Equals(st, "CompletedButStale", StringComparison.OrdinalIgnoreCase))
            MirrorHealthStatusKey = "Stale";
        else if (string.Equals(st, "Completed", StringComparison.OrdinalIgnoreCase))
            MirrorHealthStatusKey = "Completed";
        else
            MirrorHealthStatusKey = "Critical";

        // The line color is narrower than the key. Only ValidationFailed and Completed without
        // validation turn red and CompletedButStale turns yellow, so a Failed or Unknown status is
        // Critical but keeps the primary text color.
        if (string.Equals(st, "ValidationFailed", StringComparison.OrdinalIgnoreCase))
            MirrorHealthCardLine1Foreground =
                System.Windows.Application.Current?.TryFindResource("DashErrorBrush") as Brush
                ?? Brushes.IndianRed;
        else if (string.Equals(st, "CompletedButStale", StringComparison.OrdinalIgnoreCase))
            MirrorHealthCardLine1Foreground =
                System.Windows.Application.Current?.TryFindResource("DashWarningBrush") as Brush
                ?? Brushes.Goldenrod;
        else if (!h.ValidationSucceeded && string.Equals(st, "Completed", StringComparison.OrdinalIgnoreCase))
            MirrorHealthCardLine1Foreground =
                System.Windows.Application.Current?.TryFindResource("DashErrorBrush") as Brush ?? Brushes.IndianRed;
        else
            MirrorHealthCardLine1Foreground = textPrimary;

        // The health headline and global level depend on MirrorHealthStatusKey, so they are
        // recomputed after it changes.
        RecomputeCcDashboardChrome();
    }

    /// <summary>
    /// Disk üzerindeki mirror uyarı özetinden dashboard kartını günceller.
    /// </summary>
    public void ApplyMirrorAlertDashboardFromDisk()
    {
        // The root folder comes from the mirror alert settings in the client configuration.
        var logsRoot = BackupClient.Core.Alerts.MirrorAlertPathHelper
            .ResolveAlertsRootDirectory(_clientConfig.MirrorAlerts);

        // The dashboard summary comes first; when it is missing, the summary read with no dealer
        // filter is used instead.
        var s = BackupClient.Core.Alerts.MirrorAlertPersistence.TryReadDashboardSummary(
                    logsRoot)
                ?? BackupClient.Core.Alerts.MirrorAlertPersistence.TryReadSummaryForDealer(
                    logsRoot,
                    dealerId: null);
        // The card is hidden when no summary exists, or when every count is zero and there is no
        // last message.
        if (s is null
            || (s.Critical == 0 && s.Warning == 0 && s.Info == 0 && string.IsNullOrWhiteSpace(s.LastMessage)))
        {
            HasMirrorAlertCard = false;
            MirrorAlertCountCritical = 0;
            MirrorAlertCountWarning = 0;
            MirrorAlertCountInfo = 0;
            MirrorAlertCountsLine = string.Empty;
            MirrorAlertTrendLine = string.Empty;
            LastMirrorAlertMessage = string.Empty;
            MirrorAlertCountsForeground =
                System.Windows.Application.Current?.TryFindResource("DashTextPrimaryBrush") as Brush
                ?? Brushes.Gainsboro;
            RecomputeCcDashboardChrome();
            return;
        }

        HasMirrorAlertCard = true;
        MirrorAlertCountCritical = s.Critical;
        MirrorAlertCountWarning = s.Warning;
        MirrorAlertCountInfo = s.Info;
        MirrorAlertCountsLine = $"🔴 Kritik: {s.Critical}   🟡 Uyarı: {s.Warning}   ℹ Bilgi: {s.Info}";
        // The trend line shows critical and warning counts for the last hour, the last 24 hours
        // and the last 7 days.
        MirrorAlertTrendLine =
            $"1sa: 🔴{s.CriticalLast1Hour} 🟡{s.WarningLast1Hour} · 24sa: 🔴{s.CriticalLast24Hours} 🟡{s.WarningLast24Hours} · 7g: 🔴{s.CriticalLast7Days} 🟡{s.WarningLast7Days}";
        // Example: message "disk full" from dealer X reads "Son: [X] disk full", and without a
        // dealer it reads "Son: disk full"; a blank message shows a dash.
        var msgForLine = string.IsNullOrWhiteSpace(s.LastMessage) ? "—" : s.LastMessage!;
        var dealerSuffix = string.IsNullOrWhiteSpace(s.LastDealerName) ? string.Empty : $" [{s.LastDealerName}]";
        LastMirrorAlertMessage = $"Son:{dealerSuffix} {msgForLine}";
        // The count color follows the worst nonzero level: red for critical, then yellow for
        // warning, else the primary text color.
        if (s.Critical > 0)
            MirrorAlertCountsForeground =
                System.Windows.Application.Current?.TryFindResource("DashErrorBrush") as Brush
                ?? Brushes.IndianRed;
        else if (s.Warning > 0)
            MirrorAlertCountsForeground =
                System.Windows.Application.Current?.TryFindResource("DashWarningBrush") as Brush
                ?? Brushes.Goldenrod;
        else
            MirrorAlertCountsForeground =
                System.Windows.Application.Current?.TryFindResource("DashTextPrimaryBrush") as Brush
                ?? Brushes.Gainsboro;

        RecomputeCcDashboardChrome();
    }

    public void ReloadDashboardStateFromDisk()
    {
        // Public entry used by TryRefreshLiveDashboard to read the history again after another
        // part of the app wrote it.
        LoadDashboardState();
    }

    public static void RecordExternalBackupResult(
        string setName,
        bool isSuccess,
        string size = "—",
        string? logFilePath = null,
        string? source = null,
        string? target = null,
        string? jobType = null)
    {
        // Static, so code without a view model instance can record results. The Nexus integration
        // call happens before the local history is written.
        NexusIntegrationService.RecordBackupResult(isSuccess, jobType);

        try
        {
            var now = DateTime.Now;
            // DashboardHistoryStore.Update receives a callback that edits the loaded state. The
            // new job goes to the front of the list, with defaults for a blank set name, size and
            // log path, and a fresh GUID without dashes as its id.
            DashboardHistoryStore.Update(DashboardStatePath, state =>
            {
                state.LastBackupTime = now.ToString("dd/MM/yyyy HH:mm");
                state.RecentJobs.Insert(0, new BackupJobItem
                {
                    JobId = Guid.NewGuid().ToString("N"),
                    SetName = string.IsNullOrWhiteSpace(setName) ? "Manuel Yedekleme" : setName,
                    Status = isSuccess ? "Tamamlandı" : "Uyarılı",
                    Size = string.IsNullOrWhiteSpace(size) ? "—" : size,
                    Date = now.ToString("dd/MM/yyyy HH:mm:ss"),
                    LogFilePath = string.IsNullOrWhiteSpace(logFilePath) ? null : logFilePath.Trim(),
                    Source = source ?? string.Empty,
                    Target = target ?? string.Empty,
                    JobType = jobType ?? string.Empty
                });
            });

            // Posts a reload to the open dashboard so its cards show the new entry.
            TryRefreshLiveDashboard();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Dashboard işlem geçmişi kaydedilemedi.");
        }
    }

    private void ShowTodayJobs(bool success)
    {
        // Reloads from disk first, so jobs recorded elsewhere since the last load are included.
        LoadDashboardState();
        var today = DateTime.Today;
        var items = DashboardHistoryStore.SelectDay(RecentJobs, today, success);
        var title = success ? "Bugün Başarılı" : "Bugün Hatalı / Uyarılı";
        // The dialog gets OpenRecentJobLogCommand, so it opens a job's log through the same
        // command as the dashboard list.
        var dialog = new DashboardJobsWindow($"{title} — {today:dd.MM.yyyy}", items, OpenRecentJobLogCommand);
        AssignSafeOwnerOrCenter(dialog);
        dialog.ShowDialog();
    }

    private static void TryRefreshLiveDashboard()
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app is null)
                return;

            // Same pattern as RequestMirrorAlertRefresh: a post at Background priority that
            // reloads the first dashboard view model found among the open windows and swallows all
            // errors.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    foreach (Window w in app.Windows)
                    {
                        if (w is not DashboardView dv)
                            continue;
                        if (dv.DataContext is DashboardViewModel dvm)
                        {
                            dvm.ReloadDashboardStateFromDisk();
                            break;
                        }
                    }
                }
                catch
                {
                    // Sessizce
                }
            }), DispatcherPriority.Background);
        }
        catch
        {
            // ignore
        }
    }

    private void OnUiLanguageChanged(object? sender, EventArgs e)
    {
        // Renders the localized texts again: the queue count from the stored number, the page
        // title from the last route, and the computed status.
        QueueCount = FormatQueueCount(_lastQueueCount);
        if (!string.IsNullOrEmpty(_lastNavigationRoute))
            CurrentPageName = ResolvePageTitle(_lastNavigationRoute);
        ApplyGlobalActivityToStatus();
    }

    private void OnGlobalUiActivityChanged(object? sender, EventArgs e)
    {
        try
        {
            // The event may come from a worker thread, so the recompute is posted to the
            // dispatcher instead of running inline.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                new Action(ApplyGlobalActivityToStatus),
                DispatcherPriority.Normal);
        }
        catch
        {
            // Uygulama kapanırken dispatcher hatası yutulur.
        }
    }

    private void OnRecentJobsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RefreshDashboardDerivedUi();
    }

    private void RefreshDashboardDerivedUi()
    {
        // Order matters: the today counts and the error list feed the health computation at the
        // end. The signature is cleared so the activity stream is rebuilt even when live activity
        // did not change.
        HasRecentJobs = RecentJobs.Count > 0;
        RecomputeTodayStats();
        RebuildRecentErrorsList();
        _lastActivitySignature = string.Empty;
        try
        {
            RebuildActivityStreamIfNeeded(_globalUiActivity.GetSnapshot());
        }
        catch
        {
            // ignore
        }
        RecomputeCcDashboardChrome();
    }

    private void RecomputeTodayStats()
    {
        var today = DateTime.Today;
        // Both counts come from DashboardHistoryStore.SelectDay over RecentJobs, one call with
        // success true and one with false.
        TodaySuccessCount = DashboardHistoryStore.SelectDay(RecentJobs, today, success: true).Count;
        TodayFailureCount = DashboardHistoryStore.SelectDay(RecentJobs, today, success: false).Count;
        TodaySuccessCardSubtitle = _uiLanguageService.T("dashboard.card.todayOkHint", "Bugün tamamlanan başarılı işler");
        TodayFailCardSubtitle = _uiLanguageService.T("dashboard.card.todayFailHint", "Bugün hata veya uyarı ile biten işler");
    }

    private void RebuildRecentErrorsList()
    {
        RecentDashboardErrors.Clear();
        // Keeps only Error and Warning jobs, orders them by parsed local date with the newest
        // first and unparseable dates last, and takes three.
        var list = RecentJobs
            .Select(j =>
            {
                var parsedOk = DashboardTimeFormatter.TryParseJobLocalDate(j.Date, out var dt);
                return new { Job = j, Ok = parsedOk, Dt = dt };
            })
            .Where(x => x.Job.RunVisualStatus is BackupJobRunVisualStatus.Error or BackupJobRunVisualStatus.Warning)
            .OrderByDescending(x => x.Ok ? x.Dt : DateTime.MinValue)
            .Take(3)
            .Select(x => x.Job)
            .ToList();

        foreach (var b in list)
        {
            var when = DashboardTimeFormatter.FormatActivityLineTimestamp(b.Date);
            // The separator depends on the source, for example "Daily — Failed" without a source
            // and "Daily: Failed" with one.
            var msg = string.IsNullOrWhiteSpace(b.Source)
                ? $"{b.SetName} — {b.Status}"
                : $"{b.SetName}: {b.Status}";
            var detail = $"{b.SetName}\n{b.Status}\n{_uiLanguageService.T("dashboard.error.detailSource", "Kaynak")}: {b.SourceDisplay}\n{_uiLanguageService.T("dashboard.error.detailTarget", "Hedef")}: {b.TargetDisplay}\n{_uiLanguageService.T("dashboard.error.detailWhen", "Zaman")}: {b.Date}\n"
                         + (string.IsNullOrWhiteSpace(b.LogFilePath)
                             ? ""
                             : _uiLanguageService.T("dashboard.error.detailLog", "Log") + ": " + b.LogFilePath);
            // UserMessage holds the trimmed status, or the set name when the status is blank.
            var rawStatus = (b.Status ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(rawStatus))
                rawStatus = (b.SetName ?? string.Empty).Trim();
            // Anything that is not Warning is Error here, since the filter above lets only those
            // two through.
            var sev = b.RunVisualStatus == BackupJobRunVisualStatus.Warning ? "Warning" : "Error";
            RecentDashboardErrors.Add(new DashboardErrorItem
            {
                Time = when,
                UserMessage = rawStatus,
                Message = msg,
                Detail = detail,
                LogFilePath = b.LogFilePath,
                Severity = sev
            });
        }

        HasDashboardErrors = RecentDashboardErrors.Count > 0;
    }

    /// <summary>
    /// Expects a lowercase type; unknown types get the generic operation label.
    /// </summary>
    private string ActivityUiLabel(string typeLower)
        => typeLower switch
        {
            "backup" => _uiLanguageService.T("dashboard.jobType.backup", "Yedekleme"),
            "sync" => _uiLanguageService.T("dashboard.jobType.sync", "Eşitleme"),
            "upload" => _uiLanguageService.T("dashboard.jobType.upload", "Aktarım"),
            "restore" => _uiLanguageService.T("dashboard.jobType.restore", "Geri yükleme"),
            _ => _uiLanguageService.T("dashboard.jobType.operation", "İşlem")
        };

    /// <summary>
    /// Glyph for each stream category; unknown categories get a middle dot.
    /// </summary>
    private static string ActivityTimelineIcon(string categoryKey)
        => categoryKey switch
        {
            "backup" => "⬇",
            "sync" => "🔄",
            "upload" => "⬆",
            "error" => "×",
            "success" => "✓",
            "warning" => "⚠",
            _ => "·"
        };

    /// <summary>
    /// Live items map to backup, sync, upload or neutral; restore and any other type fall under
    /// neutral.
    /// </summary>
    private static string ActivityStreamCategoryFromType(string typeLower)
        => typeLower switch
        {
            "backup" => "backup",
            "sync" => "sync",
            "upload" => "upload",
            _ => "neutral"
        };

    /// <summary>
    /// The run outcome takes precedence over the job type. Without an outcome the JobType text
    /// decides: containing "Eşitle" gives sync, "Cloud" or "FTP" gives upload, and anything else
    /// gives backup.
    /// </summary>
    private string ActivityStreamCategoryFromJob(BackupJobItem job)
    {
        if (job.RunVisualStatus == BackupJobRunVisualStatus.Error)
            return "error";
        if (job.RunVisualStatus == BackupJobRunVisualStatus.Success)
            return "success";
        if (job.RunVisualStatus == BackupJobRunVisualStatus.Warning)
            return "warning";
        var label = (job.JobType ?? string.Empty).Trim();
        if (label.Contains("Eşitle", StringComparison.OrdinalIgnoreCase))
            return "sync";
        if (label.Contains("Cloud", StringComparison.OrdinalIgnoreCase)
            || label.Contains("FTP", StringComparison.OrdinalIgnoreCase))
            return "upload";
        return "backup";
    }

    private void RebuildActivityStreamIfNeeded(GlobalUiActivityService.ActivitySnapshot snapshot)
    {
        // The signature covers the active count, the sorted live keys with their names, and the
        // count, date and status of the first recent job. Changes further down the list do not
        // alter it, which is why RefreshDashboardDerivedUi clears it.
        var sig = $"{snapshot.ActiveJobCount}|{string.Join("§", snapshot.ActiveItems.OrderBy(i => i.Key).Select(i => i.Key + ":" + i.Name))}|{RecentJobs.Count}|{RecentJobs.FirstOrDefault()?.Date}|{RecentJobs.FirstOrDefault()?.Status}";
        if (string.Equals(_lastActivitySignature, sig, StringComparison.Ordinal))
            return;
        _lastActivitySignature = sig;

        ActivityStream.Clear();
        // All live lines share one timestamp for the current time, while job lines use their
        // stored dates.
        var stamp = DashboardTimeFormatter.FormatNowActivityTimestamp(DateTime.Now);

        // Up to 8 live items sorted by key come first, then up to 12 recent jobs, so the stream
        // holds at most 20 lines.
        foreach (var item in snapshot.ActiveItems.OrderBy(i => i.Key).Take(8))
        {
            var typeKey = (item.Type ?? "other").Trim().ToLowerInvariant();
            var cat = ActivityStreamCategoryFromType(typeKey);
            var name = (item.Name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = ActivityUiLabel(typeKey);
            ActivityStream.Add(new DashboardActivityLine
            {
                CategoryKey = cat,
                IconGlyph = ActivityTimelineIcon(cat),
                Text = $"{stamp} {ActivityUiLabel(typeKey)} · {name}"
            });
        }

        foreach (var job in RecentJobs.Take(12))
        {
            var cat = ActivityStreamCategoryFromJob(job);
            var ts = DashboardTimeFormatter.FormatActivityLineTimestamp(job.Date);
            ActivityStream.Add(new DashboardActivityLine
            {
                CategoryKey = cat,
                IconGlyph = ActivityTimelineIcon(cat),
                Text = $"{ts} {job.SetName} — {job.Status}"
            });
        }

        HasActivityStream = ActivityStream.Count > 0;
    }

    private void UpdateStatusVisualTone(DashboardActivityStateResult state, GlobalUiActivityService.ActivitySnapshot snapshot)
    {
        // Precedence: an error color wins, then any activity (manual backup, active jobs or a
        // non-ready status key), then a warning color, else Ready. StatusColor is read as just
        // set, so during a hold it may still carry the manual or update text's color.
        var active = IsBackupRunning || snapshot.ActiveJobCount > 0 || state.StatusResourceKey != "dashboard.status.ready";
        if (string.Equals(StatusColor, "ErrorBrush", StringComparison.Ordinal))
        {
            StatusVisualTone = "Error";
            return;
        }

        if (active)
        {
            StatusVisualTone = "Running";
            return;
        }

        if (string.Equals(StatusColor, "AccentWarningBrush", StringComparison.Ordinal))
        {
            StatusVisualTone = "Warning";
            return;
        }

        StatusVisualTone = "Ready";
    }

    private void UpdateActiveJobUi(GlobalUiActivityService.ActivitySnapshot snapshot, DashboardActivityStateResult state)
    {
        // The bar is indeterminate for activity from elsewhere, because only the manual backup
        // sets BackupProgress.
        HasActiveJob = IsBackupRunning || snapshot.ActiveJobCount > 0;
        IsActiveProgressIndeterminate = HasActiveJob && !IsBackupRunning;
        ActiveJobTypeLabel = ResolvePrimaryActiveTypeLabel(snapshot);
        ActiveJobTitle = ResolvePrimaryActiveTitle(snapshot);
        ActiveJobPhase = ResolveActivePhase(snapshot);

        // Elapsed time is shown only for the manual backup, and other jobs show a dash. Example: a
        // start 1 h 2 min 5 s ago gives 01:02:05.
        if (IsBackupRunning && _manualBackupStartedUtc is { } started)
        {
            ActiveJobElapsedDisplay = FormatElapsed(DateTime.UtcNow - started);
        }
        else
        {
            ActiveJobElapsedDisplay = "—";
        }
    }

    private string ResolvePrimaryActiveTypeLabel(GlobalUiActivityService.ActivitySnapshot snapshot)
    {
        // Priority: backup, then sync, then upload, then a restore item; the label is empty when
        // nothing matches.
        if (IsBackupRunning || snapshot.ActiveBackupJobCount > 0)
            return ActivityUiLabel("backup");
        if (snapshot.IsSyncRunning || snapshot.ActiveSyncJobCount > 0)
            return ActivityUiLabel("sync");
        if (snapshot.IsUploadRunning || snapshot.ActiveUploadJobCount > 0)
            return ActivityUiLabel("upload");
        if (snapshot.ActiveItems.Any(i => string.Equals(i.Type, "restore", StringComparison.OrdinalIgnoreCase)))
            return ActivityUiLabel("restore");
        return string.Empty;
    }

    private string ResolvePrimaryActiveTitle(GlobalUiActivityService.ActivitySnapshot snapshot)
    {
        // Falls back to the localized type label when an item has no name.
        string PickName(GlobalUiActivityService.ActivitySnapshot.ActivityItem item)
        {
            var n = (item.Name ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(n))
                return n;
            return ActivityUiLabel((item.Type ?? "other").ToLowerInvariant());
        }

        // With no live items, the manual backup still gets the all-servers title.
        if (snapshot.ActiveItems.Count == 0)
        {
            if (IsBackupRunning)
                return _uiLanguageService.T("dashboard.active.manualAllServers", "Tüm sunucular");
            return string.Empty;
        }

        // Preferred keys are tried in the order restore, server-backup, sync; otherwise the first
        // item in snapshot order is used.
        var preferredKeys = new[] { "restore", "server-backup", "sync" };
        foreach (var key in preferredKeys)
        {
            var match = snapshot.ActiveItems.FirstOrDefault(i =>
                string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return PickName(match);
        }

        return PickName(snapshot.ActiveItems[0]);
    }

    private string ResolveActivePhase(GlobalUiActivityService.ActivitySnapshot snapshot)
    {
        // Falls back from the service's primary display to the snapshot's current operation name,
        // and then to the operation summary built earlier in the same pass.
        var (primary, secondary) = _globalUiActivity.GetPrimaryDisplay();
        if (!string.IsNullOrWhiteSpace(primary))
            return primary.Trim();
        if (!string.IsNullOrWhiteSpace(snapshot.CurrentOperationName))
            return snapshot.CurrentOperationName.Trim();
        return ActiveOperationDisplay;
    }

    private static string FormatElapsed(TimeSpan elapsed)
    {
        // Negative spans show as zero. Hours use TotalHours, so 26 h 5 min reads 26:05:00 instead
        // of wrapping.
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;
        return $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
    }

    private void UpdateDashboardCardHints(GlobalUiActivityService.ActivitySnapshot snapshot, DashboardActivityStateResult state)
    {
        // Compares against the "Henüz yok" marker, so LastBackupTime must use exactly that literal
        // for the no-backup case.
        LastBackupCardSubtitle = string.Equals(LastBackupTime, "Henüz yok", StringComparison.Ordinal)
            ? _uiLanguageService.T("dashboard.card.lastBackup.subNone", "Bugün çalışan son görev yok")
            : _uiLanguageService.T("dashboard.card.lastBackup.subOk", "Son kaydedilen yedekleme zamanı");

        // Reads HasActiveJob, ActiveJobTitle and ActiveJobPhase, so UpdateActiveJobUi must run
        // first, as it does in ApplyGlobalActivityToStatus. A title gives the title plus the
        // localized processing word; without one the phase or the operation summary is shown.
        if (HasActiveJob)
        {
            var t = (ActiveJobTitle ?? string.Empty).Trim();
            StatusCardSubtitle = string.IsNullOrEmpty(t)
                ? (string.IsNullOrWhiteSpace(ActiveJobPhase) ? ActiveOperationDisplay : ActiveJobPhase)
                : (t + " " + _uiLanguageService.T("dashboard.card.status.processing", "işleniyor")).Trim();
        }
        else if (state.StatusResourceKey == "dashboard.status.ready")
        {
            StatusCardSubtitle = _uiLanguageService.T("dashboard.card.status.readyHint", "Sistem görev bekliyor");
        }
        else
        {
            StatusCardSubtitle = ActiveJobPhase;
        }

        // Any combined rate above 1 byte/s counts as transferring. Upload wins over sync, and
        // backup is the remaining case.
        if (state.CombinedTransferBytesPerSecond > 1)
        {
            if (snapshot.IsUploadRunning || snapshot.ActiveUploadJobCount > 0)
                TransferCardSubtitle = _uiLanguageService.T("dashboard.card.transfer.upload", "Upload / aktarım aktif");
            else if (snapshot.IsSyncRunning)
                TransferCardSubtitle = _uiLanguageService.T("dashboard.card.transfer.sync", "Senkron aktarımı");
            else
                TransferCardSubtitle = _uiLanguageService.T("dashboard.card.transfer.backup", "Yedekleme aktarımı");
        }
        else
        {
            TransferCardSubtitle = _uiLanguageService.T("dashboard.card.transfer.idle", "Aktarım bekleniyor");
        }

        // The queue hint follows the computed job count, not the live snapshot.
        QueueCardSubtitle = state.ActiveJobCount > 0
            ? _uiLanguageService.T("dashboard.card.queue.busy", "Sıradaki işlem bekliyor")
            : _uiLanguageService.T("dashboard.card.queue.idle", "Kuyruk boş");
    }

    private (DashboardActivityStateResult State, GlobalUiActivityService.ActivitySnapshot Snapshot) BuildDashboardActivityState()
    {
        var snapshot = _globalUiActivity.GetSnapshot();
        // The UploadTransferMetrics rate is multiplied by 1024 to get bytes per second, while
        // SyncTransferMetrics already returns bytes per second.
        var backupTransferBytesPerSecond = UploadTransferMetrics.GetKbps() * 1024d;
        var syncTransferBytesPerSecond = SyncTransferMetrics.GetBytesPerSecond();
        // A transfer above 1 byte/s on either side marks upload as running and adds one to the
        // upload job count, even with no upload item in the snapshot.
        var input = new DashboardActivityStateInput
        {
            IsBackupRunning = IsBackupRunning || snapshot.IsBackupRunning,
            IsSyncRunning = snapshot.IsSyncRunning,
            IsUploadRunning = snapshot.IsUploadRunning
                || backupTransferBytesPerSecond > 1
                || syncTransferBytesPerSecond > 1,
            ActiveBackupJobCount = snapshot.ActiveBackupJobCount,
            ActiveSyncJobCount = snapshot.ActiveSyncJobCount,
            ActiveUploadJobCount = snapshot.ActiveUploadJobCount + (backupTransferBytesPerSecond > 1 || syncTransferBytesPerSecond > 1 ? 1 : 0),
            // Queue tile gerçek bir iş-kuyruğu semantiğini gösterir; lisans eşzamanlı kesitini göstermek için snapshot.ActiveJobCount kullanmıyoruz.
            ManualQueueCount = _lastQueueCount,
            BackupTransferBytesPerSecond = backupTransferBytesPerSecond,
            SyncTransferBytesPerSecond = syncTransferBytesPerSecond
        };

        // Returns the snapshot as well, so callers reuse the same reading instead of taking a
        // second one that may differ.
        return (DashboardActivityStateCalculator.Compute(input), snapshot);
    }

    private void ApplyGlobalActivityToStatus()
    {
        try
        {
            var (state, snapshot) = BuildDashboardActivityState();
            // During a status hold, Status and StatusColor are kept, but every other derived
            // property is still refreshed.
            if (DateTime.UtcNow >= _statusHoldUntilUtc)
            {
                // The resource key is translated with the ready text as fallback; any key other
                // than ready gets the warning color.
                Status = _uiLanguageService.T(state.StatusResourceKey, _uiLanguageService.T("status.ready", "Hazır"));
                StatusColor = state.StatusResourceKey == "dashboard.status.ready" ? "AccentBrush" : "AccentWarningBrush";
            }
            // Goes through FormatQueueCount, which also stores the count as _lastQueueCount; the
            // next computation receives it as ManualQueueCount.
            QueueCount = FormatQueueCount(Math.Max(0, state.ActiveJobCount));
            ActiveOperationDisplay = BuildActiveOperationDisplay(snapshot);
            var transferText = FormatTransferFromBytesPerSecond(state.CombinedTransferBytesPerSecond);
            // Assigned only when the text differs, to avoid a change notification on every tick.
            if (!string.Equals(TransferSpeed, transferText, StringComparison.Ordinal))
                TransferSpeed = transferText;

            if (!string.Equals(_lastDashboardStatusKey, state.StatusResourceKey, StringComparison.Ordinal))
            {
                _logger.Debug(
                    "[Dashboard] global activity state updated status={StatusKey} jobs={JobCount}",
                    state.StatusResourceKey,
                    state.ActiveJobCount);
                if (snapshot.IsSyncRunning)
                    _logger.Debug("[Dashboard] sync activity detected");
                _lastDashboardStatusKey = state.StatusResourceKey;
            }

            // Transfer debug logging is limited to changes above 256 bytes/s.
            if (Math.Abs(_lastCombinedTransferBps - state.CombinedTransferBytesPerSecond) > 256)
            {
                if (SyncTransferMetrics.GetBytesPerSecond() > 0)
                    _logger.Debug("[Dashboard] transfer rate updated from sync engine");
                _lastCombinedTransferBps = state.CombinedTransferBytesPerSecond;
            }

            // Order matters: the tone uses the status just set, the card hints use the active-job
            // fields, and the health chrome uses all of them.
            UpdateStatusVisualTone(state, snapshot);
            UpdateActiveJobUi(snapshot, state);
            UpdateDashboardCardHints(snapshot, state);
            RebuildActivityStreamIfNeeded(snapshot);
            RecomputeCcDashboardChrome(state, snapshot);
        }
        catch
        {
            // UI binding geçişlerinde geçici hata yutulur.
        }
    }

    private void TryRecordTransferSparklineSample(double bytesPerSecond)
    {
        var now = DateTime.UtcNow;
        // At most one sample every 5 seconds, and the first sample is always taken. Keeping 60
        // samples covers at least five minutes of history.
        if (_transferSparklineMbps.Count > 0 && (now - _lastSparkSampleUtc).TotalSeconds < 5)
            return;

        _lastSparkSampleUtc = now;
        // Example: 3,145,728 bytes/s is stored as 3 MiB/s.
        var mbps = bytesPerSecond / (1024.0 * 1024.0);
        _transferSparklineMbps.Add(mbps);
        while (_transferSparklineMbps.Count > 60)
            _transferSparklineMbps.RemoveAt(0);

        CcTransferSparklinePoints = BuildSparklinePointCollection(_transferSparklineMbps);
        CcTransferSparklineHasShape = _transferSparklineMbps.Count >= 2;
    }

    private static PointCollection BuildSparklinePointCollection(IReadOnlyList<double> samples)
    {
        var result = new PointCollection();
        if (samples.Count == 0)
            return result;

        // The maximum has a floor of 1e-6, so an all-zero series divides safely and draws along
        // the bottom.
        var maxV = samples.Max();
        if (maxV < 1e-6)
            maxV = 1e-6;

        const double width = 100;
        const double height = 36;
        var n = samples.Count;
        for (var i = 0; i < n; i++)
        {
            // Points are spread over a width of 100, and the top value reaches 92 % of the height
            // of 36. Example: samples 1, 2, 4 give x 0, 50, 100 and y 27.72, 19.44, 2.88, with y
            // growing downward.
            var x = n <= 1 ? 0 : width * i / (n - 1);
            var y = height - samples[i] / maxV * height * 0.92;
            result.Add(new System.Windows.Point(x, y));
        }

        return result;
    }

    private void RecomputeCcDashboardChrome(DashboardActivityStateResult? state = null, GlobalUiActivityService.ActivitySnapshot? snapshot = null)
    {
        try
        {
            // Callers other than ApplyGlobalActivityToStatus pass nothing, so a fresh state and
            // snapshot are built here.
            if (state is null || snapshot is null)
            {
                var built = BuildDashboardActivityState();
                state = built.State;
                snapshot = built.Snapshot;
            }

            // Every call offers a sparkline sample, but the 5-second limit drops most of them.
            TryRecordTransferSparklineSample(state.CombinedTransferBytesPerSecond);
            var mbps = state.CombinedTransferBytesPerSecond / (1024.0 * 1024.0);
            // Example: 0.004 MiB/s shows "0.00", 12.3456 shows "12.35" and 150.4 shows "150".
            CcTransferMbpsDisplay = mbps < 0.01 ? "0.00" : mbps >= 100 ? mbps.ToString("0") : mbps.ToString("0.##");

            CcActiveJobsCount = snapshot.ActiveJobCount;
            CcActiveJobsBreakdown = string.Format(
                _uiLanguageService.T("dashboard.cc.activeJobs.breakdown", "Yedek {0} · Sync {1} · Aktarım {2}"),
                snapshot.ActiveBackupJobCount,
                snapshot.ActiveSyncJobCount,
                snapshot.ActiveUploadJobCount);

            // The prominent line prefers the active job title with its elapsed time, then the
            // operation summary, then the idle text.
            if (HasActiveJob && !string.IsNullOrWhiteSpace(ActiveJobTitle))
            {
                CcActiveJobsLongestLine = string.Format(
                    _uiLanguageService.T("dashboard.cc.activeJobs.prominent", "Öne çıkan: {0} — süre {1}"),
                    ActiveJobTitle.Trim(),
                    ActiveJobElapsedDisplay.Trim());
            }
            else if (snapshot.ActiveJobCount > 0)
            {
                CcActiveJobsLongestLine = BuildActiveOperationDisplay(snapshot);
            }
            else
            {
                CcActiveJobsLongestLine = _uiLanguageService.T("dashboard.cc.activeJobs.idle", "Şu an çalışan iş yok");
            }

            CcUpdateContextLine = BuildCcUpdateContextLine();
            CcMirrorStatusHeadline = ResolveCcMirrorStatusHeadline();

            // Warning is checked only when the level is not critical, so the level is the worse of
            // the two.
            var critical = ComputeCcCriticalHealth(snapshot, state);
            var warning = !critical && ComputeCcWarningHealth(snapshot, state);

            CcGlobalHealthLevel = critical ? "Critical" : warning ? "Warning" : "Healthy";
            CcGlobalHealthTitle = CcGlobalHealthLevel switch
            {
                "Critical" => _uiLanguageService.T("dashboard.cc.health.criticalTitle", "Kritik hata var"),
                "Warning" => _uiLanguageService.T("dashboard.cc.health.warningTitle", "Dikkat gerekiyor"),
                _ => _uiLanguageService.T("dashboard.cc.health.healthyTitle", "Sistem sağlıklı")
            };
            // The subtitle joins the active count, today's failures, the mirror headline and the
            // update line through a localized format.
            CcGlobalHealthSubtitle = string.Format(
                _uiLanguageService.T("dashboard.cc.health.detailFormat", "Aktif iş: {0} · Bugün hata: {1} · Mirror: {2} · {3}"),
                snapshot.ActiveJobCount,
                TodayFailureCount,
                CcMirrorStatusHeadline,
                CcUpdateContextLine);
        }
        catch
        {
            // Dashboard bağlamasına yönelik geçici hata.
        }
    }

    private string BuildCcUpdateContextLine()
    {
        // A locked guard reads as required when its response is mandatory or required, otherwise
        // as pending; an unlocked guard reads as normal.
        if (_globalUpdateGuard.IsLocked)
        {
            var resp = _globalUpdateGuard.Current;
            if (resp is not null && (resp.IsMandatory || resp.IsUpdateRequired))
                return _uiLanguageService.T("dashboard.cc.update.required", "Güncelleme zorunlu");
            return _uiLanguageService.T("dashboard.cc.update.pending", "Güncelleme bekleniyor");
        }

        return _uiLanguageService.T("dashboard.cc.update.ok", "Güncelleme politikası normal");
    }

    private string ResolveCcMirrorStatusHeadline()
    {
        // Any key other than Completed or Stale, including Critical, gets the failure headline.
        if (!HasMirrorHealthCard)
            return _uiLanguageService.T("dashboard.cc.mirror.none", "Kayıt yok");
        return MirrorHealthStatusKey switch
        {
            "Completed" => _uiLanguageService.T("dashboard.cc.mirror.completed", "Tamamlandı"),
            "Stale" => _uiLanguageService.T("dashboard.cc.mirror.stale", "Stale"),
            _ => _uiLanguageService.T("dashboard.cc.mirror.bad", "Doğrulama başarısız / hata")
        };
    }

    private bool ComputeCcCriticalHealth(GlobalUiActivityService.ActivitySnapshot snapshot, DashboardActivityStateResult state)
    {
        // Critical when there are critical mirror alerts, a Critical mirror health record, a
        // required or mandatory update holding the guard, or the error status color.
        if (MirrorAlertCountCritical > 0)
            return true;
        if (HasMirrorHealthCard && string.Equals(MirrorHealthStatusKey, "Critical", StringComparison.Ordinal))
            return true;
        if (_globalUpdateGuard.IsLocked)
        {
            var resp = _globalUpdateGuard.Current;
            if (resp is not null && (resp.IsMandatory || resp.IsUpdateRequired))
                return true;
        }
        if (string.Equals(StatusColor, "ErrorBrush", StringComparison.Ordinal))
            return true;
        return false;
    }

    private bool ComputeCcWarningHealth(GlobalUiActivityService.ActivitySnapshot snapshot, DashboardActivityStateResult state)
    {
        // Warning causes: client limit reached, mirror warnings, stale mirror health, any failure
        // today, any listed error or warning job, or a Warning status tone.
        if (ClientUsageLimitWarning)
            return true;
        if (MirrorAlertCountWarning > 0)
            return true;
        if (HasMirrorHealthCard && string.Equals(MirrorHealthStatusKey, "Stale", StringComparison.Ordinal))
            return true;
        if (TodayFailureCount > 0)
            return true;
        if (HasDashboardErrors)
            return true;
        if (string.Equals(StatusVisualTone, "Warning", StringComparison.Ordinal))
            return true;
        return false;
    }

    public void DetachLanguageEvents()
    {
        // Removes the collection, timer, language and activity handlers and stops both timers,
        // undoing what the constructor set up.
        RecentJobs.CollectionChanged -= OnRecentJobsCollectionChanged;
        if (_clientUsageTimer is not null)
        {
            _clientUsageTimer.Stop();
            _clientUsageTimer.Tick -= OnClientUsageTimerTick;
        }
        if (_transferSpeedTicker is not null)
        {
            _transferSpeedTicker.Stop();
            _transferSpeedTicker.Tick -= OnTransferSpeedTickerTick;
        }
        _uiLanguageService.LanguageChanged -= OnUiLanguageChanged;
        _globalUiActivity.Changed -= OnGlobalUiActivityChanged;
    }

    private async void OnClientUsageTimerTick(object? sender, EventArgs e)
    {
        // RefreshClientUsageAsync catches errors from the fetch and from the UI update itself.
        await RefreshClientUsageAsync();
    }

    private async Task RefreshClientUsageAsync()
    {
        Shared.Contracts.DTOs.ClientLimitSummaryDto? sum;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, so the UI update
            // below goes through the dispatcher explicitly.
            sum = await _licenseConcurrency.TryGetSummaryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "[Dashboard] client kullanım özeti okunamadı");
            // A failed fetch keeps the previous usage values, while a null summary clears them
            // below.
            return;
        }

        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null)
            return;

        // Background priority keeps this refresh behind input and rendering work.
        await d.InvokeAsync(() =>
        {
            try
            {
                ApplyClientUsageSummaryToUi(sum);
                RecomputeCcDashboardChrome();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "[Dashboard] client kullanım UI güncellemesi başarısız");
            }
        }, DispatcherPriority.Background);
    }

    private void ApplyClientUsageSummaryToUi(Shared.Contracts.DTOs.ClientLimitSummaryDto? sum)
    {
        if (sum is null)
        {
            ClientUsageActiveVsLimit = "—";
            ClientUsageFootnote = string.Empty;
            ClientUsageLimitWarning = false;
            ClientUsageQuotaBarVisible = false;
            return;
        }

        // The connected count is the larger of the server's figure and the linked agents online
        // within the store's default window; without a client id the local figure is zero.
        // Example: the server reports 2 and 3 linked agents are online, so the footnote shows 3.
        var myClientId = (_clientConfig.ClientId ?? string.Empty).Trim();
        var linkedOnline = string.IsNullOrEmpty(myClientId)
            ? 0
            : _linkedAgents.CountOnlineAgentsForParent(
                myClientId,
                DateTimeOffset.UtcNow,
                BackupClient.Core.Services.LinkedBackupAgentsStore.DefaultOnlineWindow);
        var displayConnected = Math.Max(sum.ConnectedClientCount, linkedOnline);

        // Unlimited licenses show the active count over ∞ and never warn or show the quota bar.
        if (sum.IsUnlimited)
        {
            ClientUsageActiveVsLimit = $"{sum.ActiveClientCount} / ∞";
            ClientUsageFootnote = string.Format(
                _uiLanguageService.T("dashboard.clients.unlimited"),
                displayConnected,
                sum.QueuedJobCount);
            ClientUsageLimitWarning = false;
            ClientUsageQuotaBarVisible = false;
        }
        else
        {
            // A negative limit counts as 0. That shows "n / 0" with no bar and warns only when the
            // summary flags the limit as reached.
            var lim = Math.Max(0, sum.ClientLimit);
            ClientUsageActiveVsLimit = lim > 0
                ? $"{sum.ActiveClientCount} / {lim}"
                : $"{sum.ActiveClientCount} / 0";
            ClientUsageFootnote = string.Format(
                _uiLanguageService.T("dashboard.clients.count"),
                displayConnected,
                sum.QueuedJobCount);
            // Example: a limit of 10 with 7 active gives 70 % and no warning, while 12 active
            // gives 100 % and a warning.
            ClientUsageLimitWarning = sum.IsLimitReached || (lim > 0 && sum.ActiveClientCount >= lim);
            ClientUsageQuotaBarVisible = lim > 0;
            ClientUsageQuotaPercent = lim > 0
                ? Math.Min(100d, 100d * sum.ActiveClientCount / lim)
                : 0;
        }
    }

    private void OnTransferSpeedTickerTick(object? sender, EventArgs e)
    {
        // Today stats: dün→bugün geçişi
        if (_statsDay != DateTime.Today)
        {
            _statsDay = DateTime.Today;
            RecomputeTodayStats();
        }

        // İş çalışırken transfer hızını ölçümlerden tazele.
        RefreshTransferSpeedFromUploadMetrics();

        // Aktif iş dönemindeki UI da periyodik olarak tazelensin; böylece kartlar
        // yalnız event gelince değil, snapshot/job durumu 500 ms içinde yeniden hesaplansın.
        ApplyGlobalActivityToStatus();
    }

    private void RefreshTransferSpeedFromUploadMetrics()
    {
        try
        {
            // Transfer counts as active only for a manual backup or a live item keyed
            // server-backup, sync or restore; otherwise the text is forced to zero. The tick then
            // calls ApplyGlobalActivityToStatus, which sets the text again from the combined
            // state.
            var anyActiveJob = IsBackupRunning
                || _globalUiActivity.ContainsKey("server-backup")
                || _globalUiActivity.ContainsKey("sync")
                || _globalUiActivity.ContainsKey("restore");
            if (!anyActiveJob)
            {
                if (TransferSpeed != "0 KB/s")
                    TransferSpeed = "0 KB/s";
                return;
            }

            var backupBytesPerSecond = UploadTransferMetrics.GetKbps() * 1024d;
            var syncBytesPerSecond = SyncTransferMetrics.GetBytesPerSecond();
            var transferText = FormatTransferFromBytesPerSecond(backupBytesPerSecond + syncBytesPerSecond);
            if (!string.Equals(TransferSpeed, transferText, StringComparison.Ordinal))
                TransferSpeed = transferText;
        }
        catch
        {
            // ignore
        }
    }

    private static string FormatTransferFromBytesPerSecond(double bps)
    {
        // Boşta çok küçük örnekler sıfır olarak gösterilir.
        if (bps <= 1)
            return "0 KB/s";
        // Units are binary. Example: 1536 bytes/s is 1.5 KB/s, and 3,145,728 bytes/s is 3072 KB/s,
        // which switches to "3 MB/s".
        var kbps = bps / 1024.0;
        if (kbps < 1024)
            return $"{kbps:0.#} KB/s";
        return $"{kbps / 1024.0:0.##} MB/s";
    }

    private string BuildActiveOperationDisplay(GlobalUiActivityService.ActivitySnapshot snapshot)
    {
        // Empty unless there is both a positive job count and at least one live item.
        if (snapshot.ActiveJobCount <= 0 || snapshot.ActiveItems.Count == 0)
            return string.Empty;

        // With exactly one job, the first item is shown as type and label. With more, the first
        // two items are joined by commas, so a third job is not listed.
        if (snapshot.ActiveJobCount == 1)
        {
            var single = snapshot.ActiveItems[0];
            return string.Format(
                _uiLanguageService.T("dashboard.active.single", "{0} — {1}"),
                MapActivityType(single.Type),
                BuildActivityItemLabel(single));
        }

        var top = snapshot.ActiveItems
            .Take(2)
            .Select(i => MapActivityType(i.Type) + " " + BuildActivityItemLabel(i))
            .ToArray();
        return string.Format(
            _uiLanguageService.T("dashboard.active.multiple", "Aktif: {0}"),
            string.Join(", ", top));
    }

    /// <summary>
    /// Matches the type exactly as given, without lowercasing, and has no restore case, so such
    /// items get the generic label.
    /// </summary>
    private string MapActivityType(string type)
        => type switch
        {
            "backup" => _uiLanguageService.T("dashboard.jobType.backup", "Yedekleme"),
            "sync" => _uiLanguageService.T("dashboard.jobType.sync", "Eşitleme"),
            "upload" => _uiLanguageService.T("dashboard.jobType.upload", "Aktarım"),
            _ => _uiLanguageService.T("dashboard.jobType.operation", "İşlem")
        };

    private string BuildActivityItemLabel(GlobalUiActivityService.ActivitySnapshot.ActivityItem item)
    {
        var name = (item.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
            return MapActivityType(item.Type);

        return name;
    }

    private string ResolvePageTitle(string pageName)
    {
        if (string.IsNullOrEmpty(pageName))
            return _uiLanguageService.T("page.title.dashboard", "Dashboard");

        // SqlBackups and SqlBackup share the SQL title, as do the two Outlook routes; an unknown
        // route is shown as its raw name.
        return pageName switch
        {
            "Dashboard" => _uiLanguageService.T("page.title.dashboard", "Dashboard"),
            "Backup" => _uiLanguageService.T("page.title.backupSource", "Yedekleme (Kaynak)"),
            "BackupEdit" => _uiLanguageService.T("page.title.fileBackup", "Dosya Yedekleme"),
            "SqlBackups" => _uiLanguageService.T("page.title.sqlBackup", "SQL Yedekleme"),
            "SqlBackup" => _uiLanguageService.T("page.title.sqlBackup", "SQL Yedekleme"),
            "OutlookBackup" => _uiLanguageService.T("page.title.outlookBackup", "Outlook Yedekleme"),
            "OutlookBackupEdit" => _uiLanguageService.T("page.title.outlookBackup", "Outlook Yedekleme"),
            "Restore" => _uiLanguageService.T("page.title.restore", "Geri Yükleme"),
            "FileShares" => _uiLanguageService.T("page.title.fileShares", "Dosya Paylaşımları"),
            "Scheduler" => _uiLanguageService.T("page.title.scheduler", "Zamanlayıcı"),
            "Servers" => _uiLanguageService.T("page.title.servers", "Yedekleme (Hedefler)"),
            "Sync" => _uiLanguageService.T("page.title.sync", "Eşitleme"),
            "SqlMirrorReports" => _uiLanguageService.T("page.title.sqlMirrorReports", "SQL Mirror Raporları"),
            "SqlDbActivity" => _uiLanguageService.T("page.title.sqlDbActivity", "SQL Database Aktivitesi"),
            "BackupSetUnified" => _uiLanguageService.T("page.title.backupSet", "Yedekleme Seti"),
            "LinkedBackups" => _uiLanguageService.T("page.title.linkedBackups", "Bağlı Yedeklemeler"),
            "Settings" => _uiLanguageService.T("page.title.settings", "Ayarlar"),
            "Help" => _uiLanguageService.T("page.title.help", "Yardım"),
            _ => pageName
        };
    }

    private string FormatQueueCount(int count)
    {
        // Remembers the count for language changes and for ManualQueueCount. A malformed
        // translated format that makes string.Format throw falls back to the built-in text.
        _lastQueueCount = count;
        var format = _uiLanguageService.T("dashboard.queueCountFormat", "{0} iş");
        try
        {
            return string.Format(format, count);
        }
        catch
        {
            return $"{count} iş";
        }
    }

    private static string GetCurrentVersion()
    {
        // Shows the same version string used for update checks, prefixed with v.
        return "v" + ClientApplicationVersion.GetForUpdateCheckAndDisplay();
    }

    public void RefreshVersion()
    {
        Version = GetCurrentVersion();
    }

    private static bool IsGlobalAsyncModeEnabled()
    {
        try
        {
            // The UseAsyncBackup setting also chooses the background update path; if the
            // configuration cannot be resolved, the blocking dialog path is used.
            var cfg = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
            return cfg.UseAsyncBackup;
        }
        catch
        {
            return false;
        }
    }

    private async void StartBackgroundUpdateDownload(string downloadUrl)
    {
        // Async void, so the caller does not wait. Every failure is caught here and turned into
        // the failed status on the dispatcher captured at the start.
        var appDispatcher = System.Windows.Application.Current?.Dispatcher;
        try
        {
            var ok = await DownloadAndInstallWithProgressDialogAsync(downloadUrl);
            if (!ok)
            {
                if (appDispatcher is null || appDispatcher.CheckAccess())
                    SetUpdateFailedState();
                else
                    appDispatcher.Invoke(SetUpdateFailedState);
            }
        }
        catch (Exception bgEx)
        {
            _logger.Error(bgEx, "Arka plan güncelleme akışı hatası");
            if (appDispatcher is null || appDispatcher.CheckAccess())
                SetUpdateFailedState();
            else
                appDispatcher.Invoke(SetUpdateFailedState);
        }
    }

    private void SetUpdateFailedState()
    {
        // Holds the error text for two seconds before the computed status can replace it; while
        // the error color lasts, the global health also reads as critical.
        _statusHoldUntilUtc = DateTime.UtcNow.AddSeconds(2);
        Status = "Güncelleme Hatası!";
        StatusColor = "ErrorBrush";
    }

    private static void AssignSafeOwnerOrCenter(Window window)
        => BackupClient.UI.Services.WindowOwnerHelper.AssignSafeOwnerOrCenter(window);

    private static string FormatPageNavigationException(Exception ex)
    {
        // Builds one line per exception down the inner chain, joined by arrows. A
        // FileNotFoundException with a blank message shows its file name instead.
        var msg = string.IsNullOrWhiteSpace(ex.Message) ? "(mesaj yok)" : ex.Message.Trim();
        if (msg == "(mesaj yok)" && ex is FileNotFoundException fnf && !string.IsNullOrWhiteSpace(fnf.FileName))
            msg = fnf.FileName!.Trim();
        var line = ex.GetType().Name + ": " + msg;
        return ex.InnerException is null
            ? line
            : line + "\n→ " + FormatPageNavigationException(ex.InnerException);
    }
}
