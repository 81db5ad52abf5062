/*
 * Code-behind for a WPF settings page that loads the client configuration into its editors, tracks
 * whether the user has changed anything, and fetches the backup server's certificate over HTTPS.
 * The constructor routes change events from every text box, password box, toggle and selector to
 * OnAnyEditorChanged and OnAnySelectionChanged. It then fills the controls while
 * _suppressDirtyTracking is true, so that loading does not count as an edit. Certificate retrieval
 * walks the endpoints from BuildOrderedApiCandidates and requests /udp/cert from each. The body
 * must parse as X.509 and, when the server sends a 32-byte SHA-256 fingerprint header, must match
 * it; the file is then stored in a certs folder under a thumbprint-based name. API endpoints are
 * edited as Name|Host|Port|TLS text lines, parsed back into endpoint objects and shown as a
 * numbered list, and retention days are clamped to 1–3650 with 60 as the default.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using BackupClient.BackupEngine;
using BackupClient.Core.Configuration;
using BackupClient.Core.Security;
using BackupClient.Core.Services;
using SharedCore = Shared.Contracts;
using SharedLogging = Shared.Logging;
using SharedModels = Shared.Contracts.Models;
using BackupClient.Network;
using BackupClient.UI;
using BackupClient.UI.Services;
using Microsoft.Win32;
using BackupClient.UI.ViewModels;
using System.Windows.Markup;
using System.Windows.Shell;
using Shared.Contracts;

namespace BackupClient.UI.Views.Pages
{
    /// <summary>
    /// SettingsPage.xaml - Settings page
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Opens NexusConnectionWindow modally with the window hosting this page as its owner;
        /// ShowDialog blocks until it closes, and its result is not read.
        /// </summary>
        private void NexusConnection_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new NexusConnectionWindow();
            dlg.Owner = Window.GetWindow(this);
            dlg.ShowDialog();
        }
        /// <summary>
        /// Logger tagged with SettingsPage as its source context, so entries from this page can be
        /// filtered.
        /// </summary>
        private readonly Serilog.ILogger _logger = Serilog.Log.ForContext<SettingsPage>();
        private readonly UiLanguageService _uiLanguageService;
        /// <summary>
        /// Refreshes the settings sync status every 15 seconds; created and started in the
        /// constructor and stopped when the page unloads.
        /// </summary>
        private readonly DispatcherTimer _settingsSyncStateTimer;
        /// <summary>
        /// Backing field for IsDirty; cleared at the end of the constructor and also set by
        /// SetApiServerList.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Starts true so that change events raised by InitializeComponent and by the initial
        /// loading of values are not treated as user edits; methods that write to controls in code
        /// raise it temporarily.
        /// </summary>
        private bool _suppressDirtyTracking = true;

        public bool IsDirty => _isDirty;

        /// <summary>
        /// Order matters here: handlers are attached first, values are loaded while tracking is
        /// suppressed, and only at the very end are _isDirty cleared and tracking enabled, so the
        /// page opens in a clean state.
        /// </summary>
        public SettingsPage()
        {
            InitializeComponent();
            _uiLanguageService = App.ServiceProvider.GetRequiredService<UiLanguageService>();

            _suppressDirtyTracking = true;

            // Dirty tracking (TextChanged/Checked/Selection vs. tek tek tag'lemeye gerek kalmadan tüm alanları kapsar)
            AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(OnAnyEditorChanged), handledEventsToo: true);
            // handledEventsToo is true so the page still sees changes from controls that mark the
            // routed event as handled before it bubbles up.
            AddHandler(System.Windows.Controls.PasswordBox.PasswordChangedEvent, new RoutedEventHandler(OnAnyEditorChanged), handledEventsToo: true);
            AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler(OnAnyEditorChanged), handledEventsToo: true);
            AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler(OnAnyEditorChanged), handledEventsToo: true);
            AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new System.Windows.Controls.SelectionChangedEventHandler(OnAnySelectionChanged), handledEventsToo: true);

            // Load saved backup mode first, then full settings
            LoadBackupMode();
            // Loads the backup mode first and then the full settings; LoadCurrentSettings catches
            // and logs its own exceptions, so a bad config does not stop construction.
            LoadCurrentSettings();
            // Started without awaiting so the constructor does not block on the network; silent
            // suppresses message boxes at startup, and exceptions are caught inside the method.
            // Because it starts on the UI thread, work after its awaits resumes there and can
            // update controls.
            _ = EnsureServerCertificateVisibleAsync(silent: true);
            // Also started without awaiting and in silent mode, for the same reason as the
            // certificate download above.
            _ = SyncApiServerListFromServerAsync(silent: true);
            RefreshSettingsSyncStatusUi();

            // Polls the sync status on the dispatcher thread, so the Tick handler can touch
            // controls directly.
            _settingsSyncStateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            _settingsSyncStateTimer.Tick += (_, _) => RefreshSettingsSyncStatusUi();
            _settingsSyncStateTimer.Start();
            // Stops the timer when the page leaves the visual tree, so it no longer ticks against
            // a page that is not shown.
            Unloaded += (_, _) => _settingsSyncStateTimer.Stop();

            ApplySqlRestoreFallbackLocalization();

            // Cleared after every load step above, because those steps write to editors and would
            // otherwise leave the page marked as changed.
            _isDirty = false;
            _suppressDirtyTracking = false;
        }

 
        /// <summary>
        /// Maps the log-level radio buttons to a config string. The first checked button wins in
        /// the order shown, and if none is checked the result is "Information".
        /// </summary>
        private string GetSelectedLogLevel()
        {
            if (RbLogFull.IsChecked == true)
                return "Full";
            if (RbLogWarning.IsChecked == true)
                return "Warning";
            if (RbLogError.IsChecked == true)
                return "Error";
            return "Information";
        }


        /// <summary>
        /// Inverse of GetSelectedLogLevel. It also accepts the aliases "debug" and "warn". For
        /// example, " Debug " is trimmed and lower-cased to "debug" and selects Full, while null or
        /// an unknown value selects Information.
        /// </summary>
        private void ApplyLogLevelSelection(string? logLevel)
        {
            var normalized = logLevel?.Trim().ToLowerInvariant() ?? "information";
            switch (normalized)
            {
                case "full":
                case "debug":
                    RbLogFull.IsChecked = true;
                    break;
                case "warning":
                case "warn":
                    RbLogWarning.IsChecked = true;
                    break;
                case "error":
                    RbLogError.IsChecked = true;
                    break;
                default:
                    RbLogInfo.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Normalizes the theme, selects the combo item whose Tag matches it case-insensitively and
        /// shows that theme's default font in the hint. If no item matches, the current selection
        /// is left unchanged; if the combo box is null, the method returns before touching the
        /// hint.
        /// </summary>
        private void ApplyThemeSelection(string? theme)
        {
            var normalized = ThemeManager.NormalizeTheme(theme);
            if (CmbUiTheme == null)
                return;

            var items = CmbUiTheme.Items.OfType<ComboBoxItem>();
            foreach (var item in items)
            {
                var tag = item.Tag?.ToString();
                if (string.Equals(tag, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    CmbUiTheme.SelectedItem = item;
                    break;
                }
            }
            if (TxtThemeHint != null)
            {
                TxtThemeHint.Text = string.Format(
                    BackupClient.UI.Services.LocalizedMessageBox.L("Aktif font: {0}"),
                    ThemeManager.DefaultFontForTheme(normalized));
            }
        }


        /// <summary>
        /// Returns the normalized Tag of the selected theme item, or "Dark" when nothing is
        /// selected.
        /// </summary>
        private string GetSelectedTheme()
        {
            if (CmbUiTheme?.SelectedItem is ComboBoxItem selected)
            {
                return ThemeManager.NormalizeTheme(selected.Tag?.ToString());
            }
            return "Dark";
        }

        /// <summary>
        /// Maps free-form profile text to one of three canonical values, case-insensitively. For
        /// example, "low" and "LOWIMPACT" give "LowImpact", "normal" gives "Normal", and null,
        /// empty or anything else gives "Balanced".
        /// </summary>
        internal static string NormalizeBackupPerformanceProfile(string? profile)
        {
            if (string.Equals(profile, "Normal", StringComparison.OrdinalIgnoreCase))
                return "Normal";
            if (string.Equals(profile, "LowImpact", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(profile, "Low", StringComparison.OrdinalIgnoreCase))
                return "LowImpact";

            return "Balanced";
        }

        /// <summary>
        /// Selects the combo item whose Tag equals the normalized profile. The description is
        /// refreshed even when no item matched, so it always reflects whatever is selected
        /// afterwards.
        /// </summary>
        private void ApplyBackupPerformanceProfileSelection(string? profile)
        {
            if (CmbBackupPerformanceProfile == null)
                return;

            var normalized = NormalizeBackupPerformanceProfile(profile);
            foreach (var item in CmbBackupPerformanceProfile.Items.OfType<ComboBoxItem>())
            {
                var tag = item.Tag?.ToString();
                if (string.Equals(tag, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    CmbBackupPerformanceProfile.SelectedItem = item;
                    break;
                }
            }

            UpdateBackupPerformanceDescription();
        }

        /// <summary>
        /// Falls back to "Balanced" when nothing is selected, the same default
        /// NormalizeBackupPerformanceProfile uses.
        /// </summary>
        private string GetSelectedBackupPerformanceProfile()
        {
            if (CmbBackupPerformanceProfile?.SelectedItem is ComboBoxItem selected)
                return NormalizeBackupPerformanceProfile(selected.Tag?.ToString());

            return "Balanced";
        }

        /// <summary>
        /// Copies the resolved ClientConfiguration into the page's controls. Two steps change the
        /// configuration object itself before it is read: the API server seed, which can also write
        /// the config file, and the legacy retention migration. Any exception is logged as a
        /// warning and stops the remaining fields from loading.
        /// </summary>
        private void LoadCurrentSettings()
        {
            try
            {
                var config = App.ServiceProvider.GetRequiredService<SharedModels.ClientConfiguration>();
                EnsureDefaultApiServerSeed(config);

                // Only the first server's certificate path is shown; a blank path leaves the text
                // box as it is.
                var server = config.Servers.FirstOrDefault();
                if (server != null)
                {
                    if (!string.IsNullOrWhiteSpace(server.CertificatePath))
                    {
                        TxtClientCert.Text = server.CertificatePath;
                    }
                }

                // Shows an already downloaded certificate at once, before the background download
                // started by the constructor has a chance to finish.
                var downloadCandidate = TryResolveExistingDownloadedServerCertificatePath(config);
                SetServerCertificatePathText(downloadCandidate, "Henüz indirilmedi");

                ApplyLogLevelSelection(config.LogLevel);
                ApplyThemeSelection(config.UiTheme);

                // Math.Max keeps the shown value at least 1, so a stored 0 or negative value is
                // displayed as 1.
                TxtMaxParallelUploads.Text = Math.Max(1, config.MaxParallelUploads).ToString();
                ApplyBackupPerformanceProfileSelection(config.BackupPerformanceProfile);
                // Must run before the retention controls below are filled, because it can
                // overwrite the per-category values they read.
                ApplyRetentionDefaultsFromLegacyIfNeeded(config);
                ChkAutoDeleteLocalBackups.IsChecked = config.AutoDeleteLocalBackupsEnabled;
                // A stored value of 0 or below becomes 60, then the result is clamped; for example
                // 0 shows 60, 5000 shows 3650 and 45 shows 45.
                TxtAutoDeleteLocalDays.Text = Math.Clamp(config.AutoDeleteLocalBackupsAfterDays <= 0 ? 60 : config.AutoDeleteLocalBackupsAfterDays, 1, 3650).ToString();
                ChkAutoDeleteServiceBackups.IsChecked = config.AutoDeleteServiceBackupsEnabled;
                TxtAutoDeleteServiceDays.Text = Math.Clamp(config.AutoDeleteServiceBackupsAfterDays <= 0 ? 60 : config.AutoDeleteServiceBackupsAfterDays, 1, 3650).ToString();
                ChkAutoDeleteFtpBackups.IsChecked = config.AutoDeleteFtpBackupsEnabled;
                TxtAutoDeleteFtpDays.Text = Math.Clamp(config.AutoDeleteFtpBackupsAfterDays <= 0 ? 60 : config.AutoDeleteFtpBackupsAfterDays, 1, 3650).ToString();
                UpdateRetentionSummaryPreview();
                TxtSqlRestoreFallbackUncPath.Text = (config.SqlRestore?.FallbackNetworkPath ?? string.Empty).Trim();
                TxtSqlRestoreFallbackUncTestStatus.Text = _uiLanguageService.T(
                    "settings.sqlRestoreFallback.uncTestIdle",
                    "UNC fallback yolu henüz test edilmedi.");
                SetUncTestBadgeState(UncTestBadgeState.Idle);

                var logDir = SharedLogging.ClientLogPath.GetLogDirectory();
                TxtLogFolder.Text = logDir;

                // The list view is built by re-parsing this text, so lines that the parser rejects
                // do not appear in it.
                TxtApiServerList.Text = BuildApiServerListText(config.ApiEndpointServers);
                ChkTicketFanoutAll.IsChecked = config.SendTicketToAllApiServers;
                RefreshApiServerListView();
            }
            catch (Exception ex)
            {
                _logger?.Warning(ex, "Mevcut ayarlar yüklenirken hata oluştu");
            }
        }

        /// <summary>
        /// Tries to download the server certificate and shows its path. On failure it falls back to
        /// any certificate already on disk, and only when silent is false does it tell the user
        /// why. All exceptions are caught, so the constructor's fire-and-forget call cannot raise
        /// an unobserved failure.
        /// </summary>
        private async Task EnsureServerCertificateVisibleAsync(bool silent)
        {
            try
            {
                if (App.ServiceProvider == null)
                    return;

                var config = App.ServiceProvider.GetRequiredService<SharedModels.ClientConfiguration>();

                var result = await DownloadServerCertificateAsync(config);
                var success = result.Success;
                var path = result.CertPath;
                var message = result.Message;

                if (success)
                {
                    SetServerCertificatePathText(path, "İndirildi");
                    return;
                }

                // Falls back to a previously downloaded file, so a temporary network failure still
                // shows the last known certificate.
                var fallback = TryResolveExistingDownloadedServerCertificatePath(config);
                SetServerCertificatePathText(fallback, "Henüz indirilmedi");

                if (!silent)
                {
                    LocalizedMessageBox.Show("Server sertifikası indirilemedi.\n\n" + message, "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger?.Warning(ex, "Server sertifikası görünümü güncellenemedi");
                if (!silent)
                {
                    LocalizedMessageBox.Show("Server sertifikası alınamadı: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Returns the first file that exists at the plain server_{host}_{port}.cer path for each
        /// endpoint, in endpoint order, or null when none exists.
        /// </summary>
        private static string? TryResolveExistingDownloadedServerCertificatePath(SharedModels.ClientConfiguration config)
        {
            var endpoints = BuildOrderedApiCandidates(config);
            // Distinct removes repeated paths, compared case-insensitively, so endpoints that
            // share a host and port are checked only once.
            var candidates = endpoints
                .Select(s => GetServerCertificateDownloadPath(s.Host, s.Port))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the certificate file path under the roaming app data certs folder. For example,
        /// host "my:host" and port 443 give certs\server_my_host_443.cer, because ':' is not
        /// allowed in Windows file names.
        /// </summary>
        private static string GetServerCertificateDownloadPath(string host, int port)
        {
            var baseDir = Path.Combine(Shared.Contracts.JalriDexEnvironment.AppDataRoamingRoot(), "certs");
            var safeHost = SanitizeFileNamePart(host);
            return Path.Combine(baseDir, $"server_{safeHost}_{port}.cer");
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports with an underscore,
        /// one for one, so the length is kept.
        /// </summary>
        private static string SanitizeFileNamePart(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        }

        /// <summary>
        /// Saves and restores the previous suppression flag instead of forcing it to false. When
        /// called from the constructor, where it is already true, it stays true until the
        /// constructor clears it.
        /// </summary>
        private void SetServerCertificatePathText(string? path, string emptyText)
        {
            var previous = _suppressDirtyTracking;
            _suppressDirtyTracking = true;
            try
            {
                TxtServerCertDownloaded.Text = string.IsNullOrWhiteSpace(path) ? emptyText : path;
                TxtServerCertDownloaded.ToolTip = string.IsNullOrWhiteSpace(path) ? emptyText : path;

                TxtServerCertMeta.Text = BuildServerCertificateMetaText(path);
                TxtServerCertMeta.ToolTip = TxtServerCertMeta.Text;
            }
            finally
            {
                _suppressDirtyTracking = previous;
            }
        }

        /// <summary>
        /// Summarizes the certificate file as thumbprint and expiry, with the expiry in local time
        /// formatted dd/MM/yyyy HH:mm:ss. A missing path or file gives dashes, and any load failure
        /// gives the "okunamadı" text instead of throwing.
        /// </summary>
        private static string BuildServerCertificateMetaText(string? certPath)
        {
            if (string.IsNullOrWhiteSpace(certPath) || !File.Exists(certPath))
            {
                return "Thumbprint: - | Geçerlilik: -";
            }

            try
            {
                using var cert = new X509Certificate2(certPath);
                var thumbprint = cert.Thumbprint ?? "-";
                var expiresUtc = cert.NotAfter.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
                return $"Thumbprint: {thumbprint} | Geçerlilik: {expiresUtc}";
            }
            catch
            {
                return "Thumbprint: okunamadı | Geçerlilik: okunamadı";
            }
        }

        /// <summary>
        /// Tries each endpoint and each of its candidate URLs in order until one returns a
        /// certificate. A 404 or a caught HTTP, IO, timeout or crypto error moves on to the next
        /// URL. A fingerprint mismatch or an unreadable body ends the whole search at once with a
        /// failure tuple. On success it returns the stored file's path and "OK".
        /// </summary>
        private async Task<(bool Success, string? CertPath, string Message)> DownloadServerCertificateAsync(SharedModels.ClientConfiguration config, CancellationToken ct = default)
        {
            var endpoints = BuildOrderedApiCandidates(config);
            if (endpoints.Count == 0)
            {
                return (false, null, "Server listesinde aktif bir endpoint yok.");
            }

            foreach (var server in endpoints)
            {
                // BuildServerCertificateInfoCandidateUrls yields exactly one HTTPS URL per
                // endpoint, so the inner loop runs once for each endpoint.
                var candidateUrls = BuildServerCertificateInfoCandidateUrls(server).ToList();
                if (candidateUrls.Count == 0)
                {
                    continue;
                }

                for (var i = 0; i < candidateUrls.Count; i++)
                {
                    var baseUrl = candidateUrls[i];
                    try
                    {
                        using var http = CreateServerCertificateInfoHttpClient(baseUrl);
                        var uri = new Uri(new Uri(baseUrl.TrimEnd('/')), "/udp/cert");
                        // ResponseHeadersRead returns as soon as the headers arrive; the body is
                        // then streamed straight to disk.
                        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            continue;
                        }

                        // Any status other than success and 404 throws HttpRequestException here,
                        // which the outer filter catches, logs and skips.
                        response.EnsureSuccessStatusCode();

                        var baseDir = Path.Combine(Shared.Contracts.JalriDexEnvironment.AppDataRoamingRoot(), "certs");
                        Directory.CreateDirectory(baseDir);
                        var safeHost = SanitizeFileNamePart(server.Host);

                        // Only the first X-Cert-Fingerprint value is used; a missing header
                        // becomes an empty string, and the fingerprint check is then skipped.
                        var fingerprint = response.Headers.TryGetValues("X-Cert-Fingerprint", out var fpValues)
                            ? (fpValues.FirstOrDefault() ?? "")
                            : "";

                        // The temporary name depends only on host and port, and FileMode.Create
                        // truncates any leftover from an earlier attempt.
                        var tempPath = Path.Combine(baseDir, $"server_{safeHost}_{server.Port}.download");
                        await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await response.Content.CopyToAsync(fs, ct);
                        }

                        // Basit bütünlük kontrolü: X509 olarak parse edilebildiyse dosya geçerli.
                        try
                        {
                            using var cert = new X509Certificate2(tempPath);
                            if (!string.IsNullOrWhiteSpace(fingerprint))
                            {
                                // SHA-256 hex (nokta ve boşluklar serbest)
                                var raw = new string(fingerprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
                                byte[] fpBytes;
                                try { fpBytes = Convert.FromHexString(raw); }
                                catch { fpBytes = Array.Empty<byte>(); }
                                if (fpBytes.Length == 32)
                                {
                                    // Hashes the certificate's DER bytes (RawData) and compares
                                    // them byte by byte with the fingerprint from the header.
                                    var hash = SHA256.HashData(cert.RawData);
                                    if (!hash.SequenceEqual(fpBytes))
                                    {
                                        try { File.Delete(tempPath); } catch { }
                                        // Returns at once after deleting the temp file; later URLs
                                        // and endpoints are not tried.
                                        return (false, null, "Sertifika parmak izi uyuşmuyor. (MITM olabilir)");
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Reached when the downloaded bytes cannot be loaded as a certificate;
                            // the temp file is removed and the search ends with a failure.
                            try { File.Delete(tempPath); } catch { }
                            return (false, null, "İndirilen sertifika okunamadı.");
                        }

                        // Thumbprint'li isim (kullanıcı doğrulama + log için)
                        string finalPath;
                        // Loads the file again to read its thumbprint for the final name, for
                        // example server_backup-host_443_<THUMBPRINT>_<FINGERPRINT>.cer. An empty
                        // thumbprint becomes "NOTHUMB", and the fingerprint part is omitted when
                        // no header was sent.
                        using (var cert2 = new X509Certificate2(tempPath))
                        {
                            var tp = (cert2.Thumbprint ?? "").Trim().ToUpperInvariant();
                            if (string.IsNullOrWhiteSpace(tp)) tp = "NOTHUMB";
                            var fpTail = string.IsNullOrWhiteSpace(fingerprint) ? "" : "_" + SanitizeFileNamePart(new string(fingerprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant());
                            finalPath = Path.Combine(baseDir, $"server_{safeHost}_{server.Port}_{tp}{fpTail}.cer");
                        }

                        // Aynı isim varsa üzerine yaz; aksi halde taşı.
                        try
                        {
                            // The old file is deleted first because File.Move with two arguments
                            // throws when the target already exists.
                            if (File.Exists(finalPath)) File.Delete(finalPath);
                            File.Move(tempPath, finalPath);
                        }
                        catch
                        {
                            // taşıyamazsak temp path'i kullan
                        }

                        // If the move failed, the download is still reported as successful, with
                        // the temp .download path.
                        var finalFile = File.Exists(finalPath) ? finalPath : tempPath;
                        return (true, finalFile, "OK");
                    }
                    catch (CryptographicException cryEx) when (Shared.Contracts.Security.TransportSecurity.IsLoopbackLike(baseUrl) && IsClientAuthCertificateRequiredError(cryEx))
                    {
                        // This branch runs only when the base URL is loopback-like and
                        // IsClientAuthCertificateRequiredError matches the crypto error. It first
                        // tries a TLS probe, then, for endpoints with UseTls false, repeats the
                        // request against an equivalent TLS base URL.
                        _logger?.Warning("Server sertifikası loopback host için client-certificate ile istenemedi: {BaseUrl}", baseUrl);

                        try
                        {
                            // A successful probe result is returned as is; an unsuccessful one, or
                            // one of the listed exceptions, falls through to the TLS URL retry
                            // below.
                            var loopbackTls = await DownloadServerCertificateViaTlsProbeAsync(server, ct);
                            if (loopbackTls.Success)
                            {
                                return loopbackTls;
                            }
                        }
                        catch (Exception ex) when (ex is IOException or TimeoutException or SocketException or OperationCanceledException or AuthenticationException)
                        {
                            _logger?.Warning(ex, "Loopback host için TLS probe ile sertifika alınamadı: {BaseUrl}", baseUrl);
                        }

                        // TryBuildEquivalentTlsBaseUrl supplies the alternative base URL; if it
                        // fails or the endpoint already uses TLS, control leaves the catch and the
                        // loop moves to the next candidate URL.
                        if (!server.UseTls && TryBuildEquivalentTlsBaseUrl(baseUrl, out var tlsFallbackBaseUrl))
                        {
                            try
                            {
                                using var tlsHttp = CreateServerCertificateInfoHttpClient(tlsFallbackBaseUrl);
                                var tlsUri = new Uri(new Uri(tlsFallbackBaseUrl.TrimEnd('/')), "/udp/cert");
                                using var tlsResponse = await tlsHttp.GetAsync(tlsUri, HttpCompletionOption.ResponseHeadersRead, ct);
                                if (tlsResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    // A 404 here continues the candidate URL loop, just like a 404
                                    // on the first request.
                                    continue;
                                }

                                tlsResponse.EnsureSuccessStatusCode();

                                // Applies the same store, fingerprint check, rename and temp-path
                                // fallback steps as the first request, but to the fallback
                                // response.
                                var baseDir = Path.Combine(Shared.Contracts.JalriDexEnvironment.AppDataRoamingRoot(), "certs");
                                Directory.CreateDirectory(baseDir);
                                var safeHost = SanitizeFileNamePart(server.Host);

                                var fingerprint = tlsResponse.Headers.TryGetValues("X-Cert-Fingerprint", out var fpValues)
                                    ? (fpValues.FirstOrDefault() ?? "")
                                    : "";

                                var tempPath = Path.Combine(baseDir, $"server_{safeHost}_{server.Port}.download");
                                await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    await tlsResponse.Content.CopyToAsync(fs, ct);
                                }

                                try
                                {
                                    using var cert = new X509Certificate2(tempPath);
                                    if (!string.IsNullOrWhiteSpace(fingerprint))
                                    {
                                        var raw = new string(fingerprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
                                        byte[] fpBytes;
                                        try { fpBytes = Convert.FromHexString(raw); }
                                        catch { fpBytes = Array.Empty<byte>(); }
                                        if (fpBytes.Length == 32)
                                        {
                                            var hash = SHA256.HashData(cert.RawData);
                                            if (!hash.SequenceEqual(fpBytes))
                                            {
                                                try { File.Delete(tempPath); } catch { }
                                                // A mismatch on the fallback URL ends the search in
                                                // the same way as on the first request.
                                                return (false, null, "Sertifika parmak izi uyuşmuyor. (MITM olabilir)");
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    try { File.Delete(tempPath); } catch { }
                                    return (false, null, "İndirilen sertifika okunamadı.");
                                }

                                string finalPath;
                                using (var cert2 = new X509Certificate2(tempPath))
                                {
                                    var tp = (cert2.Thumbprint ?? "").Trim().ToUpperInvariant();
                                    if (string.IsNullOrWhiteSpace(tp)) tp = "NOTHUMB";
                                    var fpTail = string.IsNullOrWhiteSpace(fingerprint) ? "" : "_" + SanitizeFileNamePart(new string(fingerprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant());
                                    finalPath = Path.Combine(baseDir, $"server_{safeHost}_{server.Port}_{tp}{fpTail}.cer");
                                }

                                try
                                {
                                    if (File.Exists(finalPath)) File.Delete(finalPath);
                                    File.Move(tempPath, finalPath);
                                }
                                catch
                                {
                                    // taşıyamazsak temp path'i kullan
                                }

                                var finalFile = File.Exists(finalPath) ? finalPath : tempPath;
                                // Success through the fallback URL returns the same tuple shape as
                                // the main path.
                                return (true, finalFile, "OK");
                            }
                            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or OperationCanceledException or CryptographicException or AuthenticationException)
                            {
                                // Failures of the fallback request are only logged; control then
                                // leaves the catch and the loop tries the next candidate URL.
                                _logger?.Warning(ex, "TLS fallback sertifika indirme denemesi başarısız oldu: {BaseUrl}", tlsFallbackBaseUrl);
                            }
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or OperationCanceledException or CryptographicException or AuthenticationException)
                    {
                        // Logs and skips to the next candidate URL, so one unreachable endpoint
                        // does not stop the others from being tried.
                        _logger?.Warning(ex, "Sertifika indirme denemesi başarısız oldu: {BaseUrl}", baseUrl);
                        continue;
                    }
                }
            }

            // Reached only when every endpoint answered 404 or failed with a caught error.
            return (false, null, "Aktif endpointlerde sertifika uç noktası bulunamadı.");
        }

        /// <summary>
        /// Always yields a single https URL built from the endpoint's host and port, whatever its
        /// UseTls flag says.
        /// </summary>
        private static IEnumerable<string> BuildServerCertificateInfoCandidateUrls(SharedModels.ServerConnection server)
        {
            yield return $"https://{server.Host}:{server.Port}";
        }

        /// <summary>
        /// Calls RequireHttps on the base URL before building the client. The 6-second timeout
        /// bounds each attempt, so unreachable endpoints do not stall the loop for long.
        /// </summary>
        private static HttpClient CreateServerCertificateInfoHttpClient(string baseUrl)
        {
            Shared.Contracts.Security.TransportSecurity.RequireHttps(baseUrl);

            var http = new HttpClient(Shared.Contracts.Security.TransportSecurity.CreateHttpHandler(null))
            {
                Timeout = TimeSpan.FromSeconds(6)
            };

            return http;
        }

        /// <summary>
        /// Serializes endpoints into the editor's line format, for example
        /// "Main|backup-host|443|1", with 1 for TLS and 0 otherwise. A null list gives an empty
        /// string.
        /// </summary>
        private static string BuildApiServerListText(IEnumerable<SharedModels.ApiEndpointServer>? servers)
        {
            if (servers == null) return string.Empty;
            return string.Join(Environment.NewLine, servers.Select(s => $"{s.Name}|{s.Host}|{s.Port}|{(s.UseTls ? "1" : "0")}"));
        }

        /// <summary>
        /// Parses trimmed day text and clamps it to 1–3650; for example " 90 " gives 90, "0" gives
        /// 1, and "abc" or null gives the clamped default.
        /// </summary>
        private static int ParseRetentionDaysOrDefault(string? text, int defaultValue)
        {
            if (int.TryParse(text?.Trim(), out var parsed))
            {
                return Math.Clamp(parsed, 1, 3650);
            }

            return Math.Clamp(defaultValue, 1, 3650);
        }

        /// <summary>
        /// Migrates the single legacy retention setting into the three per-category settings, but
        /// only while all three categories still look untouched: enabled, with 0 or 60 days. For
        /// example, legacy disabled with 30 days sets all three categories to disabled and 30 days.
        /// The change is made only on the in-memory object.
        /// </summary>
        private static void ApplyRetentionDefaultsFromLegacyIfNeeded(SharedModels.ClientConfiguration config)
        {
            // Eski tek-alan ayardan gecis:
            // Kategori alanlari hala varsayilan degerlerdeyse legacy ayari kategorilere taşı.
            var allEmpty =
                config.AutoDeleteLocalBackupsEnabled &&
                config.AutoDeleteServiceBackupsEnabled &&
                config.AutoDeleteFtpBackupsEnabled &&
                (config.AutoDeleteLocalBackupsAfterDays <= 0 || config.AutoDeleteLocalBackupsAfterDays == 60) &&
                (config.AutoDeleteServiceBackupsAfterDays <= 0 || config.AutoDeleteServiceBackupsAfterDays == 60) &&
                (config.AutoDeleteFtpBackupsAfterDays <= 0 || config.AutoDeleteFtpBackupsAfterDays == 60);

            if (!allEmpty)
            {
                return;
            }

            var value = Math.Clamp(config.AutoDeleteBackupsAfterDays <= 0 ? 60 : config.AutoDeleteBackupsAfterDays, 1, 3650);
            config.AutoDeleteLocalBackupsEnabled = config.AutoDeleteBackupsEnabled;
            config.AutoDeleteServiceBackupsEnabled = config.AutoDeleteBackupsEnabled;
            config.AutoDeleteFtpBackupsEnabled = config.AutoDeleteBackupsEnabled;
            config.AutoDeleteLocalBackupsAfterDays = value;
            config.AutoDeleteServiceBackupsAfterDays = value;
            config.AutoDeleteFtpBackupsAfterDays = value;
        }

        /// <summary>
        /// Event handler that keeps the summary line in step with the retention checkboxes and day
        /// fields.
        /// </summary>
        private void RetentionSummaryInput_Changed(object sender, RoutedEventArgs e)
        {
            UpdateRetentionSummaryPreview();
        }

        /// <summary>
        /// Null checks are needed because the handler can fire while the XAML is still loading and
        /// some named controls are not assigned yet. Invalid day text is shown as the clamped
        /// default 60, and unchecked categories show the "off" label.
        /// </summary>
        private void UpdateRetentionSummaryPreview()
        {
            if (TxtRetentionSummary == null)
            {
                return;
            }

            var localEnabled = ChkAutoDeleteLocalBackups?.IsChecked == true;
            var serviceEnabled = ChkAutoDeleteServiceBackups?.IsChecked == true;
            var ftpEnabled = ChkAutoDeleteFtpBackups?.IsChecked == true;

            var localDays = ParseRetentionDaysOrDefault(TxtAutoDeleteLocalDays?.Text, 60);
            var serviceDays = ParseRetentionDaysOrDefault(TxtAutoDeleteServiceDays?.Text, 60);
            var ftpDays = ParseRetentionDaysOrDefault(TxtAutoDeleteFtpDays?.Text, 60);

            var dayLabel = BackupClient.UI.Services.LocalizedMessageBox.L("gün");
            var offLabel = BackupClient.UI.Services.LocalizedMessageBox.L("Kapalı");

            var localLabel = localEnabled ? $"{localDays} {dayLabel}" : offLabel;
            var serviceLabel = serviceEnabled ? $"{serviceDays} {dayLabel}" : offLabel;
            var ftpLabel = ftpEnabled ? $"{ftpDays} {dayLabel}" : offLabel;

            TxtRetentionSummary.Text = string.Format(
                BackupClient.UI.Services.LocalizedMessageBox.L("Özet: Local: {0} | Servis (Backup Server): {1} | FTP: {2}"),
                localLabel,
                serviceLabel,
                ftpLabel);
        }

        /// <summary>
        /// Parses Name|Host|Port|TLS lines. Blank lines, lines with fewer than four parts and lines
        /// with an empty host are skipped, and extra parts are ignored. For example,
        /// "|backup-host|abc|true" gives name backup-host, the default API HTTPS port and TLS on.
        /// Every parsed entry is marked enabled.
        /// </summary>
        private static List<SharedModels.ApiEndpointServer> ParseApiServerListText(string? value)
        {
            var list = new List<SharedModels.ApiEndpointServer>();
            if (string.IsNullOrWhiteSpace(value))
                return list;

            var lines = value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split('|');
                if (parts.Length < 4)
                    continue;

                var name = parts[0].Trim();
                var host = parts[1].Trim();
                var portText = parts[2].Trim();
                if (!int.TryParse(portText, out var port))
                    port = JalriDexEnvironment.ApiHttpsListenPort;
                var tlsText = parts[3].Trim();
                var useTls = tlsText == "1" || tlsText.Equals("true", StringComparison.OrdinalIgnoreCase);

                if (string.IsNullOrWhiteSpace(host))
                    continue;

                list.Add(new SharedModels.ApiEndpointServer
                {
                    Name = string.IsNullOrWhiteSpace(name) ? host : name,
                    Host = host,
                    Port = port,
                    UseTls = useTls,
                    IsEnabled = true
                });
            }

            return list;
        }

        /// <summary>
        /// When the configuration has no API endpoints, adds one localhost entry using TLS on the
        /// default API HTTPS port. It then writes the whole configuration as indented JSON to the
        /// client config path. Write failures are ignored, so the seed still applies in memory for
        /// this session.
        /// </summary>
        private static void EnsureDefaultApiServerSeed(SharedModels.ClientConfiguration config)
        {
            config.ApiEndpointServers ??= new List<SharedModels.ApiEndpointServer>();
            if (config.ApiEndpointServers.Count > 0)
                return;

            config.ApiEndpointServers.Add(new SharedModels.ApiEndpointServer
            {
                Name = "JALRIDEX_Local",
                Host = "localhost",
                Port = JalriDexEnvironment.ApiHttpsListenPort,
                UseTls = true,
                IsEnabled = true
            });

            try
            {
                var clientPath = SharedModels.AbClientPaths.ClientConfigPath();
                var dir = Path.GetDirectoryName(clientPath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(clientPath, json);
            }
            catch
            {
                // ignore and continue uygulama akışına
            }
        }

        /// <summary>
        /// Builds the displayed list from the editor text rather than from the configuration,
        /// numbering entries from 1, so it always matches what the user has typed.
        /// </summary>
        private void RefreshApiServerListView()
        {
            if (LstApiServers == null || TxtApiServerList == null)
                return;

            var parsed = ParseApiServerListText(TxtApiServerList.Text);
            LstApiServers.ItemsSource = parsed
                .Select((s, index) => $"{index + 1}. {s.Name} | {s.Host}:{s.Port} | {(s.UseTls ? "TLS" : "HTTP")}")
                .ToList();
        }

        /// <summary>
        /// Writes the list into the editor with tracking suppressed, so the text change does not
        /// mark the page dirty by itself. The resulting dirty state is markDirty OR the earlier
        /// state; for example, markDirty false keeps an existing edit flagged.
        /// </summary>
        private void SetApiServerList(List<SharedModels.ApiEndpointServer> servers, bool markDirty = true)
        {
            var previousDirtyState = _isDirty;
            _suppressDirtyTracking = true;
            try
            {
                TxtApiServerList.Text = BuildApiServerListText(servers);
                RefreshApiServerListView();
                _isDirty = markDirty || previousDirtyState;
            }
            finally
            {
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// Returns the endpoints currently in the editor text, parsed by the same rules as
        /// ParseApiServerListText.
        /// </summary>
        private List<SharedModels.ApiEndpointServer> GetApiServersFromEditor()
        {
            return ParseApiServerListText(TxtApiServerList.Text);
        }

        /// <summary>
        /// Opens the log directory in Explorer when it exists; otherwise it shows a warning with
        /// the path. Any exception while starting Explorer is logged and shown as an error.
        /// </summary>
        private void BtnOpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var logDir = SharedLogging.ClientLogPath.GetLogDirectory();
                if (Directory.Exists(logDir))
                {
                    System.Diagnostics.Process.Start("explorer.exe", logDir ?? string.Empty);
                }
                else
                {
                    LocalizedMessageBox.ShowRaw($"Log klasörü bulunamadı:\n{logDir}", "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Log klasörü açılırken hata oluştu");
                LocalizedMessageBox.ShowRaw("Log klasörü açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
