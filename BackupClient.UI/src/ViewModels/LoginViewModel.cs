/*
 * Drives the WPF login screen. LoginAsync checks the email and password, probes the login API
 * candidates in order with a two-second TCP connect, and keeps the first that answers. It then
 * reuses a cached session for that server or posts the credentials to it, and passes the result to
 * CompleteLoginIfLicensedAsync for license validation. If no server can be used,
 * TryCompleteOfflineLoginAsync builds a session from the local cache or a bare offline session,
 * but only while the local license is valid; ContinueOfflineAsync runs the same path on demand.
 * Two fields carry state between these steps: _loginSessionApiServer points license validation at
 * the host that authenticated, and _offlineLoginMode switches it to local-only checks. The shown
 * code raises LoginSucceeded only in FinishLoginSuccessAsync; failures instead set ErrorMessage
 * and HasError and add the correlation id.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using BackupClient.Core.Services;
using BackupClient.Network;
using BackupClient.UI.Services;
using BackupClient.UI.Views;
using Shared.Contracts.DTOs;
using BackupClient.Security;


namespace BackupClient.UI.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>UI <see cref="IsBusy"/> her zaman UI thread üzerinden; servis dönüşlerinden sonra çağrıyorsuz.</summary>
    private void SetIsBusyUi(bool busy)
    {
        // Application.Current can be null, so a missing dispatcher counts the same as already
        // being on the UI thread. Otherwise Invoke blocks the calling worker until the UI thread
        // has set IsBusy, so the CanExecute change for LoginCommand is raised on the UI thread
        // even after a ConfigureAwait(false) continuation.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            IsBusy = busy;
        }
        else
        {
            dispatcher.Invoke(() => IsBusy = busy);
        }
    }

    /// <summary>
    /// The logger is tagged with this view model as its source context, so every login log entry,
    /// including those written through LoginDiagnostics, can be filtered by class.
    /// </summary>
    private readonly ILogger _logger = Serilog.Log.ForContext<LoginViewModel>();
    private readonly BackupClient.Security.ClientAuthService _authService;
    private readonly Shared.Contracts.Models.ClientConfiguration _clientConfig;
    private readonly LicenseService _licenseService;
    /// <summary>Son başarılı auth/login adayındaki API sunucusu (lisans doğrulaması bu host/port ile yapılır).</summary>
    private Shared.Contracts.Models.ServerConnection? _loginSessionApiServer;

    /// <summary>
    /// A change to Email re-evaluates CanLogin, so the login command turns on once Email is
    /// non-blank and HasPassword is true.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _email = string.Empty;

    /// <summary>
    /// Failure paths set this text together with HasError; the text usually ends with the
    /// correlation id so the user can quote it.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Set to true on every failure path and reset at the start of each attempt and in
    /// FinishLoginSuccessAsync. TryCompleteOfflineLoginAsync also reads it to decide whether the
    /// offline login succeeded.
    /// </summary>
    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// Giriş yapıldıktan sonra açılacak ana pencereyi dışarıdan set et.
    /// </summary>
    public event EventHandler? LoginSucceeded;

    /// <summary>
    /// Only stores the injected services; no network or file work happens until a command runs.
    /// </summary>
    public LoginViewModel(
        ClientAuthService authService,
        ClientConfiguration clientConfig,
        LicenseService licenseService)
    {
        _authService = authService;
        _clientConfig = clientConfig;
        _licenseService = licenseService;
    }

    /// <summary>
    /// True for the whole length of an attempt. CanLogin and CanExecuteContinueOffline both return
    /// false while it is set, so a second attempt cannot start while one is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool _isBusy;

    /// <summary>
    /// CanLogin reads this flag instead of the password itself, because the password only arrives
    /// later as the command parameter.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool _hasPassword;

    /// <summary>
    /// Set only after a failed server attempt, from IsLicenseValid, and set back to false in
    /// FinishLoginSuccessAsync. It is what turns on the "continue locally" command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueOfflineCommand))]
    private bool _canContinueOffline;

    /// <summary>
    /// A fresh id is made for each login attempt. It is written to the log entries and appended to
    /// error messages as the error code, so a reported code can be matched to the log.
    /// ContinueOfflineAsync reuses it.
    /// </summary>
    [ObservableProperty]
    private string? _loginCorrelationId;

    /// <summary>Son denemenin yazıldığı login log dosyasının yolu (Logu Aç çağrısına aktarılır).</summary>
    [ObservableProperty]
    private string? _lastLoginLogFilePath;

    // XAML'den gelen parametre: PasswordBox (ya da CommandParameter="{Binding ElementName=..."}) ile şifreyi alıyoruz.
    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync(object? parameter)
    {
        // Taking the password from a PasswordBox parameter keeps it out of a bound view-model
        // property; a plain string parameter is also accepted.
        string? password = null;
        if (parameter is PasswordBox passwordBox)
            password = passwordBox.Password;   // secure password alanı
        else if (parameter is string s)
            password = s;                      // fallback
        // Validation failures also clear the correlation id and log path, because nothing was
        // logged for this attempt and the UI should not offer a stale log.
        if (string.IsNullOrWhiteSpace(password))
        {
            ErrorMessage = "Şifre gereklidir.";
            HasError = true;
            LoginCorrelationId = null;
            LastLoginLogFilePath = null;
            return;
        }

        // The email check only requires an '@' anywhere; for example "a@b" passes and "admin"
        // fails.
        if (string.IsNullOrWhiteSpace(Email) || !Email.Contains('@', StringComparison.Ordinal))
        {
            ErrorMessage = "Kullanıcı adı olarak geçerli bir e-posta adresi girin.";
            HasError = true;
            LoginCorrelationId = null;
            LastLoginLogFilePath = null;
            return;
        }

        // Busy is set before any await. The finally block at the end clears it on every return,
        // including the early returns inside the try.
        SetIsBusyUi(true);
        HasError = false;
        ErrorMessage = string.Empty;
        // Cleared so that a server recorded by an earlier attempt is not used to validate the
        // license for this one.
        _loginSessionApiServer = null;
        string correlationId = LoginDiagnostics.NewCorrelationId();
        LoginCorrelationId = correlationId;
        // The log file path is resolved up front so the "open log" action points to the file this
        // attempt writes to.
        LastLoginLogFilePath = LoginDiagnostics.ResolveLoginArtifactFilePath();

        try
        {
            // The provisioned-installer flag changes three things: which candidates are listed,
            // the wording of the no-server error, and whether the REST client may fan out to
            // localhost endpoints.
            bool provisionedInstaller = LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _);
            string maskedEmail = LoginDiagnostics.MaskEmail(Email);
            string? licenseKey = await _licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false);
            string licenseKeyMasked = LoginDiagnostics.MaskLicenseKey(licenseKey);
            // Candidates come back in priority order; the loop below stops at the first one that
            // accepts a TCP connection.
            var candidates = ClientApiServerResolver.EnumerateLoginApiCandidates(_clientConfig, provisionedInstaller);
            string candidateText = ClientApiServerResolver.FormatCandidateSummaries(candidates);
            // The first candidate is used only for the attempt log entry; the server actually used
            // is chosen by the probe loop.
            var firstBootstrap = candidates.FirstOrDefault()?.Connection;
            string configSource = LoginDiagnostics.ClassifyConfigSource(
                BackupClient.Core.Configuration.ClientPathsLayout.LastLoadedClientConfigurationPath);

            LoginDiagnostics.LogLoginAttempt(_logger, correlationId, maskedEmail, firstBootstrap, candidateText, _clientConfig);

            // With no candidates there is nothing to probe and offline login is not tried. The
            // user gets a message about configuration, worded for the provisioned or manual setup.
            if (candidates.Count == 0)
            {
                var noServer = new InvalidOperationException(
                    provisionedInstaller
                        ? "Merkez sunucu adresi bulunamadı."
                        : "Yapılandırılmış API uç noktası yok.");
                LoginDiagnostics.LogConnectionFailed(
                    _logger, correlationId,
                    attemptedBaseUrl: "—",
                    host: "—",
                    port: 0,
                    configSource: configSource,
                    exception: noServer,
                    httpMethodPath: "—");
                ErrorMessage = provisionedInstaller
                    ? "Merkez sunucu adresi bulunamadı.\n\n" +
                     "ProgramData lisans profilinde publicBaseUrl / apiBaseUrl veya license.json içinde publicBaseUrl tanımlı olmalıdır.\n\n" +
                     "Hata Kodu: " + correlationId
                    : "BackupPlatform API sunucusu tanımlı değil veya yedek hedefi satırlarından güvenli şekilde çıkarılamıyor.\n\n" +
                     "Lisans kayıt ekranında veya Ayarlar’da «API uç noktası» olarak Control Center’ın HTTPS adresini " +
                     "(genelde port " + JalriDexEnvironment.ApiHttpsListenPort + ") girin.\n\n" +
                     "Hata Kodu: " + correlationId;
                HasError = true;
                return;
            }

            _logger.Information(
                "Login API aday sırası CorrelationId={CorrelationId}: {CandidateList}",
                correlationId, candidateText);

            // The same host:port can appear under several sources, so a failed address is
            // remembered and skipped. For example, with candidates A:443, B:5001, A:443, a failed
            // probe of A means the third entry is never probed again.
            var tcpExcludedHostPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ServerConnection? server = null;
            string? serverSource = null;
            string? lastTcpFailedHostPort = null;
            foreach (ClientApiServerResolver.ApiServerCandidate cand in candidates)
            {
                string hp = $"{cand.Connection.Host}:{cand.Connection.Port}";
                if (tcpExcludedHostPorts.Contains(hp))
                    continue;
                string attemptedBase = ClientApiServerResolver.FormatApiBaseUrl(cand.Connection);
                (bool tcpOk, Exception? tcpFail) = await TryTcpConnectAsync(cand.Connection.Host, cand.Connection.Port).ConfigureAwait(false);
                // A failed probe is logged and the loop moves on. When the probe returned false
                // without an exception, a SocketException with TimedOut is built so the log always
                // carries an exception.
                if (!tcpOk)
                {
                    lastTcpFailedHostPort = hp;
                    tcpExcludedHostPorts.Add(hp);
                    LoginDiagnostics.LogServerResolution(_logger, correlationId, cand.Connection, cand.Source, candidateText, licenseKeyMasked);
                    LoginDiagnostics.LogConnectionFailed(
                        _logger,
                        correlationId,
                        attemptedBaseUrl: attemptedBase,
                        host: cand.Connection.Host,
                        port: cand.Connection.Port,
                        configSource: configSource,
                        exception: tcpFail ?? new SocketException((int)SocketError.TimedOut),
                        httpMethodPath: "TCP (ön kontrol)",
                        elapsed: TimeSpan.FromSeconds(2));
                    continue;
                }

                // The first reachable candidate wins. Its source is kept only for logging, and
                // break stops any further probing.
                server = cand.Connection;
                serverSource = cand.Source;
                LoginDiagnostics.LogServerResolution(_logger, correlationId, server, serverSource ?? "—", candidateText, licenseKeyMasked);
                _logger.Information(
                    "Login TCP başarılı CorrelationId={CorrelationId}: selectedBaseUrl={BaseUrl} source={Source}",
                    correlationId,
                    attemptedBase,
                    serverSource);
                break;
            }

            // When no candidate is reachable, offline login is tried first. The error message is
            // built only if that returns false, which also overwrites any message the offline path
            // left behind.
            if (server == null)
            {
                if (await TryCompleteOfflineLoginAsync(password, correlationId, configSource).ConfigureAwait(false))
                    return;

                // The local-mode hint and command are offered only when the local license checks
                // out.
                CanContinueOffline = _licenseService.IsLicenseValid();
                const string axisIntro = "Sunucuya ulaşılamıyor.\n";
                // Only the last address that failed is shown; earlier failures are in the log.
                string? lastFail = lastTcpFailedHostPort;
                string tcpLine = string.IsNullOrWhiteSpace(lastFail)
                    ? string.Empty
                    : "Bağlanmaya çalışılan adres: " + lastFail + "\n";
                ErrorMessage =
                    axisIntro + tcpLine +
                    "Bu adres veya sıradaki adaylar geçersiz, kapalı veya eski (yanlış port) olabilir.\n\n" +
                    (CanContinueOffline
                        ? "Yerel lisansınız geçerli görünüyor — «Yerel modda devam et» ile yedeklemeye devam edebilirsiniz.\n\n"
                        : "") +
                    "Hata Kodu: " + correlationId + "\n\n" +
                    "API sunucusu olarak Control Center HTTPS portunu kullanın; gerekirse «Sunucu adresini değiştir» ile güncelleyin.";
                HasError = true;
                return;
            }

            // The API scope ties a cached session to this server, so a session saved against a
            // different host:port is not matched here.
            string apiScope = LoginSessionCache.FormatApiScope(server);
            string clientIdForAuth = _clientConfig.ClientId ?? string.Empty;
            // A cached session for this user, password, client id and server skips the network
            // call. It still records the server and goes through license validation.
            if (LoginSessionCache.TryUseLocalSession(Email, password, clientIdForAuth, apiScope, out string localAccess, out DateTime tokenExpires, out var cachedPerms))
            {
                _loginSessionApiServer = server;
                _authService.SetToken(localAccess, tokenExpires);
                _authService.SetPermissions(cachedPerms);
                _logger.Information("Login yerel oturum önbelleği kullanıldı (merkez auth/login atlandı) CorrelationId={CorrelationId}", correlationId);
                await CompleteLoginIfLicensedAsync(correlationId, configSource).ConfigureAwait(false);
                return;
            }

            try
            {
                // One 30-second budget covers the whole authenticate call. When it runs out, the
                // call is expected to fail with TaskCanceledException, which the catch below
                // handles like a transport error.
                using var loginCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // This client is disposed when the try block ends; license validation later builds
                // its own client for the same server.
                using var apiClient = new RestBackupApiClient(server, null, forbidLocalHostEndpointFanout: provisionedInstaller);
                var authRequest = new AuthenticationRequest
                {
                    Username = Email,
                    Password = password, // secure poolden gelen şifre
                    ClientId = _clientConfig.ClientId
                };

                var response = await apiClient.AuthenticateAsync(authRequest, loginCts.Token).ConfigureAwait(false);

                // Success needs both the flag and a token. A response without a token falls to the
                // rejection branch.
                if (response.IsAuthenticated && response.Token != null)
                {
                    _loginSessionApiServer = server;
                    // When a password change is required, the temporary token is handed to the
                    // change-password window instead of _authService. This attempt ends without
                    // license validation or LoginSucceeded, and the login window is closed.
                    if (response.PasswordChangeRequired)
                    {
                        // Şifre değiştirme dialogu göster
                        var dispatcherChg = System.Windows.Application.Current?.Dispatcher;
                        // Without a dispatcher the window cannot be created, so the attempt fails
                        // with a message instead of throwing off the UI thread.
                        if (dispatcherChg == null)
                        {
                            ErrorMessage =
                                "Şifre ekranı açılamadı (Dispatcher yok).\n\nHata Kodu: " + correlationId;
                            HasError = true;
                            return;
                        }

                        // The window is created, filled and shown on the UI thread (WPF needs an STA thread).
                        bool changePasswordShown = await dispatcherChg.InvokeAsync(() =>
                        {
                            // The view comes from the service provider. If its DataContext is not
                            // the expected view model, the lambda returns false and the caller
                            // reports the error.
                            var changePasswordView = App.ServiceProvider.GetRequiredService<ChangePasswordView>();
                            var changePasswordVm = changePasswordView.DataContext as ChangePasswordViewModel;
                            if (changePasswordVm == null)
                                return false;

                            changePasswordVm.CurrentUsername = Email;
                            changePasswordVm.CurrentServerAddress =
                                $"{server.Host}:{server.Port}";
                            changePasswordVm.ServerUseTls = server.UseTls;
                            changePasswordVm.ClientId = _clientConfig.ClientId;
                            changePasswordVm.TempToken = response.Token;
                            // A missing expiry defaults to eight hours from now in UTC, the same
                            // default used on the normal success path.
                            changePasswordVm.TempExpiry = response.ExpiresAt ?? DateTime.UtcNow.AddHours(8);
                            changePasswordVm.TempPermissions = response.Permissions;
                            changePasswordVm.RememberMe = RememberMeForSession;

                            changePasswordView.Show();
                            // Only the first LoginView found is closed, after the new window is
                            // shown, so the application always has an open window at that point.
                            foreach (Window w in System.Windows.Application.Current.Windows)
                            {
                                if (w is LoginView)
                                {
                                    w.Close();
                                    break;
                                }
                            }
                            return true;
                        });
                        // Both outcomes return; only the failure sets an error, because on success
                        // the login window has already been closed.
                        if (!changePasswordShown)
                        {
                            _logger.Error("Şifre penceresi DataContext ChangePasswordViewModel değil");
                            ErrorMessage = "Şifre ekranı açılamadı. Uygulamayı yeniden başlatın.\n\nHata Kodu: " + correlationId;
                            HasError = true;
                        }
                        return;
                    }

                    // AuthService ortamını mevcut API'ye uyarla
                    var expiresAt = response.ExpiresAt ?? DateTime.UtcNow.AddHours(8);
                    // The token and permissions are applied before the session is cached, so a
                    // later cached-session login restores the same expiry and permissions.
                    _authService.SetToken(response.Token, expiresAt);
                    _authService.SetPermissions(response.Permissions);
                    // The session is saved under the same user, password, client id and scope that
                    // TryUseLocalSession checks. RememberMeForSession is passed along with it.
                    LoginSessionCache.SaveValidatedSession(Email, password, clientIdForAuth, apiScope, response.Token, expiresAt, response.Permissions, RememberMeForSession);

                    _logger.Information("Giriş başarılı (merkez sunucu) CorrelationId={CorrelationId} User={User}", correlationId, Email);
                }
                else
                {
                    // A rejection calls LoginSessionCache.Clear. The transport-failure branch
                    // below does not; it keeps the cache and tries offline login.
                    LoginSessionCache.Clear();
                    ErrorMessage =
                        (response.ErrorMessage ?? "Geçersiz kullanıcı adı veya şifre.") +
                        "\n\n" +
                        "Bu giriş web sitesi hesabından farklıdır: yedekleme sunucusundaki istemci adı veya bu bilgisayarın lisans e-postası ve şifresi kullanılır (şifre sunucu yöneticisi tarafından belirlenir).\n" +
                        "Sunucu adresi yanlışsa «Sunucu adresini değiştir» ile güncelleyin; ayrıntı için «Logu Aç».\n\n" +
                        "Hata Kodu: " + correlationId;
                    HasError = true;
                    return;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or SocketException or TaskCanceledException)
            {
                // Only transport-level errors reach this branch. Anything else thrown during
                // authentication goes to the outer catch, which has no offline fallback.
                string failedBase = ClientApiServerResolver.FormatApiBaseUrl(server);
                LoginDiagnostics.LogConnectionFailed(
                    _logger,
                    correlationId,
                    attemptedBaseUrl: failedBase,
                    host: server.Host,
                    port: server.Port,
                    configSource: configSource,
                    exception: ex,
                    httpMethodPath: "POST auth/login",
                    elapsed: TimeSpan.FromSeconds(30));

                string httpReason = LoginDiagnostics.NonEmptyExceptionMessage(ex);
                // The reason text is taken before the offline attempt, so the technical summary
                // still names the original HTTP failure if offline login fails.
                if (await TryCompleteOfflineLoginAsync(password, correlationId, configSource).ConfigureAwait(false))
                    return;

                CanContinueOffline = _licenseService.IsLicenseValid();
                ErrorMessage =
                    "Sunucuya ulaşılamıyor.\n" +
                    $"Bağlanmaya çalışılan adres: {server.Host}:{server.Port}\n" +
                    "Bu adres geçerli değil, TLS uyumsuz veya geçici olarak erişilemiyor olabilir.\n\n" +
                    (CanContinueOffline
                        ? "Yerel lisansınız geçerli görünüyor — «Yerel modda devam et» ile yedeklemeye devam edebilirsiniz.\n\n"
                        : "") +
                    "Hata Kodu: " + correlationId + "\n\n" +
                    "Teknik özet: " + httpReason;
                HasError = true;
                return;
            }

            // Giriş başarılı -> Lisans kontrolü
            await CompleteLoginIfLicensedAsync(correlationId, configSource).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // configSource is declared inside the try block and is out of scope here, so the
            // classification is worked out again for the log.
            string config2 = LoginDiagnostics.ClassifyConfigSource(
                BackupClient.Core.Configuration.ClientPathsLayout.LastLoadedClientConfigurationPath);
            LoginDiagnostics.LogConnectionFailed(
                _logger,
                correlationId,
                attemptedBaseUrl: "—",
                host: "—",
                port: 0,
                configSource: config2,
                exception: ex,
                httpMethodPath: "—");

            string userMsg = LoginDiagnostics.NonEmptyExceptionMessage(ex);
            ErrorMessage = "Giriş sırasında beklenmeyen hata: " + userMsg + "\n\nHata Kodu: " + correlationId;
            HasError = true;
            return;
        }
        finally
        {
            // Runs on every exit from the try and catch blocks, so the busy state cannot stay set
            // after an early return or an exception.
            SetIsBusyUi(false);
        }
    }

    /// <summary>
    /// Each probe uses a new TcpClient with a two-second cancellation. A timeout or refusal throws
    /// and comes back as (false, exception). A connect that completes returns the client's
    /// Connected state with no exception.
    /// </summary>
    private static async Task<(bool ok, System.Exception? failure)> TryTcpConnectAsync(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await client.ConnectAsync(host, port, ct.Token).ConfigureAwait(false);
            return (client.Connected, null);
        }
        catch (Exception ex)
        {
            return (false, ex);
        }
    }

    /// <summary>Önbellekli oturum + geçerli lisans ile offline giriş tamamlanır; başarısızsa false.</summary>
    private async Task<bool> TryCompleteOfflineLoginAsync(string password, string correlationId, string configSource)
    {
        // Offline login is refused while the local license is invalid, so callers fall back to
        // their own error message.
        if (!_licenseService.IsLicenseValid())
            return false;

        string clientId = _clientConfig.ClientId ?? string.Empty;
        bool sessionApplied = false;
        // Each candidate's scope is tried in order. The first cached session that matches sets the
        // token and permissions and records that candidate as the login server for license
        // validation.
        foreach (ClientApiServerResolver.ApiServerCandidate cand in ClientApiServerResolver.EnumerateLoginApiCandidates(
                     _clientConfig,
                     LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _)))
        {
            string scope = LoginSessionCache.FormatApiScope(cand.Connection);
            if (LoginSessionCache.TryUseLocalSession(Email, password, clientId, scope, out string access, out DateTime exp, out var perms))
            {
                _authService.SetToken(access, exp);
                _authService.SetPermissions(perms);
                _loginSessionApiServer = cand.Connection;
                sessionApplied = true;
                break;
            }
        }

        // If no scoped session matches, a session for the same user, password and client id is
        // accepted regardless of server. _loginSessionApiServer is not set on this path.
        if (!sessionApplied
            && LoginSessionCache.TryUseLocalSessionIgnoringApiScope(Email, password, clientId, out string loosAccess, out DateTime loosExp, out var loosPerms))
        {
            _authService.SetToken(loosAccess, loosExp);
            _authService.SetPermissions(loosPerms);
            sessionApplied = true;
        }

        // With no cached session at all, the auth service is put into an offline local session
        // instead of holding a token.
        if (!sessionApplied)
            _authService.SetOfflineLocalSession();

        // Both flags are set before license validation. _offlineLoginMode makes
        // CompleteLoginIfLicensedAsync check the license locally and stops the expiry warning
        // dialog; OpenedInOfflineMode is read from outside.
        _offlineLoginMode = true;
        OpenedInOfflineMode = true;
        _logger.Information("Login yerel çevrimdışı mod CorrelationId={CorrelationId} cachedSession={Cached}", correlationId, sessionApplied);

        await CompleteLoginIfLicensedAsync(correlationId, configSource).ConfigureAwait(false);
        // CompleteLoginIfLicensedAsync reports failure by setting HasError or calling Logout, not
        // by a return value, so success is read back from both. For example, an inactive local
        // license sets HasError and this returns false.
        return _authService.IsAuthenticated && !HasError;
    }

    /// <summary>Lisans doğrulaması + başarı durumu. Sunucu hatasında <see cref="LoginViewModel.HasError"/> true olabilir.</summary>
    private async Task CompleteLoginIfLicensedAsync(string correlationId, string configSource)
    {
        try
        {
            // The license cache is cleared so validation reads the current license state instead
            // of a result cached earlier.
            _licenseService.ClearCache();
            bool licenseProvisioned = LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _);
            // Online validation runs only when neither the offline-mode flag nor an offline local
            // session is active. A cached-session login with a real token counts as online.
            bool canValidateLicenseOnline =
                !_offlineLoginMode &&
                !_authService.IsOfflineLocalSession;

            ServerConnection? licServer = null;
            if (canValidateLicenseOnline)
            {
                // The server that just authenticated is preferred. Resolving the central server
                // from configuration is only a fallback, for example after an offline session that
                // matched without a scope.
                if (_loginSessionApiServer != null)
                    licServer = _loginSessionApiServer;
                else if (ClientApiServerResolver.TryResolveCentralApiServer(
                             _clientConfig, licenseProvisioned, out ServerConnection? resolvedLic, out _))
                    licServer = resolvedLic;
            }

            // Online mode with no server blocks the login: the dialog is shown and the user is
            // logged out rather than falling back to local validation.
            if (canValidateLicenseOnline && licServer == null)
            {
                LoginDiagnostics.LogWithCorrelation(_logger, correlationId, "Login.LicenseValidate", () =>
                    _logger.Error("Login.LicenseValidate skipped: merkez API adresi çözülemedi"));
                await LicenseIssueDialog.ShowBlockedAsync(
                    System.Windows.Application.Current?.MainWindow,
                    _licenseService,
                    Email,
                    "Merkez sunucu adresi bulunamadı.",
                    headingText: "Bağlantı").ConfigureAwait(false);
                _authService.Logout();
                return;
            }

            if (canValidateLicenseOnline && licServer != null)
            {
                LoginDiagnostics.LogWithCorrelation(
                    _logger,
                    correlationId,
                    "Login.LicenseValidate",
                    () =>
                        _logger.Information(
                            "Login.LicenseValidate host={Host} port={Port} tls={Tls} configSource={Src}",
                            licServer.Host,
                            licServer.Port,
                            licServer.UseTls,
                            configSource));

                // The provisioned-installer flag is passed again, so validation follows the same
                // localhost fan-out rule as authentication.
                using var licenseValidateClient = new RestBackupApiClient(
                    licServer,
                    null,
                    forbidLocalHostEndpointFanout: licenseProvisioned);

                // forceOnline makes the result come from the server that was just chosen, not from
                // a locally cached license.
                var validation = await _licenseService.ValidateLicenseAsync(
                        null,
                        null,
                        true,
                        CancellationToken.None,
                        licenseValidateClient,
                        forceOnline: true)
                    .ConfigureAwait(false);

                // All three conditions must hold: a valid result, a license object, and an active
                // license. A valid response with an expired license still blocks.
                if (!validation.IsValid || validation.License == null || !validation.License.IsActive())
                {
                    string msg = string.IsNullOrWhiteSpace(validation.ErrorMessage)
                        ? "Lisans geçersiz veya süresi dolmuş."
                        : validation.ErrorMessage;
                    LicenseIssueDialogResult issueResult = await LicenseIssueDialog.ShowBlockedAsync(
                        System.Windows.Application.Current?.MainWindow,
                        _licenseService,
                        Email,
                        msg);
                    _authService.Logout();
                    // If the dialog cleared the local license, the registration window becomes the
                    // main window and is shown before the login window closes, so the application
                    // keeps an open window.
                    if (issueResult == LicenseIssueDialogResult.ClearedLocalLicense)
                    {
                        if (System.Windows.Application.Current?.Dispatcher != null)
                        {
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                var login = System.Linq.Enumerable.FirstOrDefault(
                                    System.Linq.Enumerable.OfType<LoginView>(System.Windows.Application.Current.Windows));
                                var reg = App.ServiceProvider.GetRequiredService<LicenseRegistrationView>();
                                System.Windows.Application.Current.MainWindow = reg;
                                reg.Show();
                                login?.Close();
                            });
                        }
                    }
                    return;
                }

                await FinishLoginSuccessAsync(validation.License).ConfigureAwait(false);
                return;
            }

            // Reached only in offline mode. The license is checked with preferLocal and no API
            // client, so no network call is needed.
            var validationOffline = await _licenseService.ValidateLicenseAsync(
                    null,
                    null,
                    false,
                    CancellationToken.None,
                    null,
                    forceOnline: false,
                    preferLocal: true)
                .ConfigureAwait(false);

            // Offline failures are reported inline through ErrorMessage rather than a dialog, and
            // the user is logged out.
            if (!validationOffline.IsValid || validationOffline.License == null || !validationOffline.License.IsActive())
            {
                string msg = string.IsNullOrWhiteSpace(validationOffline.ErrorMessage)
                    ? "Lisans geçersiz veya süresi dolmuş."
                    : validationOffline.ErrorMessage;
                HasError = true;
                ErrorMessage = msg + "\n\nHata Kodu: " + correlationId;
                _authService.Logout();
                return;
            }

            await FinishLoginSuccessAsync(validationOffline.License).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // In offline mode an exception from the license check is ignored if a second local
            // validation passes; the login then finishes as if nothing had failed.
            if (_offlineLoginMode || _authService.IsOfflineLocalSession)
            {
                var fallback = await _licenseService.ValidateLicenseAsync(
                        null,
                        null,
                        false,
                        CancellationToken.None,
                        null,
                        forceOnline: false,
                        preferLocal: true)
                    .ConfigureAwait(false);
                if (fallback.IsValid && fallback.License != null && fallback.License.IsActive())
                {
                    _logger.Warning(ex, "Çevrimdışı girişte lisans ağı hatası yok sayıldı CorrelationId={CorrelationId}", correlationId);
                    await FinishLoginSuccessAsync(fallback.License).ConfigureAwait(false);
                    return;
                }
            }

            // The server is worked out only for the failure log entry. If nothing resolves, a
            // placeholder with "?" host and port 0 is logged.
            bool failedProv = LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _);
            ServerConnection server;
            if (_loginSessionApiServer != null)
                server = _loginSessionApiServer;
            else if (!ClientApiServerResolver.TryResolveCentralApiServer(
                         _clientConfig, failedProv, out ServerConnection? resolved, out _))
            {
                server = new ServerConnection
                {
                    Name = "?",
                    Host = "?",
                    Port = 0,
                    UseTls = true,
                    BackupDestination = Shared.Contracts.Enums.BackupDestinationType.Server
                };
            }
            else
                server = resolved;

            LoginDiagnostics.LogConnectionFailed(
                _logger,
                correlationId,
                attemptedBaseUrl: ClientApiServerResolver.FormatApiBaseUrl(server),
                host: server.Host,
                port: server.Port,
                configSource: configSource,
                exception: ex,
                httpMethodPath: "license/validate (indirect)");
            _logger.Error(ex, "Lisans doğrulaması sırasında hata CorrelationId={CorrelationId}", correlationId);
            // Connection and validation errors end in the blocking dialog plus Logout. The same
            // switch to the registration window follows if the local license was cleared.
            LicenseIssueDialogResult connResult = await LicenseIssueDialog.ShowBlockedAsync(
                System.Windows.Application.Current?.MainWindow,
                _licenseService,
                Email,
                LoginDiagnostics.NonEmptyExceptionMessage(ex) + " (Hata Kodu: " + correlationId + ")",
                headingText: "Lisans doğrulanamadı").ConfigureAwait(false);
            _authService.Logout();
            if (connResult == LicenseIssueDialogResult.ClearedLocalLicense)
            {
                if (System.Windows.Application.Current?.Dispatcher != null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var login = System.Linq.Enumerable.FirstOrDefault(
                            System.Linq.Enumerable.OfType<LoginView>(System.Windows.Application.Current.Windows));
                        var reg = App.ServiceProvider.GetRequiredService<LicenseRegistrationView>();
                        System.Windows.Application.Current.MainWindow = reg;
                        reg.Show();
                        login?.Close();
                    });
                }
            }
        }
    }

    private async Task FinishLoginSuccessAsync(LicenseInfo license)
    {
        // The warning shows only for 1 to 7 remaining days, and never in offline mode. For
        // example, 3 days shows the dialog, while 0, 8 or null do not.
        int? remainingDays = license.GetRemainingDays();
        if (remainingDays.HasValue && remainingDays.Value > 0 && remainingDays.Value <= 7 && !_offlineLoginMode)
        {
            await LicenseExpiringSoonDialog.ShowAsync(System.Windows.Application.Current?.MainWindow, license, Email, remainingDays.Value).ConfigureAwait(false);
        }

        // Clearing the error and the offline option before raising the event leaves the login view
        // in a clean state for whoever handles LoginSucceeded.
        HasError = false;
        CanContinueOffline = false;
        // The event is raised on the UI thread, because this method is usually reached after
        // ConfigureAwait(false) continuations and handlers open windows.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null)
        {
            await dispatcher.InvokeAsync(
                () => LoginSucceeded?.Invoke(this, EventArgs.Empty));
        }
        else
        {
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Çevrimdışı modda son yedekleme/log labels için yerel önbellek kullanılacaksa true döndür.</summary>
    public bool OpenedInOfflineMode { get; private set; }

    /// <summary>
    /// Set by TryCompleteOfflineLoginAsync and read by license validation and the expiry warning.
    /// </summary>
    private bool _offlineLoginMode;

    /// <summary>Oturum açık kalsın: aynı PC'de aynı Control Center + şifrede token yeniden kullanılır (süre: <see cref="LoginSessionCache"/>).</summary>
    public bool RememberMeForSession { get; set; }

    /// <summary>
    /// Does not check the email format or read the password; LoginAsync validates both again when
    /// it runs.
    /// </summary>
    private bool CanLogin()
    {
        return !IsBusy
               && !string.IsNullOrWhiteSpace(Email)
               && HasPassword;
    }

    /// <summary>
    /// Requires the offline option to have been offered by a failed login and no attempt to be
    /// running.
    /// </summary>
    private bool CanExecuteContinueOffline() => CanContinueOffline && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanExecuteContinueOffline))]
    private async Task ContinueOfflineAsync(object? parameter)
    {
        // The password is read the same way as in LoginAsync, because offline login still has to
        // match a cached session by password.
        string? password = null;
        if (parameter is PasswordBox passwordBox)
            password = passwordBox.Password;
        else if (parameter is string s)
            password = s;

        if (string.IsNullOrWhiteSpace(password))
        {
            ErrorMessage = "Şifre gereklidir.";
            HasError = true;
            return;
        }

        SetIsBusyUi(true);
        HasError = false;
        ErrorMessage = string.Empty;

        // The correlation id of the failed online attempt is reused when there is one, so the
        // offline attempt is logged under the same error code.
        string correlationId = LoginCorrelationId ?? LoginDiagnostics.NewCorrelationId();
        LoginCorrelationId = correlationId;
        string configSource = LoginDiagnostics.ClassifyConfigSource(
            BackupClient.Core.Configuration.ClientPathsLayout.LastLoadedClientConfigurationPath);

        try
        {
            // Success leaves the work to FinishLoginSuccessAsync; failure replaces any message
            // from the offline path with a local-mode explanation.
            if (await TryCompleteOfflineLoginAsync(password, correlationId, configSource).ConfigureAwait(false))
                return;

            ErrorMessage =
                "Yerel modda devam edilemedi.\n\n" +
                "Bu bilgisayarda geçerli bir lisans kaydı bulunamadı veya «Beni Hatırla» oturumu süresi dolmuş.\n\n" +
                "Hata Kodu: " + correlationId;
            HasError = true;
        }
        finally
        {
            SetIsBusyUi(false);
        }
    }
}
