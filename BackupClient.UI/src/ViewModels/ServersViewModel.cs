/*
 * Keeps the editable form state for backup servers and their destinations (FTP, cloud drives, SQL
 * mirror) and exposes the shared ClientConfiguration lists as observable collections for binding.
 * The constructor fills those collections from the injected configuration, and ReloadConfiguration
 * refills both the configuration and the collections from disk. Connection tests follow a fixed
 * order: BeginConnectionTestUi creates the cancellation source, helpers derive timeout tokens from
 * it and show results after hiding the busy overlay, and EndConnectionTestUi disposes it. Server
 * duplication writes through SaveConfiguration and rolls the in-memory list back if saving fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BackupClient.BackupEngine.Engine;
using BackupClient.Security;
using BackupClient.Core.Alerts;
using BackupClient.Core.Configuration;
using BackupClient.Core.Scheduling;
using BackupClient.SqlBackup;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BackupClient.Core.Services;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Logging;
using Shared.Security;
using Serilog;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    private readonly ILogger _logger = Log.ForContext<ServersViewModel>();
    /// <summary>
    /// Keys compare case-insensitively, so source roots that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, PostFtpSentMoveContext> _postFtpSentMoveBySourceRoot = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _postFtpSentCreatedDirs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ClientConfiguration _config;
    private readonly GlobalUiActivityService _globalUiActivity;
    private readonly LinkedBackupAgentsStore _linkedAgents;
    private readonly LicenseConcurrentJobCoordinator _licenseConcurrency;
    private readonly MirrorAlertService _mirrorAlertService;
    private string? _editingServerOriginalName;

    private const string FtpUploadFlatToRemoteRootKey = "FtpUploadFlatToRemoteRoot";

    private int[]? _backupRunFtpSentMoveCounter;

    private static bool ReadFtpUploadFlatToRemoteRoot(IReadOnlyDictionary<string, string> ftp)
    {
        // A missing key falls back to "true", and any text bool.TryParse rejects also yields true.
        // Only a parseable false such as "False" gives false: TryParse succeeds with on=false, so
        // !true || false is false.
        return !bool.TryParse(ftp.GetValueOrDefault(FtpUploadFlatToRemoteRootKey, "true"), out var on) || on;
    }

    /// <summary>SQL akış satırı başarı sonrası: canlı şema özeti ile senkron sonraki kompakt seçimi.</summary>
    private static void ApplySqlSmartSelectionPostBackup(
        SqlBackupConfig sqlBackupConfig,
        string databaseName,
        SqlSmartSelectionPlanItem? smartItem,
        string completedBackupType)
    {
        // Without a smart-selection item or its max modify date, nothing is recorded in memory or
        // in the store.
        if (smartItem?.MaxObjectModifyDateUtc is null)
            return;
        // The database state is matched case-insensitively. If DatabaseStates is null or has no
        // match, only the in-memory update is skipped and the store upsert still runs.
        var db = sqlBackupConfig.DatabaseStates?.FirstOrDefault(s =>
            string.Equals(s.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase));
        if (db is not null)
            db.LastKnownMaxObjectModifyDateUtc = smartItem.MaxObjectModifyDateUtc;
        // Any exception from the store is discarded, so the post-backup step never throws because
        // of it.
        try
        {
            SqlBackupSelectionStateStore.Upsert(
                sqlBackupConfig.Name,
                sqlBackupConfig.ServerName,
                databaseName,
                DateTime.UtcNow,
                completedBackupType,
                smartItem.MaxObjectModifyDateUtc);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property (here BackupDestination)
    /// that raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty]
    private BackupDestinationType _backupDestination = BackupDestinationType.LocalDisk;

    [ObservableProperty]
    private bool _ftpUseSsl;

    [ObservableProperty]
    private bool _isConnectionTestBusy;

    /// <summary>
    /// Created by BeginConnectionTestUi and disposed by EndConnectionTestUi. It is null whenever no
    /// test is running.
    /// </summary>
    private CancellationTokenSource? _connectionTestCts;

    [RelayCommand]
    private void CancelConnectionTest()
    {
        // The field is read once, so the null check and Cancel act on the same instance even if
        // the field is replaced in between.
        var cts = _connectionTestCts;
        if (cts != null && !cts.IsCancellationRequested)
            cts.Cancel();
    }

    public string? EditingServerOriginalName => _editingServerOriginalName;
    public bool LastSaveSucceeded { get; private set; }

    public bool LastServerBackupRunHadErrors { get; private set; }

    /// <summary>Son bağlantı / file / SQL özeti (ana metin).</summary>
    public string? LastBackupUserErrorSummary { get; private set; }

    /// <summary>Plaintext ipucu; UI'da sarılı metin olarak.</summary>
    public string? LastBackupUserErrorHint { get; private set; }

    public void BeginConnectionTestUi()
    {
        // Any test still running is cancelled before its source is replaced, so code watching the
        // old token stops instead of running alongside the new test.
        _connectionTestCts?.Cancel();
        _connectionTestCts?.Dispose();
        _connectionTestCts = new CancellationTokenSource();
        IsConnectionTestBusy = true;
    }

    public void EndConnectionTestUi()
    {
        // After this call ConnectionTestCancellationToken returns CancellationToken.None until the
        // next BeginConnectionTestUi.
        IsConnectionTestBusy = false;
        _connectionTestCts?.Dispose();
        _connectionTestCts = null;
    }

    /// <summary>
    /// Outside a test this is CancellationToken.None, so linked timeout sources can then end only
    /// by their timeout.
    /// </summary>
    private CancellationToken ConnectionTestCancellationToken => _connectionTestCts?.Token ?? CancellationToken.None;

    private void DismissConnectionTestOverlay()
    {
        if (!IsConnectionTestBusy)
            return;
        IsConnectionTestBusy = false;
        // Without a WPF application there is no dispatcher, and only the busy flag is cleared.
        var disp = Application.Current?.Dispatcher;
        if (disp is null)
            return;
        // A synchronous Invoke of an empty delegate at Render priority lets already-queued work at
        // that priority or higher run first, so the overlay's removal can be drawn before a modal
        // window blocks the thread.
        if (disp.CheckAccess())
            disp.Invoke(static () => { }, DispatcherPriority.Render);
        else
            disp.Invoke(static () => { }, DispatcherPriority.Render);
    }

    /// <summary>
    /// May be null, for example when no main window exists yet, and the message windows then open
    /// without an owner.
    /// </summary>
    private static Window? ConnectionTestMessageOwner => Application.Current?.MainWindow;

    /// <summary>
    /// Legacy (<paramref name="button"/> != OK): çerçeveli <see cref="MessageBox"/>.
    /// Varsayılan: bağlantı testi sonuç penceresi.
    /// </summary>
    private void ShowConnectionTestMessage(string messageTurkish, string titleTurkish = "Backup",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        // The busy overlay is hidden before any message appears so it does not stay over the
        // result window.
        DismissConnectionTestOverlay();
        // Non-OK button sets use the standard MessageBox with a localized body and title. The
        // button the user picks is not returned to the caller.
        if (button != MessageBoxButton.OK)
        {
            var ownL = ConnectionTestMessageOwner;
            var bodyLeg = LocalizedMessageBox.L(messageTurkish);
            var titleLeg = LocalizedMessageBox.L(titleTurkish);
            if (ownL is not null)
                MessageBox.Show(ownL, bodyLeg, titleLeg, button, icon);
            else
                MessageBox.Show(bodyLeg, titleLeg, button, icon);

            return;
        }

        // Only the body goes through LocalizedMessageBox.L here; the title reaches the dialog as
        // given.
        BackupClient.UI.Views.Dialogs.ConnectionTestResultDialog.Show(
            ConnectionTestMessageOwner,
            titleTurkish,
            LocalizedMessageBox.L(messageTurkish),
            icon);
    }

    /// <summary>Backup/SQL akışı metni çevrilmez; legacy ham mesaj bekleyen davranışı korunur.</summary>
    public void ShowConnectionTestMessageRaw(string message, string titleTurkish = "Backup",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        // Unlike ShowConnectionTestMessage, the body is shown exactly as passed and is never run
        // through LocalizedMessageBox.L.
        DismissConnectionTestOverlay();
        if (button != MessageBoxButton.OK)
        {
            var ownL = ConnectionTestMessageOwner;
            // In the MessageBox branch the title is still localized, while the dialog branch below
            // receives the raw title.
            var titleLeg = LocalizedMessageBox.L(titleTurkish);
            if (ownL is not null)
                MessageBox.Show(ownL, message, titleLeg, button, icon);
            else
                MessageBox.Show(message, titleLeg, button, icon);

            return;
        }

        BackupClient.UI.Views.Dialogs.ConnectionTestResultDialog.Show(
            ConnectionTestMessageOwner,
            titleTurkish,
            message,
            icon);
    }

    private CancellationTokenSource CreateConnectionTestLinkedTimeout(TimeSpan timeout)
    {
        // The linked source cancels when the user cancels the test or when the timeout elapses,
        // whichever comes first. The caller owns it and must dispose it.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ConnectionTestCancellationToken);
        linked.CancelAfter(timeout);
        return linked;
    }

    /// <summary>Son sunucu işini (UI) iptal ata.</summary>
    private CancellationTokenSource? _activeServerBackupCts;

    /// <summary>
    /// Exists only while a server backup runs. Its Tick handler refreshes
    /// ActiveBackupElapsedDisplay every second.
    /// </summary>
    private DispatcherTimer? _activeBackupElapsedTimer;
    private DateTime _activeBackupStartedUtc;

    /// <summary>UI: doğrudan TCP modu checkbox’ı — Agent kapatılınca true.</summary>
    public bool SqlMirrorDirectMode => !SqlMirrorViaAgent;

    /// <summary>
    /// These collections are copies refilled by the Load methods. Adding or removing items here
    /// does not change the lists in _config.
    /// </summary>
    public ObservableCollection<ServerConnection> Servers { get; } = new();
    public ObservableCollection<SqlBackupConfig> AvailableSqlBackups { get; } = new();
    public ObservableCollection<string> SelectedSqlBackupNames { get; } = new();
    public ObservableCollection<BackupSetConfig> AvailableBackupSets { get; } = new();
    public ObservableCollection<string> SelectedBackupSetNames { get; } = new();
    public ObservableCollection<OutlookBackupConfig> AvailableOutlookBackups { get; } = new();
    public ObservableCollection<string> SelectedOutlookBackupNames { get; } = new();
    public ObservableCollection<BackupDestinationOption> BackupDestinationTypes { get; } = new();
    [ObservableProperty]
    private string _serverName = string.Empty;
    [ObservableProperty]
    private string _host = string.Empty;
    [ObservableProperty]
    private int _port = JalriDexEnvironment.ApiHttpsListenPort;
    [ObservableProperty]
    private bool _useTls = true;
    [ObservableProperty]
    private string _certificatePath = string.Empty;
    [ObservableProperty]
    private string _localDiskPath = string.Empty;
    [ObservableProperty]
    private string _activeBackupElapsedDisplay = string.Empty;
    [ObservableProperty]
    private bool _useTransferCompression = true;
    [ObservableProperty]
    private string _transferCompressionFormat = "Zip";
    [ObservableProperty]
    private string _ftpHost = string.Empty;
    [ObservableProperty]
    private int _ftpPort = 21;
    [ObservableProperty]
    private string _ftpUsername = string.Empty;
    [ObservableProperty]
    private string _ftpPassword = string.Empty;
    [ObservableProperty]
    private string _ftpRemotePath = "/";
    [ObservableProperty]
    private string _ftpTransferMethod = "Modern";

    /// <summary>
    /// Remote path <c>/Archive/&lt;sunucu&gt;/…</c> — Control Center <see cref="LocalDiskPath"/> altında
    /// sunucu adı klasörü tekrar eklenmesin.
    /// </summary>
    [ObservableProperty]
    private bool _ftpUploadFlatToRemoteRoot = true;

    [ObservableProperty]
    private string _googleDriveFolder = "Backup";
    [ObservableProperty]
    private string _googleDriveAccessToken = string.Empty;
    [ObservableProperty]
    private string _googleDriveRefreshToken = string.Empty;
    [ObservableProperty]
    private string _googleDriveClientId = string.Empty;
    [ObservableProperty]
    private string _googleDriveClientSecret = string.Empty;
    [ObservableProperty]
    private string _googleDriveFolderId = string.Empty;

    [ObservableProperty]
    private string _oneDriveFolder = "Backup";
    [ObservableProperty]
    private string _oneDriveAccessToken = string.Empty;
    [ObservableProperty]
    private string _oneDriveRefreshToken = string.Empty;
    [ObservableProperty]
    private string _oneDriveClientId = string.Empty;
    [ObservableProperty]
    private string _oneDriveClientSecret = string.Empty;
    [ObservableProperty]
    private string _oneDriveTenant = "common";

    [ObservableProperty]
    private string _dropboxFolder = "Backup";
    [ObservableProperty]
    private string _dropboxAccessToken = string.Empty;
    [ObservableProperty]
    private string _dropboxRefreshToken = string.Empty;
    [ObservableProperty]
    private string _dropboxAppKey = string.Empty;
    [ObservableProperty]
    private string _dropboxAppSecret = string.Empty;

    [ObservableProperty]
    private string _yandexDiskFolder = "Backup";
    [ObservableProperty]
    private string _yandexDiskAccessToken = string.Empty;
    [ObservableProperty]
    private string _yandexDiskClientId = string.Empty;
    [ObservableProperty]
    private string _yandexDiskClientSecret = string.Empty;
    [ObservableProperty]
    private string _yandexDiskRefreshToken = string.Empty;

    [ObservableProperty]
    private bool _sqlMirrorUseSqlAuth;
    [ObservableProperty]
    private string _sqlMirrorServer = string.Empty;
    [ObservableProperty]
    private int _sqlMirrorPort = 1433;
    [ObservableProperty]
    private string _sqlMirrorUsername = string.Empty;
    [ObservableProperty]
    private string _sqlMirrorPassword = string.Empty;
    [ObservableProperty]
    private string _sqlMirrorStagingUnc = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SqlMirrorDirectMode))]
    private bool _sqlMirrorViaAgent;
    [ObservableProperty]
    private int _sqlMirrorAgentPort = JalriDexEnvironment.RemoteAgentTcpPort;
    [ObservableProperty]
    private string _sqlMirrorAgentAuth = string.Empty;
    [ObservableProperty]
    private string _sqlMirrorAgentTlsThumbprint = string.Empty;
    [ObservableProperty]
    private string _sqlMirrorTargetSqlServer = "localhost";
    [ObservableProperty]
    private string? _activeBackupServerName;

    [ObservableProperty]
    private string _mirrorFreshnessSchema = "dbo";
    [ObservableProperty]
    private string _mirrorFreshnessTable = string.Empty;
    [ObservableProperty]
    private string _mirrorFreshnessColumn = string.Empty;

    /// <summary>Ana pencere altındaki overlay + iptal akıcı — kısmi sunucu işinde kapanmadan yeni işe izin verilmez.</summary>
    private Window? _activeServerBackupProgressWindow;

    public ServersViewModel(
        ClientConfiguration config,
        GlobalUiActivityService globalUiActivity,
        LinkedBackupAgentsStore linkedAgents,
        LicenseConcurrentJobCoordinator licenseConcurrency,
        MirrorAlertService mirrorAlertService)
    {
        _config = config;
        _globalUiActivity = globalUiActivity;
        _linkedAgents = linkedAgents;
        _licenseConcurrency = licenseConcurrency;
        _mirrorAlertService = mirrorAlertService;
        // The collections are filled from the injected configuration before the destination
        // options are built, so bindings start with current data.
        LoadServers();
        LoadSqlBackups();
        LoadBackupSets();
        LoadOutlookBackups();
        LocalDiskPath = ResolvePreferredLocalDiskPath();
        InitBackupDestinationTypes();
    }

    private static async Task DisposeLicensePeriodicTouchAsync(CancellationTokenSource cts, Task loopTask)
    {
        try
        {
            // Cancellation is requested first and the loop is then awaited. Only
            // OperationCanceledException is ignored; any other fault from the loop propagates.
            await cts.CancelAsync().ConfigureAwait(false);
            try
            {
                await loopTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                /* yok say */
            }
        }
        finally
        {
            // The source is disposed even when awaiting the loop throws.
            cts.Dispose();
        }
    }

    private void InitBackupDestinationTypes()
    {
        // Clearing first means repeated calls rebuild the nine options in this fixed order instead
        // of adding duplicates.
        BackupDestinationTypes.Clear();
        foreach (var v in new[]
                 {
                     BackupDestinationType.LocalDisk,
                     BackupDestinationType.Ftp,
                     BackupDestinationType.GoogleDrive,
                     BackupDestinationType.OneDrive,
                     BackupDestinationType.Dropbox,
                     BackupDestinationType.YandexDisk,
                     BackupDestinationType.SqlMirror,
                     BackupDestinationType.Server,
                     BackupDestinationType.NexusStorage
                 })
        {
            BackupDestinationTypes.Add(new BackupDestinationOption(v, GetBackupDestinationDisplayName(v)));
        }
    }

    /// <summary>
    /// SQL Agent üzerinden çalışan SQL yedeğinin sonucunu bağlı ajanlar listesine kaydeder.
    /// </summary>
    private void TryRecordLinkedAgentSqlBackup(SqlBackupConfig cfg, bool success, string? error, AgentBackupPathMode mode,
        string? displayNameOverride = null)
    {
        // Recording goes ahead when UseSqlClientAgent is set, or when agent auth text is non-blank
        // and UseSqlMirrorProfile is on. Every other combination returns without recording.
        if (!cfg.UseSqlClientAgent
            && (string.IsNullOrEmpty(cfg.SqlClientAgentAuth?.Trim() ?? null) || !cfg.UseSqlMirrorProfile))
        {
            return;
        }

        // Without a client id nothing is recorded.
        var cid = (_config.ClientId ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(cid))
        {
            return;
        }

        // The resolved host name is passed for both of the following identifier arguments.
        var node = SqlClientAgentHost.Resolve(cfg.ServerName).Trim();
        if (string.IsNullOrEmpty(node))
        {
            return;
        }

        // The display name falls back from the override to the configuration name and then to the
        // resolved node.
        var name = (displayNameOverride ?? cfg.Name ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(name))
        {
            name = node;
        }

        _linkedAgents.RecordViaControlCenterActivity(
            cid,
            node,
            node,
            success,
            error,
            mode,
            name);
    }

    private void OnActiveBackupElapsedTick(object? sender, EventArgs e)
    {
        var span = DateTime.UtcNow - _activeBackupStartedUtc;
        // Under an hour the format is minutes:seconds, so 75 s shows "01:15". From one hour on,
        // hours are added: 3725 s is 1 h 2 min 5 s and shows "01:02:05".
        ActiveBackupElapsedDisplay = span.TotalHours >= 1
            ? $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{(int)span.TotalMinutes:00}:{span.Seconds:00}";
    }

    private void StartActiveBackupElapsedTicker()
    {
        // Stopping any earlier timer first keeps a single timer and a single Tick subscription.
        StopActiveBackupElapsedTicker();
        _activeBackupStartedUtc = DateTime.UtcNow;
        ActiveBackupElapsedDisplay = "00:00";
        var disp = Application.Current?.Dispatcher;
        // Without a dispatcher the display stays "00:00" and no timer is started.
        if (disp is null)
            return;
        _activeBackupElapsedTimer = new DispatcherTimer(DispatcherPriority.Background, disp)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _activeBackupElapsedTimer.Tick += OnActiveBackupElapsedTick;
        _activeBackupElapsedTimer.Start();
    }

    private void StopActiveBackupElapsedTicker()
    {
        if (_activeBackupElapsedTimer is not null)
        {
            // The handler is detached before the reference is dropped, so a stopped timer can no
            // longer update the display.
            _activeBackupElapsedTimer.Tick -= OnActiveBackupElapsedTick;
            _activeBackupElapsedTimer.Stop();
            _activeBackupElapsedTimer = null;
        }

        ActiveBackupElapsedDisplay = string.Empty;
    }

    public void ReloadConfiguration()
    {
        try
        {
            var diskConfig = ClientPathsLayout.LoadClientConfigurationBestEffort();

            // The emptiness check covers servers, SQL backups and backup sets only. Outlook
            // backups do not count.
            var diskEmpty = (diskConfig.Servers?.Count ?? 0) == 0 && (diskConfig.SqlBackups?.Count ?? 0) == 0 &&
                            (diskConfig.BackupSets?.Count ?? 0) == 0;
            var memHasItems = _config.Servers.Count > 0 || (_config.SqlBackups?.Count ?? 0) > 0 ||
                              (_config.BackupSets?.Count ?? 0) > 0;
            // An empty disk load does not overwrite a populated in-memory configuration. Example:
            // zero items on disk and two servers in memory returns here and keeps the two.
            if (diskEmpty && memHasItems)
            {
                _logger?.Warning(
                    "ReloadConfiguration: disk yüklemesi boş (muhtemelen servis/headless profili); mevcut bellek yapılandırması korunuyor.");
                SchedulerDiagnosticsLog.Append("ReloadConfiguration",
                    "SKIP boş disk yüklemesi; bellekteki sunucu/SQL/set listesi korundu (servis profili?).");
                return;
            }

            // The existing list instances are cleared and refilled in place, so anything holding a
            // reference to these lists sees the new contents.
            _config.Servers.Clear();
            foreach (var s in diskConfig.Servers ?? new List<ServerConnection>())
                _config.Servers.Add(s);
            _config.SqlBackups ??= new List<SqlBackupConfig>();
            _config.SqlBackups.Clear();
            foreach (var s in diskConfig.SqlBackups ?? new List<SqlBackupConfig>())
                _config.SqlBackups.Add(s);
            _config.BackupSets ??= new List<BackupSetConfig>();
            _config.BackupSets.Clear();
            foreach (var s in diskConfig.BackupSets ?? new List<BackupSetConfig>())
            {
                // Null lists from disk become empty lists, so later code can enumerate them
                // without null checks.
                s.SourcePaths ??= new List<string>();
                s.ExcludePatterns ??= new List<string>();
                s.IncludeOnlyExtensions ??= new List<string>();
                _config.BackupSets.Add(s);
            }

            _config.OutlookBackups ??= new List<OutlookBackupConfig>();
            _config.OutlookBackups.Clear();
            foreach (var o in diskConfig.OutlookBackups ?? new List<OutlookBackupConfig>())
            {
                // An unnamed entry is numbered by its position: if two entries were already added,
                // it becomes "Outlook Yedekleme 3".
                if (string.IsNullOrWhiteSpace(o.Name))
                    o.Name = $"Outlook Yedekleme {_config.OutlookBackups.Count + 1}";
                _config.OutlookBackups.Add(o);
            }

            _config.OutlookBackup = diskConfig.OutlookBackup;
            // The observable collections are rebuilt only after _config has been refilled.
            LoadServers();
            LoadSqlBackups();
            LoadBackupSets();
            LoadOutlookBackups();
            _logger?.Information("Configuration yeniden yüklendi. BackupSets: {Count}", _config.BackupSets.Count);
        }
        catch (Exception ex)
        {
            // Exceptions are only logged. Lists already cleared or refilled before the failure
            // keep that state.
            _logger?.Error(ex, "Configuration yeniden yüklenirken hata: {Message}", ex.Message);
        }
    }

    public void LoadServers()
    {
        Servers.Clear();
        foreach (var s in _config.Servers)
            Servers.Add(s);
    }

    public bool TryDuplicateServer(string sourceServerName, out string? newName, out string? errorMessage)
    {
        newName = null;
        errorMessage = null;
        var src = _config.Servers.FirstOrDefault(s => string.Equals(s.Name, sourceServerName, StringComparison.OrdinalIgnoreCase));
        if (src is null)
        {
            errorMessage = "Sunucu bulunamadı.";
            return false;
        }

        try
        {
            // A JSON round trip produces an independent copy of the serializable members, so
            // editing the clone does not change the source.
            var json = JsonSerializer.Serialize(src);
            var clone = JsonSerializer.Deserialize<ServerConnection>(json);
            if (clone is null)
            {
                errorMessage = "Sunucu yapılandırması çoğaltılamadı.";
                return false;
            }

            clone.Name = GenerateUniqueClonedServerName(src.Name);
            _config.Servers.Add(clone);
            // If saving fails, the clone is removed so memory matches the file on disk.
            if (!SaveConfiguration())
            {
                _config.Servers.Remove(clone);
                errorMessage = "Ayar dosyası kaydedilemedi.";
                return false;
            }

            newName = clone.Name;
            // The collection is refreshed only after a successful save.
            LoadServers();
            return true;
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Sunucu kopyalanamadı: {Source}", sourceServerName);
            errorMessage = ex.Message;
            return false;
        }
    }

    private string GenerateUniqueClonedServerName(string baseName)
    {
        // Names compare case-insensitively, so "a (Kopya)" counts as taken if "A (Kopya)" exists.
        var existing = new HashSet<string>(_config.Servers.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        // A blank base name becomes "Sunucu"; other names are trimmed.
        var b = string.IsNullOrWhiteSpace(baseName) ? "Sunucu" : baseName.Trim();
        var first = $"{b} (Kopya)";
        if (!existing.Contains(first))
            return first;
        // Numbered candidates run from "(Kopya 2)" up to "(Kopya 9999)". If all are taken, a GUID
        // suffix is used, so a name is always returned.
        for (var n = 2; n < 10_000; n++)
        {
            var cand = $"{b} (Kopya {n})";
            if (!existing.Contains(cand))
                return cand;
        }

        return $"{b} (Kopya {Guid.NewGuid():N})";
    }

    private void LoadSqlBackups()
    {
        AvailableSqlBackups.Clear();
        // Rebuilds the collection from _config.SqlBackups, so it reflects any change made to that
        // list since the last load.
        foreach (var sb in _config.SqlBackups)
            AvailableSqlBackups.Add(sb);
    }

    public void RefreshSqlBackups() => LoadSqlBackups();
}
