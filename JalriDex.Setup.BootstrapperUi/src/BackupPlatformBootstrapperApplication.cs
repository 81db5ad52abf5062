/*
 * Runs a WiX bundle's setup window. After the engine's detect pass it chooses a launch mode and
 * shows the matching page, and for installs it plans nothing until a licence is held in _license.
 * Engine callbacks arrive off the UI thread and are passed through _dispatcher to OnDetected,
 * OnPlanned and OnApplied, which chain Detect, Plan and Apply. The Primary button runs whatever
 * action SetPrimary stored last, so each page rebinds it. A licence comes from an online resolve
 * reply, from an offline wire checked against a public key, or from the ProgramData snapshot for
 * repair and upgrade. It is written to license.json just before planning, and _exitCode goes to
 * the engine once the window closes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Shared.Contracts;
using Shared.Contracts.Branding;
using Shared.Contracts.DTOs;
using Shared.Contracts.Licensing;
using WixToolset.BootstrapperApplicationApi;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Kurulum uygulaması: kurulum durumunu algılar, kipi seçer, lisansı kabul ettirir (yeni kurulumda çevrimiçi
/// veya çevrimdışı doğrulama, onarım/yükseltmede ProgramData'daki lisans), engine eylemini planlayıp uygular
/// ve sonucu çıkış kodu olarak verir. Kabul edilmiş lisans olmadan kurulum planlanmaz.
/// </summary>
internal sealed class BackupPlatformBootstrapperApplication : BootstrapperApplication
{
    /// <summary>
    /// Windows Installer's user-exit code. It is the starting exit code, so closing the window
    /// before any result reports a cancellation.
    /// </summary>
    private const int ErrorInstallUserExit = 1602;
    /// <summary>
    /// Windows Installer's product-version error; ShowBlocked reports it for the already-installed
    /// and downgrade pages.
    /// </summary>
    private const int ErrorProductVersion = 1638;

    /// <summary>
    /// Set in OnCreate (_engine) and RunUi (_window, _dispatcher) before any handler can read them.
    /// </summary>
    private IEngine _engine = null!;
    private LaunchAction _commandAction;
    private BootstrapperLaunchMode _mode;
    private LaunchAction _plannedAction;
    private SetupWindow _window = null!;
    private Dispatcher _dispatcher = null!;
    private InstallerProgramDataLicenseJson? _license;
    private string? _dealerName;
    /// <summary>
    /// True only between a successful plan and the apply result; OnClosing checks it to ask before
    /// the window closes mid-apply.
    /// </summary>
    private bool _applying;
    private int _exitCode = ErrorInstallUserExit;
    /// <summary>
    /// Collects the text of each attempt and failure; the Detail button shows it in a message box.
    /// </summary>
    private readonly StringBuilder _detail = new();
    /// <summary>
    /// Action run by the Primary button; SetPrimary replaces it page by page.
    /// </summary>
    private Action? _primary;

    /// <summary>
    /// Loads built-in strings only, because the engine that the full localization needs is not
    /// available until OnCreate.
    /// </summary>
    public BackupPlatformBootstrapperApplication() => InstallerLocalization.BootstrapDefaultsOnly();

    protected override void OnCreate(CreateEventArgs args)
    {
        _engine = args.Engine;
        _commandAction = args.Command.Action;
        // Runs before any handler is attached, so strings are ready by the time detect completes.
        InstallerLocalization.Initialize(_engine);
        // The engine raises its events on its own thread; the window is touched only on the UI thread.
        DetectComplete += (_, e) => _dispatcher.BeginInvoke(() => OnDetected(e.Status));
        PlanComplete += (_, e) => _dispatcher.BeginInvoke(() => OnPlanned(e.Status));
        ApplyComplete += (_, e) => _dispatcher.BeginInvoke(() => OnApplied(e.Status));
    }

    protected override void Run()
    {
        // If this returns false, Run returns at once: no window is created and the Quit call below
        // is not made here.
        if (!SetupBundleSingleInstance.TryEnterOrQuitIfDuplicate(_engine))
            return;

        // WPF needs an STA thread and Main's thread is not one, so the window gets its own.
        var ui = new Thread(RunUi) { Name = "SetupUi" };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Blocks until RunUi returns, which happens once the window's Closed handler shuts down
        // the dispatcher loop.
        ui.Join();
        BootstrapperTrace.Write("Quit exitCode=" + _exitCode);
        // Reports 0 on success, the failing engine status, 1602 for a user exit, or 1638 for a
        // blocked launch.
        _engine.Quit(_exitCode);
    }

    private void RunUi()
    {
        // Captured before Detect is started below, because the engine handlers call
        // _dispatcher.BeginInvoke as soon as detection completes.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _window = new SetupWindow();
        _window.ApplyStaticTexts();
        InstallerLocalization.StringsChanged += _window.ApplyStaticTexts;
        // Reads _primary at click time, so the button always runs the action bound by the latest
        // SetPrimary.
        _window.Primary.Click += (_, _) => _primary?.Invoke();
        _window.Cancel.Click += (_, _) => _window.Close();
        _window.VerifyOnline.Click += async (_, _) => await VerifyOnlineAsync();
        _window.ShowOffline.Click += (_, _) => ShowOfflineSection(serverUnreachable: false);
        _window.VerifyOffline.Click += (_, _) => VerifyOffline();
        _window.Detail.Click += (_, _) => MessageBox.Show(_window, _detail.ToString(), T("msgDetailTitle"));
        _window.OpenProgramsAndFeatures.Click += (_, _) => OpenProgramsAndFeatures();
        _window.CleanReinstall.Click += (_, _) => CleanReinstall();
        _window.Closing += OnClosing;
        // Ends Dispatcher.Run at the end of RunUi, which lets Run continue past Join.
        _window.Closed += (_, _) => _dispatcher.InvokeShutdown();
        _window.Cancel.Content = T("btnCancel");
        _window.Show();
        SetStatus("statusPackagesChecking");
        // Started only after every handler is wired and the window is visible; its result comes
        // back through DetectComplete.
        _engine.Detect();
        Dispatcher.Run();
    }

    private void OnDetected(int status)
    {
        if (status < 0)
        {
            // A negative engine status is shown as eight hex digits; for example -1 shows as
            // FFFFFFFF.
            SetStatusText(string.Format(T("statusDetectFailed"), status.ToString("X8")));
            _window.Cancel.Content = T("btnClose");
            return;
        }

        var installed = ExistingInstallationProbe.IsLikelyInstalled(out var evidence);
        var running = InstallerProductVersionDetect.TryGetRunningBundleFileVersion(_engine);
        // The installed version is only looked up when the probe finds an installation.
        var installedVersion = installed ? InstallerProductVersionDetect.TryGetInstalledProductVersion() : null;
        BootstrapperTrace.Write(
            "Detect installed=" + installed + " evidence=" + evidence +
            " bundle=" + InstallerProductVersionDetect.GetRunningBundleVersionDisplayForUi(_engine) +
            " (" + InstallerProductVersionDetect.GetRunningBundleVersionSourceForLog(_engine) + ")" +
            " installedVersion=" + InstallerProductVersionDetect.GetInstalledProductVersionDisplayForUi() +
            " (" + InstallerProductVersionDetect.GetInstalledVersionSourceForLog() + ")");

        var mode = ExistingInstallationProbe.SelectLaunchMode(_commandAction, installed, running, installedVersion);
        // A null mode means the launch is refused outright; the Programs and Features button is
        // then offered so the user can remove the existing product.
        if (mode is null)
        {
            ShowBlocked("blockedAlreadyInstalledTitle", T("blockedAlreadyInstalledBody"));
            _window.OpenProgramsAndFeatures.Visibility = Visibility.Visible;
            return;
        }

        _mode = mode.Value;
        BootstrapperTrace.Write("LaunchMode=" + _mode);
        switch (_mode)
        {
            case BootstrapperLaunchMode.Uninstall:
                ShowPage("uninstallConfirmTitle", T("uninstallConfirmBody"));
                _window.Footer.Text = T("uninstallFooter");
                SetPrimary("btnUninstallStart", () => StartPlan(LaunchAction.Uninstall));
                break;
            case BootstrapperLaunchMode.DowngradeBlocked:
                ShowBlocked("blockedDowngradeTitle", T("blockedDowngradeBody") + Environment.NewLine + Environment.NewLine + T("blockedDowngradeTail"));
                break;
            case BootstrapperLaunchMode.Upgrade:
            case BootstrapperLaunchMode.Repair:
                ShowMaintenance();
                break;
            // Every other mode, fresh install included, goes through licence entry.
            default:
                ShowLicenseScreen();
                break;
        }
    }

    /// <summary>Onarım ve yükseltme ilk kurulumda kabul edilen, ProgramData'da duran lisansla sürer.</summary>
    private void ShowMaintenance()
    {
        // Both the load and the usability check must pass; snap! below relies on the load having
        // succeeded.
        if (!InstallerLicenseCache.TryLoadForRepairUpdate(out var snap) || !InstallerLicenseCache.IsSnapshotUsableForRepair(snap))
        {
            ShowPage("upgradeBlockedNoLicenseTitle", T("upgradeBlockedNoLicenseBody"));
            // The only way forward offered here is a clean reinstall, which goes back to licence
            // entry.
            _window.CleanReinstall.Visibility = Visibility.Visible;
            _window.Cancel.Content = T("btnClose");
            return;
        }

        _license = new InstallerProgramDataLicenseJson
        {
            IsActivated = true,
            LicenseKey = snap!.LicenseKey,
            LicenseKeyMasked = snap.LicenseKeyMasked,
            DealerId = snap.DealerId,
            BrandingPackageId = snap.BrandingPackageId,
            CustomerName = snap.CustomerName,
            PackageCode = snap.PackageCode,
            IsOfflineActivated = snap.IsOfflineActivated,
            PublicBaseUrl = snap.PublicBaseUrl,
            UpdateBaseUrl = snap.UpdateBaseUrl,
            LicenseKeyHashPrefix16 = snap.LicenseKeyHashPrefix16,
            ClientLimit = snap.ClientLimit,
            StorageLimitGb = snap.StorageLimitGb,
            ControlCenterClientId = snap.ControlCenterClientId,
            CustomerId = snap.CustomerId,
        };
        ShowPage("repairTitle", T(_mode == BootstrapperLaunchMode.Upgrade ? "upgradeInfoNewerVersion" : "repairInfoFromCache"));
        ShowSummary();
        // Upgrade is planned as an Install of the newer bundle, and repair as Repair.
        SetPrimary("btnContinueInstall", () => StartPlan(_mode == BootstrapperLaunchMode.Upgrade ? LaunchAction.Install : LaunchAction.Repair));
    }

    private void CleanReinstall()
    {
        if (!Confirm("cleanReinstallPromptTitle", "cleanReinstallPromptBody"))
            return;
        // The mode is then forced to FreshInstall, so TryWriteLicenseJson overwrites license.json
        // instead of keeping the old one.
        StalePartialInstallCleanup.RunForceCleanupBestEffort(BootstrapperTrace.Write);
        _window.CleanReinstall.Visibility = Visibility.Collapsed;
        _mode = BootstrapperLaunchMode.FreshInstall;
        ShowLicenseScreen();
    }

    private void ShowLicenseScreen()
    {
        // Confirm is only asked when stale artifacts are found; if the user declines, setup
        // carries on over them.
        if (StalePartialInstallCleanup.HasStaleArtifacts() && Confirm("staleInstallPromptTitle", "staleInstallPromptBody"))
            StalePartialInstallCleanup.RunForceCleanupBestEffort(BootstrapperTrace.Write);

        ShowPage("welcomeTitle", T("welcomeBody") + Environment.NewLine + T("onlineInfoBody"));
        _window.ApiUrl.Text = InstallerUiDefaults.LicenseApiBaseUrl;
        _window.LicenseKey.Text = InstallerUiDefaults.DefaultLicenseKey;
        _window.LicensePanel.Visibility = Visibility.Visible;
        _window.Footer.Text = T("footerTlsNote");
        _window.Cancel.Content = T("btnCancel");
        SetPrimary("btnContinueInstall", ContinueFreshInstall);
        // Not awaited: the probe only reveals the banner and offline section, and the user can act
        // before it finishes.
        _ = ProbeInternetAsync();
    }

    private async Task ProbeInternetAsync()
    {
        // Uses the API URL field as it reads now, which is the default just filled in above, not a
        // later edit.
        var uris = InternetConnectivity.BuildProbeUris(_window.ApiUrl.Text.Trim(), null);
        // Gives up after 6 seconds; a successful probe changes nothing on screen.
        if (await InternetConnectivity.ProbeConnectivityAsync(uris, TimeSpan.FromSeconds(6)))
            return;
        _window.Banner.Text = T("bannerNoInternet");
        _window.Banner.Visibility = Visibility.Visible;
        ShowOfflineSection(serverUnreachable: false);
    }

    private void ShowOfflineSection(bool serverUnreachable)
    {
        _window.OfflineBody.Text = T(serverUnreachable ? "offlineSectionBodyServerUnreachable" : "offlineSectionBody");
        _window.OfflinePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// resolve-license adaylarını sırayla dener; ilk JalriDex yanıtı kararı verir (başka adrese geçilmez).
    /// Lisans yalnızca geçerli, kimlik alanları dolu ve marka paketi kimliği geçerli bir yanıtla kabul edilir.
    /// </summary>
    private async Task VerifyOnlineAsync()
    {
        var key = _window.LicenseKey.Text.Trim();
        var root = NormalizeApiRoot(_window.ApiUrl.Text);
        if (root is null || key.Length == 0)
        {
            SetStatus("statusApiAndKeyRequired");
            return;
        }

        // Drops any earlier licence first, so a failed retry cannot leave a previously accepted
        // key in force.
        _license = null;
        _window.Summary.Visibility = Visibility.Collapsed;
        // Disabled until the finally block, so two verifications never run at once.
        _window.VerifyOnline.IsEnabled = false;
        SetStatus("statusCheckingConnection");
        _detail.Clear().AppendLine(T("onlineActivationDetailPreamble"));
        try
        {
            var urls = InstallerOnlineLicenseActivation.BuildPhaseOneUrls(root);
            var implicit443 = InstallerOnlineLicenseActivation.BuildPhaseTwoImplicit443Url(root.Host, urls);
            // The implicit-443 address, when there is one, is always tried last.
            if (implicit443 is not null)
                urls.Add(implicit443);

            // refused records whether any transport failure was a refused connection.
            // transportOnly stays true only if no URL returned any HTTP response.
            var refused = false;
            var transportOnly = true;
            foreach (var url in urls)
            {
                int? http = null;
                var body = "";
                try
                {
                    var (resp, text) = await InstallerOnlineLicenseActivation.PostResolveLicenseAsync(
                        TimeSpan.FromSeconds(15), url, new PublicLicenseResolveRequest { LicenseKey = key }, CancellationToken.None);
                    using (resp)
                    {
                        http = (int)resp.StatusCode;
                        body = text;
                        transportOnly = false;
                        if (!InstallerOnlineLicenseActivation.LooksLikeBackupPlatformLicenseResolveJson(text))
                        {
                            // Picks the reason for a non-JalriDex reply: an HTTP error status, an
                            // implicit-443 success, or another success.
                            var reason = !resp.IsSuccessStatusCode ? "onlineActivationReasonHttpNotBp"
                                : InstallerOnlineLicenseActivation.IsImplicit443Https(url) ? "onlineActivationReason443NotBpExtra"
                                : "onlineActivationReason200NotBp";
                            Attempt(url, http, body, false, T(reason));
                            continue;
                        }

                        // A JalriDex reply decides the outcome; no further address is tried.
                        AcceptOnlineReply(url, http.Value, resp.IsSuccessStatusCode, text, root, key);
                        // Returning here skips the fallback status below whether the reply was
                        // accepted or rejected.
                        return;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                {
                    // Uses |=, so one refused connection among several failures is enough to
                    // choose the "connection failed" wording.
                    refused |= InstallerOnlineLicenseActivation.IsConnectionRefused(ex);
                    Attempt(url, http, body, false, T("onlineActivationReasonTransport") + ex.Message);
                }
            }

            // Only transport failures point the user to offline activation; a reply that is not
            // from JalriDex means the address reached some other service.
            if (transportOnly)
            {
                SetStatus(refused ? "statusConnectionFailedUser" : "statusHttpRequestFailedUser");
                _window.Banner.Text = T("bannerServerUnreachable");
                _window.Banner.Visibility = Visibility.Visible;
                ShowOfflineSection(serverUnreachable: true);
            }
            else
            {
                SetStatus("statusActivationServiceNotFoundUser");
            }

            _window.Detail.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            BootstrapperTrace.Write("VerifyOnline failed: " + ex);
            SetStatus("statusUnexpectedError");
        }
        finally
        {
            _window.VerifyOnline.IsEnabled = true;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and each failure logs an attempt and returns, leaving _license
    /// null: parse, success and validity, branding id present, identity fields, branding syntax,
    /// then provisioning URLs.
    /// </summary>
    private void AcceptOnlineReply(string url, int http, bool success, string text, Uri root, string key)
    {
        LicenseResolveDto? dto;
        try
        {
            dto = InstallerOnlineLicenseActivation.TryDeserializeResolve(text);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a null result and handled by the check below.
            dto = null;
        }

        _window.Detail.Visibility = Visibility.Visible;
        if (dto is null)
        {
            Attempt(url, http, text, true, T("onlineActivationReasonDeserializeNull"));
            SetStatus("onlineActivationBpResponseMalformed");
            return;
        }

        // Runs before the checks, so a branding id found only in the raw JSON can still pass them.
        InstallerOnlineLicenseActivation.TryAugmentBrandingPackageIdFromRawJson(dto, text);
        if (!success || !dto.IsValid)
        {
            Attempt(url, http, text, true, T(success ? "onlineActivationReasonInvalidLicense" : "onlineActivationReasonBpErrorNoFallback"));
            // The server's own error message is shown when it sent one; otherwise a generic
            // invalid-licence text is used.
            SetStatusText(string.IsNullOrWhiteSpace(dto.ErrorMessage) ? T("invalidLicenseFromServer") : dto.ErrorMessage);
            return;
        }

        if (string.IsNullOrWhiteSpace(dto.BrandingPackageId))
        {
            Attempt(url, http, text, true, T("onlineActivationReasonBrandingIdEmpty"));
            SetStatus("brandingPackageIdRequired");
            return;
        }

        if (!InstallerOnlineLicenseActivation.HasInstallerIdentitySignals(dto))
        {
            Attempt(url, http, text, true, T("onlineActivationReasonMissingIdentity"));
            SetStatus("onlineActivationBpResponseIncomplete");
            return;
        }

        if (!TryCanonicalBranding(dto.BrandingPackageId, out var branding))
        {
            Attempt(url, http, text, true, T("onlineActivationReasonBrandingIdInvalid"));
            // No SetStatus here because TryCanonicalBranding already set a status specific to the
            // rejection.
            return;
        }

        if (!InstallerProvisioningUrls.TryResolveProvisioningBaseUrls(dto, url, out var publicBase, out var updateBase, out var source, out var blocking))
        {
            // blocking may be null; then the attempt reason is empty and the status falls back to
            // the unexpected-error text.
            Attempt(url, http, text, true, blocking ?? "");
            SetStatusText(blocking ?? T("statusUnexpectedError"));
            return;
        }

        Attempt(url, http, text, true, T("onlineActivationReasonOk") + " provisioning=" + source);
        // Shown instead of the dealer id in the summary; the offline path clears it.
        _dealerName = dto.Dealer?.DisplayName;
        // The key sent to the server is the one stored; the field may have been edited while the reply was awaited.
        Accept(new InstallerProgramDataLicenseJson
        {
            IsActivated = true,
            LicenseKey = key,
            LicenseKeyMasked = dto.LicenseKeyMasked,
            DealerId = !string.IsNullOrWhiteSpace(dto.DealerId) ? dto.DealerId : dto.Dealer?.DealerId?.ToString("D"),
            BrandingPackageId = branding,
            CustomerName = dto.CustomerName,
            PackageCode = dto.PackageCode,
            ActivatedAtUtc = DateTime.UtcNow,
            PublicBaseUrl = publicBase,
            UpdateBaseUrl = updateBase,
            LicenseKeyHashPrefix16 = LicenseKeyIdentifiers.HashPrefix16(key),
            ClientLimit = dto.Limits?.ClientLimit,
            StorageLimitGb = dto.Limits?.StorageLimitGb,
        }, "statusOnlineOk");
        // Not awaited; localized strings are refreshed from the same API root in the background
        // through the dispatcher.
        _ = InstallerLocalization.TryRemoteRefreshAsync(root.AbsoluteUri, _dispatcher);
    }

    private void VerifyOffline()
    {
        _license = null;
        _window.Summary.Visibility = Visibility.Collapsed;
        var key = _window.LicenseKey.Text.Trim();
        // The wire is checked against the bundled public key and the current UTC time; on failure
        // the error text is shown as the status.
        if (!InstallerOfflineLicenseActivation.TryVerify(
                key, _window.OfflineWire.Text, InstallerOfflineLicenseActivation.ReadPublicKeyPem(), DateTime.UtcNow, out var p, out var error))
        {
            BootstrapperTrace.Write("OfflineActivation rejected: " + error);
            SetStatusText(error);
            return;
        }

        // p! holds because TryVerify succeeded; a rejected branding id has already set its own
        // status.
        if (!TryCanonicalBranding(p!.BrandingPackageId, out var branding))
            return;

        _dealerName = null;
        Accept(new InstallerProgramDataLicenseJson
        {
            IsActivated = true,
            LicenseKey = key,
            DealerId = p.DealerId,
            BrandingPackageId = branding,
            CustomerName = p.CustomerName,
            PackageCode = p.PackageCode,
            IsOfflineActivated = true,
            ActivatedAtUtc = DateTime.UtcNow,
            LicenseKeyHashPrefix16 = LicenseKeyIdentifiers.HashPrefix16(key),
            ClientLimit = p.ClientLimit,
            StorageLimitGb = (int)Math.Ceiling(p.StorageLimitGb),
        }, "statusOfflineOk");
    }

    private bool TryCanonicalBranding(string? raw, out string canonical)
    {
        // A rejection code other than "empty" or "default" falls through to the syntax message.
        if (BrandingPackageIdCanonical.TryCanonicalize(raw, out canonical, out var reject))
            return true;
        SetStatus(reject switch
        {
            "empty" => "licenseBrandingPackageIdEmpty",
            "default" => "brandingPackageIdInvalidDefault",
            _ => "brandingPackageIdInvalidSyntax",
        });
        return false;
    }

    /// <summary>
    /// The only place apart from ShowMaintenance that sets _license to a non-null licence, so
    /// planning a fresh install needs one of the two verify paths.
    /// </summary>
    private void Accept(InstallerProgramDataLicenseJson license, string statusKey)
    {
        _license = license;
        BootstrapperTrace.Write("License accepted offline=" + license.IsOfflineActivated + " branding=" + license.BrandingPackageId);
        SetStatus(statusKey);
        ShowSummary();
    }

    private void ShowSummary()
    {
        // Callers reach this only after _license has been set.
        var l = _license!;
        var dash = T("summaryDash");
        // Blank values show the localized dash, so every summary line has the same shape.
        string Or(string? v) => string.IsNullOrWhiteSpace(v) ? dash : v;
        _window.Summary.Text = string.Join(Environment.NewLine,
            T("summaryTitle"),
            string.Format(T("summaryDealer"), Or(_dealerName ?? l.DealerId)),
            string.Format(T("summaryCustomer"), Or(l.CustomerName)),
            string.Format(T("summaryPackage"), Or(l.PackageCode)),
            string.Format(T("summaryBrandingId"), Or(l.BrandingPackageId)),
            string.Format(T("summaryQuota"), Or(l.ClientLimit?.ToString()), Or(l.StorageLimitGb?.ToString())),
            T(l.IsOfflineActivated ? "summaryModeOffline" : "summaryModeOnline"));
        _window.Summary.Visibility = Visibility.Visible;
    }

    private void ContinueFreshInstall()
    {
        // The licence check stays in force: nothing is planned without an accepted licence.
        if (_license is null)
        {
            // If the offline panel is already showing, the hint asks for either kind of
            // verification; otherwise it asks for online verification.
            SetStatus(_window.OfflinePanel.Visibility == Visibility.Visible ? "licenseHintNeedVerify" : "licenseHintVerifyOnlineFirst");
            return;
        }

        StartPlan(LaunchAction.Install);
    }

    private void StartPlan(LaunchAction action)
    {
        // Uninstall needs no licence. Any other action stops here if license.json cannot be
        // written, because the installed product reads its licence from there.
        if (action != LaunchAction.Uninstall && !TryWriteLicenseJson())
            return;

        _plannedAction = action;
        // Licence inputs are locked once planning starts, so _license can no longer change under
        // the running plan.
        _window.LicensePanel.IsEnabled = false;
        _window.Primary.Visibility = Visibility.Collapsed;
        _window.Detail.Visibility = Visibility.Collapsed;
        SetStatus(action == LaunchAction.Uninstall ? "statusUninstallPreparing" : "statusPlanning");
        // The result comes back through PlanComplete to OnPlanned.
        _engine.Plan(action);
    }

    /// <summary>
    /// Kabul edilen lisans ProgramData\JalriDex\license.json'a yazılır; kurulan ürün lisansı buradan okur.
    /// Onarım/yükseltmede mevcut dosya korunur.
    /// </summary>
    private bool TryWriteLicenseJson()
    {
        var path = JalriDexEnvironment.InstallerLicenseJsonPath();
        try
        {
            // Repair and upgrade keep an existing file. A fresh install always overwrites it, and
            // a maintenance run without a file writes the snapshot copy.
            if (_mode != BootstrapperLaunchMode.FreshInstall && File.Exists(path))
                return true;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Serializes _license as indented UTF-8 JSON.
            File.WriteAllText(path, JsonSerializer.Serialize(_license, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            BootstrapperTrace.Write("license.json write failed: " + ex.Message);
            _detail.AppendLine(path + ": " + ex.Message);
            _window.Detail.Visibility = Visibility.Visible;
            SetStatus("statusInstallFailed");
            return false;
        }
    }

    private void OnPlanned(int status)
    {
        if (status < 0)
        {
            // A plan failure never reaches Apply and is shown with the same result page as an
            // apply failure.
            _detail.AppendLine(string.Format(T("statusPlanFailed"), status.ToString("X8")));
            ShowResult(false, status);
            return;
        }

        _applying = true;
        _window.Progress.Visibility = Visibility.Visible;
        ShowPage("statusPlanApplying", T("statusPlanApplyingBody"));
        SetStatus("statusPlanApplying");
        // The window handle is passed to the engine as the parent for any window it shows.
        _engine.Apply(new WindowInteropHelper(_window).Handle);
    }

    private void OnApplied(int status)
    {
        _applying = false;
        _window.Progress.Visibility = Visibility.Collapsed;
        ShowResult(status >= 0, status);
    }

    private void ShowResult(bool ok, int status)
    {
        var uninstall = _plannedAction == LaunchAction.Uninstall;
        // The failing status becomes the exit code as is, so the engine reports the same value.
        _exitCode = ok ? 0 : status;
        var what = uninstall ? "uninstall" : "install";
        // Keys are built from parts, for example a failed install gives "installFailedTitle" and
        // "installFailedBody".
        ShowPage(what + (ok ? "CompletedTitle" : "FailedTitle"), T(what + (ok ? "CompletedBody" : "FailedBody")));
        SetStatus("status" + (uninstall ? "Uninstall" : "Install") + (ok ? "Completed" : "Failed"));
        _window.Cancel.Content = T("btnClose");
        if (ok)
        {
            _window.LaunchControlCenter.Visibility = uninstall ? Visibility.Collapsed : Visibility.Visible;
            SetPrimary("btnFinish", Finish);
            return;
        }

        _detail.AppendLine(string.Format(T("installFailedDetail"), status));
        _window.Detail.Visibility = Visibility.Visible;
        // Retry goes through StartPlan again, so license.json is checked or rewritten before the
        // new plan.
        SetPrimary("btnRetryInstall", () => StartPlan(_plannedAction));
    }

    private void Finish()
    {
        if (_plannedAction != LaunchAction.Uninstall && _window.LaunchControlCenter.IsChecked == true)
        {
            // If no installed executable is found, nothing is started and the window still closes.
            var exe = TechnicalProductPathResolver.TryFindInstalledControlCenterExe();
            try
            {
                if (exe is not null)
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                BootstrapperTrace.Write("Control Center start failed: " + ex.Message);
            }
        }

        _window.Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing before apply, or after the result, goes ahead without asking.
        if (_applying && !Confirm("msgAppTitle", "msgConfirmCancelInstall"))
            e.Cancel = true;
    }

    private void OpenProgramsAndFeatures()
    {
        try
        {
            // Opens the Programs and Features panel through control.exe; a failure is only traced.
            Process.Start(new ProcessStartInfo("control.exe", "appwiz.cpl") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            BootstrapperTrace.Write("Programs and Features could not be opened: " + ex.Message);
        }
    }

    private void ShowBlocked(string titleKey, string body)
    {
        ShowPage(titleKey, body);
        // Also leaves the Primary button unset, so Close is the only action offered.
        _exitCode = ErrorProductVersion;
        _window.Cancel.Content = T("btnClose");
    }

    private void ShowPage(string titleKey, string body)
    {
        _window.PageTitle.Text = T(titleKey);
        _window.PageBody.Text = body;
    }

    private void SetPrimary(string textKey, Action action)
    {
        _primary = action;
        _window.Primary.Content = T(textKey);
        _window.Primary.Visibility = Visibility.Visible;
    }

    private void SetStatus(string key) => SetStatusText(T(key));

    private void SetStatusText(string text)
    {
        _window.Status.Text = text;
        // Each status shown is also written to the engine's log, so the bundle log follows the UI.
        _engine.Log(LogLevel.Standard, "Status: " + text);
    }

    private bool Confirm(string titleKey, string bodyKey) =>
        MessageBox.Show(_window, T(bodyKey), T(titleKey), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void Attempt(string url, int? http, string body, bool isBackupPlatform, string reason)
    {
        InstallerOnlineLicenseActivation.LogInstallerAttempt(BootstrapperTrace.Write, url, http, body, isBackupPlatform, reason);
        // The body is cut to its first 300 characters to keep the detail text short.
        _detail.AppendLine(T("onlineActivationDetailUrlLine") + url)
            .AppendLine(T("onlineActivationDetailHttpLine") + (http?.ToString() ?? "—"))
            .AppendLine(T("onlineActivationDetailBpLine") + isBackupPlatform)
            .AppendLine(T("onlineActivationDetailReasonLine") + reason)
            .AppendLine(T("onlineActivationDetailBodyLine") + InstallerOnlineLicenseActivation.FirstChars(body, 300));
    }

    /// <summary>Kullanıcının girdiği API kökü: şema yoksa https; sonda tek '/'.</summary>
    private static Uri? NormalizeApiRoot(string raw)
    {
        var t = (raw ?? "").Trim().TrimEnd('/');
        if (t.Length == 0)
            return null;
        if (!t.Contains("://", StringComparison.Ordinal))
            t = "https://" + t;
        return Uri.TryCreate(t + "/", UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            ? u
            : null;
    }

    /// <summary>
    /// Every key is looked up under the installer.bootstrapper prefix.
    /// </summary>
    private static string T(string key) => InstallerLocalization.UiText("installer.bootstrapper." + key);
}
