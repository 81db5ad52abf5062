/*
 * Hosts the main dashboard window. It binds a DashboardViewModel that chooses the current page,
 * and keeps the window title, slogan and navigation radio buttons in step with language, branding
 * and page changes. Event wiring and the first navigation to "Dashboard" happen in the
 * constructor, or, when App.DeferDashboardNavigationForProvisionedStartup is set, in an idle
 * callback after Loaded. Once loaded, background work refreshes branding, starts the inbound
 * coordinator service and validates the licence, which may start a recheck timer. Logout and
 * licence paths show the next window and set _isLogoutClose before closing so OnClosed does not
 * shut the application down.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BackupClient.Core.Services;
using BackupClient.Security;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using BackupClient.UI.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views;

/// <summary>
/// Dashboard ana penceresi - Tüm sayfaları burada barındırır
/// </summary>
public partial class DashboardView : Window
{
    /// <summary>
    /// Set once in the constructor; supplies CurrentPage, ActiveMenuTag, NavigateCommand and the
    /// LogoutRequested event this window reacts to.
    /// </summary>
    private readonly DashboardViewModel _viewModel;
    /// <summary>
    /// Source of translated strings through T(key, fallback); its LanguageChanged event is
    /// subscribed in the constructor or the deferred Loaded path and removed in OnClosed.
    /// </summary>
    private readonly UiLanguageService _uiLanguageService;
    /// <summary>
    /// Periodic licence revalidation timer; null until StartLicenseRecheckTimer runs, and stopped
    /// on closing and on each forced logout.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _licenseRecheckTimer;
    /// <summary>
    /// Set by the logout paths (user logout, forced move to login or licence registration) so that
    /// OnClosed does not shut the whole application down while the next window is being shown.
    /// </summary>
    private bool _isLogoutClose;

    /// <summary>
    /// Dashboard Yardım düğmesi: geçerli sayfanın yardım videosunu açar; SQL sayfalarında "sql" konusu kullanılır.
    /// </summary>
    private void OpenSectionHelp_Click(object sender, RoutedEventArgs e)
    {
        // The help topic is the active menu tag, except that the three SQL pages share the "sql"
        // topic whichever tag brought them up.
        UserControl page = _viewModel.CurrentPage;
        bool isSqlPage =
            page is SqlDatabaseActivityPage
            || page is SqlBackupPage
            || page is SqlMirrorReportsPage;

        HelpVideoWindow win = new(
            isSqlPage ? "sql" : _viewModel.ActiveMenuTag,
            _uiLanguageService)
        {
            Owner = this
        };

        // Shown modally with this window as owner, so the dashboard is blocked until the video
        // window closes.
        win.ShowDialog();
    }

    /// <summary>
    /// Parameterless entry point; resolves the view model from the application service provider and
    /// delegates to the main constructor.
    /// </summary>
    public DashboardView() : this(App.ServiceProvider.GetRequiredService<DashboardViewModel>())
    {
    }

    public DashboardView(DashboardViewModel viewModel)
    {
        Log.Information("DashboardView.Constructor.Start");
        try
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            // In deferred provisioned startup only the language service is resolved here; all
            // subscriptions and the first navigation move to DashboardView_Loaded, which runs them
            // at ApplicationIdle priority.
            if (App.DeferDashboardNavigationForProvisionedStartup)
            {
                _uiLanguageService = App.ServiceProvider.GetRequiredService<UiLanguageService>();
                Loaded += DashboardView_Loaded;
                return;
            }

            _uiLanguageService = App.ServiceProvider.GetRequiredService<UiLanguageService>();
            _uiLanguageService.LanguageChanged += OnDashboardLanguageChanged;
            try
            {
                BrandingService branding = App.ServiceProvider.GetRequiredService<BrandingService>();
                // The handler goes through Dispatcher.Invoke so it works whichever thread raises
                // BrandingChanged; exceptions are swallowed so a branding event cannot break the
                // window.
                branding.BrandingChanged += (_, _) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            branding.ApplyToWindow(this);
                            ApplyBrandSlogan();
                            UpdateVersionDisplay();
                        }
                        catch
                        {
                            /* ignore */
                        }
                    });
                };
            }
            catch
            {
                /* DI branding henüz hazır olmayabilir */
            }

            // Texts are applied once right away so the slogan and title are filled before any
            // branding or language event arrives.
            ApplyBrandSlogan();
            UpdateVersionDisplay();

            _viewModel.LogoutRequested += OnLogoutRequested;

            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;

            // Closing asks for exit confirmation and unsaved changes; the logout paths unsubscribe
            // it before closing so those prompts are skipped.
            Closing += DashboardView_Closing;
            Loaded += DashboardView_Loaded;

            // If this navigation raises a CurrentPage change, the PropertyChanged handler
            // subscribed just above queues the slogan, title, localisation refresh and radio sync.
            _viewModel.NavigateCommand.Execute("Dashboard");
            // Runs after navigation and replaces the content of each navigation radio and the
            // logout button with an icon-and-label panel.
            ApplyDashboardNavigationTexts();
        }
        finally
        {
            Log.Information("DashboardView.Constructor.End");
        }
    }

    private void ViewModelOnPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A menu tag change only needs the radio buttons resynced, queued at Background priority
        // so it runs after dispatcher work of higher priority.
        if (e.PropertyName == nameof(DashboardViewModel.ActiveMenuTag))
        {
            Dispatcher.BeginInvoke(
                new Action(SyncNavigationRadiosFromActiveMenuTag),
                System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        // Properties other than ActiveMenuTag and CurrentPage are ignored.
        if (e.PropertyName != nameof(DashboardViewModel.CurrentPage))
        {
            return;
        }

        // A page change refreshes slogan, title and visual tree localisation, then syncs the
        // radios; queued at Background priority so layout of the new page can run first, with
        // errors ignored.
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                try
                {
                    ApplyBrandSlogan();
                    UpdateVersionDisplay();
                    _uiLanguageService.NotifyVisualTreeLocalizationRefresh();
                    SyncNavigationRadiosFromActiveMenuTag();
                }
                catch
                {
                    /* best effort */
                }
            }),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Gezinme düğmelerinden <see cref="DashboardViewModel.ActiveMenuTag"/> ile eşleşeni işaretler.
    /// </summary>
    private void SyncNavigationRadiosFromActiveMenuTag()
    {
        // Callable from any thread: off the UI thread it reposts itself to the dispatcher and
        // returns without doing anything now.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(SyncNavigationRadiosFromActiveMenuTag),
                System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        string tag = _viewModel.ActiveMenuTag;
        // The named radios are typed nullable here, and a null entry is skipped by the match
        // below.
        RadioButton?[] all =
        [
            NavRbDashboard, NavRbBackupSource, NavRbBackupTargets, NavRbScheduler, NavRbSync, NavRbRestore,
            NavRbFileShares, NavRbLinkedBackups, NavRbSettings, NavRbHelp
        ];

        RadioButton? target = null;
        foreach (RadioButton? rb in all)
        {
            // Tags compare case-insensitively, so menu tag "scheduler" still checks a radio whose
            // Tag is "Scheduler"; the first match wins.
            if (rb?.Tag is string t && string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))
            {
                target = rb;
                break;
            }
        }

        // A tag with no matching radio leaves the current check state unchanged.
        if (target == null)
        {
            return;
        }

        // The guard skips the write when the button is already checked.
        if (target.IsChecked != true)
        {
            target.IsChecked = true;
        }
    }

    private void OnDashboardLanguageChanged(object? sender, EventArgs e)
    {
        // Dispatcher.Invoke blocks the raising thread until the texts have been reapplied on the
        // UI thread.
        Dispatcher.Invoke(() =>
        {
            ApplyBrandSlogan();
            UpdateVersionDisplay();
            ApplyDashboardNavigationTexts();
        });
    }

    private void ApplyBrandSlogan()
    {
        // Passes the translated slogan, whose fallback contains a line break, to a helper that
        // fills both slogan text blocks.
        BrandSloganHelper.ApplyToTwoTextBlocks(
            TxtBrandSloganLine1,
            TxtBrandSloganLine2,
            _uiLanguageService.T("app.slogan", "Always Safe.\nAlways Ready."));
    }

    private void ApplyDashboardNavigationTexts()
    {
        // t is the language service's translator; the help button keys pass a null fallback.
        var t = _uiLanguageService.T;
        ToolTipService.SetToolTip(BtnSectionHelp, t("help.video.open", null));
        AutomationProperties.SetName(BtnSectionHelp, t("help.video.open", null));
        // The logout button goes through the same split as the radios but outside SetNav, since it
        // is a Button rather than a RadioButton.
        if (BtnNavLogout != null)
        {
            (string li, string lb) = SplitNavDisplay(t("nav.logout", "🚪  Çıkış Yap"), "🚪  Çıkış Yap");
            BtnNavLogout.Content = BuildColoredNavContent(li, lb);
        }
        // Each fallback keeps the "icon, two spaces, label" shape SplitNavDisplay expects, so an
        // untranslated key still renders an icon and a label.
        SetNav(NavRbDashboard, "nav.dashboard", "📊  Dashboard");
        SetNav(NavRbBackupSource, "nav.exp.backupSource", "🗂️  Yedekleme (Kaynak)");
        SetNav(NavRbBackupTargets, "nav.backupTargets", "🌐  Yedekleme (Hedefler)");
        SetNav(NavRbSync, "nav.sync", "🔁  Eşitleme");
        SetNav(NavRbRestore, "nav.restore", "🔄  Geri Yükleme");
        SetNav(NavRbFileShares, "nav.fileShares", "🔗  Dosya Paylaşımları");
        SetNav(NavRbLinkedBackups, "nav.linkedBackups", "🖥️  Bağlı Yedeklemeler");
        SetNav(NavRbScheduler, "nav.scheduler", "📅  Zamanlayıcı");
        SetNav(NavRbSettings, "nav.settings", "⚙️  Ayarlar");
        SetNav(NavRbHelp, "nav.help", "❓  Yardım");

        // Local helper: skips a null radio, resolves the key with its fallback, splits it and
        // replaces the radio content with a new panel on every call.
        void SetNav(RadioButton? rb, string key, string fallbackFull)
        {
            if (rb == null)
            {
                return;
            }

            (string icon, string label) = SplitNavDisplay(t(key, fallbackFull), fallbackFull);
            rb.Content = BuildColoredNavContent(icon, label);
        }
    }

    /// <summary>
    /// Çözülmüş metni "emoji + en az iki boşluk + etiket" biçiminde simge ve etiket olarak böler.
    /// </summary>
    private static (string Icon, string Label) SplitNavDisplay(string resolved, string fallbackFull)
    {
        // A blank translation falls back to the full default text.
        string full = string.IsNullOrWhiteSpace(resolved) ? fallbackFull : resolved;
        // Example: "📊  Dashboard" matches with icon "📊" and label "Dashboard"; text without a run
        // of two or more whitespace characters, such as "Dashboard", fails and yields an empty
        // icon with the trimmed text as label.
        Match m = s_navIconSplit.Match(full);
        if (!m.Success)
        {
            return ("", full.Trim());
        }

        return (m.Groups["icon"].Value.Trim(), m.Groups["label"].Value.Trim());
    }

    /// <summary>
    /// The lazy icon group stops at the first run of two or more whitespace characters, so later
    /// double spaces stay inside the label; both groups need at least one character.
    /// </summary>
    private static readonly Regex s_navIconSplit =
        new(
            @"^(?<icon>.+?)\s{2,}(?<label>.+)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Renkli emoji simgesini ve etiketi yatay bir <see cref="StackPanel"/> içinde oluşturur.
    /// </summary>
    private static UIElement BuildColoredNavContent(string icon, string label)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // An empty icon adds no emoji element, leaving only the label in the row.
        if (!string.IsNullOrEmpty(icon))
        {
            // Emoji.Wpf's TextBlock renders the icon in colour; the 8-unit right margin separates
            // it from the label.
            Emoji.Wpf.TextBlock em = new()
            {
                Text = icon,
                FontSize = 17,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
            };
            row.Children.Add(em);
        }

        // The label is a plain TextBlock, so it takes the font and foreground inherited from the
        // radio button.
        System.Windows.Controls.TextBlock txt = new()
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(txt);
        return row;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Handlers are removed so the view model and language service no longer call into this
        // closed window.
        _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        _viewModel.DetachLanguageEvents();
        _uiLanguageService.LanguageChanged -= OnDashboardLanguageChanged;
        base.OnClosed(e);
        // A plain close of the dashboard ends the application; the logout paths set _isLogoutClose
        // first so the newly shown window survives.
        if (!_isLogoutClose)
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch
            {
                /* ignore */
            }
        }
    }

    private void DashboardView_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribed at once so the body runs a single time even if Loaded fires again.
        Loaded -= DashboardView_Loaded;
        if (App.DeferDashboardNavigationForProvisionedStartup)
        {
            // Deferred startup: the wiring the constructor skipped runs at ApplicationIdle
            // priority, once the dispatcher has no pending input or rendering work.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(() =>
                {
                    try
                    {
                        Log.Information("DashboardView.DeferredShell.Start");
                        try
                        {
                            BrandingService branding = App.ServiceProvider.GetRequiredService<BrandingService>();
                            branding.BrandingChanged += (_, _) =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        branding.ApplyToWindow(this);
                                        ApplyBrandSlogan();
                                        UpdateVersionDisplay();
                                        ApplyDashboardNavigationTexts();
                                    }
                                    catch
                                    {
                                        /* ignore */
                                    }
                                });
                            };
                        }
                        catch
                        {
                            /* ignore */
                        }

                        // Same subscriptions as the normal constructor path, except that the
                        // BrandingChanged handler here also reapplies navigation texts.
                        _uiLanguageService.LanguageChanged += OnDashboardLanguageChanged;
                        _viewModel.LogoutRequested += OnLogoutRequested;
                        _viewModel.PropertyChanged += ViewModelOnPropertyChanged;
                        Closing += DashboardView_Closing;
                        Log.Information("DashboardView.DeferredNavigation.Start");
                        _viewModel.NavigateCommand.Execute("Dashboard");
                        ApplyDashboardNavigationTexts();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "DashboardView.DeferredNavigation failed");
                    }
                    finally
                    {
                        // Cleared even on failure, so later DashboardView instances take the
                        // normal constructor path.
                        App.DeferDashboardNavigationForProvisionedStartup = false;
                    }

                    // Runs whether deferred navigation succeeded or not, matching the non-deferred
                    // path below.
                    ApplyLoadedShellTextsAndBrandingUi();
                    RunDashboardIdleSideEffects();
                }));
            return;
        }

        ApplyLoadedShellTextsAndBrandingUi();
        RunDashboardIdleSideEffects();
    }

    /// <summary>Ana pencere yapılandırılmış metinlerini tekrar uygular (dil dosyası geç gelince).</summary>
    private void ApplyLoadedShellTextsAndBrandingUi()
    {
        // Each step is best effort; an exception stops the remaining steps but never reaches the
        // caller.
        try
        {
            ApplyBrandSlogan();
            UpdateVersionDisplay();
            ApplyDashboardNavigationTexts();
            _uiLanguageService.NotifyVisualTreeLocalizationRefresh();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Pencere yüklendikten sonraki arka plan işleri: branding tazeleme, koordinatör servisi ve ilk lisans kontrolü.
    /// </summary>
    private void RunDashboardIdleSideEffects()
    {
        // Fire-and-forget: the task is discarded, and RunBrandingRefreshAsync catches its own
        // errors.
        _ = RunBrandingRefreshAsync();
        try
        {
            // The inbound coordinator service is started from the UI thread; a failure to resolve
            // or start it is ignored.
            App.ServiceProvider.GetRequiredService<Services.ControlCenterCoordinatorInboundService>().EnsureStarted();
        }
        catch
        {
            /* ignore */
        }

        // Licence validation runs on the thread pool so the network call does not block the UI; an
        // exception escaping the check is only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await RunInitialLicenseCheckAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Dashboard initial license check (background) failed");
            }
        });
    }

    private async Task RunBrandingRefreshAsync()
    {
        try
        {
            // Server refresh and sealing run off the UI thread; sealing is attempted only when
            // branding is not already locked on disk.
            await Task.Run(async () =>
            {
                BrandingService branding = App.ServiceProvider.GetRequiredService<BrandingService>();
                await branding.RefreshFromServerBestEffortAsync().ConfigureAwait(false);
                if (!branding.IsBrandingLockedOnDisk())
                {
                    await branding.TrySealBrandingIfEligibleAsync(BrandingSealMode.SessionBrandingRefresh)
                        .ConfigureAwait(false);
                }
            }).ConfigureAwait(false);

            // After awaits with ConfigureAwait(false) this may run on a pool thread, so window
            // updates go through Dispatcher.InvokeAsync.
            BrandingService brandingUi = App.ServiceProvider.GetRequiredService<BrandingService>();
            await Dispatcher.InvokeAsync(() =>
            {
                brandingUi.ApplyToWindow(this);
                UpdateVersionDisplay();
            });
        }
        catch
        {
            /* best effort */
        }
    }

    private async Task RunInitialLicenseCheckAsync()
    {
        try
        {
            // Sealed offline mode flips the validation options, validating non-silently and
            // skipping local machine rebind, and no recheck timer is started afterwards.
            bool sealedOffline = BrandingService.IsProvisionedSealedInstallerOfflineMode();
            LicenseService ls = App.ServiceProvider.GetRequiredService<LicenseService>();
            LicenseValidationResponse initialLicense = await ls
                .ValidateLicenseAsync(silent: !sealedOffline, skipLocalMachineRebind: sealedOffline)
                .ConfigureAwait(false);

            // Invalid means not valid, no licence object, or a licence that is not active.
            if (!initialLicense.IsValid || initialLicense.License == null ||
                !initialLicense.License.IsActive())
            {
                // Fallback text used when the response carries no error message.
                string msg = string.IsNullOrWhiteSpace(initialLicense.ErrorMessage)
                    ? "Lisans geçersiz veya süresi dolmuş."
                    : initialLicense.ErrorMessage;
                // A failed online check keeps the dashboard if the local licence is still valid
                // and the response is no hard block; for example ErrorCode "TIMEOUT" with a valid
                // local licence only logs, while "LICENSE_EXPIRED" blocks.
                if (ls.IsLicenseValid() && !IsHardLicenseBlock(initialLicense))
                {
                    Log.Information(
                        "ControlCenter.License.KeepDashboard local license still active after online check");
                }
                else
                {
                    // The blocking dialog and the redirect to licence registration run on the UI
                    // thread.
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        await LicenseIssueDialog.ShowBlockedAsync(
                            this, ls, null, msg);
                        ForceLogoutToLicenseRegistration();
                    }).Task.ConfigureAwait(false);
                    return;
                }
            }

            // Periodic rechecks only outside sealed offline mode; the DispatcherTimer is created
            // on the UI thread through the dispatcher.
            if (!sealedOffline)
            {
                await Dispatcher.InvokeAsync(() => StartLicenseRecheckTimer()).Task.ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // An exception anywhere in the check, including service resolution, blocks the session
            // with the exception message and sends the user to licence registration.
            LicenseService ls = App.ServiceProvider.GetRequiredService<LicenseService>();
            await Dispatcher.InvokeAsync(async () =>
            {
                await LicenseIssueDialog.ShowBlockedAsync(
                    this, ls, null, ex.Message, "Lisans kontrolü başarısız");
                ForceLogoutToLicenseRegistration();
            }).Task.ConfigureAwait(false);
        }
    }

    private void StartLicenseRecheckTimer()
    {
        // Sealed offline installs never get a recheck timer.
        if (BrandingService.IsProvisionedSealedInstallerOfflineMode())
        {
            return;
        }

        // Stopping any previous timer before replacing it keeps two timers from ticking at once.
        _licenseRecheckTimer?.Stop();
        LicenseService licenseServiceRecheck = App.ServiceProvider.GetRequiredService<LicenseService>();
        // The interval is fixed when the timer starts: 5 minutes when IsNexusManaged is true,
        // otherwise 8 hours.
        _licenseRecheckTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = licenseServiceRecheck.IsNexusManaged
                ? TimeSpan.FromMinutes(5)
                : TimeSpan.FromHours(8)
        };
        _licenseRecheckTimer.Tick += async (_, _) =>
        {
            try
            {
                // Checked on every tick, so a switch to sealed offline mode stops validation
                // without stopping the timer.
                if (BrandingService.IsProvisionedSealedInstallerOfflineMode())
                {
                    return;
                }

                LicenseService ls = App.ServiceProvider.GetRequiredService<LicenseService>();
                // With throwOnNetworkOrInfrastructure set, any exception thrown lands in the
                // silent catch below, leaving the session open until the next tick.
                LicenseValidationResponse lic = await ls.ValidateLicenseAsync(
                    silent: true,
                    throwOnNetworkOrInfrastructure: true);
                if (!lic.IsValid || lic.License == null || !lic.License.IsActive())
                {
                    // Same soft-failure rule as the initial check: a valid local licence and no
                    // hard block keep the session.
                    if (ls.IsLicenseValid() && !IsHardLicenseBlock(lic))
                    {
                        return;
                    }

                    await LicenseIssueDialog.ShowBlockedAsync(
                        this,
                        ls,
                        null,
                        "Lisans süresi doldu veya lisans geçersiz. Oturum kapatılıyor.",
                        "Lisans geçersiz");
                    // The redirect stops this timer, so no further ticks follow.
                    await Dispatcher.InvokeAsync(ForceLogoutToLicenseRegistration);
                }
            }
            catch
            {
                /* Ağ hataları sessiz geçilir. */
            }
        };
        _licenseRecheckTimer.Start();
    }

    /// <summary>
    /// A hard block is an expired, revoked or suspended status, an expiry date already in the past
    /// (compared in UTC), or an error code containing EXPIRED, REVOKED, INACTIVE or SUSPENDED,
    /// matched case-insensitively anywhere in the code; a null error code counts as empty.
    /// </summary>
    private static bool IsHardLicenseBlock(LicenseValidationResponse lic)
    {
        // Licence fields are checked only when a licence object is present; the error code is
        // checked in every case.
        if (lic.License != null)
        {
            if (lic.License.Status is LicenseStatus.Expired or LicenseStatus.Revoked or LicenseStatus.Suspended)
            {
                return true;
            }

            // A missing ExpiryDate is not a hard block on its own.
            if (lic.License.ExpiryDate.HasValue && lic.License.ExpiryDate.Value < DateTime.UtcNow)
            {
                return true;
            }
        }

        // Example: ErrorCode "license_inactive" returns true, while a null code becomes "" and
        // returns false unless a licence check above already matched.
        string ec = lic.ErrorCode ?? "";
        return ec.Contains("EXPIRED", StringComparison.OrdinalIgnoreCase)
               || ec.Contains("REVOKED", StringComparison.OrdinalIgnoreCase)
               || ec.Contains("INACTIVE", StringComparison.OrdinalIgnoreCase)
               || ec.Contains("SUSPENDED", StringComparison.OrdinalIgnoreCase);
    }

    private void ForceLogoutToLogin()
    {
        try
        {
            _licenseRecheckTimer?.Stop();
            App.ServiceProvider.GetRequiredService<ClientAuthService>().Logout();
            LicenseService licMgmt = App.ServiceProvider.GetRequiredService<LicenseService>();
            // When IsNexusManaged is true the user goes to licence registration instead of the
            // login view.
            Window nextWin = licMgmt.IsNexusManaged
                ? App.ServiceProvider.GetRequiredService<LicenseRegistrationView>()
                : App.ServiceProvider.GetRequiredService<LoginView>();
            // The next window becomes MainWindow and is shown before this one closes, so an open
            // window remains throughout.
            Application.Current.MainWindow = nextWin;
            nextWin.Show();
            // Unsubscribing Closing skips the exit prompt, and _isLogoutClose stops OnClosed from
            // shutting the application down.
            _viewModel.LogoutRequested -= OnLogoutRequested;
            Closing -= DashboardView_Closing;
            _isLogoutClose = true;
            Close();
        }
        catch
        {
            /* ignore */
        }
    }

    private void ForceLogoutToLicenseRegistration()
    {
        try
        {
            _licenseRecheckTimer?.Stop();
            App.ServiceProvider.GetRequiredService<ClientAuthService>().Logout();
            LicenseRegistrationView reg = App.ServiceProvider.GetRequiredService<LicenseRegistrationView>();
            Application.Current.MainWindow = reg;
            reg.Show();
            _viewModel.LogoutRequested -= OnLogoutRequested;
            Closing -= DashboardView_Closing;
            // Same close sequence as ForceLogoutToLogin: no exit prompt and no application
            // shutdown.
            _isLogoutClose = true;
            Close();
        }
        catch
        {
            /* ignore */
        }
    }

    private void UpdateVersionDisplay()
    {
        try
        {
            // Example: AppDisplayName "  Backup " gives the title "Backup — Dashboard (v…)", with
            // the name trimmed and the translated page title inserted.
            string version = ClientApplicationVersion.GetForUpdateCheckAndDisplay();
            BrandingService brandingService = App.ServiceProvider.GetRequiredService<BrandingService>();
            // A blank display name falls back to the translated default title.
            string appLabel = string.IsNullOrWhiteSpace(brandingService.Current.AppDisplayName)
                ? _uiLanguageService.T("app.branding.defaultAppTitle", "JalriDex Control Center")
                : brandingService.Current.AppDisplayName.Trim();

            string pageTitle = _uiLanguageService.T("page.title.dashboard", "Dashboard");
            Title = $"{appLabel} — {pageTitle} (v{version})";
            // The view model also refreshes its own version value.
            _viewModel?.RefreshVersion();
        }
        catch (Exception)
        {
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs once the native window handle exists, so the title is refreshed again at that
        // point.
        UpdateVersionDisplay();
    }

    private void DashboardView_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The recheck timer is stopped before any prompt appears.
        _licenseRecheckTimer?.Stop();
        // One-shot suppression flag: reset here, so only this close skips the prompts.
        if (ApplicationShutdownSuppression.SuppressDashboardClosePrompts)
        {
            ApplicationShutdownSuppression.SuppressDashboardClosePrompts = false;
            return;
        }

        // During an update install the confirmation is skipped; otherwise any answer but Yes
        // cancels the close.
        if (!Core.Services.AutoUpdateService.IsUpdateInstallInProgress &&
            LocalizedMessageBox.Show(
                "Programdan çıkmak istediğinize emin misiniz?",
                "Backup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        bool dirty = false;
        // Only BackupPage and SqlBackupPage are checked for unsaved changes; other pages close
        // without this second prompt.
        if (_viewModel.CurrentPage is BackupPage bp && bp.IsDirty)
        {
            dirty = true;
        }
        else if (_viewModel.CurrentPage is SqlBackupPage sp && sp.IsDirty)
        {
            dirty = true;
        }

        if (!dirty)
        {
            return;
        }

        MessageBoxResult res = LocalizedMessageBox.Show(
            "Kaydedilmemiş değişiklikler var. Kaydetmeden çıkmak istediğinize emin misiniz?",
            "Backup — Uyarı",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        // Cancel keeps the window open.
        if (res == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
        }
        else if (res == MessageBoxResult.No)
        {
            if (_viewModel.CurrentPage is BackupPage bpPage)
            {
                bpPage.SaveConfig();
            }

            if (_viewModel.CurrentPage is SqlBackupPage spPage)
            {
                spPage.SaveConfig();
            }
        }
    }

    private void OnLogoutRequested(object? sender, EventArgs e)
    {
        // Reposts itself to the UI thread when LogoutRequested is raised from another thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnLogoutRequested(sender, e));
            return;
        }

        // The login view is shown first so a window stays open, then this window detaches and
        // closes without the exit prompt or an application shutdown.
        App.ServiceProvider.GetRequiredService<LoginView>().Show();
        _viewModel.LogoutRequested -= OnLogoutRequested;
        Closing -= DashboardView_Closing;
        _isLogoutClose = true;
        Close();
    }

    public void NavigateToSqlBackup(string? backupName = null)
    {
        // Navigation replaces CurrentPage first; the form work is queued at Background priority so
        // it acts on the page navigation installed.
        _viewModel.NavigateCommand.Execute("SqlBackup");
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_viewModel.CurrentPage is SqlBackupPage page)
            {
                // A name loads that saved configuration; null or empty clears the form for a new
                // backup.
                if (!string.IsNullOrEmpty(backupName))
                {
                    page.LoadBackupConfig(backupName);
                }
                else
                {
                    page.ClearForm();
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    public void NavigateToFileBackup(string? setName = null)
    {
        _viewModel.NavigateCommand.Execute("BackupEdit");
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_viewModel.CurrentPage is BackupPage page)
            {
                // Whitespace-only names count as none here, whereas the SQL variant uses
                // IsNullOrEmpty.
                if (string.IsNullOrWhiteSpace(setName))
                {
                    page.PrepareNewBackupSet();
                }
                else
                {
                    page.LoadBackupSet(setName);
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    public void NavigateToOutlookBackup(string? backupName = null)
    {
        _viewModel.NavigateCommand.Execute("OutlookBackupEdit");
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // If navigation produced another page type, nothing happens.
            if (_viewModel.CurrentPage is BackupClient.UI.Views.Pages.OutlookBackupPage page)
            {
                if (string.IsNullOrWhiteSpace(backupName))
                {
                    page.PrepareNewBackupSet();
                }
                else
                {
                    page.LoadBackupSet(backupName);
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    public void NavigateTo(string page)
    {
        // Pass-through; the page key is interpreted by the view model's NavigateCommand.
        _viewModel.NavigateCommand.Execute(page);
    }

    /// <summary>
    /// Zamanlayıcı sayfasına geçer ve verilen sunucu adıyla yeni görev formunu açar.
    /// </summary>
    public void NavigateToSchedulerWithNewTask(string? pendingServerName)
    {
        // Set on the static field before navigation; blank input stores null and other input is
        // trimmed, so "  SRV01 " becomes "SRV01".
        SchedulerPage.PendingServerNameForNewTaskForm =
            string.IsNullOrWhiteSpace(pendingServerName) ? null : pendingServerName.Trim();
        _viewModel.NavigateCommand.Execute("Scheduler");
        // Radios are synced immediately instead of waiting for the queued PropertyChanged sync.
        SyncNavigationRadiosFromActiveMenuTag();
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                try
                {
                    if (_viewModel.CurrentPage is SchedulerPage sp)
                    {
                        // The page applies the pending new-task intent after navigation; errors
                        // are ignored.
                        sp.ApplyPendingNewTaskNavigationIntent();
                    }
                }
                catch
                {
                    /* best effort */
                }
            }),
            System.Windows.Threading.DispatcherPriority.Background);
    }
}
