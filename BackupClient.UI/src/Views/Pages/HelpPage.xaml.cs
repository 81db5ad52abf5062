/*
 * Drives a WPF help page that shows the client version, license details, update checks, UI
 * language choice, a branding about card, support-package upload, log-folder tools and support
 * tickets. The constructor resolves its services from App.ServiceProvider, fills the static texts
 * and starts the license, ticket and server language-list loads without awaiting them. It also
 * subscribes to language and branding change events, which HelpPage_Unloaded removes again. Most
 * button handlers are async void: they disable their button or section while working and re-enable
 * it in a finally block. The update and support-package flows build their progress windows in code
 * instead of XAML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BackupClient.Core.Services;
using BackupClient.Core.SupportDiagnostics;
using BackupClient.Network;
using BackupClient.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.DTOs;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Contracts.Support;
using Shared.Logging;

namespace BackupClient.UI.Views.Pages;

public partial class HelpPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// UTC time of the last update check, or null if none has happened. It is seeded from the
    /// update service at construction and overwritten with DateTime.UtcNow after each manual check
    /// completes.
    /// </summary>
    private DateTime? _lastUpdateCheckUtc;
    private readonly LicenseService _licenseService;
    private readonly TicketService _ticketService;
    private readonly AutoUpdateService _updateService;
    private readonly ClientConfiguration _config;
    private readonly UiLanguageService _uiLanguageService;
    private readonly SupportPackageSendService _supportPackageSend;

    /// <summary>
    /// InitializeComponent must run first because every later step writes to named XAML elements
    /// such as HelpRoot, TxtAppVersion and CmbLanguage.
    /// </summary>
    public HelpPage()
    {
        InitializeComponent();
        _licenseService = App.ServiceProvider.GetRequiredService<LicenseService>();
        _ticketService = App.ServiceProvider.GetRequiredService<TicketService>();
        _updateService = App.ServiceProvider.GetRequiredService<AutoUpdateService>();
        _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        _uiLanguageService = App.ServiceProvider.GetRequiredService<UiLanguageService>();
        // Index 0 places the guide list ahead of any children HelpRoot already received from XAML.
        HelpRoot.Children.Insert(0, new HelpGuideList(_uiLanguageService));
        _supportPackageSend = App.ServiceProvider.GetRequiredService<SupportPackageSendService>();
        string appVersion;
        // If the version helper or its assembly can't be loaded, the entry assembly's version is
        // used instead. "?" is shown when there is neither an entry assembly nor a version.
        try
        {
            appVersion = ClientApplicationVersion.GetForUpdateCheckAndDisplay();
        }
        catch (FileNotFoundException)
        {
            appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";
        }
        catch (TypeLoadException)
        {
            appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";
        }
        // A positive serial number wins over the client id. For example, serial 42 gives
        // "CLI-000042". With serial 0 and a GUID client id, the result is "CLI-" plus the first 8
        // hex digits in upper case. An id that is not a GUID gives "CLI-UNKNOWN".
        string versionShortNo = _config.ClientSerialNumber > 0
            ? FormatSerialNumber(_config.ClientSerialNumber, "CLI")
            : BuildShortNumber(_config.ClientId, "CLI");
        // The localized template receives the version as {0} and the short number as {1}.
        TxtAppVersion.Text = string.Format(_uiLanguageService.T("help.clientVersion"), appVersion, versionShortNo);
        _lastUpdateCheckUtc = _updateService.GetLastUpdateCheckUtc();
        // The stored UTC value is shown in local time as dd/MM/yyyy HH:mm:ss. With no stored
        // check, a fixed Turkish placeholder is shown.
        TxtLastUpdateCheck.Text = _lastUpdateCheckUtc.HasValue
            ? _lastUpdateCheckUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")
            : "Henüz kontrol edilmedi";
        TxtUpdateStatus.Text = "Bekleniyor";
        TxtUpdateDebug.Text = UpdateCheckTelemetry.LastSummary;
        // The constructor can't await, so these tasks are discarded. Each method catches its own
        // exceptions, so a failure only changes the page texts. Tickets are loaded with
        // showErrorDialog false so that opening the page never pops an error dialog.
        _ = RefreshLicenseInfoAsync();
        _ = RefreshTicketsAsync(false);
        UpdateActiveTicketEndpointLabel();
        // The synchronous local language list fills the combo first.
        // LoadLanguageOptionsFromServerAsync, started at the end of the constructor, may later
        // replace it.
        InitializeLanguageSelector();
        ApplyLocalizedLanguageSectionTexts();
        ApplyLocalizedSupportSectionTexts();
        ApplyBrandingSection();
        UpdateApplyLanguageButtonVisibility();
        // Subscriptions are made only in the constructor, once per instance. HelpPage_Unloaded
        // removes them.
        _uiLanguageService.LanguageChanged += OnUiLanguageChanged;
        try
        {
            // Resolving BrandingService is wrapped in a try block. If it throws, the page still
            // works, but it no longer reacts to branding changes.
            App.ServiceProvider.GetRequiredService<BrandingService>().BrandingChanged += OnBrandingServiceChanged;
        }
        catch
        {
            // ignore
        }

        Unloaded += HelpPage_Unloaded;
        // The handler detaches itself on first run, so the server language sync it performs
        // happens once per page instance, not on every Loaded.
        Loaded += HelpPage_OnLoadedFirstAsync;
        _ = LoadLanguageOptionsFromServerAsync();
    }

    /// <summary>
    /// Runs on the first Loaded. It syncs the UI language with the server, re-localizes open
    /// windows when the client has no id, and may start a localization-package sync. Every failure
    /// is swallowed.
    /// </summary>
    private async void HelpPage_OnLoadedFirstAsync(object sender, RoutedEventArgs e)
    {
        Loaded -= HelpPage_OnLoadedFirstAsync;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the window-localizing call
            // below requires.
            await _uiLanguageService.EnsureLanguageSyncedWithServerAsync(_config).ConfigureAwait(true);
        }
        catch
        {
            // ignore
        }

        // Open windows are re-localized here only when no client id is configured.
        if (string.IsNullOrWhiteSpace(_config.ClientId))
        {
            UiAutoLocalizer.ApplyToOpenWindows(_uiLanguageService);
        }

        try
        {
            // The server sync starts only when the package object for the current language code is
            // valid. Its task is discarded, so errors raised inside it are not observed here.
            var loc = App.ServiceProvider.GetRequiredService<ControlCenterLocalizationService>();
            if (loc.IsPackageObjectValid(_uiLanguageService.CurrentLanguageCode))
            {
                _ = loc.TryServerSyncAsync(force: false, CancellationToken.None);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Only texts and branding are re-applied on a language change. The language combo's item list
    /// is left as it is.
    /// </summary>
    private void OnUiLanguageChanged(object? sender, EventArgs e)
    {
        ApplyLocalizedLanguageSectionTexts();
        ApplyLocalizedSupportSectionTexts();
        ApplyBrandingSection();
    }

    /// <summary>
    /// Shows the about card only when the branding profile has non-blank about text. A blank text
    /// or any exception, including failing to resolve BrandingService, collapses the card.
    /// </summary>
    private void ApplyBrandingSection()
    {
        try
        {
            var profile = App.ServiceProvider.GetRequiredService<BrandingService>().Current;
            if (string.IsNullOrWhiteSpace(profile.AboutText))
            {
                BrandingAboutCard.Visibility = Visibility.Collapsed;
                return;
            }

            // Like the other T calls on this page, a Turkish default text is passed together with
            // the key.
            TxtBrandingAboutTitle.Text = _uiLanguageService.T("help.branding.aboutTitle", "Hakkında");
            // The null-forgiving operator relies on the blank check above, which has already
            // returned for null.
            TxtBrandingAboutBody.Text = profile.AboutText!.Trim();
            BrandingAboutCard.Visibility = Visibility.Visible;
        }
        catch
        {
            BrandingAboutCard.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Removes both event subscriptions, then detaches itself so a later Unloaded on this instance
    /// does nothing.
    /// </summary>
    private void HelpPage_Unloaded(object sender, RoutedEventArgs e)
    {
        _uiLanguageService.LanguageChanged -= OnUiLanguageChanged;
        try
        {
            App.ServiceProvider.GetRequiredService<BrandingService>().BrandingChanged -= OnBrandingServiceChanged;
        }
        catch
        {
            // ignore
        }

        Unloaded -= HelpPage_Unloaded;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the card update on the page's dispatcher thread, whichever thread
    /// raised BrandingChanged. The raising thread waits until the update finishes.
    /// </summary>
    private void OnBrandingServiceChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(ApplyBrandingSection);
    }

    /// <summary>
    /// Each named element is null-checked before its text is replaced, so the method can run
    /// whether or not the element exists.
    /// </summary>
    private void ApplyLocalizedSupportSectionTexts()
    {
        if (TxtHelpSupportTitle != null)
        {
            TxtHelpSupportTitle.Text = _uiLanguageService.T("help.support.title", "Destek ve Bağlantılar");
        }

        if (TxtHelpSupportIntro != null)
        {
            TxtHelpSupportIntro.Text = _uiLanguageService.T(
                "help.support.intro",
                "İhtiyaç halinde dokümantasyon, e-posta ve log klasörüne buradan hızlı erişebilirsiniz.");
        }

        if (TxtSupportPackageHint != null)
        {
            TxtSupportPackageHint.Text = _uiLanguageService.T(
                "help.support.packageHint",
                "Son loglar, sistem durumu ve hata tanılama bilgileri teknik destek ekibine gönderilir. Şifreler ve gizli bilgiler pakete dahil edilmez.");
        }

        if (TxtSupportLogWindowLabel != null)
        {
            TxtSupportLogWindowLabel.Text = _uiLanguageService.T("help.support.logWindow", "Log süresi:");
        }

        if (BtnSupportPackage != null)
        {
            BtnSupportPackage.Content = _uiLanguageService.T("help.support.packageSend", "Destek Paketi Gönder");
        }

        if (BtnOpenLogFolder != null)
        {
            BtnOpenLogFolder.Content = _uiLanguageService.T("help.log.openFolder", "📂 Log klasörü");
        }

        if (BtnClearLogs != null)
        {
            BtnClearLogs.Content = _uiLanguageService.T("help.log.clear", "🗑️ Logları temizle");
        }
    }

    /// <summary>
    /// Fills the combo from the locally available language list, selects the current language and
    /// sets the Apply button's visibility.
    /// </summary>
    private void InitializeLanguageSelector()
    {
        if (CmbLanguage == null)
        {
            return;
        }

        var options = _uiLanguageService.GetLanguageOptions();
        CmbLanguage.ItemsSource = options;
        SyncLanguageComboSelection(options);
        UpdateApplyLanguageButtonVisibility();
    }

    /// <summary>
    /// Fetches the language list from the server, optionally forcing a list refresh, and swaps it
    /// into the combo. An empty result or a missing combo keeps the current items. Any exception is
    /// swallowed because the local list is already shown.
    /// </summary>
    private async System.Threading.Tasks.Task LoadLanguageOptionsFromServerAsync(bool forceServerLanguageListRefresh = false)
    {
        try
        {
            // ConfigureAwait(true) brings the continuation back to the UI thread. The update is
            // still queued through Dispatcher.InvokeAsync.
            var options = await _uiLanguageService.GetLanguageOptionsAsync(_config, forceServerLanguageListRefresh).ConfigureAwait(true);
            // The combo is never emptied: zero server options leaves the local list in place.
            if (options.Count == 0 || CmbLanguage == null)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                CmbLanguage.ItemsSource = options;
                SyncLanguageComboSelection(options);
                UpdateApplyLanguageButtonVisibility();
            });
        }
        catch
        {
            // Local options already loaded; network fetch is best-effort.
        }
    }

    /// <summary>
    /// Re-applies the language section's title, description, label, Apply button text, and the
    /// refresh button's text and tooltip in the current UI language.
    /// </summary>
    private void ApplyLocalizedLanguageSectionTexts()
    {
        if (TxtLanguageSectionTitle != null)
        {
            TxtLanguageSectionTitle.Text = _uiLanguageService.T("help.section.language", "Dil / Language");
        }

        if (TxtLanguageSectionDesc != null)
        {
            TxtLanguageSectionDesc.Text = _uiLanguageService.T("language.fallbackInfo", "Eksik çeviriler otomatik olarak İngilizceye düşer.");
        }

        if (TxtActiveLanguageLabel != null)
        {
            TxtActiveLanguageLabel.Text = _uiLanguageService.T("help.language.active", "Aktif Dil:");
        }

        if (BtnApplyLanguage != null)
        {
            BtnApplyLanguage.Content = _uiLanguageService.T("help.language.apply", "Dili Uygula");
        }

        if (BtnRefreshLanguageFromServer != null)
        {
            BtnRefreshLanguageFromServer.Content = _uiLanguageService.T("help.language.refreshFromServer", "Sunucudan güncelle");
            BtnRefreshLanguageFromServer.ToolTip = _uiLanguageService.T(
                "help.language.refreshFromServer.hint",
                "Dil paketini ve bayi markasını (logo, renkler, uygulama adı, slogan vb.) sunucudan indirip uygular.");
        }
    }

    /// <summary>
    /// Enables or disables both language-section buttons together, so a refresh and an apply can't
    /// overlap from this page.
    /// </summary>
    private void SetHelpLanguageSectionButtonsEnabled(bool enabled)
    {
        if (BtnRefreshLanguageFromServer != null)
        {
            BtnRefreshLanguageFromServer.IsEnabled = enabled;
        }

        if (BtnApplyLanguage != null)
        {
            BtnApplyLanguage.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Re-downloads the current language through SetLanguageAsync with all three flags true. It
    /// then records the app version as the pack sync version, reloads the server language list and
    /// refreshes branding. One information dialog reports the result. The buttons stay disabled
    /// until the finally block.
    /// </summary>
    private async void BtnRefreshLanguageFromServer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetHelpLanguageSectionButtonsEnabled(false);
            await _uiLanguageService.SetLanguageAsync(_config, _uiLanguageService.CurrentLanguageCode, true, true, true).ConfigureAwait(true);
            // The version is stored and the configuration saved only when the entry assembly
            // reports a non-blank version. Otherwise the previously saved value is kept.
            var asmVer = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            if (!string.IsNullOrWhiteSpace(asmVer))
            {
                _config.LastUiLanguagePackSyncVersion = asmVer;
                App.ServiceProvider.GetRequiredService<ConfigurationService>().SaveConfiguration(_config);
            }

            // forceServerLanguageListRefresh makes the list fetch go to the server even if a list
            // was loaded before.
            await LoadLanguageOptionsFromServerAsync(forceServerLanguageListRefresh: true).ConfigureAwait(true);
            var brandingOk = false;
            string? logoLocalHint = null;
            try
            {
                var branding = App.ServiceProvider.GetRequiredService<BrandingService>();
                // brandingOk comes from the refresh result. Any exception in this inner block also
                // sets it to false, so branding trouble only adds a note to the message and never
                // aborts the language refresh.
                brandingOk = await branding.RefreshBrandingFromServerIgnoringDiskLockAsync(CancellationToken.None).ConfigureAwait(true);
                await Dispatcher.InvokeAsync(() => UiAutoLocalizer.ApplyToOpenWindows(_uiLanguageService));
                var logo = branding.Current.LogoPath?.Trim();
                // The hint is added only when all of these hold: the asset version is not greater
                // than zero, the logo path looks like a drive-letter path, it is non-empty, and no
                // file exists there. For example, "D:\logos\a.png" with version 0 and no such file
                // produces the hint.
                if (!(branding.Current.LogoAssetVersion > 0)
                    && IsLikelyMachineLocalLogoPath(logo)
                    && !string.IsNullOrEmpty(logo)
                    && !File.Exists(logo))
                {
                    logoLocalHint =
                        _uiLanguageService.T(
                            "help.language.refreshFromServer.logoLocalMissing",
                            "Logo yolu bu bilgisayarda bulunamadı. Admin panelinde «C:\\...» gibi yalnızca sizin PC'nizde olan dosyalar müşteri istemcisinde açılamaz; logoyu HTTPS ile erişilen bir adrese (CDN / statik dosya) taşıyın veya bayi markasında dosyayı yeniden kaydederek sunucuya yükleyin.");
                }
            }
            catch
            {
                brandingOk = false;
            }

            // The message is built from the base text, then the partial-branding note and the logo
            // hint, each separated by a blank line.
            var msg = _uiLanguageService.T(
                "help.language.refreshFromServer.done",
                "Dil verisi sunucudan güncellendi. Bayi markası (mümkünse) uygulandı; metinler yenilendi.");
            if (!brandingOk)
            {
                msg += "\n\n" + _uiLanguageService.T(
                    "help.language.refreshFromServer.brandingPartial",
                    "Marka (logo / renkler) sunucudan tam uygulanamadı; yerel önbellek kullanıldı. API ve lisans anahtarını kontrol edin.");
            }

            if (!string.IsNullOrWhiteSpace(logoLocalHint))
            {
                msg += "\n\n" + logoLocalHint;
            }

            // Only one dialog is shown for the whole refresh.
            MessageBox.Show(
                msg,
                _uiLanguageService.T("language.title", "Language"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // ex.Message is shown under the localized error heading.
            MessageBox.Show(
                _uiLanguageService.T("help.language.refreshFromServer.error", "Güncelleme başarısız:") + "\n" + ex.Message,
                _uiLanguageService.T("language.title", "Language"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // The buttons are re-enabled first. Visibility is then recomputed so Apply hides again
            // when the selection equals the now-current language.
            SetHelpLanguageSectionButtonsEnabled(true);
            UpdateApplyLanguageButtonVisibility();
        }
    }

    /// <summary>
    /// Applies the language selected in the combo. Unlike the server refresh, the third flag is
    /// false. It then saves the sync version, re-syncs the combo and offers a restart so all texts
    /// refresh.
    /// </summary>
    private async void BtnApplyLanguage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no UiLanguageOption selected, a warning is shown and nothing changes. Because
            // the buttons are never disabled on this path, the finally block re-enables
            // already-enabled buttons.
            if (CmbLanguage?.SelectedItem is not UiLanguageOption selectedOption)
            {
                LocalizedMessageBox.Show("Lütfen bir dil seçin.", "Dil", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetHelpLanguageSectionButtonsEnabled(false);
            // There is no ConfigureAwait here, so the continuation resumes on the captured UI
            // context before touching the combo.
            await _uiLanguageService.SetLanguageAsync(_config, selectedOption.Code, true, true, false);
            var asmVer = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            if (!string.IsNullOrWhiteSpace(asmVer))
            {
                _config.LastUiLanguagePackSyncVersion = asmVer;
                App.ServiceProvider.GetRequiredService<ConfigurationService>().SaveConfiguration(_config);
            }
            // The selection is re-synced only when ItemsSource is a read-only list of options,
            // which both the local and the server loaders assign.
            if (CmbLanguage?.ItemsSource is IReadOnlyList<UiLanguageOption> availableOptions)
            {
                SyncLanguageComboSelection(availableOptions);
            }

            UpdateApplyLanguageButtonVisibility();

            var restart = MessageBox.Show(
                _uiLanguageService.T("language.restartPrompt", "Restart application now to refresh all texts?"),
                _uiLanguageService.T("language.title", "Language"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            // Only an explicit Yes restarts. Any other answer keeps the process running with the
            // new language already applied.
            if (restart == MessageBoxResult.Yes)
            {
                RestartApplication();
            }
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Dil değiştirilirken hata oluştu:\n{0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
        finally
        {
            SetHelpLanguageSectionButtonsEnabled(true);
            UpdateApplyLanguageButtonVisibility();
        }
    }

    /// <summary>
    /// Copying the option's code into SelectedValue keeps the value and the selected item
    /// consistent before the Apply button's visibility is recomputed.
    /// </summary>
    private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbLanguage?.SelectedItem is UiLanguageOption option)
        {
            CmbLanguage.SelectedValue = option.Code;
        }
        UpdateApplyLanguageButtonVisibility();
    }

    /// <summary>
    /// First tries SelectedValue with the current code. If that selects nothing, it picks a
    /// case-insensitive code match, or else the first option. For example, current "tr" with
    /// options "en" and "TR" selects "TR" via the fallback if the value assignment misses. An empty
    /// list leaves the selection untouched.
    /// </summary>
    private void SyncLanguageComboSelection(IReadOnlyList<UiLanguageOption> options)
    {
        if (CmbLanguage == null || options.Count == 0)
        {
            return;
        }

        var currentCode = _uiLanguageService.CurrentLanguageCode;
        CmbLanguage.SelectedValue = currentCode;
        if (CmbLanguage.SelectedItem == null)
        {
            var selected = options.FirstOrDefault(x => string.Equals(x.Code, currentCode, StringComparison.OrdinalIgnoreCase));
            // options[0] is valid here because an empty list returned above.
            CmbLanguage.SelectedItem = selected ?? options[0];
        }
    }

    /// <summary>
    /// Apply is visible only when a UiLanguageOption is selected and its code differs
    /// case-insensitively from the current language. For example, current "en" with "EN" selected
    /// keeps Apply hidden.
    /// </summary>
    private void UpdateApplyLanguageButtonVisibility()
    {
        if (BtnApplyLanguage == null || CmbLanguage == null)
        {
            return;
        }

        if (CmbLanguage.SelectedItem is not UiLanguageOption selectedOption)
        {
            BtnApplyLanguage.Visibility = Visibility.Collapsed;
            return;
        }

        var sameAsCurrent = string.Equals(selectedOption.Code, _uiLanguageService.CurrentLanguageCode, StringComparison.OrdinalIgnoreCase);
        BtnApplyLanguage.Visibility = sameAsCurrent ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Starts a new instance from the process path through the shell, then shuts down the current
    /// one. If starting fails or no path is available, the app still shuts down.
    /// </summary>
    private static void RestartApplication()
    {
        try
        {
            var process = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(process))
            {
                Process.Start(new ProcessStartInfo(process) { UseShellExecute = true });
            }
        }
        catch
        {
            // ignore
        }

        // Set before Shutdown so the dashboard skips its close prompts during this shutdown.
        ApplicationShutdownSuppression.SuppressDashboardClosePrompts = true;
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// Loads the current license and fills the license fields. A null license puts "-" in every
    /// field with a not-found status. An exception puts its message in the status and "-" in the
    /// key and email. Dates are shown in local time as dd/MM/yyyy.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshLicenseInfoAsync()
    {
        try
        {
            var license = await _licenseService.GetCurrentLicenseAsync();
            if (license == null)
            {
                TxtLicenseType.Text = "-";
                TxtLicenseStartDate.Text = "-";
                TxtLicenseExpiryDate.Text = "-";
                TxtLicenseStatus.Text = "Lisans bulunamadı";
                TxtCurrentLicenseKey.Text = "-";
                TxtLicenseCustomerEmail.Text = "-";
                return;
            }

            // The "-" placeholders matter: BtnDeactivateLicense_Click reads the key back from
            // TxtCurrentLicenseKey and treats "-" as no license.
            var license_num = string.IsNullOrWhiteSpace(license.LicenseNumber) ? "-" : license.LicenseNumber;
            TxtLicenseType.Text = $"{license.Type}  |  Lisans No: {license_num}";
            TxtLicenseStartDate.Text = license.StartDate.ToLocalTime().ToString("dd/MM/yyyy");
            // A missing expiry date is shown with a Turkish "unlimited" text, not "-".
            TxtLicenseExpiryDate.Text = license.ExpiryDate.HasValue
                ? license.ExpiryDate.Value.ToLocalTime().ToString("dd/MM/yyyy")
                : "Süresiz";
            // Active or inactive is decided by license.IsActive(). The dates shown above don't
            // affect this text.
            TxtLicenseStatus.Text = license.IsActive() ? "✅ Aktif" : "⚠️ Geçersiz / Süresi dolmuş";
            TxtCurrentLicenseKey.Text = string.IsNullOrWhiteSpace(license.LicenseKey) ? "-" : license.LicenseKey;
            TxtLicenseCustomerEmail.Text = string.IsNullOrWhiteSpace(license.CustomerEmail) ? "-" : license.CustomerEmail;
        }
        catch (Exception ex)
        {
            TxtLicenseStatus.Text = "Hata: " + ex.Message;
            TxtCurrentLicenseKey.Text = "-";
            TxtLicenseCustomerEmail.Text = "-";
        }
    }

    private async void BtnRefreshLicense_Click(object sender, RoutedEventArgs e)
    {
        await RefreshLicenseInfoAsync();
    }

    /// <summary>
    /// Activates the trimmed key for the configured client id. On success it shows a message,
    /// forces a branding refresh, seals the branding, applies it to the host window, and reloads
    /// the license view. Branding failures after activation are swallowed.
    /// </summary>
    private async void BtnActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var key = TxtLicenseKey.Text?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                LocalizedMessageBox.Show("Lütfen lisans anahtarını girin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A client id is required because ActivateLicenseAsync receives it together with the
            // key.
            if (string.IsNullOrWhiteSpace(_config.ClientId))
            {
                LocalizedMessageBox.Show("Client kimliği bulunamadı. Lütfen yeniden kayıt yapın.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            BtnActivateLicense.IsEnabled = false;
            var result = await _licenseService.ActivateLicenseAsync(key, _config.ClientId);

            if (result.IsSuccess && result.License != null)
            {
                LocalizedMessageBox.Show("Lisans başarıyla kaydedildi/güncellendi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                try
                {
                    var branding = App.ServiceProvider.GetRequiredService<BrandingService>();
                    await branding.RefreshFromServerBestEffortAsync(CancellationToken.None, force: true);
                    await branding.SealBrandingAfterSuccessfulActivationAsync(CancellationToken.None);
                    // Falls back to the application's main window when this page is not hosted in
                    // a window.
                    var win = Window.GetWindow(this) ?? System.Windows.Application.Current?.MainWindow;
                    if (win != null)
                    {
                        branding.ApplyToWindow(win);
                    }
                }
                catch
                {
                    // ignore
                }

                await RefreshLicenseInfoAsync();
            }
            else
            {
                // A server-provided error message is shown as is. Only the fallback text goes
                // through LocalizedMessageBox.L.
                LocalizedMessageBox.ShowRaw(result.ErrorMessage ?? LocalizedMessageBox.L("Lisans aktivasyonu başarısız."), "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Lisans aktivasyonu sırasında hata oluştu:\n{0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
        finally
        {
            BtnActivateLicense.IsEnabled = true;
        }
    }

    /// <summary>
    /// Deactivates the license whose key is currently displayed, after a Yes/No confirmation. The
    /// key is read from the page, so it must have been loaded by RefreshLicenseInfoAsync first.
    /// </summary>
    private async void BtnDeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var key = TxtCurrentLicenseKey.Text?.Trim();
            if (string.IsNullOrWhiteSpace(key) || key == "-")
            {
                LocalizedMessageBox.Show("Pasife alınacak kayıtlı lisans bulunamadı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = LocalizedMessageBox.ShowYesNo(
                "Bu cihaz için lisansı pasife almak istediğinize emin misiniz?",
                "Lisans Pasife Alma",
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            BtnDeactivateLicense.IsEnabled = false;
            var result = await _licenseService.DeactivateLicenseAsync(key, _config.ClientId, "Client tarafından pasife alma", false);
            if (result.IsSuccess)
            {
                LocalizedMessageBox.Show("Lisans pasife alındı. Yeniden kurulum/aktivasyonda tekrar aktif olur.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                // The view is refreshed first, and then the key and status are overwritten. This
                // order makes "-" and the passive status the texts that stay visible, whatever the
                // refresh displayed.
                await RefreshLicenseInfoAsync();
                TxtCurrentLicenseKey.Text = "-";
                TxtLicenseStatus.Text = "❌ Pasif";
            }
            else
            {
                LocalizedMessageBox.ShowRaw(result.ErrorMessage ?? LocalizedMessageBox.L("Lisans pasife alınamadı."), "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Lisans pasife alma sırasında hata oluştu:\n{0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
        finally
        {
            BtnDeactivateLicense.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs a manual update check. Interlocked.Exchange sets the flag to 1 and returns its old
    /// value, so a second click while a check is running (old value 1) returns at once. The finally
    /// block resets the flag to 0.
    /// </summary>
    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (Interlocked.Exchange(ref _isUpdateCheckRunning, 1) == 1)
        {
            return;
        }

        // sender may not be a Button, in which case the enable and disable steps are skipped.
        var btn = sender as Button;
        try
        {
            if (btn != null)
            {
                btn.IsEnabled = false;
            }

            TxtUpdateStatus.Text = "Kontrol ediliyor...";
            var response = await _updateService.CheckForUpdatesAsync();
            TxtUpdateDebug.Text = UpdateCheckTelemetry.LastSummary;
            // The last-check time is updated once the call returns, before its outcome is
            // inspected, so even a CheckFailed outcome counts as a check.
            _lastUpdateCheckUtc = DateTime.UtcNow;
            TxtLastUpdateCheck.Text = _lastUpdateCheckUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");

            // Outcomes are handled in a fixed order: check failure first, then an update blocked
            // by policy, then update available versus up to date.
            if (response.Outcome == UpdateCheckOutcome.CheckFailed)
            {
                TxtUpdateStatus.Text = response.CheckFailureMessage ?? "Güncelleme kontrolü yapılamadı.";
                TxtUpdateDebug.Text = UpdateCheckTelemetry.LastSummary;
                LocalizedMessageBox.Show(
                    response.CheckFailureMessage ?? "Güncelleme kontrolü yapılamadı.",
                    _uiLanguageService.T("help.update.title", "Güncelleme"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!response.IsUpdateAllowed)
            {
                TxtUpdateStatus.Text = ResolveUpdatePolicyMessage(response);
                LocalizedMessageBox.Show(ResolveUpdatePolicyMessage(response), _uiLanguageService.T("help.update.title", "Güncelleme"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (response.IsUpdateAvailable)
            {
                TxtUpdateStatus.Text = "Yeni sürüm mevcut: v" + response.LatestVersion;
                // A mandatory or required update changes only the dialog title here.
                var result = LocalizedMessageBox.ShowYesNoFormat(
                    "Yeni sürüm: v{0}\n\nYenilikler:\n{1}\n\nŞimdi indirip kurmak ister misiniz?",
                    response.IsMandatory || response.IsUpdateRequired ? "Zorunlu Güncelleme" : "Güncelleme Mevcut",
                    response.LatestVersion,
                    response.ReleaseNotes ?? string.Empty);

                // A mandatory update downloads even if the user answers No. IsUpdateRequired alone
                // doesn't force the install.
                if (result == MessageBoxResult.Yes || response.IsMandatory)
                {
                    TxtUpdateStatus.Text = "Güncelleme indiriliyor...";
                    // On success nothing more is done here. The progress window opened by the
                    // download stays open.
                    var installStarted = await DownloadAndInstallWithProgressDialogAsync(response.DownloadUrl);
                    if (!installStarted)
                    {
                        TxtUpdateStatus.Text = "Güncelleme indirilemedi";
                        return;
                    }
                }
            }
            else
            {
                // Explicit user-facing confirmation when no update is available.
                var upToDateMessage = _uiLanguageService.T("help.update.upToDate", "Yazılımınız en son sürümdedir.");
                TxtUpdateStatus.Text = upToDateMessage;
                MessageBox.Show(
                    upToDateMessage,
                    _uiLanguageService.T("help.update.title", "Güncelleme"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            TxtUpdateDebug.Text = UpdateCheckTelemetry.LastSummary;
            TxtUpdateStatus.Text = "Güncelleme kontrolünde hata";
            // Connectivity failures get their own dialog, parented to this page's window. All
            // other exceptions get a generic warning that points to the log.
            if (UpdateCheckConnectivityClassifier.IsConnectivityFailure(ex))
            {
                UpdateCheckFailureDialogPresenter.ShowForConnectivityFailure(Window.GetWindow(this));
                return;
            }

            LocalizedMessageBox.ShowRaw(
                "Güncelleme kontrolü tamamlanamadı. Ayrıntılar günlükte.",
                _uiLanguageService.T("help.update.title", "Güncelleme"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            if (btn != null)
            {
                btn.IsEnabled = true;
            }

            Interlocked.Exchange(ref _isUpdateCheckRunning, 0);
        }
    }

    /// <summary>
    /// Picks the text for an update blocked by policy. A non-blank MessageFallback is returned as
    /// is. Otherwise MessageKey, then Message, then the default key goes through
    /// LocalizedMessageBox.L. For example, a blank fallback with key "x" gives L("x"), and
    /// all-blank fields give L("update.policy.disabledMessage").
    /// </summary>
    private static string ResolveUpdatePolicyMessage(UpdateCheckResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.MessageFallback))
        {
            return response.MessageFallback!;
        }

        string keyOrMessage = string.IsNullOrWhiteSpace(response.MessageKey) ? (response.Message ?? string.Empty) : response.MessageKey!;
        return LocalizedMessageBox.L(string.IsNullOrWhiteSpace(keyOrMessage) ? "update.policy.disabledMessage" : keyOrMessage);
    }

    /// <summary>
    /// Shows a non-modal progress window while the update service downloads and installs, and
    /// returns whether it reported success. The window is left open on every path. Its Close button
    /// is enabled only after a failure, cancellation or exception.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> DownloadAndInstallWithProgressDialogAsync(string downloadUrl)
    {
        using var cts = new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();
        var progressWindow = new System.Windows.Window
        {
            Title = "Güncelleme İndiriliyor",
            Width = 620,
            Height = 500,
            ResizeMode = ResizeMode.CanResize,
            MinWidth = 560,
            MinHeight = 420
        };
        // Ownership and placement of the new window are left to WindowOwnerHelper.
        WindowOwnerHelper.AssignSafeOwnerOrCenter(progressWindow);

        var stackPanel = new StackPanel { Margin = new Thickness(16) };
        var headerText = new TextBlock { Text = "Güncelleme indiriliyor, lütfen bekleyin...", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        var statusText = new TextBlock { Text = "Başlatılıyor...", Margin = new Thickness(0, 0, 0, 8) };
        var metricsText = new TextBlock { Text = "Hız: - | Kalan süre: -", Margin = new Thickness(0, 0, 0, 8), Foreground = Brushes.DimGray };
        var progressBar = new ProgressBar { Height = 24, IsIndeterminate = true, Margin = new Thickness(0, 0, 0, 10) };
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
        // Cancellation is requested once. The button disables itself and logs the request, and
        // later clicks do nothing.
        cancelButton.Click += (s, o) =>
        {
            if (!cts.IsCancellationRequested)
            {
                cts.Cancel();
                cancelButton.IsEnabled = false;
                statusText.Text = "İptal ediliyor...";
                AppendLog(logText, "Kullanıcı tarafından iptal istendi.");
            }
        };
        var closeButton = new Button { Content = "Kapat", Width = 110, Height = 34, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Right };
        closeButton.Click += (s, o) => progressWindow.Close();

        stackPanel.Children.Add(headerText);
        stackPanel.Children.Add(statusText);
        stackPanel.Children.Add(metricsText);
        stackPanel.Children.Add(progressBar);
        stackPanel.Children.Add(logText);
        var bottomBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Stretch };
        bottomBar.Children.Add(cancelButton);
        bottomBar.Children.Add(new Border { Width = 8 });
        bottomBar.Children.Add(closeButton);
        stackPanel.Children.Add(bottomBar);
        progressWindow.Content = stackPanel;

        // Progress<T> captures the UI synchronization context when it is created here, so this
        // callback updates controls on the UI thread.
        var progressWithSpeed = new Progress<(long received, long? total, string step)>(p =>
        {
            statusText.Text = p.step;
            AppendLog(logText, p.step);
            // Only a total greater than zero gives a determinate bar and speed and ETA figures. A
            // null or zero total keeps the bar indeterminate.
            var contentReported = p.total is > 0L;
            if (contentReported)
            {
                progressBar.IsIndeterminate = false;
                progressBar.Maximum = (double)p.total!.Value;
                // Math.Min keeps the bar value at or below Maximum when more bytes arrive than the
                // reported total.
                progressBar.Value = (double)Math.Min(p.received, p.total!.Value);
                // The 0.1-second floor avoids dividing by zero on a report that arrives right
                // after the stopwatch starts.
                var elapsed = Math.Max(0.1, stopwatch.Elapsed.TotalSeconds);
                // Despite the variable name, this is bytes per second. For example, 10 MiB
                // received after 4 s is 2,621,440 B/s, shown as 2.50 MB/s. With a 50 MiB total,
                // the remaining 40 MiB gives an ETA of 16 s, shown as 00:00:16.
                var mbps = p.received / elapsed; // bytes/s
                var remainingBytes = Math.Max(0L, p.total!.Value - p.received);
                // At a speed of 1 B/s or less, the ETA is shown as zero.
                var etaSeconds = mbps > 1 ? remainingBytes / mbps : 0;
                var eta = TimeSpan.FromSeconds(Math.Max(0, etaSeconds));
                var mbPerSecond = mbps / (1024.0 * 1024.0);
                metricsText.Text = $"Hız: {mbPerSecond:F2} MB/s | Kalan süre: {eta:hh\\:mm\\:ss}";
            }
            else
            {
                progressBar.IsIndeterminate = true;
                metricsText.Text = "Hız: hesaplanıyor... | Kalan süre: -";
            }
        });

        progressWindow.Show();
        try
        {
            // The cancellation token is passed so the Cancel button can stop the download.
            // Cancellation surfaces as OperationCanceledException below.
            var ok = await _updateService.DownloadAndInstallUpdateAsync(downloadUrl, progressWithSpeed, cts.Token);
            if (!ok)
            {
                statusText.Text = "İndirme/kurulum başarısız.";
                AppendLog(logText, "Güncelleme tamamlanamadı.");
                cancelButton.IsEnabled = false;
                closeButton.IsEnabled = true;
            }

            return ok;
        }
        catch (OperationCanceledException)
        {
            statusText.Text = "İndirme iptal edildi.";
            metricsText.Text = "Hız: - | Kalan süre: -";
            AppendLog(logText, "İndirme kullanıcı tarafından iptal edildi.");
            cancelButton.IsEnabled = false;
            closeButton.IsEnabled = true;
            return false;
        }
        catch (Exception ex)
        {
            statusText.Text = "Hata oluştu.";
            AppendLog(logText, "Hata: " + ex.Message);
            cancelButton.IsEnabled = false;
            closeButton.IsEnabled = true;
            // The exception is rethrown after updating the window, so BtnCheckUpdate_Click's catch
            // block shows its dialog as well.
            throw;
        }
    }

    /// <summary>
    /// Each log line is prefixed with the local time as HH:mm:ss, and the box scrolls to the newest
    /// line.
    /// </summary>
    private static void AppendLog(TextBox logText, string message)
    {
        logText.AppendText($"{DateTime.Now:HH:mm:ss} - {message}{Environment.NewLine}");
        logText.ScrollToEnd();
    }

    /// <summary>
    /// After consent, builds and uploads a support package covering the chosen number of hours of
    /// logs and shows a small progress window. The result dialog shows either a tracking code or
    /// the local path where the package was kept, plus any size-trim note.
    /// </summary>
    private async void BtnSupportPackage_Click(object sender, RoutedEventArgs e)
    {
        var consent = System.Windows.MessageBox.Show(
            _uiLanguageService.T(
                "help.support.packageConsent",
                "Destek paketi teknik destek ekibine gönderilecektir. Paket içinde şifre, token ve lisans anahtarının tam hali gönderilmez. Loglarda yer alan teknik hata detayları gönderilir.\n\nDevam edilsin mi?"),
            _uiLanguageService.T("page.title.help", "Yardım"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (consent != MessageBoxResult.Yes)
        {
            return;
        }

        // Defaults to 72 hours. A selected ComboBoxItem whose Tag parses as an int overrides it. A
        // missing or non-numeric Tag keeps 72.
        var hours = 72;
        if (CmbSupportLogHours?.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var parsed))
        {
            hours = parsed;
        }

        if (BtnSupportPackage != null)
        {
            BtnSupportPackage.IsEnabled = false;
        }

        // The progress window is centered on the page's window, or on the main window when the
        // page is not hosted in one.
        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        var progressWin = new Window
        {
            Title = _uiLanguageService.T("help.support.packageProgressTitle", "Destek paketi"),
            Width = 480,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner
        };
        var bar = new ProgressBar
        {
            Height = 22,
            IsIndeterminate = false,
            Minimum = 0,
            Maximum = 100,
            Value = 0
        };
        var status = new TextBlock
        {
            Text = _uiLanguageService.T("help.support.packagePreparing", "Paket hazırlanıyor..."),
            Margin = new Thickness(0, 0, 0, 8)
        };
        progressWin.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children = { status, bar }
        };
        progressWin.Show();
        var disp = Dispatcher;
        // Progress values are fractions from 0 to 1, scaled to percent and clamped. For example,
        // 0.5 shows 50 with the uploading text, and 0.995 shows 99.5 with the finishing text. Each
        // update is queued again through BeginInvoke on the page dispatcher.
        IProgress<double> uploadProgressSink = new Progress<double>(p =>
        {
            disp.BeginInvoke(() =>
            {
                bar.Value = Math.Clamp(p * 100.0, 0, 100);
                status.Text = p < 0.99
                    ? _uiLanguageService.T("help.support.packageUploading", "Sunucuya yükleniyor...")
                    : _uiLanguageService.T("help.support.packageFinishing", "Tamamlanıyor...");
            });
        });
        try
        {
            // The 0.02 report makes the bar show 2% before the first report from SendAsync.
            uploadProgressSink.Report(0.02);
            // CancellationToken.None is passed, so the upload can't be cancelled from this page.
            var outcome = await _supportPackageSend.SendAsync(
                hours,
                SupportPackageSourceType.ControlCenter,
                "JalriDex Control Center",
                uploadProgressSink,
                CancellationToken.None).ConfigureAwait(true);
            // 1.0 is reported and then the window is closed. Because the updates are queued, some
            // may run after the window has closed.
            uploadProgressSink.Report(1.0);
            progressWin.Close();
            if (outcome.Success)
            {
                var okMsg = _uiLanguageService.T("help.support.packageSuccess", "Destek paketi başarıyla gönderildi.")
                            + Environment.NewLine
                            + _uiLanguageService.T("help.support.trackingCodeLabel", "Takip Kodu: ")
                            + (outcome.TrackingCode ?? "—");
                if (outcome.TrimmedForSize && !string.IsNullOrWhiteSpace(outcome.TrimNote))
                {
                    okMsg += Environment.NewLine + Environment.NewLine + outcome.TrimNote;
                }

                System.Windows.MessageBox.Show(
                    okMsg,
                    "Destek paketi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                var failMsg = _uiLanguageService.T("help.support.packageFailed", "Destek paketi gönderilemedi. Paket yerel olarak kaydedildi.");
                // The local zip path is appended only when the outcome provides one.
                if (!string.IsNullOrWhiteSpace(outcome.LocalPendingZipPath))
                {
                    failMsg += Environment.NewLine + outcome.LocalPendingZipPath;
                }

                if (outcome.TrimmedForSize && !string.IsNullOrWhiteSpace(outcome.TrimNote))
                {
                    failMsg += Environment.NewLine + Environment.NewLine + outcome.TrimNote;
                }

                System.Windows.MessageBox.Show(
                    failMsg,
                    "Destek paketi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Closing is wrapped in its own try block so a failure there doesn't replace the error
            // dialog that follows.
            try
            {
                progressWin.Close();
            }
            catch
            {
                // ignore
            }

            System.Windows.MessageBox.Show(
                ex.Message,
                "Destek paketi",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            if (BtnSupportPackage != null)
            {
                BtnSupportPackage.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Opens the help URL from the current branding profile. A blank URL, or failing to read it
    /// from the branding service, shows an information message instead.
    /// </summary>
    private void BtnOpenDocs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string? url = null;
            try
            {
                url = App.ServiceProvider.GetRequiredService<BrandingService>().Current.HelpUrl?.Trim();
            }
            catch
            {
                // ignore
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                LocalizedMessageBox.Show(
                    _uiLanguageService.T("help.branding.noHelpUrl", "Yardım adresi yapılandırılmamış. Yöneticinizden yardım bağlantısı isteyin."),
                    _uiLanguageService.T("page.title.help", "Yardım"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            OpenUrl(url);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Dokümantasyon açılamadı:\n{0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }

    /// <summary>
    /// Opens a mailto link to the branding support address. The subject is URL-escaped, so "Backup
    /// destek" becomes "Backup%20destek". The address itself is inserted unescaped.
    /// </summary>
    private void BtnOpenSupportMail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string? mail = null;
            try
            {
                mail = App.ServiceProvider.GetRequiredService<BrandingService>().Current.SupportEmail?.Trim();
            }
            catch
            {
                // ignore
            }

            if (string.IsNullOrWhiteSpace(mail))
            {
                LocalizedMessageBox.Show(
                    _uiLanguageService.T("help.branding.noSupportEmail", "Destek e-postası yapılandırılmamış. Yöneticinizle iletişime geçin."),
                    _uiLanguageService.T("page.title.help", "Yardım"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var subject = Uri.EscapeDataString(_uiLanguageService.T("help.branding.supportMailSubject", "Backup destek"));
            OpenUrl($"mailto:{mail}?subject={subject}");
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Destek e-posta bağlantısı açılamadı:\n{0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }

    /// <summary>
    /// The log directory is created if it is missing so Explorer always has a folder to open.
    /// </summary>
    private void BtnOpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = ClientLogPath.GetLogDirectory();
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            Process.Start("explorer.exe", path);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowFormat("Log klasörü açılamadı:\n{0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
    }

    /// <summary>
    /// After a warning confirmation, deletes all log files through ClientLogPath and reports the
    /// deleted and failed counts. The icon is a warning when any file failed and information
    /// otherwise.
    /// </summary>
    private void BtnClearLogs_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            _uiLanguageService.T(
                "help.log.clear.confirm",
                "Uygulama log klasöründeki tüm dosyalar (genel loglar ve Manuel Yedekler alt klasörü dahil) kalıcı olarak silinecek.\n\nDevam edilsin mi?"),
            _uiLanguageService.T("help.log.title", "Log"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            if (BtnClearLogs != null)
            {
                BtnClearLogs.IsEnabled = false;
            }

            var result = ClientLogPath.ClearAllLogFiles();
            // Formatting uses the current culture, with {0} as the deleted count and {1} as the
            // failed count.
            var msg = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _uiLanguageService.T("help.log.clear.result", "Silinen dosya sayısı: {0}.\nSilinemedi: {1}."),
                result.DeletedCount,
                result.FailedCount);
            if (result.FailedCount > 0)
            {
                msg += Environment.NewLine + Environment.NewLine
                       + _uiLanguageService.T("help.log.clear.partialHint", "Bazı dosyalar kullanımda olabilir (ör. açık ana log). Gerekirse uygulamayı kapatıp yeniden deneyin.");
                if (result.FailedPaths.Count > 0)
                {
                    // At most 8 failed paths are listed. With 11 failures, 8 paths are shown
                    // followed by "…".
                    var sample = string.Join(Environment.NewLine, result.FailedPaths.Take(8));
                    msg += Environment.NewLine + sample;
                    if (result.FailedPaths.Count > 8)
                    {
                        msg += Environment.NewLine + "…";
                    }
                }
            }

            System.Windows.MessageBox.Show(
                msg,
                _uiLanguageService.T("help.log.title", "Log"),
                MessageBoxButton.OK,
                result.FailedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw(
                _uiLanguageService.T("help.log.clear.error", "Loglar temizlenirken hata:") + Environment.NewLine + ex.Message,
                _uiLanguageService.T("help.log.title", "Log"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            if (BtnClearLogs != null)
            {
                BtnClearLogs.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Shell execution lets the system's default handler open http(s) and mailto targets.
    /// </summary>
    private static void OpenUrl(string url)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    // Manual update check button (UI).
    private int _isUpdateCheckRunning;

    /// <summary>
    /// Loads this client's tickets into the grid, newest first. With no client id the grid is
    /// cleared, and a failed result leaves an empty list. An error that looks like a missing
    /// endpoint switches to the unavailable state with no dialog. Other errors show a dialog only
    /// when showErrorDialog is true.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshTicketsAsync(bool showErrorDialog = true)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_config.ClientId))
            {
                GridTickets.ItemsSource = null;
                return;
            }

            var result = await _ticketService.GetClientTicketsAsync(_config.ClientId);
            if (!result.IsSuccess)
            {
                GridTickets.ItemsSource = new List<TicketRow>();
                UpdateActiveTicketEndpointLabel();
                if (IsEndpointMissingError(result.ErrorMessage))
                {
                    SetTicketModuleUnavailable();
                    return;
                }

                if (showErrorDialog && !IsEndpointMissingError(result.ErrorMessage))
                {
                    LocalizedMessageBox.ShowRaw(result.ErrorMessage ?? LocalizedMessageBox.L("Ticket listesi alınamadı."), "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                return;
            }

            SetTicketModuleAvailable();
            // A blank response becomes "-", which ShowTicketDetailsDialog turns back into a "no
            // reply yet" text.
            var rows = result.Tickets
                .OrderByDescending(t => t.CreatedAt)
                .Select(t => new TicketRow
                {
                    CreatedAtText = t.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"),
                    StatusText = GetDisplayStatus(t),
                    Subject = t.Subject,
                    Message = t.Message,
                    Response = string.IsNullOrWhiteSpace(t.Response) ? "-" : t.Response,
                    StatusBrush = GetStatusBrush(t)
                })
                .ToList();
            GridTickets.ItemsSource = rows;
            UpdateActiveTicketEndpointLabel();
        }
        catch (Exception ex)
        {
            // The endpoint label is refreshed on the exception path too, so it reflects the
            // current configuration.
            UpdateActiveTicketEndpointLabel();
            if (IsEndpointMissingError(ex.Message))
            {
                SetTicketModuleUnavailable();
                return;
            }

            if (showErrorDialog && !IsEndpointMissingError(ex.Message))
            {
                LocalizedMessageBox.ShowFormat("Ticket listesi alınırken hata oluştu:\n{0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
            }
        }
    }

    /// <summary>
    /// Validates the subject and message, then sends a ticket. An unregistered client falls back to
    /// "unregistered-" plus the machine name as its id, and to the machine name as its name. On
    /// success it clears the fields and reloads the list with error dialogs enabled.
    /// </summary>
    private async void BtnSendTicket_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var subject = TxtTicketSubject.Text?.Trim();
            var message = TxtTicketMessage.Text?.Trim();

            if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(message))
            {
                LocalizedMessageBox.Show("Lütfen konu ve mesaj alanlarını doldurun.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnSendTicket.IsEnabled = false;
            var request = new CreateSupportTicketRequest
            {
                ClientId = string.IsNullOrWhiteSpace(_config.ClientId) ? "unregistered-" + Environment.MachineName : _config.ClientId,
                ClientName = string.IsNullOrWhiteSpace(_config.ClientName) ? Environment.MachineName : _config.ClientName,
                ClientVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
                Subject = subject,
                Message = message
            };

            var result = await _ticketService.CreateTicketAsync(request);
            if (!result.IsSuccess)
            {
                UpdateActiveTicketEndpointLabel();
                if (IsEndpointMissingError(result.ErrorMessage))
                {
                    SetTicketModuleUnavailable();
                    return;
                }

                LocalizedMessageBox.ShowRaw(result.ErrorMessage ?? LocalizedMessageBox.L("Ticket gönderilemedi."), "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtTicketSubject.Text = string.Empty;
            TxtTicketMessage.Text = string.Empty;
            LocalizedMessageBox.Show("Ticket başarıyla gönderildi.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateActiveTicketEndpointLabel();
            await RefreshTicketsAsync();
        }
        catch (Exception ex)
        {
            UpdateActiveTicketEndpointLabel();
            LocalizedMessageBox.ShowFormat("Ticket gönderilirken hata oluştu:\n{0}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error, ex.Message);
        }
        finally
        {
            BtnSendTicket.IsEnabled = true;
        }
    }

    /// <summary>
    /// Unlike the constructor's initial load, a manual refresh shows error dialogs.
    /// </summary>
    private async void BtnRefreshTickets_Click(object sender, RoutedEventArgs e)
    {
        await RefreshTicketsAsync();
    }

    /// <summary>
    /// Makes the ticket section visible, scrolls it into view and focuses the subject box. It does
    /// nothing if either element is missing.
    /// </summary>
    private void BtnFocusTicket_Click(object sender, RoutedEventArgs e)
    {
        if (TicketSection == null || TxtTicketSubject == null)
        {
            return;
        }

        TicketSection.Visibility = Visibility.Visible;
        TicketSection.BringIntoView();
        TxtTicketSubject.Focus();
    }

    /// <summary>
    /// Answered and Closed both show the same closed text. Enum values not listed fall back to
    /// their names.
    /// </summary>
    private static string GetStatusText(SupportTicketStatus status)
    {
        return status switch
        {
            SupportTicketStatus.Open => "Açık",
            SupportTicketStatus.InProgress => "İşlemde",
            SupportTicketStatus.Answered => "Kapalı",
            SupportTicketStatus.Closed => "Kapalı",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Any non-blank response shows the closed text, whatever the ticket's status.
    /// </summary>
    private static string GetDisplayStatus(SupportTicketInfo ticket)
    {
        if (!string.IsNullOrWhiteSpace(ticket.Response))
        {
            return "Kapalı";
        }

        return GetStatusText(ticket.Status);
    }

    /// <summary>
    /// Semi-transparent row colors: green for answered, closed or responded tickets, amber for
    /// in-progress ones, and red for everything else.
    /// </summary>
    private static SolidColorBrush GetStatusBrush(SupportTicketInfo ticket)
    {
        if (!string.IsNullOrWhiteSpace(ticket.Response) || ticket.Status == SupportTicketStatus.Closed || ticket.Status == SupportTicketStatus.Answered)
        {
            return new SolidColorBrush(Color.FromArgb(70, 46, 204, 113));
        }

        if (ticket.Status == SupportTicketStatus.InProgress)
        {
            return new SolidColorBrush(Color.FromArgb(80, 255, 193, 7));
        }

        return new SolidColorBrush(Color.FromArgb(70, 239, 83, 80));
    }

    /// <summary>
    /// A case-insensitive substring match. Any message containing "404", "not found" or "ticket
    /// modulu" counts as a missing endpoint. For example, "HTTP 404" returns true. Null or blank
    /// returns false.
    /// </summary>
    private static bool IsEndpointMissingError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("404", StringComparison.OrdinalIgnoreCase)
               || message.Contains("not found", StringComparison.OrdinalIgnoreCase)
               || message.Contains("ticket modulu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clears the grid but keeps every ticket control enabled and restores the send button's text.
    /// </summary>
    private void SetTicketModuleUnavailable()
    {
        GridTickets.ItemsSource = new List<TicketRow>();
        TxtTicketSubject.IsEnabled = true;
        TxtTicketMessage.IsEnabled = true;
        BtnSendTicket.IsEnabled = true;
        BtnRefreshTickets.IsEnabled = true;
        BtnSendTicket.Content = "🎫 Ticket Gönder";
    }

    /// <summary>
    /// Sets the same control states as the unavailable variant, without clearing the grid.
    /// </summary>
    private void SetTicketModuleAvailable()
    {
        TxtTicketSubject.IsEnabled = true;
        TxtTicketMessage.IsEnabled = true;
        BtnSendTicket.IsEnabled = true;
        BtnRefreshTickets.IsEnabled = true;
        BtnSendTicket.Content = "🎫 Ticket Gönder";
    }

    /// <summary>
    /// A double-click opens details only when the selected item is a TicketRow.
    /// </summary>
    private void GridTickets_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridTickets.SelectedItem is not TicketRow row)
        {
            return;
        }

        ShowTicketDetailsDialog(row);
    }

    /// <summary>
    /// Shows a modal details dialog for one ticket. FindResource throws if "BackgroundBrush" can't
    /// be found in the resource lookup chain.
    /// </summary>
    private void ShowTicketDetailsDialog(TicketRow row)
    {
        var dialog = new System.Windows.Window
        {
            Title = "Ticket Detayı - " + row.Subject,
            Width = 820,
            Height = 540,
            ResizeMode = ResizeMode.CanResize,
            Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush")
        };
        BackupClient.UI.Services.WindowOwnerHelper.AssignSafeOwnerOrCenter(dialog);

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = $"{row.CreatedAtText} | Durum: {row.StatusText}", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = $"Konu: {row.Subject}", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });

        panel.Children.Add(new TextBox
        {
            Text = row.Message,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 170,
            Margin = new Thickness(0, 0, 0, 10)
        });

        panel.Children.Add(new TextBlock { Text = "Yanıt:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });

        panel.Children.Add(new TextBox
        {
            Text = row.Response == "-" ? "Henüz yanıt yok." : row.Response,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 170
        });

        var closeButton = new Button
        {
            Content = "Kapat",
            Width = 110,
            Height = 34,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        closeButton.Click += (_, _) => dialog.Close();
        panel.Children.Add(closeButton);

        dialog.Content = panel;
        dialog.ShowDialog();
    }

    /// <summary>
    /// Shows which ticket endpoint the configuration points to, in red when none is found. The
    /// label is for display and is built from the configuration here.
    /// </summary>
    private void UpdateActiveTicketEndpointLabel()
    {
        if (TxtActiveTicketEndpoint == null)
        {
            return;
        }

        var endpoint = ResolvePreferredTicketEndpoint();
        if (string.IsNullOrWhiteSpace(endpoint.url))
        {
            TxtActiveTicketEndpoint.Text = "Aktif Endpoint: Bulunamadı";
            TxtActiveTicketEndpoint.Foreground = new SolidColorBrush(Color.FromArgb(180, 239, 83, 80));
            return;
        }

        TxtActiveTicketEndpoint.Text = $"Aktif Endpoint: {endpoint.url} ({endpoint.source})";
        // FindResource throws if "TextSecondaryBrush" can't be found.
        TxtActiveTicketEndpoint.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
    }

    private (string url, string source) ResolvePreferredTicketEndpoint()
    {
        var apiEndpoint = (_config.ApiEndpointServers ?? new List<ApiEndpointServer>())
            .FirstOrDefault(s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.Host));
        if (apiEndpoint != null)
        {
            var apiScheme = apiEndpoint.UseTls ? "https" : "http";
            return ($"{apiScheme}://{apiEndpoint.Host}:{apiEndpoint.Port}/api/support-tickets", "Ayarlar API Listesi");
        }

        var server = (_config.Servers ?? new List<ServerConnection>())
            .FirstOrDefault(s => s.BackupDestination == BackupDestinationType.Server && !string.IsNullOrWhiteSpace(s.Host));
        if (server != null)
        {
            var serverScheme = server.UseTls ? "https" : "http";
            return ($"{serverScheme}://{server.Host}:{server.Port}/api/support-tickets", "Sunucular Fallback");
        }

        return (string.Empty, string.Empty);
    }

    /// <summary>
    /// Uses the first 8 hex digits of the GUID in "N" format, upper-cased. Anything that doesn't
    /// parse as a GUID, including null, gives the UNKNOWN suffix.
    /// </summary>
    private static string BuildShortNumber(string? idText, string prefix)
    {
        if (!Guid.TryParse(idText, out var id))
        {
            return $"{prefix}-UNKNOWN";
        }

        var shortId = id.ToString("N")[..8].ToUpperInvariant();
        return $"{prefix}-{shortId}";
    }

    /// <summary>
    /// D6 is a minimum width. 42 gives "CLI-000042", and 1234567 keeps all seven digits. Zero or
    /// negative values give "CLI-000000".
    /// </summary>
    private static string FormatSerialNumber(int serialNo, string prefix)
    {
        if (serialNo <= 0)
        {
            return $"{prefix}-000000";
        }

        return $"{prefix}-{serialNo:D6}";
    }

    /// <summary>
    /// Sunucu bilgisayarındaki tipik mutlak yol (ör. C:\...). Bayi markasında <c>LogoAssetVersion</c> yoksa müşteri PC'sinde dosya hiç var olmaz.
    /// </summary>
    private static bool IsLikelyMachineLocalLogoPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var t = path.Trim();
        // Paths starting with two backslashes are network share paths, so they are not treated as
        // machine-local.
        if (t.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return false;
        }

        // http and https addresses are excluded.
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (t.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                t = new Uri(t).LocalPath;
            }
            catch
            {
                return false;
            }
        }

        // Only a letter followed by a colon counts, so "C:" and "C:\x.png" return true, while a
        // relative "logo.png" returns false.
        return t.Length >= 2 && char.IsLetter(t[0]) && t[1] == ':';
    }
}
