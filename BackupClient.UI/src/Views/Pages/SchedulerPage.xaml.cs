/*
 * Runs the page that lists, adds, edits, deletes and manually runs scheduled backup and
 * folder-sync tasks. Tasks live in one observable collection that is bound to the grid. They are
 * loaded from a JSON file, written back by overwriting that file and mirroring a copy, and
 * reloaded from disk every 20 seconds and after each manual run. A form turns the chosen server or
 * sync job, template and frequency controls into one or more task records. The trigger engine
 * (Windows Task Scheduler or the Windows service) is stored in the shared client configuration,
 * and switching it registers or unregisters every task with the OS and starts or stops the
 * service. Flags suppress event handlers while code changes radio buttons, the template combo or
 * the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using BackupClient.UI.Services;
using BackupClient.UI.Views.Dialogs;
using BackupClient.UI.Helpers;
using BackupClient.Core.Configuration;
using BackupClient.Core.Scheduling;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Logging;
using BackupClient.UI.ViewModels;
using SchedulerTask = Shared.Contracts.Models.SchedulerTask;

namespace BackupClient.UI.Views.Pages;

public partial class SchedulerPage : UserControl
{
    /// <summary>Ana pencere «Yeni görev» (n) kısayolu: form açılınca önceki seçim ve düzenleme kalıntısı temizlenir.</summary>
    public static string? PendingServerNameForNewTaskForm { get; set; }

    /// <summary>
    /// Backs the caption of each row's run button; the "▶" default applies only until
    /// ApplySchedulerPageLocalization sets the localized text.
    /// </summary>
    public static readonly DependencyProperty SchedulerRunButtonTextProperty =
        DependencyProperty.Register(
            nameof(SchedulerRunButtonText),
            typeof(string),
            typeof(SchedulerPage),
            new PropertyMetadata("▶"));

    /// <summary>
    /// Backs the run button tooltip; it stays empty until ApplySchedulerPageLocalization assigns
    /// the localized string.
    /// </summary>
    public static readonly DependencyProperty SchedulerRunButtonToolTipProperty =
        DependencyProperty.Register(
            nameof(SchedulerRunButtonToolTip),
            typeof(string),
            typeof(SchedulerPage),
            new PropertyMetadata(string.Empty));

    public string SchedulerRunButtonText
    {
        get => (string)GetValue(SchedulerRunButtonTextProperty);
        set => SetValue(SchedulerRunButtonTextProperty, value);
    }

    public string SchedulerRunButtonToolTip
    {
        get => (string)GetValue(SchedulerRunButtonToolTipProperty);
        set => SetValue(SchedulerRunButtonToolTipProperty, value);
    }

    /// <summary>
    /// Shared client configuration from the service provider. It stays null if resolving it throws
    /// in LoadServers, and most engine and form methods return early while it is null.
    /// </summary>
    private ClientConfiguration? _config;
    /// <summary>
    /// Set while code writes the engine radio buttons, so RbSchedulerEngine_Checked and
    /// TryPersistSchedulerModeFromRadioSelection ignore those changes instead of treating them as a
    /// user choice.
    /// </summary>
    private bool _suppressSchedulerModeEvents;
    /// <summary>
    /// Blocks CmbTaskTemplate_SelectionChanged while the template combo is reselected or the form
    /// is filled, so template defaults do not overwrite the fields being set.
    /// </summary>
    private bool _suppressTemplateEvents;
    /// <summary>
    /// True only inside PopulateFormFromTask; it stops CmbBackupServer_SelectionChanged from
    /// applying the Auto template over the time and description being loaded from an existing task.
    /// </summary>
    private bool _populatingTaskForm;
    /// <summary>
    /// A non-null value also switches the form title and the add button to save mode, and
    /// ReloadTasksFromDisk points it at the reloaded object with the same Id.
    /// </summary>
    private SchedulerTask? _taskBeingEdited; // Düzenlenen görev (null = yeni görev ekleme)

    /// <summary>
    /// Path used for the initial load and for every save; ReloadTasksFromDisk reads from the path
    /// ClientPathsLayout resolves for reading instead.
    /// </summary>
    private static string ConfigPath =>
        AbClientPaths.SchedulerTasksPath();

    public SchedulerPage()
    {
        // The language service is resolved before any loading because LoadTasks uses it for its
        // error message.
        InitializeComponent();
        _uiLanguageService = App.ServiceProvider.GetRequiredService<UiLanguageService>();
        _uiLanguageService.LanguageChanged += OnSchedulerLanguageChanged;
        Unloaded += SchedulerPage_Unloaded;
        // The timer is created here but started only after the initial load and the UI setup below
        // have finished.
        _tasksFileRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        // Reloads are skipped while a manual run is in progress so the grid is not rebuilt under
        // the disabled run button; the manual run reloads in its own finally block.
        _tasksFileRefreshTimer.Tick += (_, _) =>
        {
            if (_manualRunSchedulerTaskId.HasValue)
                return;
            ReloadTasksFromDisk();
        };

        // The order matters: LoadServers sets _config, which LoadTasks needs when it aligns target
        // endpoints, and the month-day items must exist before any form field refers to them.
        PopulateMonthDays();
        LoadServers();
        LoadFolderSyncJobs();
        LoadTasks();
        // The same collection instance stays bound for the page's lifetime, because reloads clear
        // and refill it rather than replace it.
        DgTasks.ItemsSource = _tasks;
        DgTasks.LoadingRow += DgTasks_LoadingRow;
        // Selects the first template item, which LocalizeTemplateComboItems tags as Auto; with no
        // server selected yet, the template handler returns without changing the form.
        if (CmbTaskTemplate.Items.Count > 0)
            CmbTaskTemplate.SelectedIndex = 0;
        // Runs after LoadTasks because registering or unregistering OS tasks iterates the loaded
        // collection.
        LoadSchedulerTriggerModeUi();
        ApplySchedulerPageLocalization();

        // Does nothing until a server is selected, because TryApplySelectedTemplateToForm needs
        // both a server and a template.
        TryApplySelectedTemplateToForm();
        // Calls the handler directly to set the initial visibility of the server and sync-job
        // pickers from the XAML radio state.
        RbScheduleKind_Changed(RbScheduleKindServer, new RoutedEventArgs());
        _tasksFileRefreshTimer.Start();
        // Applies the initial checkbox state to the interval panel and the frequency controls.
        if (ChkRepeatInterval != null)
            RepeatInterval_Changed(ChkRepeatInterval, new RoutedEventArgs());
    }

    /// <summary>
    /// Source of truth for the grid and for every save; SaveTasks serializes exactly this list.
    /// </summary>
    private readonly ObservableCollection<SchedulerTask> _tasks = new();
    private readonly UiLanguageService _uiLanguageService;
    private readonly System.Windows.Threading.DispatcherTimer _tasksFileRefreshTimer;
    /// <summary>
    /// Id of the task started from a row button, or null. It disables that row's button and pauses
    /// the timer reload until the run ends.
    /// </summary>
    private Guid? _manualRunSchedulerTaskId;
    /// <summary>
    /// Set when the initial load throws. SaveTasks refuses to write while it is set, so an
    /// unreadable file is not replaced by a partial list; a successful reload clears it.
    /// </summary>
    private bool _tasksLoadFailed;

    /// <summary>
    /// Reapplies texts, refills template-driven descriptions in the new language and recomputes the
    /// plan column, whose text depends on whether the language code starts with "tr".
    /// </summary>
    private void OnSchedulerLanguageChanged(object? sender, EventArgs e)
    {
        ApplySchedulerPageLocalization();
        TryApplySelectedTemplateToForm();
        RefreshSqlNextPlanColumnTexts();
    }

    /// <summary>
    /// Stops the timer and detaches from the long-lived language service and the grid so the page
    /// no longer reacts once it is removed.
    /// </summary>
    private void SchedulerPage_Unloaded(object sender, RoutedEventArgs e)
    {
        _tasksFileRefreshTimer.Stop();
        DgTasks.LoadingRow -= DgTasks_LoadingRow;
        _uiLanguageService.LanguageChanged -= OnSchedulerLanguageChanged;
        Unloaded -= SchedulerPage_Unloaded;
    }

    /// <summary>
    /// Rows can be created or recycled while a manual run is in progress, so each newly loaded row
    /// gets the current run-button state.
    /// </summary>
    private void DgTasks_LoadingRow(object? sender, DataGridRowEventArgs e) =>
        ApplySchedulerRunButtonStateToRow(e.Row);

    /// <summary>
    /// Depth-first search of the visual tree that returns the first match; for a grid row, the
    /// first Button found is the one whose state is set.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;
            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Locks and relabels only the row whose task Id matches the manual run. Every other row is
    /// re-enabled and its local Content cleared, so the value the row template supplies shows
    /// again.
    /// </summary>
    private void ApplySchedulerRunButtonStateToRow(DataGridRow? row)
    {
        if (row == null)
            return;
        if (row.Item is not SchedulerTask task)
            return;
        var btn = FindVisualChild<Button>(row);
        if (btn == null)
            return;

        if (_manualRunSchedulerTaskId.HasValue && task.Id == _manualRunSchedulerTaskId.Value)
        {
            btn.IsEnabled = false;
            btn.Content = _uiLanguageService.T("scheduler.run.running", "Çalışıyor…");
        }
        else
        {
            btn.IsEnabled = true;
            btn.ClearValue(ContentControl.ContentProperty);
        }
    }

    /// <summary>Manuel yedek süresince aynı isim setine ikinci kez dokunmayı (satır butonu / DataTrigger) önlemek için hafif yeniden hizalama.</summary>
    private void RefreshSchedulerRunButtonsForAllRows()
    {
        // UpdateLayout makes pending containers exist before lookup; rows without a generated
        // container are skipped and get their state through LoadingRow later.
        DgTasks.UpdateLayout();
        foreach (var task in _tasks)
        {
            if (DgTasks.ItemContainerGenerator.ContainerFromItem(task) is not DataGridRow row)
                continue;
            ApplySchedulerRunButtonStateToRow(row);
        }
    }

    /// <summary>
    /// Every named element is null-checked so this can run whether or not a given control is
    /// present.
    /// </summary>
    private void ApplySchedulerPageLocalization()
    {
        if (TxtRepeatEveryLabel != null)
            TxtRepeatEveryLabel.Text = _uiLanguageService.T("scheduler.repeat.every", "Her");
        // The hint text depends on the repeat checkbox, so it is recomputed here as well as on
        // each checkbox change.
        UpdateRepeatIntervalHintText();

        if (ChkRepeatInterval != null)
            ChkRepeatInterval.Content = _uiLanguageService.T(
                "scheduler.chk.repeatInterval",
                "Görevi şu sıklıkta yenile (dakika) — Windows Görev Zamanlayıcı /SC MINUTE");

        if (RbEngineTaskScheduler != null)
        {
            RbEngineTaskScheduler.Content = _uiLanguageService.T(
                "scheduler.engine.taskScheduler",
                "Windows Görev Zamanlayıcısı (önerilen — program kapalıyken tetikler)");
        }

        if (RbEngineWindowsService != null)
        {
            RbEngineWindowsService.Content = _uiLanguageService.T(
                "scheduler.engine.windowsService",
                "JalriDex Control Center Windows servisi (aynı görev listesi; servis kullanıcısı AppData uyumlu olmalı)");
        }

        if (TxtSchedulerModeHint != null)
        {
            TxtSchedulerModeHint.Text = _uiLanguageService.T(
                "scheduler.engine.hint",
                "İki motor aynı görevleri çift çalıştırmaz: biri seçiliyken diğeri devre dışı kalır. Aynı sunucu için yedek eşzamanlı başlarsa istemci tek seferde çalıştırır.");
        }

        if (BtnEditTask != null)
            BtnEditTask.Content = _uiLanguageService.T("scheduler.btn.edit", "✏️ Düzenle");

        // The template items receive both their tags and their texts here, so tags exist before
        // any code reads them.
        LocalizeTemplateComboItems();
        SchedulerRunButtonText = _uiLanguageService.T("scheduler.btn.runNow", "Çalıştır");
        SchedulerRunButtonToolTip = _uiLanguageService.T("scheduler.runNow.tooltip",
            "Bu zamanlanmış görevi şimdi çalıştırır. Bittiğinde «Sonraki çalıştırma» son koşuya göre güncellenir.");

        // Headers are assigned by column position, so at least nine columns are required; with
        // fewer, the XAML headers stay unchanged.
        if (DgTasks.Columns.Count >= 9)
        {
            DgTasks.Columns[0].Header = _uiLanguageService.T("scheduler.grid.serverName", "Sunucu Adı");
            DgTasks.Columns[1].Header = _uiLanguageService.T("scheduler.grid.lastRun", "Son çalıştırma");
            DgTasks.Columns[2].Header = _uiLanguageService.T("scheduler.grid.lastRunOutcome", "Son koşu");
            DgTasks.Columns[3].Header = _uiLanguageService.T("scheduler.grid.plannedSqlBackup", "Planlanan SQL yedek");
            DgTasks.Columns[4].Header = _uiLanguageService.T("scheduler.grid.nextRun", "Sonraki çalıştırma");
            DgTasks.Columns[5].Header = _uiLanguageService.T("scheduler.grid.frequency", "Sıklık");
            DgTasks.Columns[6].Header = _uiLanguageService.T("scheduler.grid.days", "Günler");
            DgTasks.Columns[7].Header = _uiLanguageService.T("scheduler.grid.targetServer", "Hedef Sunucu");
            DgTasks.Columns[8].Header = _uiLanguageService.T("scheduler.grid.status", "Durum");
        }

        if (ColSchedulerRun != null)
            ColSchedulerRun.Header = _uiLanguageService.T("scheduler.grid.runNow", "Çalıştır");

        if (BtnShowNewTaskForm != null)
            BtnShowNewTaskForm.Content = _uiLanguageService.T("scheduler.btn.new", "➕ Yeni");
        if (BtnCloseNewTaskForm != null)
            BtnCloseNewTaskForm.Content = _uiLanguageService.T("scheduler.form.close", "Kapat");

        // Title and save button depend on edit mode, so they are re-localized through the same
        // helper used when that mode changes.
        UpdateNewTaskFormTitleAndSaveButton();

        if (TxtHintSelectBackupServer != null)
        {
            TxtHintSelectBackupServer.Text = _uiLanguageService.T(
                "scheduler.form.hint.selectBackupServer",
                "Listeden yedekleme yapılacak hedef sunucuyu seçin.");
        }

        if (TxtHintSelectSyncJob != null)
        {
            TxtHintSelectSyncJob.Text = _uiLanguageService.T(
                "scheduler.form.hint.selectSyncJob",
                "Listeden zamanlanacak klasör eşitleme görevini seçin.");
        }

        if (TxtHintFrequency != null)
        {
            TxtHintFrequency.Text = _uiLanguageService.T(
                "scheduler.form.hint.frequency",
                "Önce bir sıklık seçin. Haftalık veya aylık seçtiğinizde aşağıda gün / ay içi gün ayarı belirir.");
        }

        if (TxtTemplateAutoExplain != null)
        {
            TxtTemplateAutoExplain.Text = _uiLanguageService.T(
                "scheduler.template.autoExplain",
                "Hedef sunucu ve şablon seçildiğinde saat/sıklık alanları otomatik doldurulur. Kayıtlı zamanlama için «Görevi Ekle»ye basın.");
        }

        // Reselects the current template so the closed combo shows the new language, with template
        // events suppressed so the reselect does not refill the form.
        RefreshComboClosedCaption(
            CmbTaskTemplate,
            () => _suppressTemplateEvents = true,
            () => _suppressTemplateEvents = false);

        // Runs last because it can write the configuration and register or unregister OS tasks.
        RefreshSchedulerMotorVisuals();
    }

    /// <summary>
    /// Called whenever _taskBeingEdited changes: a null value shows the "new task" title and add
    /// caption, a non-null one the edit title and save caption.
    /// </summary>
    private void UpdateNewTaskFormTitleAndSaveButton()
    {
        if (TxtNewTaskFormTitle != null)
        {
            TxtNewTaskFormTitle.Text = _taskBeingEdited == null
                ? _uiLanguageService.T("scheduler.form.title", "Yeni Zamanlanmış Görev")
                : _uiLanguageService.T("scheduler.form.titleEdit", "Zamanlanmış Görevi Düzenle");
        }

        if (BtnSaveOrAddTask != null)
        {
            BtnSaveOrAddTask.Content = _taskBeingEdited == null
                ? _uiLanguageService.T("scheduler.form.btn.add", "➕ Görevi Ekle")
                : _uiLanguageService.T("scheduler.form.btn.saveEdits", "💾 Değişiklikleri Kaydet");
        }
    }

    /// <summary>
    /// The stored value wins over the radio buttons: any non-empty value other than WindowsService,
    /// in any case, maps to TaskScheduler; only an empty value falls back to the radio state.
    /// </summary>
    private string ResolveSchedulerModeTagForUi()
    {
        var tag = _config?.SchedulerTriggerMode?.Trim();
        if (!string.IsNullOrWhiteSpace(tag))
        {
            return string.Equals(tag, "WindowsService", StringComparison.OrdinalIgnoreCase)
                ? "WindowsService"
                : "TaskScheduler";
        }

        return RbEngineWindowsService?.IsChecked == true ? "WindowsService" : "TaskScheduler";
    }

    /// <summary>Yapılandırmadaki motora göre seçenek düğmelerini hizalar (XAML başlangıçtaki sabit seçimi düzeltir).</summary>
    private void SyncSchedulerRadiosFromConfig()
    {
        // The XAML starts with a fixed radio selection, so this brings the buttons in line with
        // the stored mode.
        if (_config == null || RbEngineWindowsService == null || RbEngineTaskScheduler == null)
            return;

        // A missing value counts as TaskScheduler.
        var wantService = string.Equals((_config.SchedulerTriggerMode ?? "TaskScheduler").Trim(), "WindowsService",
            StringComparison.OrdinalIgnoreCase);
        // Returns without touching the radios when they already match, so no Checked events fire.
        if (RbEngineWindowsService.IsChecked == wantService
            && RbEngineTaskScheduler.IsChecked == !wantService)
        {
            return;
        }

        _suppressSchedulerModeEvents = true;
        try
        {
            RbEngineWindowsService.IsChecked = wantService;
            RbEngineTaskScheduler.IsChecked = !wantService;
        }
        finally
        {
            _suppressSchedulerModeEvents = false;
        }
    }

    /// <summary>
    /// The banner text reflects the resolved engine; in service mode it also shows the diagnostics
    /// log path.
    /// </summary>
    private void UpdateSchedulerTaskListBanner()
    {
        if (TxtSchedulerTaskListBanner == null)
            return;

        if (string.Equals(ResolveSchedulerModeTagForUi(), "WindowsService", StringComparison.OrdinalIgnoreCase))
        {
            var traceLogPath = SchedulerDiagnosticsLog.FilePath;
            var traceLine = string.Format(
                _uiLanguageService.T("scheduler.listBanner.traceLog", "Tetikleme teşhisi (günlük): {0}"),
                traceLogPath);
            // The last diagnostic paragraph is appended without a lookup, so it is not localized.
            TxtSchedulerTaskListBanner.Text = _uiLanguageService.T(
                    "scheduler.listBanner.windowsService",
                    "Bu tablo her iki modda da aynı görev dosyasındaki kayıtları listeler; motoru değiştirince satırların kendisi değişmez. Şu an yürütme: JalriDex Control Center Windows servisi.")
                + Environment.NewLine + traceLine
                + Environment.NewLine
                + "Teşhis: servis yaklaşık 30 sn’de bir TICK + her görev için PLAN ve (WAIT|LAUNCH|…) DECISION yazar. Headless Control Center iç adımları için sistem ortamı JALRIDEX_SCHEDULER_TRACE_VERBOSE=1 tanımlayıp servisi ve uygulamayı yeniden başlatın.";
            return;
        }

        TxtSchedulerTaskListBanner.Text = _uiLanguageService.T(
            "scheduler.listBanner.taskScheduler",
            "Bu tablo her iki modda da aynı görev dosyasındaki kayıtları listeler; motoru değiştirince satırların kendisi değişmez. Şu an yürütme: Windows Görev Zamanlayıcısı (schtasks).");
    }

    /// <summary>
    /// Order matters: the radios are first aligned to the stored mode, then any remaining mismatch
    /// is persisted, then the banner text follows. Example: a stored value of "foo" checks the Task
    /// Scheduler radio, the mismatch with "foo" is written back as TaskScheduler and all tasks are
    /// registered.
    /// </summary>
    private void RefreshSchedulerMotorVisuals()
    {
        SyncSchedulerRadiosFromConfig();
        TryPersistSchedulerModeFromRadioSelection();
        UpdateSchedulerTaskListBanner();
    }

    /// <summary>Radyo ile persist arasında uyumsuzluk varsa günceller (programatik amaçlı seçim sırası olmadan tetiklenince).</summary>
    private void TryPersistSchedulerModeFromRadioSelection()
    {
        // Skipped during programmatic radio changes and when no configuration is loaded.
        if (_suppressSchedulerModeEvents || _config == null)
            return;
        if (RbEngineWindowsService == null || RbEngineTaskScheduler == null)
            return;
        // If neither engine radio is checked there is no choice to persist.
        if (!RbEngineWindowsService.IsChecked.GetValueOrDefault() &&
            !RbEngineTaskScheduler.IsChecked.GetValueOrDefault())
            return;

        var mode = RbEngineWindowsService.IsChecked.GetValueOrDefault() ? "WindowsService" : "TaskScheduler";
        var persisted = (_config.SchedulerTriggerMode ?? "TaskScheduler").Trim();
        if (string.Equals(mode, persisted, StringComparison.OrdinalIgnoreCase))
            return;

        // The configuration is written before the OS side is switched, so the stored mode already
        // reflects the new engine when tasks are registered or removed.
        _config.SchedulerTriggerMode = mode;
        PersistClientConfiguration();
        if (string.Equals(mode, "WindowsService", StringComparison.OrdinalIgnoreCase))
        {
            UnregisterAllWindowsTasks();
            AbBackupControlCenterWindowsServiceToggle.TryStartForWindowsServiceMode();
        }
        else
        {
            RegisterAllWindowsTasks();
            AbBackupControlCenterWindowsServiceToggle.TryStopForTaskSchedulerMode();
        }
    }

    /// <summary>ComboBox seçili öğe hazır kapalı metin; dil değişince yeniden çiz.</summary>
    private static void RefreshComboClosedCaption(ComboBox? cb, Action suppressSelectionChanged, Action unsuppressSelectionChanged)
    {
        // Toggling the index to -1 and back makes the closed box redraw the selected item after
        // its Content changed. The caller's actions bracket the change so its selection handler
        // can ignore both events.
        if (cb == null || cb.Items.Count == 0)
            return;
        var idx = cb.SelectedIndex;
        if (idx < 0)
            return;
        suppressSelectionChanged();
        try
        {
            cb.SelectedIndex = -1;
            cb.SelectedIndex = idx;
        }
        finally
        {
            unsuppressSelectionChanged();
        }
    }

    private void LocalizeTemplateComboItems()
    {
        // Needs at least the six template items; tags are bound to positions here, so the XAML
        // item order decides which entry becomes Auto, Local6h and so on.
        if (CmbTaskTemplate == null || CmbTaskTemplate.Items.Count < 6)
            return;

        void Set(int index, string tag, string key, string fallback)
        {
            if (CmbTaskTemplate.Items[index] is not ComboBoxItem cbi)
                return;
            // These tags are what ResolveTemplate, BuildTasksForCurrentForm and
            // SelectTemplateComboByTag compare against.
            cbi.Tag = tag;
            cbi.Content = _uiLanguageService.T(key, fallback);
        }

        Set(0, "Auto", "scheduler.template.combo.auto", "Sunucuya göre otomatik öneri");
        Set(1, "Local6h", "scheduler.template.combo.local6h", "Yerel dosya/değişen yedek: 6 saatte bir (00/06/12/18)");
        Set(2, "SqlNightly", "scheduler.template.combo.sqlNightly",
            "SQL standart: her gün 01:00 (gece)");
        Set(3, "SqlMirror", "scheduler.template.combo.sqlMirror",
            "SQL Mirror: 20 dk diferansiyel + haftalık full");
        Set(4, "DailyBusiness", "scheduler.template.combo.dailyBusiness", "İş saatleri sonrası: her gün 23:00");
        Set(5, "WeeklyArchive", "scheduler.template.combo.weeklyArchive", "Arşivleme: haftalık Pazar 03:00");
    }

    private void LoadServers()
    {
        try
        {
            // Leaves no server selected, so template auto-fill waits for an explicit user choice.
            _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
            CmbBackupServer.ItemsSource = _config.Servers;
            CmbBackupServer.SelectedIndex = -1;
        }
        catch
        {
            // If the configuration cannot be resolved, the picker is left empty and _config stays
            // null.
            CmbBackupServer.ItemsSource = null;
        }
    }

    private void LoadFolderSyncJobs()
    {
        try
        {
            // Resolves the configuration again if LoadServers failed to.
            _config ??= App.ServiceProvider.GetRequiredService<ClientConfiguration>();
            // Creates an empty job list on the configuration when it has none, so the picker
            // always binds to a list.
            _config.FolderSyncJobs ??= new List<FolderSyncJobConfig>();
            if (CmbFolderSyncJob != null)
            {
                CmbFolderSyncJob.ItemsSource = _config.FolderSyncJobs;
                CmbFolderSyncJob.SelectedIndex = -1;
            }
        }
        catch
        {
            if (CmbFolderSyncJob != null)
                CmbFolderSyncJob.ItemsSource = null;
        }
    }

    /// <summary>
    /// Shows either the server picker or the sync-job picker; add and edit later read the same
    /// radio to decide which picker supplies the task target.
    /// </summary>
    private void RbScheduleKind_Changed(object sender, RoutedEventArgs e)
    {
        var useSync = RbScheduleKindSync?.IsChecked == true;
        if (CmbBackupServer != null)
            CmbBackupServer.Visibility = useSync ? Visibility.Collapsed : Visibility.Visible;
        if (CmbFolderSyncJob != null)
            CmbFolderSyncJob.Visibility = useSync ? Visibility.Visible : Visibility.Collapsed;
        if (TxtHintSelectBackupServer != null)
            TxtHintSelectBackupServer.Visibility = useSync ? Visibility.Collapsed : Visibility.Visible;
        if (TxtHintSelectSyncJob != null)
            TxtHintSelectSyncJob.Visibility = useSync ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CmbBackupServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows the selected server's endpoint summary, or clears the text when nothing is
        // selected.
        if (CmbBackupServer.SelectedItem is ServerConnection selected)
            TxtTargetServer.Text = selected.TargetEndpointSummary;
        else if (TxtTargetServer != null)
            TxtTargetServer.Text = string.Empty;

        if (_populatingTaskForm)
            return;

        // Only the Auto template depends on the server, so only then is the form refilled when the
        // server changes.
        if (CmbTaskTemplate.SelectedItem is ComboBoxItem { Tag: { } tag }
            && string.Equals(tag?.ToString()?.Trim(), "Auto", StringComparison.OrdinalIgnoreCase))
        {
            TryApplySelectedTemplateToForm();
        }
    }

    private void PopulateMonthDays()
    {
        // Items are plain ints from 1 to 31; ApplyMonthlyFieldsFromDays matches them by value and
        // GetSelectedDays reads the selected int.
        for (int i = 1; i <= 31; i++)
            CmbMonthDay.Items.Add(i);
        CmbMonthDay.SelectedIndex = 0;
    }

    /// <summary>
    /// Reads the stored configuration only; with no configuration this returns false, so Task
    /// Scheduler hooks stay active.
    /// </summary>
    private bool IsWindowsServiceMode()
        => string.Equals(_config?.SchedulerTriggerMode?.Trim(), "WindowsService", StringComparison.OrdinalIgnoreCase);

    private bool UseWindowsTaskSchedulerHooks()
        => !IsWindowsServiceMode();

    /// <summary>Yapılandırmadaki motor seçimini radyo düğmelerine yansıtır; Windows Servisi modunda <c>schtasks /Create</c> tetiklenmez.</summary>
    private void LoadSchedulerTriggerModeUi()
    {
        // Radio writes happen under suppression so they do not trigger the confirmation dialog in
        // RbSchedulerEngine_Checked.
        _suppressSchedulerModeEvents = true;
        try
        {
            var mode = string.IsNullOrWhiteSpace(_config?.SchedulerTriggerMode)
                ? "TaskScheduler"
                : _config!.SchedulerTriggerMode!.Trim();

            var isService = string.Equals(mode, "WindowsService", StringComparison.OrdinalIgnoreCase);
            if (RbEngineWindowsService != null)
                RbEngineWindowsService.IsChecked = isService;
            if (RbEngineTaskScheduler != null)
                RbEngineTaskScheduler.IsChecked = !isService;

            // In service mode, OS task entries are removed on every page load.
            if (IsWindowsServiceMode())
            {
                UnregisterAllWindowsTasks();
            }
        }
        finally
        {
            _suppressSchedulerModeEvents = false;
        }

        // In Task Scheduler mode, every loaded task is registered again on each page load.
        if (UseWindowsTaskSchedulerHooks())
            RegisterAllWindowsTasks();

        RefreshSchedulerMotorVisuals();
    }

    private void RbSchedulerEngine_Checked(object sender, RoutedEventArgs e)
    {
        // Unchecked events are ignored; only the radio that became checked decides the new mode.
        if (_suppressSchedulerModeEvents || _config == null)
            return;
        if (sender is not RadioButton { IsChecked: true })
            return;

        var newModeTag = sender == RbEngineWindowsService ? "WindowsService" : "TaskScheduler";
        var oldMode = (_config.SchedulerTriggerMode ?? "TaskScheduler").Trim();
        // Choosing the mode that is already stored only refreshes the visuals, with no dialog and
        // no OS changes.
        if (string.Equals(oldMode, newModeTag, StringComparison.OrdinalIgnoreCase))
        {
            RefreshSchedulerMotorVisuals();
            return;
        }

        var question = _uiLanguageService.T(
            "scheduler.engine.confirmChange",
            "Zamanlama motorunu değiştirmek istediğinize emin misiniz?\n\n" +
            "Bu seçim, zamanlanmış yedeklerin Windows Görev Zamanlayıcısı ile mi yoksa JalriDex Control Center Windows servisi ile mi tetikleneceğini belirler; kayıtlı görev listesi aynı kalır ancak sistemdeki görev kayıtları (schtasks) buna göre güncellenir.");
        var caption = _uiLanguageService.T("scheduler.engine.confirmTitle", "Zamanlama motoru değişikliği");
        var answer = LocalizedMessageBox.Show(
            question,
            caption,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // On refusal the radios are set back to the old mode under suppression, so the revert does
        // not raise the dialog again.
        if (answer != MessageBoxResult.Yes)
        {
            _suppressSchedulerModeEvents = true;
            try
            {
                var wasService = string.Equals(oldMode, "WindowsService", StringComparison.OrdinalIgnoreCase);
                if (RbEngineWindowsService != null)
                    RbEngineWindowsService.IsChecked = wasService;
                if (RbEngineTaskScheduler != null)
                    RbEngineTaskScheduler.IsChecked = !wasService;
            }
            finally
            {
                _suppressSchedulerModeEvents = false;
            }

            RefreshSchedulerMotorVisuals();
            return;
        }

        // The configuration is saved first, then OS tasks and the service follow the new mode.
        _config.SchedulerTriggerMode = newModeTag;
        PersistClientConfiguration();

        if (string.Equals(newModeTag, "WindowsService", StringComparison.OrdinalIgnoreCase))
        {
            UnregisterAllWindowsTasks();
            // Switching to the service removes OS entries before starting the service, so the two
            // engines do not both trigger the same tasks.
            AbBackupControlCenterWindowsServiceToggle.TryStartForWindowsServiceMode();

            LocalizedMessageBox.Show(
                _uiLanguageService.T("scheduler.engine.serviceModeTip", 
                "ÖNEMLİ: JalriDex Control Center Windows servisi 'SYSTEM' kullanıcısı ile çalışır.\n\n" +
                "Eğer SQL yedekleme yapıyorsanız, SQL Server'ın bu kullanıcıya yetki vermesi gerekir. En sorunsuz çalışma için SQL Server ayarlarında 'SQL Authentication' (sa kullanıcısı vb.) kullanmanızı öneririz."),
                _uiLanguageService.T("scheduler.engine.confirmTitle", "Zamanlama motoru"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else
        {
            RegisterAllWindowsTasks();
            AbBackupControlCenterWindowsServiceToggle.TryStopForTaskSchedulerMode();
        }
        RefreshSchedulerMotorVisuals();
    }

    private void RegisterAllWindowsTasks()
    {
        // Does nothing in service mode.
        if (!UseWindowsTaskSchedulerHooks())
            return;
        foreach (var t in _tasks)
        {
            WindowsTaskSchedulerBridge.Register(t);
        }
    }

    /// <summary>
    /// Has no mode check: it removes older OS entries as well as the entry of each current task.
    /// </summary>
    private void UnregisterAllWindowsTasks()
    {
        WindowsTaskSchedulerBridge.UnregisterAllLegacyAbBackupScheduledTasksFromOs();
        foreach (var t in _tasks)
        {
            WindowsTaskSchedulerBridge.Unregister(t);
        }
    }

    private void Frequency_Changed(object sender, RoutedEventArgs e)
    {
        // Handlers wired in XAML can fire before these elements exist, so the method returns until
        // they do.
        if (PnlWeeklyDays == null || PnlMonthlyDay == null || LblDays == null) return;
        // Weekly shows the day checkboxes and monthly shows the day-of-month panel; any other
        // choice hides both.
        if (RbWeekly.IsChecked == true)
        {
            LblDays.Visibility = Visibility.Visible;
            PnlWeeklyDays.Visibility = Visibility.Visible;
            PnlMonthlyDay.Visibility = Visibility.Collapsed;
        }
        else if (RbMonthly.IsChecked == true)
        {
            LblDays.Visibility = Visibility.Visible;
            PnlWeeklyDays.Visibility = Visibility.Collapsed;
            PnlMonthlyDay.Visibility = Visibility.Visible;
        }
        else
        {
            LblDays.Visibility = Visibility.Collapsed;
            PnlWeeklyDays.Visibility = Visibility.Collapsed;
            PnlMonthlyDay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The hint text differs between interval mode and calendar mode, because in interval mode the
    /// daily, weekly and monthly options are not used.
    /// </summary>
    private void UpdateRepeatIntervalHintText()
    {
        if (TxtRepeatIntervalHint == null || ChkRepeatInterval == null)
            return;
        if (ChkRepeatInterval.IsChecked == true)
        {
            TxtRepeatIntervalHint.Text = _uiLanguageService.T(
                "scheduler.repeat.intervalHintMinuteMode",
                "dakikada bir. Günlük / haftalık / aylık seçimi bu modda kullanılmaz; «Çalışma Saati» ilk tetiklemenin hizalanması için kullanılır.");
        }
        else
        {
            TxtRepeatIntervalHint.Text = _uiLanguageService.T(
                "scheduler.repeat.intervalHint",
                "dakikada bir çalışsın. Başlangıç saati yukarıdaki «Çalışma Saati» ile hizalanır.");
        }
    }

    /// <summary>
    /// Interval mode disables the daily, weekly and monthly controls, while the time field stays
    /// enabled because it sets the first trigger time.
    /// </summary>
    private void RepeatInterval_Changed(object sender, RoutedEventArgs e)
    {
        if (PnlIntervalMinutes == null || ChkRepeatInterval == null) return;
        var on = ChkRepeatInterval.IsChecked == true;
        PnlIntervalMinutes.IsEnabled = on;
        var cadenceAvailable = !on;
        if (LblFrequencyCaption != null) LblFrequencyCaption.IsEnabled = cadenceAvailable;
        if (RbDaily != null) RbDaily.IsEnabled = cadenceAvailable;
        if (RbWeekly != null) RbWeekly.IsEnabled = cadenceAvailable;
        if (RbMonthly != null) RbMonthly.IsEnabled = cadenceAvailable;
        if (TxtHintFrequency != null) TxtHintFrequency.IsEnabled = cadenceAvailable;
        if (LblDays != null) LblDays.IsEnabled = cadenceAvailable;
        if (PnlWeeklyDays != null) PnlWeeklyDays.IsEnabled = cadenceAvailable;
        if (PnlMonthlyDay != null) PnlMonthlyDay.IsEnabled = cadenceAvailable;
        if (LblWorkingHoursCaption != null) LblWorkingHoursCaption.IsEnabled = true;
        if (TxtTime != null) TxtTime.IsEnabled = true;
        UpdateRepeatIntervalHintText();
    }

    /// <summary>Sunucular sekmesindeki «Yeni Görev» butonundan gelen ön-seçim.</summary>
    public void ApplyPendingNewTaskNavigationIntent()
    {
        // The static request is read and cleared at once, so it is consumed by only one page.
        var name = PendingServerNameForNewTaskForm;
        PendingServerNameForNewTaskForm = null;

        if (string.IsNullOrWhiteSpace(name))
            return;

        // Clears any edit in progress so the form opens in add mode.
        _taskBeingEdited = null;
        UpdateNewTaskFormTitleAndSaveButton();

        if (RbScheduleKindServer != null)
        {
            RbScheduleKindServer.IsChecked = true;
            RbScheduleKind_Changed(RbScheduleKindServer, new RoutedEventArgs());
        }

        ShowNewTaskFormCore();
        // Selecting the server raises its selection handler, which refills the form when the
        // template is Auto.
        TrySelectBackupServerByName(name.Trim());
    }

    /// <summary>Adı eşleşen yedekleme sunucusunu listede seçer.</summary>
    private void TrySelectBackupServerByName(string name)
    {
        // Selects the first server whose name matches, ignoring case; with no match the current
        // selection stays.
        if (CmbBackupServer?.ItemsSource == null)
            return;
        foreach (var item in CmbBackupServer.Items)
        {
            if (item is ServerConnection sc &&
                string.Equals(sc.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                CmbBackupServer.SelectedItem = sc;
                return;
            }
        }
    }

    /// <summary>Form kutusunu açar ve rahat erişilmesi için sayfayı aşağı kaydırır.</summary>
    private void ShowNewTaskFormCore()
    {
        if (BorderNewTaskForm == null) return;
        BorderNewTaskForm.Visibility = Visibility.Visible;

        // Deferred to Loaded priority so the newly visible form has been laid out before
        // scrolling; any exception is ignored.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            try
            {
                BorderNewTaskForm.BringIntoView();
                var sv = FindParentScrollViewer(BorderNewTaskForm);
                sv?.ScrollToEnd();
            }
            catch
            {
            }
        });
    }

    /// <summary>Kutu açılınca şablon listesi odaklanır ve açılır.</summary>
    private void ExpManualTemplate_Expanded(object sender, RoutedEventArgs e)
    {
        if (CmbTaskTemplate == null)
            return;
        // Deferred so focus and drop-down opening happen after the expander content is laid out.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            try
            {
                CmbTaskTemplate.Focus();
                CmbTaskTemplate.IsDropDownOpen = true;
            }
            catch { }
        });
    }

    private void BtnAddTask_Click(object sender, RoutedEventArgs e)
    {
        // In edit mode the same button saves the edited task instead of adding new ones.
        if (_taskBeingEdited != null)
        {
            SaveEditedTask();
            return;
        }

        List<SchedulerTask> toAdd;
        string descriptor;

        // The kind radio decides whether the sync-job picker or the server picker supplies the
        // target.
        if (RbScheduleKindSync?.IsChecked == true)
        {
            if (CmbFolderSyncJob.SelectedItem is not FolderSyncJobConfig job)
            {
                LocalizedMessageBox.Show(
                    "Lütfen kayıtlı bir klasör eşitleme görevi seçin. Tanımlamak için Eşitleme sayfasını kullanın.",
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            toAdd = BuildTasksForCurrentForm(null, job);
            descriptor = $"Eşitleme: {job.Name}";
        }
        else
        {
            if (CmbBackupServer.SelectedItem is not ServerConnection server)
            {
                LocalizedMessageBox.Show(
                    "Lütfen bir yedekleme sunucusu seçin.",
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            toAdd = BuildTasksForCurrentForm(server, null);
            descriptor = $"Sunucu: {server.Name}";
            // The chosen template is written into the matching SQL backup profiles, which also
            // saves the client configuration.
            if (toAdd.Count > 0 && toAdd[0].TemplateTag != "ManualInterval")
                ApplyTemplateSqlPolicy(toAdd[0].TemplateTag ?? string.Empty, server);
        }

        // Returns with nothing added if no tasks were built.
        if (toAdd.Count == 0)
        {
            return;
        }

        // Tasks are added to the grid and registered before the file is written, so on a failed
        // save they stay listed and registered.
        foreach (var t in toAdd)
        {
            _tasks.Add(t);
            if (UseWindowsTaskSchedulerHooks())
                WindowsTaskSchedulerBridge.Register(t);
        }

        // On a failed save SaveTasks has already shown the error, and the form stays open.
        if (!SaveTasks())
            return;

        LocalizedMessageBox.Show(
            $"Toplam {toAdd.Count} görev eklendi.\n{descriptor}",
            "Backup — Zamanlayıcı",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        if (BorderNewTaskForm != null)
            BorderNewTaskForm.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the task from the form and replaces the stored entry with the same Id; settings
    /// that would build more than one task are rejected.
    /// </summary>
    private void SaveEditedTask()
    {
        if (_taskBeingEdited == null || _config == null)
            return;

        List<SchedulerTask> built;
        string descriptor;

        if (RbScheduleKindSync?.IsChecked == true)
        {
            if (CmbFolderSyncJob.SelectedItem is not FolderSyncJobConfig job)
            {
                LocalizedMessageBox.Show(_uiLanguageService.T("scheduler.msg.selectSyncJob", "Lütfen kayıtlı bir klasör eşitleme görevi seçin. Tanımlamak için Eşitleme sayfasını kullanın."), "Backup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            built = BuildTasksForCurrentForm(null, job);
            descriptor = job.Name;
        }
        else
        {
            if (CmbBackupServer.SelectedItem is not ServerConnection srv)
            {
                LocalizedMessageBox.Show(_uiLanguageService.T("scheduler.msg.selectServer", "Lütfen bir yedekleme sunucusu seçin."), "Backup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            built = BuildTasksForCurrentForm(srv, null);
            descriptor = srv.Name;
        }

        // Settings that build several tasks cannot replace a single entry. Example: Local6h builds
        // four tasks, and SqlMirror for a server builds two, so both are rejected here.
        if (built.Count != 1)
        {
            LocalizedMessageBox.Show(
                _uiLanguageService.T(
                    "scheduler.msg.editRequiresSingleTask",
                    "Düzenleme yalnızca tek görev üreten ayarlarla yapılabilir. Şablon veya dakika seçenekleri birden fazla görev oluşturuyorsa (ör. SQL Mirror şablonu dört saatlik set), ilgili satırı silip yeniden ekleyin."),
                "Backup — Zamanlayıcı",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The rebuilt task keeps the original Id, SQL link, run history, last backup type and
        // Status, so editing never resets statistics or reactivates a paused task.
        var rebuilt = built[0];
        rebuilt.Id = _taskBeingEdited.Id;
        rebuilt.LinkedSqlBackupName = _taskBeingEdited.LinkedSqlBackupName;
        // The force-full flag is carried over only when the task is linked to a SQL backup.
        if (!string.IsNullOrWhiteSpace(_taskBeingEdited.LinkedSqlBackupName))
            rebuilt.ForceSqlFull = _taskBeingEdited.ForceSqlFull;
        // An empty template tag falls back to the tag of the original task.
        if (string.IsNullOrWhiteSpace(rebuilt.TemplateTag))
            rebuilt.TemplateTag = _taskBeingEdited.TemplateTag;
        rebuilt.LastSchedulerRunUtc = _taskBeingEdited.LastSchedulerRunUtc;
        rebuilt.LastSuccessfulRunUtc = _taskBeingEdited.LastSuccessfulRunUtc;
        rebuilt.LastSchedulerRunHadErrors = _taskBeingEdited.LastSchedulerRunHadErrors;
        rebuilt.LastBackupType = _taskBeingEdited.LastBackupType;
        rebuilt.Status = _taskBeingEdited.Status;

        var editedId = _taskBeingEdited.Id;
        var idx = -1;
        // Looks up the entry by Id rather than by reference, because a reload may have replaced
        // the objects.
        for (var i = 0; i < _tasks.Count; i++)
        {
            if (_tasks[i].Id == editedId)
            {
                idx = i;
                break;
            }
        }

        if (idx < 0)
        {
            LocalizedMessageBox.Show(_uiLanguageService.T("scheduler.msg.taskNotInList", "Görev listede bulunamadı."), "Backup",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The SQL policy is applied only to server tasks whose template is not interval-based.
        if (RbScheduleKindSync?.IsChecked != true
            && CmbBackupServer.SelectedItem is ServerConnection policyServer
            && rebuilt.TemplateTag != "ManualInterval")
            ApplyTemplateSqlPolicy(rebuilt.TemplateTag ?? string.Empty, policyServer);

        // The old registration is removed before the rebuilt one is registered.
        if (UseWindowsTaskSchedulerHooks())
        {
            WindowsTaskSchedulerBridge.Unregister(_tasks[idx]);
            WindowsTaskSchedulerBridge.Register(rebuilt);
        }

        // Replaces the entry in place so its position in the grid does not change.
        _tasks[idx] = rebuilt;

        var saved = SaveTasks();
        DgTasks.Items.Refresh();
        // On a failed save the form stays open in edit mode.
        if (!saved)
            return;
        _taskBeingEdited = null;
        UpdateNewTaskFormTitleAndSaveButton();

        LocalizedMessageBox.Show(
            string.Format(_uiLanguageService.T("scheduler.msg.taskUpdated", "Görev güncellendi.\n{0}"), descriptor),
            "Backup — Zamanlayıcı",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        if (BorderNewTaskForm != null)
            BorderNewTaskForm.Visibility = Visibility.Collapsed;
    }

    private void BtnShowNewTaskForm_Click(object sender, RoutedEventArgs e)
    {
        // Resets to add mode so leftover edit state does not turn the next submit into a save.
        _taskBeingEdited = null;
        UpdateNewTaskFormTitleAndSaveButton();
        ShowNewTaskFormCore();
    }

    /// <summary>
    /// Walks up the visual parents and returns the nearest ScrollViewer, or null.
    /// </summary>
    private static ScrollViewer? FindParentScrollViewer(DependencyObject? child)
    {
        for (DependencyObject? parent = VisualTreeHelper.GetParent(child); parent != null;
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollViewer sv)
                return sv;
        }

        return null;
    }

    private void BtnCloseNewTaskForm_Click(object sender, RoutedEventArgs e)
    {
        // Closing the form also leaves edit mode.
        _taskBeingEdited = null;
        UpdateNewTaskFormTitleAndSaveButton();
        if (BorderNewTaskForm != null)
            BorderNewTaskForm.Visibility = Visibility.Collapsed;
    }

    private void BtnEditTask_Click(object sender, RoutedEventArgs e)
    {
        if (DgTasks.SelectedItem is not SchedulerTask selectedTask)
        {
            LocalizedMessageBox.Show(
                _uiLanguageService.T("scheduler.msg.selectTaskToEdit", "Lütfen düzenlenecek bir görev seçin."),
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Düzenleme modunu aç
        _taskBeingEdited = selectedTask;
        UpdateNewTaskFormTitleAndSaveButton();

        // Formu göster ve görevi yükle
        if (BorderNewTaskForm != null)
            BorderNewTaskForm.Visibility = Visibility.Visible;

        // Filling happens after the form is visible so the controls are already shown when their
        // values are set.
        PopulateFormFromTask(selectedTask);

        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            try
            {
                BorderNewTaskForm?.BringIntoView();
            }
            catch { }
        });
    }

    private void PopulateFormFromTask(SchedulerTask task)
    {
        if (_config == null)
            return;

        // Both flags stop server and template selection handlers from overwriting the values
        // loaded below.
        _populatingTaskForm = true;
        _suppressTemplateEvents = true;
        try
        {
            if (string.Equals(task.TaskKind, "FolderSync", StringComparison.OrdinalIgnoreCase))
            {
                RbScheduleKindSync.IsChecked = true;
                RbScheduleKind_Changed(RbScheduleKindSync, new RoutedEventArgs());
                FolderSyncJobConfig? job = null;
                // The sync job is matched by Id first, then by the task's set name; with no match
                // the picker is cleared.
                if (!string.IsNullOrWhiteSpace(task.FolderSyncJobId))
                {
                    job = _config.FolderSyncJobs?.FirstOrDefault(j =>
                        string.Equals(j.Id, task.FolderSyncJobId, StringComparison.OrdinalIgnoreCase));
                }

                job ??= _config.FolderSyncJobs?.FirstOrDefault(j =>
                    string.Equals(j.Name, task.SetName, StringComparison.OrdinalIgnoreCase));
                CmbFolderSyncJob.SelectedItem = job;
            }
            else
            {
                RbScheduleKindServer.IsChecked = true;
                RbScheduleKind_Changed(RbScheduleKindServer, new RoutedEventArgs());
                // The server is matched by name, then by endpoint summary, then by "host:port";
                // with no match nothing is selected.
                var server =
                    _config.Servers?.FirstOrDefault(s => string.Equals(s.Name, task.SetName, StringComparison.OrdinalIgnoreCase))
                    ?? _config.Servers?.FirstOrDefault(s =>
                        string.Equals(s.TargetEndpointSummary, task.TargetServer, StringComparison.OrdinalIgnoreCase))
                    ?? _config.Servers?.FirstOrDefault(s =>
                        string.Equals($"{s.Host}:{s.Port}", task.TargetServer, StringComparison.OrdinalIgnoreCase));
                CmbBackupServer.SelectedItem = server;
            }

            var triggerType = (task.TriggerType ?? string.Empty).Trim();
            // Records without a trigger type get one from their frequency text. Example:
            // "Haftalık" gives Weekly, and "15 Dakikada Bir" with no minutes set gives Interval.
            if (string.IsNullOrEmpty(triggerType))
                triggerType = task.Frequency switch
                {
                    "Haftalık" => "Weekly",
                    "Aylık" => "Monthly",
                    _ => task.IntervalMinutes > 0 || task.Frequency.Contains("Dakika", StringComparison.OrdinalIgnoreCase)
                        ? "Interval"
                        : "Daily"
                };

            var rep = task.IntervalMinutes > 0 ? task.IntervalMinutes : ParseIntervalMinutesFromFrequency(task.Frequency);

            // Interval mode is used for an Interval trigger, or when minutes are positive and the
            // trigger is neither weekly nor monthly. Example: Daily with 30 minutes loads as a
            // 30-minute interval.
            bool useInterval = string.Equals(triggerType, "Interval", StringComparison.OrdinalIgnoreCase)
                               || (rep > 0 && !string.Equals(triggerType, "Weekly", StringComparison.OrdinalIgnoreCase)
                                           && !string.Equals(triggerType, "Monthly", StringComparison.OrdinalIgnoreCase));

            if (useInterval)
            {
                ChkRepeatInterval.IsChecked = true;
                // Shows 20 minutes when no positive value could be found.
                TxtIntervalMinutes.Text = (rep > 0 ? rep : 20).ToString();
                RepeatInterval_Changed(ChkRepeatInterval, new RoutedEventArgs());
                RbDaily.IsChecked = true; // ilk saat hizalaması için rehberlik
            }
            else
            {
                ChkRepeatInterval.IsChecked = false;
                RepeatInterval_Changed(ChkRepeatInterval, new RoutedEventArgs());

                if (string.Equals(triggerType, "Weekly", StringComparison.OrdinalIgnoreCase))
                {
                    RbWeekly.IsChecked = true;
                    ApplyWeeklyDayCheckboxesFromDays(task.Days);
                }
                else if (string.Equals(triggerType, "Monthly", StringComparison.OrdinalIgnoreCase))
                {
                    RbMonthly.IsChecked = true;
                    ApplyMonthlyFieldsFromDays(task.Days);
                }
                else
                {
                    RbDaily.IsChecked = true;
                }
            }

            // Shows the day panels that match the radio just set.
            Frequency_Changed(this, new RoutedEventArgs());

            // A missing time falls back to 02:00, the same default BuildTasksForCurrentForm uses
            // for calendar tasks.
            TxtTime.Text = string.IsNullOrWhiteSpace(task.Time) ? "02:00" : task.Time.Trim();
            TxtDescription.Text = task.Description ?? string.Empty;

            // Tags without a combo item, such as ManualInterval, select the first item.
            SelectTemplateComboByTag(task.TemplateTag);
        }
        finally
        {
            _suppressTemplateEvents = false;
            _populatingTaskForm = false;
        }
    }

    /// <summary>
    /// Takes the number before "Dakik" in the frequency text. Example: "20 Dakikada Bir" gives 20;
    /// no match, or a number too large for int, gives 0.
    /// </summary>
    private static int ParseIntervalMinutesFromFrequency(string? frequency)
    {
        if (string.IsNullOrWhiteSpace(frequency))
            return 0;
        var m = Regex.Match(frequency, @"(\d+)\s*Dakik", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : 0;
    }

    /// <summary>
    /// Matches the same day abbreviations that GetSelectedDays writes, ignoring case.
    /// </summary>
    private void ApplyWeeklyDayCheckboxesFromDays(string? days)
    {
        var d = days ?? string.Empty;
        ChkMon.IsChecked = d.Contains("Pzt", StringComparison.OrdinalIgnoreCase);
        ChkTue.IsChecked = d.Contains("Sal", StringComparison.OrdinalIgnoreCase);
        ChkWed.IsChecked = d.Contains("Çar", StringComparison.OrdinalIgnoreCase);
        ChkThu.IsChecked = d.Contains("Per", StringComparison.OrdinalIgnoreCase);
        ChkFri.IsChecked = d.Contains("Cum", StringComparison.OrdinalIgnoreCase);
        ChkSat.IsChecked = d.Contains("Cmt", StringComparison.OrdinalIgnoreCase);
        ChkSun.IsChecked = d.Contains("Paz", StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyMonthlyFieldsFromDays(string? days)
    {
        var d = days ?? string.Empty;
        // "Son" selects the last-day option and skips the day picker.
        if (d.Contains("Son", StringComparison.OrdinalIgnoreCase))
        {
            ChkLastDay.IsChecked = true;
            return;
        }

        ChkLastDay.IsChecked = false;
        // Uses the first number in the text. Example: "Ayın 15. günü" selects 15; values outside
        // 1–31 leave the picker unchanged.
        var m = Regex.Match(d, @"(\d+)");
        if (m.Success && int.TryParse(m.Value, out var dayNum) && dayNum is >= 1 and <= 31)
        {
            for (var i = 0; i < CmbMonthDay.Items.Count; i++)
            {
                if (CmbMonthDay.Items[i] is int n && n == dayNum)
                {
                    CmbMonthDay.SelectedIndex = i;
                    break;
                }
            }
        }
    }

    private void SelectTemplateComboByTag(string? tag)
    {
        // An empty or unknown tag selects the first item.
        if (CmbTaskTemplate == null || string.IsNullOrWhiteSpace(tag))
        {
            if (CmbTaskTemplate?.Items.Count > 0)
                CmbTaskTemplate.SelectedIndex = 0;
            return;
        }

        foreach (var item in CmbTaskTemplate.Items)
        {
            if (item is not ComboBoxItem cbi)
                continue;
            if (cbi.Tag is string s && string.Equals(s, tag.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                CmbTaskTemplate.SelectedItem = cbi;
                return;
            }
        }

        if (CmbTaskTemplate.Items.Count > 0)
            CmbTaskTemplate.SelectedIndex = 0;
    }

    private void BtnDeleteTask_Click(object sender, RoutedEventArgs e)
    {
        if (DgTasks.SelectedItem is not SchedulerTask selected)
        {
            LocalizedMessageBox.Show("Lütfen silinecek bir görev seçin.", "Backup",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (LocalizedMessageBox.Show(
                $"'{selected.SetName}' ({selected.Frequency}) görevi silinecek. Emin misiniz?",
                "Backup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The OS entry is removed whatever the current engine mode.
        WindowsTaskSchedulerBridge.Unregister(selected);

        _tasks.Remove(selected);
        // SaveTasks reports a failure itself; the task is already gone from the grid either way.
        SaveTasks();
    }

    /// <summary>Zamanlanmış görevi hemen çalıştırır; çalışma süresince satırdaki düğme devre dışı kalır.</summary>
    private async void BtnRunScheduledTask_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SchedulerTask task })
            return;

        // Recording the Id first lets the timer tick, LoadingRow and the row refresh all see the
        // run as in progress.
        _manualRunSchedulerTaskId = task.Id;
        // The container can be missing for a virtualized row, so the code falls back to walking up
        // from the clicked button.
        ApplySchedulerRunButtonStateToRow(DgTasks.ItemContainerGenerator.ContainerFromItem(task) as DataGridRow
                                              ?? FindContainingDataGridRow((DependencyObject)sender!));

        RefreshSchedulerRunButtonsForAllRows();

        try
        {
            await RunScheduledTaskNowAsync(task);
        }
        catch (Exception ex)
        {
            // Logging sits in its own try so a logging failure does not stop the error dialog.
            try
            {
                var excFallback = ExceptionUiBrief.Describe(ex);
                SchedulerDiagnosticsLog.Append(
                    "UI",
                    $"Manuel Çalıştır hata taskId={task.Id:D} tip={ex.GetType().Name} özet={excFallback}");
            }
            catch
            {
            }

            UserFriendlyErrorDialog.ShowForBackupOrSyncException(
                Window.GetWindow(this),
                ex,
                (key, fallback) => _uiLanguageService.T(key, fallback));
        }
        finally
        {
            // The Id is cleared before the reload so the reload, and later timer ticks, run again.
            _manualRunSchedulerTaskId = null;
            // Reloads from disk so the grid shows the run state written while the task ran.
            ReloadTasksFromDisk();
            DgTasks.Items.Refresh();
            // Deferred until rows are regenerated after Items.Refresh, so the new containers get
            // their button state.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                RefreshSchedulerRunButtonsForAllRows);
            try
            {
                SchedulerDiagnosticsLog.Append("UI",
                    $"Manuel Çalıştır sonrası grid yenilendi; görev sayısı={_tasks.Count}. Teşhis: {SchedulerDiagnosticsLog.FilePath}");
            }
            catch
            {
            }
        }
    }

    private static DataGridRow? FindContainingDataGridRow(DependencyObject? start)
    {
        // Walks up the visual parents until a grid row is found, or returns null.
        while (start != null)
        {
            if (start is DataGridRow r)
                return r;
            start = VisualTreeHelper.GetParent(start);
        }

        return null;
    }

    private async Task RunScheduledTaskNowAsync(SchedulerTask task)
    {
        // Tasks that SchedulerTaskPlanner does not report as active are refused with a message.
        if (!SchedulerTaskPlanner.IsActive(task))
        {
            LocalizedMessageBox.Show(
                _uiLanguageService.T("scheduler.msg.taskInactive", "Bu görev pasif. Çalıştırmak için durumu Aktif yapın."),
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        _config ??= App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        var serversVm = App.ServiceProvider.GetRequiredService<ServersViewModel>();

        if (string.Equals(task.TaskKind, "FolderSync", StringComparison.OrdinalIgnoreCase))
        {
            // A manual run of a folder-sync task needs the stored job Id; unlike the edit form,
            // there is no fallback to matching by name.
            var jobId = task.FolderSyncJobId?.Trim();
            if (string.IsNullOrEmpty(jobId))
            {
                LocalizedMessageBox.Show(
                    _uiLanguageService.T("scheduler.msg.syncJobIdMissing", "Eşitleme görev kimliği eksik."),
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var job = _config.FolderSyncJobs?.FirstOrDefault(j =>
                string.Equals(j.Id, jobId, StringComparison.OrdinalIgnoreCase));
            if (job == null)
            {
                LocalizedMessageBox.Show(
                    string.Format(
                        _uiLanguageService.T("scheduler.msg.syncJobNotFound", "Yapılandırmada bu eşitleme görevi bulunamadı (kimlik: {0})."),
                        jobId),
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The task Id is passed along so the run can be linked to this scheduled task.
            await serversVm.RunFolderSyncJobAsync(job, null, default, task.Id);
            return;
        }

        // Servers are matched by trimmed name, ignoring case.
        var server = _config.Servers?.FirstOrDefault(s =>
            string.Equals(s.Name?.Trim(), task.SetName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (server == null)
        {
            LocalizedMessageBox.Show(
                string.Format(
                    _uiLanguageService.T("scheduler.msg.serverNotFound", "Yapılandırmada «{0}» adlı yedekleme sunucusu bulunamadı."),
                    task.SetName),
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        await serversVm.RunBackupForServerAsync(server, task.ForceSqlFull, false, true, task.Id, true);
    }

    private void DgTasks_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks on any button inside the grid, such as the run button, are left to that button.
        if (IsUnderButtonBase(e.OriginalSource as DependencyObject))
            return;

        DependencyObject? cur = e.OriginalSource as DependencyObject;
        while (cur != null && cur is not DataGridRow)
            cur = VisualTreeHelper.GetParent(cur);

        if (cur is not DataGridRow { Item: SchedulerTask row })
            return;

        // For folder-sync rows a message appears only when the probe finds a match and its second
        // flag is false; otherwise the click does nothing.
        if (string.Equals(row.TaskKind, "FolderSync", StringComparison.OrdinalIgnoreCase))
        {
            if (HeadlessControlCenterProbe.TryFindRunningForSchedulerTask(
                    row.Id,
                    out var serviceSyncPid,
                    out var serviceSession0) && !serviceSession0)
            {
                var dirSync = ClientLogPath.GetLogDirectory();
                LocalizedMessageBox.Show(
                    string.Format(
                        _uiLanguageService.T(
                            "scheduler.row.headlessRunningFolder",
                            "Bu eşitleme görevi için headless Control Center çalışıyor (PID: {0}). İlerleme penceresi ayrı işlemde olabilir.\n\nGünlükler: {1}\\ManualBackups"),
                        serviceSyncPid,
                        dirSync),
                    _uiLanguageService.T("scheduler.row.progressTitle", "Yedek ilerlemesi"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }

        var serversVmServer = App.ServiceProvider.GetRequiredService<ServersViewModel>();
        // A progress window for this set already open in this session is brought forward and
        // nothing else happens.
        if (serversVmServer.TryActivateBackupProgressWindowIfMatches(row.SetName))
            return;

        var dir = ClientLogPath.GetLogDirectory();
        // Otherwise the probe looks for a separate process started for this task Id, and failing
        // that an explanation of delayed runs is shown.
        if (HeadlessControlCenterProbe.TryFindRunningForSchedulerTask(
                row.Id,
                out var servicePid,
                out _))
        {
            LocalizedMessageBox.Show(
                string.Format(
                    _uiLanguageService.T(
                        "scheduler.row.headlessRunning",
                        "Bu görev kimliğiyle eşleşen bir JalriDex Control Center süreci çalışıyor (PID: {0}). Windows Servisi veya zamanlayıcı bunu çoğu kurulumda masaüstü oturumunuzdan ayrı başlatır; gördüğünüz «siyah» ilerleme penceresi o işlemde olabilir ve buradan öne getirilemez.\n\nBu kullanıcı için oturum günlükleri: {1}\\ManualBackups"),
                    servicePid,
                    dir),
                _uiLanguageService.T("scheduler.row.progressTitle", "Yedek ilerlemesi"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        LocalizedMessageBox.Show(
            string.Format(
                _uiLanguageService.T(
                    "scheduler.row.noActiveBackup",
                    "Bu Control Center oturumunda bu satır için açık bir yedek penceresi yok; bu görev kimliğiyle çalışan headless Control Center da görünmüyor.\n\n«Sonraki çalıştırma» yanındaki «gecikmiş», planlanan tetik diliminin geride kaldığı ve tablodaki son koşu saatine göre sıradaki planlı zamanın artık geçmişte olduğu anlamına gelir. Yeni bir koşu bitip kayda yazılmadıysa bu normal olabilir; Görev Yöneticisi’nde süreç görmemeniz şart değildir (servis tetiklemedi, mutex bekliyor, süreç çok hızlı bitti vb.).\n\nİnceleme: zamanlayıcı / servis günlükleri ve {0} (ManualBackups alt klasörü)."),
                dir),
            _uiLanguageService.T("scheduler.row.progressTitle", "Yedek ilerlemesi"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns true when the node or any visual parent is a ButtonBase.
    /// </summary>
    private static bool IsUnderButtonBase(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is ButtonBase)
                return true;
            node = VisualTreeHelper.GetParent(node);
        }

        return false;
    }

    private List<SchedulerTask> BuildTasksForCurrentForm(ServerConnection? selectedServer, FolderSyncJobConfig? folderSyncJob)
    {
        // Precedence: the interval checkbox wins over any template, then Local6h, then SqlMirror
        // for servers, and otherwise one task is built from the frequency radios.
        var isFolderSync = folderSyncJob != null;
        // A missing template item or tag counts as Auto.
        var requestedTag =
            (CmbTaskTemplate.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Auto";
        var template = isFolderSync
            ? ResolveTemplateForFolderSync(requestedTag)
            : ResolveTemplate(requestedTag, selectedServer!);

        var targetServer = isFolderSync
            ? ResolveFolderSyncTargetEndpointSummary(folderSyncJob!)
            : selectedServer!.TargetEndpointSummary;
        var setName = isFolderSync ? folderSyncJob!.Name : selectedServer!.Name;
        var description = TxtDescription.Text.Trim();

        // Dakika bazlı tekrar (ör. 20): Windows Görev Zamanlayıcı /SC MINUTE /MO n
        if (ChkRepeatInterval?.IsChecked == true
            && int.TryParse(TxtIntervalMinutes?.Text?.Trim(), out var mins) && mins > 0)
        {
            // Minutes are clamped to 1–1439. Example: 2000 becomes 1439, while 0 or non-numeric
            // text fails the check above and falls through to the template path.
            mins = Math.Clamp(mins, 1, 1439);
            return new List<SchedulerTask>
            {
                new SchedulerTask
                {
                    TaskKind = isFolderSync ? "FolderSync" : "ServerBackup",
                    FolderSyncJobId = isFolderSync ? folderSyncJob!.Id : null,
                    SetName = setName,
                    Frequency = $"{mins} Dakikada Bir",
                    Days = "Her gün",
                    Time = WindowsTaskSchedulerBridge.NormalizeTimeOrDefault(TxtTime.Text, "00:00"),
                    TargetServer = targetServer,
                    Status = "Aktif",
                    Description = string.IsNullOrWhiteSpace(description)
                        ? $"Her {mins} dk"
                        : description,
                    TriggerType = "Interval",
                    IntervalMinutes = mins,
                    TemplateTag = "ManualInterval"
                }
            };
        }

        // Yerel yedekler: 6 saat aralıklarla 4 görev
        if (template == "Local6h")
        {
            // Builds four daily tasks, one per time. Example: an empty description gives "(06:00)"
            // after trimming.
            return new[] { "00:00", "06:00", "12:00", "18:00" }
                .Select(time => new SchedulerTask
                {
                    TaskKind = isFolderSync ? "FolderSync" : "ServerBackup",
                    FolderSyncJobId = isFolderSync ? folderSyncJob!.Id : null,
                    SetName = setName,
                    Frequency = "Günlük",
                    Days = "Her gün",
                    Time = time,
                    TargetServer = targetServer,
                    Status = "Aktif",
                    Description = $"{description} ({time})".Trim(),
                    TriggerType = "Daily",
                    TemplateTag = "Local6h"
                })
                .ToList();
        }

        // Builds a 20-minute interval task plus a Sunday 01:00 task with ForceSqlFull set; folder
        // sync never reaches this branch because its template is resolved to DailyBusiness first.
        if (template == "SqlMirror" && !isFolderSync)
        {
            return new List<SchedulerTask>
            {
                new SchedulerTask
                {
                    TaskKind = "ServerBackup",
                    SetName = setName,
                    Frequency = "20 Dakikada Bir",
                    Days = "Her gün",
                    Time = WindowsTaskSchedulerBridge.NormalizeTimeOrDefault(TxtTime.Text, "00:20"),
                    TargetServer = targetServer,
                    Status = "Aktif",
                    Description = string.IsNullOrWhiteSpace(description) ? "SQL Mirror 20 dk" : description,
                    TriggerType = "Interval",
                    IntervalMinutes = 20,
                    TemplateTag = "SqlMirror"
                },
                new SchedulerTask
                {
                    TaskKind = "ServerBackup",
                    SetName = setName,
                    Frequency = "Haftalık",
                    Days = "Paz",
                    Time = "01:00",
                    TargetServer = targetServer,
                    Status = "Aktif",
                    Description = "SQL Mirror haftalık full",
                    TriggerType = "Weekly",
                    ForceSqlFull = true,
                    TemplateTag = "SqlMirror"
                }
            };
        }

        // Maps the radios to the stored frequency text and trigger type; the template tag is
        // stored so editing can reselect it.
        var frequency = RbDaily.IsChecked == true ? "Günlük" : RbWeekly.IsChecked == true ? "Haftalık" : "Aylık";
        var triggerType = RbWeekly.IsChecked == true ? "Weekly" : RbMonthly.IsChecked == true ? "Monthly" : "Daily";
        return new List<SchedulerTask>
        {
            new SchedulerTask
            {
                TaskKind = isFolderSync ? "FolderSync" : "ServerBackup",
                FolderSyncJobId = isFolderSync ? folderSyncJob!.Id : null,
                SetName = setName,
                Frequency = frequency,
                Days = GetSelectedDays(frequency),
                Time = WindowsTaskSchedulerBridge.NormalizeTimeOrDefault(TxtTime.Text, "02:00"),
                TargetServer = targetServer,
                Status = "Aktif",
                Description = description,
                TriggerType = triggerType,
                TemplateTag = template
            }
        };
    }

    /// <summary>Klasör eşitlemede «Auto» ve SQL Mirror şablonları iş saatleri sonrası günlük şablona çevrilir.</summary>
    private static string ResolveTemplateForFolderSync(string requestedTag)
    {
        // Folder sync has no server-based suggestion or SQL mirror, so both Auto and SqlMirror
        // become DailyBusiness.
        if (string.Equals(requestedTag, "SqlMirror", StringComparison.OrdinalIgnoreCase))
            return "DailyBusiness";
        if (string.Equals(requestedTag, "Auto", StringComparison.OrdinalIgnoreCase))
            return "DailyBusiness";
        return requestedTag;
    }

    /// <summary>Şablon seçimi SQL yedek profillerine yazılır — yoksa zamanlanmış SQL setler hep varsayılan (gece full/differ) ile kalıyordu.</summary>
    private void ApplyTemplateSqlPolicy(string template, ServerConnection server)
    {
        // Only SQL profiles whose names the server lists are changed; a server without such names
        // changes nothing.
        if (_config?.SqlBackups == null || server.SqlBackupNames == null || server.SqlBackupNames.Count == 0)
            return;

        var names = new HashSet<string>(server.SqlBackupNames, StringComparer.OrdinalIgnoreCase);
        foreach (var profile in _config.SqlBackups.Where(x => names.Contains(x.Name)))
        {
            // SqlMirror sets a full backup every 168 hours (one week) plus a differential every 20
            // minutes.
            if (template == "SqlMirror")
            {
                profile.UseFullAndDifferential = true;
                profile.FullBackupIntervalHours = 168;
                profile.DifferentialBackupIntervalHours = 0;
                profile.DifferentialBackupIntervalMinutes = 20;
                continue;
            }

            // SqlNightly switches to full-only backups every 24 hours.
            if (template == "SqlNightly")
            {
                profile.UseFullAndDifferential = false;
                profile.FullBackupIntervalHours = 24;
                profile.DifferentialBackupIntervalMinutes = 0;
                continue;
            }
        }

        // The configuration is written even when the template changed no profile.
        PersistClientConfiguration();
    }

    private string GetSelectedDays(string frequency)
    {
        // Writes the same abbreviations that ApplyWeeklyDayCheckboxesFromDays reads. A weekly task
        // with no day checked stores the "Seçilmedi" placeholder.
        if (frequency == "Günlük") return "Her gün";
        if (frequency == "Haftalık")
        {
            var days = new List<string>();
            if (ChkMon.IsChecked == true) days.Add("Pzt");
            if (ChkTue.IsChecked == true) days.Add("Sal");
            if (ChkWed.IsChecked == true) days.Add("Çar");
            if (ChkThu.IsChecked == true) days.Add("Per");
            if (ChkFri.IsChecked == true) days.Add("Cum");
            if (ChkSat.IsChecked == true) days.Add("Cmt");
            if (ChkSun.IsChecked == true) days.Add("Paz");
            return days.Count > 0 ? string.Join(", ", days) : "Seçilmedi";
        }
        if (ChkLastDay.IsChecked == true) return "Son gün";
        // Monthly without the last-day option stores the selected day, using 1 when nothing is
        // selected.
        return $"Ayın {CmbMonthDay.SelectedItem ?? 1}. günü";
    }

    private bool SaveTasks()
    {
        var saved = true;
        try
        {
            // Writing is refused while the initial load failed, through the same error path as a
            // write failure.
            if (_tasksLoadFailed)
                throw new IOException(_uiLanguageService.T("scheduler.msg.tasksNotLoaded",
                    "Görev dosyası okunamadığı için kayıt yapılmadı."));
            var dir = Path.GetDirectoryName(ConfigPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
            // The in-memory list is the source of truth. The file is fully overwritten, then
            // mirrored to a second location. Write failures are reported to the user, and the
            // grid can still show tasks that were not saved.
            var json = JsonSerializer.Serialize(_tasks.ToList(), SchedulerTasksJsonOptions.ForFile);
            File.WriteAllText(ConfigPath, json);
            ClientPathsLayout.TryMirrorSchedulerTasksJson(json);
        }
        catch (Exception ex)
        {
            saved = false;
            LocalizedMessageBox.Show(
                string.Format(_uiLanguageService.T("scheduler.msg.saveFailed", "Görevler kaydedilemedi: {0}"), ex.Message),
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        // The plan column is recomputed whether or not the write succeeded.
        RefreshSqlNextPlanColumnTexts();
        return saved;
    }

    /// <summary>«Planlanan SQL yedek» sütun metinlerini görev listesi üzerinden yeniden hesaplar.</summary>
    private void RefreshSqlNextPlanColumnTexts()
    {
        // Any failure is ignored so saving and loading are not stopped by the plan column.
        try
        {
            _config ??= App.ServiceProvider.GetRequiredService<ClientConfiguration>();
            // The column text is built in Turkish when the language code starts with "tr", and in
            // the other language otherwise.
            var tr = _uiLanguageService.CurrentLanguageCode.StartsWith("tr", StringComparison.OrdinalIgnoreCase);
            SchedulerSqlNextBackupPlanColumn.RefreshAll(_tasks, _config, tr);
        }
        catch
        {
            /* tolerans */
        }
    }

    private void PersistClientConfiguration()
    {
        // Writes the whole configuration with indentation and mirrors it; exceptions are
        // swallowed, so callers get no signal of failure.
        try
        {
            if (_config == null)
                return;
            var path = AbClientPaths.ClientConfigPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            ClientPathsLayout.TryMirrorClientConfigJson(json);
        }
        catch { }
    }

    /// <summary>Geçmişte kayıtlı işler + istatistik kolon uyumluluğu.</summary>
    private static void NormalizeSchedulerTask(SchedulerTask t)
        => SchedulerTaskNormalizer.Normalize(t);

    /// <summary>Eşitleme görevinin hedef sunucusu için uç nokta özetini döndürür; sunucu bulunmazsa kayıtlı adı kullanır.</summary>
    private string ResolveFolderSyncTargetEndpointSummary(FolderSyncJobConfig job)
    {
        // Returns the endpoint summary of the server named by the job; if no server matches, the
        // trimmed stored name is returned, or empty.
        _config ??= App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        var row = _config.Servers?.FirstOrDefault(s =>
            string.Equals(s.Name, job.TargetServerName, StringComparison.OrdinalIgnoreCase));
        return row?.TargetEndpointSummary ?? (job.TargetServerName?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Görevlerin hedef sunucu etiketini güncel yapılandırmadaki sunucu ve eşitleme kayıtlarıyla hizalar;
    /// başka süreçlerin yazdığı görev dosyası yüklendiğinde de grid doğru kalır.
    /// </summary>
    private void AlignSchedulerTaskTargetEndpointsFromConfig()
    {
        // Sync tasks match their job by Id, then by set name; server tasks, including those with
        // no kind, match a server by name. Tasks of any other kind are left alone.
        if (_config?.Servers == null || _config.Servers.Count == 0 || _tasks.Count == 0)
            return;

        foreach (var t in _tasks)
        {
            if (string.Equals(t.TaskKind, "FolderSync", StringComparison.OrdinalIgnoreCase))
            {
                FolderSyncJobConfig? job = null;
                if (!string.IsNullOrWhiteSpace(t.FolderSyncJobId))
                {
                    job = _config.FolderSyncJobs?.FirstOrDefault(j =>
                        string.Equals(j.Id, t.FolderSyncJobId, StringComparison.OrdinalIgnoreCase));
                }

                job ??= _config.FolderSyncJobs?.FirstOrDefault(j =>
                    string.Equals(j.Name, t.SetName, StringComparison.OrdinalIgnoreCase));

                if (job == null)
                    continue;
                var expected = ResolveFolderSyncTargetEndpointSummary(job);
                // The comparison is ordinal, so a difference only in case is also updated; an
                // empty expected value never overwrites the stored one.
                if (!string.IsNullOrWhiteSpace(expected)
                    && !string.Equals(t.TargetServer, expected, StringComparison.Ordinal))
                    t.TargetServer = expected;
            }
            else if (string.IsNullOrWhiteSpace(t.TaskKind)
                     || string.Equals(t.TaskKind, "ServerBackup", StringComparison.OrdinalIgnoreCase))
            {
                var srv = _config.Servers.FirstOrDefault(s =>
                    string.Equals(s.Name, t.SetName, StringComparison.OrdinalIgnoreCase));
                if (srv == null)
                    continue;
                var expected = srv.TargetEndpointSummary;
                if (!string.IsNullOrWhiteSpace(expected)
                    && !string.Equals(t.TargetServer, expected, StringComparison.Ordinal))
                    t.TargetServer = expected;
            }
        }
    }

    private void LoadTasks()
    {
        try
        {
            // A missing file leaves the list empty. A read failure is reported and blocks saving
            // until a reload succeeds, so the page still opens.
            if (!File.Exists(ConfigPath))
                return;
            var json = File.ReadAllText(ConfigPath);
            var loaded = JsonSerializer.Deserialize<List<SchedulerTask>>(json, SchedulerTasksJsonOptions.ForFile);
            if (loaded == null)
                return;
            foreach (var t in loaded)
            {
                // Each record is normalized before it enters the bound collection.
                NormalizeSchedulerTask(t);
                _tasks.Add(t);
            }

            // Run state from the sidecar is applied after all tasks are added, and endpoints are
            // aligned with the current configuration.
            SchedulerRunStateSidecar.ApplyToTasks(_tasks);
            AlignSchedulerTaskTargetEndpointsFromConfig();
            RefreshSqlNextPlanColumnTexts();
        }
        catch (Exception ex)
        {
            _tasksLoadFailed = true;
            LocalizedMessageBox.Show(
                string.Format(_uiLanguageService.T("scheduler.msg.loadFailed", "Görev dosyası okunamadı: {0}"), ex.Message),
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>Zamanlayıcı arka planda görevi çalıştırınca grid durumunu güncellemek için görev dosyasını yeniden yükler.</summary>
    private void ReloadTasksFromDisk()
    {
        try
        {
            // Reads from the path chosen for reading, which may differ from the save path.
            var path = ClientPathsLayout.ResolveSchedulerTasksPathForReading();
            if (!File.Exists(path))
                return;
            var json = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<List<SchedulerTask>>(json, SchedulerTasksJsonOptions.ForFile);
            if (loaded == null)
                return;
            // Everything is parsed and normalized before the grid is touched, so a read or parse
            // failure leaves the current list as it is.
            foreach (var t in loaded)
                NormalizeSchedulerTask(t);

            // The selection and the edited task are remembered by Id, because the reloaded objects
            // replace the old ones.
            var selectedId = (DgTasks.SelectedItem as SchedulerTask)?.Id;
            var editingTaskId = _taskBeingEdited?.Id;

            _tasks.Clear();
            foreach (var t in loaded)
                _tasks.Add(t);
            // A successful reload allows saving again after a failed initial load.
            _tasksLoadFailed = false;
            SchedulerRunStateSidecar.ApplyToTasks(_tasks);
            AlignSchedulerTaskTargetEndpointsFromConfig();
            RefreshSqlNextPlanColumnTexts();

            // The task being edited is pointed at the reloaded object with the same Id; if that
            // task is gone, the old reference stays.
            if (editingTaskId is { } editId)
            {
                var stillListed = _tasks.FirstOrDefault(x => x.Id == editId);
                if (stillListed != null)
                    _taskBeingEdited = stillListed;
            }

            if (selectedId is { } sid)
            {
                var pick = _tasks.FirstOrDefault(x => x.Id == sid);
                if (pick != null)
                    DgTasks.SelectedItem = pick;
            }

            DgTasks.Items.Refresh();
        }
        catch { }
    }

    private void BtnApplyTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Unlike automatic filling, the explicit apply button warns when no server is selected.
        if (CmbBackupServer.SelectedItem is not ServerConnection selectedServer)
        {
            LocalizedMessageBox.Show("Önce bir yedekleme sunucusu seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedTag = (CmbTaskTemplate.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Auto";
        var resolvedTemplate = ResolveTemplate(selectedTag, selectedServer);
        ApplyTemplateToForm(resolvedTemplate);

        TxtSelectedTemplate.Text = string.Format(
            _uiLanguageService.T("scheduler.selectedTemplate", "Seçili şablon: {0}"),
            GetTemplateDisplayName(resolvedTemplate));
        TxtTemplateHint.Text = string.Format(
            _uiLanguageService.T("scheduler.msg.templateApplied", "✅ Şablon uygulandı: {0}"),
            GetTemplateDisplayName(resolvedTemplate));
    }

    /// <summary>Şablon değişince seçili sunucuya göre form alanlarını doldurur.</summary>
    private void CmbTaskTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTemplateEvents)
            return;
        TryApplySelectedTemplateToForm();
    }

    /// <summary>
    /// Fills the form only when a configuration, a server and a template item all exist; otherwise
    /// it returns silently.
    /// </summary>
    private void TryApplySelectedTemplateToForm()
    {
        if (_config == null)
            return;

        if (CmbBackupServer.SelectedItem is not ServerConnection selectedServer)
            return;

        if (CmbTaskTemplate.SelectedItem is not ComboBoxItem item)
            return;

        var selectedTag = item.Tag?.ToString()?.Trim();
        // An item without a tag counts as Auto.
        if (string.IsNullOrWhiteSpace(selectedTag))
            selectedTag = "Auto";
        var resolvedTemplate = ResolveTemplate(selectedTag, selectedServer);

        _suppressTemplateEvents = true;
        try
        {
            ApplyTemplateToForm(resolvedTemplate);
            if (TxtSelectedTemplate != null)
            {
                TxtSelectedTemplate.Text = string.Format(
                    _uiLanguageService.T("scheduler.selectedTemplate", "Seçili şablon: {0}"),
                    GetTemplateDisplayName(resolvedTemplate));
            }
        }
        finally
        {
            _suppressTemplateEvents = false;
        }
    }

    private string ResolveTemplate(string requestedTag, ServerConnection server)
    {
        // An explicit tag is returned as it is; only Auto is decided from the server.
        if (!string.Equals(requestedTag, "Auto", StringComparison.OrdinalIgnoreCase))
            return requestedTag;

        // Auto decision: a SqlMirror destination or any selected SQL profile with the mirror flag
        // gives SqlMirror; other SQL selections give SqlNightly; a local-disk destination gives
        // Local6h; anything else gives SqlNightly.
        var hasSqlSelections = server.SqlBackupNames != null && server.SqlBackupNames.Count > 0;
        var usesMirrorProfile = server.BackupDestination == BackupDestinationType.SqlMirror;
        if (!usesMirrorProfile && hasSqlSelections && _config?.SqlBackups != null)
        {
            var sqlNames = server.SqlBackupNames ?? new List<string>();
            usesMirrorProfile = _config.SqlBackups
                .Where(x => sqlNames.Contains(x.Name, StringComparer.OrdinalIgnoreCase))
                .Any(x => x.UseSqlMirrorProfile);
        }

        if (usesMirrorProfile)
            return "SqlMirror";

        if (hasSqlSelections)
            return "SqlNightly";

        if (server.BackupDestination == BackupDestinationType.LocalDisk)
            return "Local6h";

        return "SqlNightly";
    }

    private void ApplyTemplateToForm(string template)
    {
        // The form is reset to daily and the day panels refreshed before each template sets its
        // own values.
        RbDaily.IsChecked = true;
        Frequency_Changed(this, new RoutedEventArgs());

        // The repeat checkbox is not changed here, so if it stays checked BuildTasksForCurrentForm
        // builds an interval task whatever the template.
        switch (template)
        {
            case "Local6h":
                RbDaily.IsChecked = true;
                TxtTime.Text = "00:00";
                TxtDescription.Text = _uiLanguageService.T(
                    "scheduler.template.desc.local6h",
                    "Öneri: Yerel/değişen dosya yedekleri için 6 saatte bir.");
                TxtTemplateHint.Text = _uiLanguageService.T(
                    "scheduler.template.hint.local6h",
                    "Şablon uygulanıp görev eklendiğinde 00:00/06:00/12:00/18:00 olarak 4 görev otomatik oluşturulur.");
                break;

            case "SqlMirror":
                RbDaily.IsChecked = true;
                TxtTime.Text = "00:20";
                TxtDescription.Text = _uiLanguageService.T(
                    "scheduler.template.desc.sqlMirror",
                    "Öneri: SQL Mirror için 20 dakikada bir + haftalık 01:00 full.");
                TxtTemplateHint.Text = _uiLanguageService.T(
                    "scheduler.template.hint.sqlMirror",
                    "Şablon uygulanıp görev eklendiğinde 20 dk aralıklı görev + Pazar 01:00 force-full görevi otomatik oluşturulur.");
                break;

            case "DailyBusiness":
                RbDaily.IsChecked = true;
                TxtTime.Text = "23:00";
                TxtDescription.Text = _uiLanguageService.T(
                    "scheduler.template.desc.dailyBusiness",
                    "Öneri: İş saatleri sonrasında her gün 23:00 çalıştırın.");
                TxtTemplateHint.Text = _uiLanguageService.T(
                    "scheduler.template.hint.dailyBusiness",
                    "Görevi Ekle dediğinizde tek günlük görev oluşturulur.");
                break;

            case "WeeklyArchive":
                // The weekly archive checks only Sunday and clears every other day.
                RbWeekly.IsChecked = true;
                ChkMon.IsChecked = false;
                ChkTue.IsChecked = false;
                ChkWed.IsChecked = false;
                ChkThu.IsChecked = false;
                ChkFri.IsChecked = false;
                ChkSat.IsChecked = false;
                ChkSun.IsChecked = true;
                TxtTime.Text = "03:00";
                TxtDescription.Text = _uiLanguageService.T(
                    "scheduler.template.desc.weeklyArchive",
                    "Öneri: Haftalık arşiv yedeği (Pazar 03:00).");
                TxtTemplateHint.Text = _uiLanguageService.T(
                    "scheduler.template.hint.weeklyArchive",
                    "Görevi Ekle dediğinizde haftalık tek görev oluşturulur.");
                break;

            // Any tag without its own case, SqlNightly included, gets the 01:00 daily defaults.
            default: // SqlNightly veya istenilen diğer
                RbDaily.IsChecked = true;
                TxtTime.Text = "01:00";
                TxtDescription.Text = _uiLanguageService.T(
                    "scheduler.template.desc.sqlNightly",
                    "Öneri: SQL içeren setlerde her gün 01:00 (gece) çalıştırın.");
                TxtTemplateHint.Text = _uiLanguageService.T(
                    "scheduler.template.hint.sqlNightly",
                    "Gece penceresi disk ve kullanıcı etkisini azaltır. Gerekirse ek diferansiyel görevler ekleyin.");
                break;
        }

        // Runs again so the day panels match the radio the template chose.
        Frequency_Changed(this, new RoutedEventArgs());
    }

    private string GetTemplateDisplayName(string template)
    {
        // Tags without their own name, Auto included, show the automatic-suggestion text.
        return template switch
        {
            "Local6h" => _uiLanguageService.T("scheduler.template.name.local6h", "Yerel dosya/değişen yedek: 6 saatte bir"),
            "SqlMirror" => _uiLanguageService.T("scheduler.template.name.sqlMirror", "SQL Mirror: 20 dk + haftalık full"),
            "SqlNightly" => _uiLanguageService.T("scheduler.template.name.sqlNightly", "SQL içeren set: her gün 01:00"),
            "DailyBusiness" => _uiLanguageService.T("scheduler.template.name.dailyBusiness", "İş saatleri sonrası: her gün 23:00"),
            "WeeklyArchive" => _uiLanguageService.T("scheduler.template.name.weeklyArchive", "Arşivleme: haftalık Pazar 03:00"),
            _ => _uiLanguageService.T("scheduler.template.name.auto", "Sunucuya göre otomatik öneri")
        };
    }
}
