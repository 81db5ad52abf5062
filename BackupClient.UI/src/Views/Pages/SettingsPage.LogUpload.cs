/*
 * Handles two settings-page buttons: one uploads the newest client log files to a server, the
 * other starts an update check. The log upload builds an ordered server list from the
 * configuration, probes TCP reachability to choose a starting server, and expands every server
 * into base URLs. It then posts each log file as multipart form data to each URL in turn until one
 * returns a success status, and reports counts and per-URL results in a message box. The update
 * check resolves a central server, or else picks a server from the same three-tier list, and shows
 * a cancellable progress window before handing work to CheckForUpdatesAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BackupClient.Core.Services;
using BackupClient.Network;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Logging;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages
{
    public partial class SettingsPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Async void click handler for sending logs. The outer catch handles failures in the setup
        /// steps, such as a missing service or a directory read error. The inner try block owns the
        /// progress dialog and the upload loop, and its finally re-enables the button.
        /// </summary>
        private async void BtnSendLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling the button stops a second click from starting a parallel upload while
                // the awaits below give control back to the UI thread. Each early return below
                // re-enables it by hand.
                if (sender is System.Windows.Controls.Button button)
                {
                    button.IsEnabled = false;
                }

                // A missing log directory ends the handler with a warning that shows the path it
                // looked for.
                var logDirectory = ClientLogPath.GetLogDirectory();
                if (!System.IO.Directory.Exists(logDirectory))
                {
                    BackupClient.UI.Services.LocalizedMessageBox.ShowRaw("Log klasörü bulunamadı:\n" + logDirectory, "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (sender is System.Windows.Controls.Button btnErr)
                    {
                        btnErr.IsEnabled = true;
                    }
                    return;
                }

                // GetRequiredService throws if the configuration is not registered, and that
                // exception lands in the outer catch.
                var config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                // An empty list means no configured server has a non-blank host, so there is
                // nowhere to upload.
                var orderedCandidates = BuildOrderedApiCandidates(config);
                if (orderedCandidates.Count == 0)
                {
                    BackupClient.UI.Services.LocalizedMessageBox.Show("Log gönderimi için sunucu bulunamadı.\n\nÖnce Ayarlar'daki Ticket & Güncelleme Sunucu Listesi'ne veya Sunucular ekranına geçerli bir sunucu ekleyin.", "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (sender is System.Windows.Controls.Button btnErr)
                    {
                        btnErr.IsEnabled = true;
                    }
                    return;
                }

                // Only the top-level folder is searched, and files are sorted newest first by last
                // write time. For example, with 8 .log files present, the 5 most recently written
                // are sent and the other 3 are ignored.
                var logFiles = System.IO.Directory.GetFiles(logDirectory, "*.log", System.IO.SearchOption.TopDirectoryOnly)
                    .OrderByDescending(f => new System.IO.FileInfo(f).LastWriteTime)
                    .Take(5)
                    .ToList();

                if (logFiles.Count == 0)
                {
                    BackupClient.UI.Services.LocalizedMessageBox.ShowRaw("Gönderilecek log dosyası bulunamadı.\nKlasör: " + logDirectory, "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                    if (sender is System.Windows.Controls.Button btnErr)
                    {
                        btnErr.IsEnabled = true;
                    }
                    return;
                }

                // Progress dialog
                var progressDialog = new Window
                {
                    Title = "Loglar Gönderiliyor",
                    Width = 400,
                    Height = 150,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    WindowStyle = WindowStyle.SingleBorderWindow
                };

                // The dark panel holds a status line and a progress bar.
                var panel = new System.Windows.Controls.StackPanel
                {
                    Margin = new Thickness(20),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 40))
                };

                // The text is set once with the file count and is not updated while the loop runs.
                var progressText = new System.Windows.Controls.TextBlock
                {
                    Text = $"{logFiles.Count} log dosyası gönderiliyor...",
                    FontSize = 13,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                };

                // The bar is indeterminate because no per-file progress is reported.
                var progressBar = new System.Windows.Controls.ProgressBar
                {
                    Height = 25,
                    IsIndeterminate = true
                };

                panel.Children.Add(progressText);
                panel.Children.Add(progressBar);
                progressDialog.Content = panel;

                // The owner or centering is assigned before Show so the window opens in the right
                // place.
                BackupClient.UI.Services.WindowOwnerHelper.AssignSafeOwnerOrCenter(progressDialog);
                // Show is non-modal, so this handler keeps running and the dialog stays open
                // during the awaits below.
                progressDialog.Show();

                try
                {
                    // If no candidate answers the TCP probe, the first candidate is still used, so
                    // an upload is always attempted.
                    var selectedServer = await PickReachableServerAsync(orderedCandidates) ?? orderedCandidates.First();
                    // URLs for the selected server come first, so they are tried before any other
                    // server's URLs.
                    var fallbackUrls = BuildLogUploadBaseUrls(selectedServer).ToList();
                    // Every other candidate adds its URLs after the selected server's. A candidate
                    // is skipped only when its host (case-insensitive), port and TLS flag all
                    // match the selected server.
                    foreach (var extraServer in orderedCandidates.Where(c =>
                                 !string.Equals(c.Host, selectedServer.Host, StringComparison.OrdinalIgnoreCase) ||
                                 c.Port != selectedServer.Port ||
                                 c.UseTls != selectedServer.UseTls))
                    {
                        fallbackUrls.AddRange(BuildLogUploadBaseUrls(extraServer));
                    }

                    // Distinct keeps the first occurrence of each URL and drops later ones. This
                    // preserves the try order while stopping two servers that share an address
                    // from being posted to twice.
                    fallbackUrls = fallbackUrls
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    
                    // One client serves every attempt for every file, and each request may wait up
                    // to five minutes before it counts as failed.
                    var client = new System.Net.Http.HttpClient
                    {
                        Timeout = TimeSpan.FromMinutes(5)
                    };

                    // successCount and failCount together always add up to logFiles.Count, because
                    // each file increments exactly one of them.
                    int successCount = 0;
                    int failCount = 0;
                    var failureDetails = new List<string>();

                    foreach (var logFile in logFiles)
                    {
                        try
                        {
                            // The whole file is read as text before any URL is tried. A read
                            // failure skips the URL loop and goes to the per-file catch below.
                            var safeText = await ClientLogPath.ReadLogFileTextSharedAsync(logFile);

                            var fileName = System.IO.Path.GetFileName(logFile);
                            var attemptDetails = new List<string>();
                            System.Net.Http.HttpResponseMessage? response = null;
                            Exception? lastTryException = null;

                            // URLs are tried in list order, and the loop stops at the first
                            // success status. Each failed or throwing attempt appends one line to
                            // attemptDetails.
                            for (var i = 0; i < fallbackUrls.Count; i++)
                            {
                                var uploadUrl = fallbackUrls[i] + "api/logs/upload";
                                try
                                {
                                    // Multipart form data ile gönder (API boyut limiti için)
                                    using var formData = CreateLogUploadContent(fileName, safeText);
                                    // A new form is built for every attempt because the using
                                    // disposes the previous one when the iteration ends.
                                    response = await client.PostAsync(uploadUrl, formData);

                                    // Gives text such as "404 NotFound" for the attempt summary.
                                    var responseStatusText = $"{(int)response.StatusCode} {response.StatusCode}";
                                    if (response.IsSuccessStatusCode)
                                    {
                                        attemptDetails.Add($"OK -> {uploadUrl} [{responseStatusText}]");
                                        break;
                                    }

                                    // On a non-success status, the response body is captured (at
                                    // most 220 characters in the summary) and the loop moves on to
                                    // the next URL.
                                    var responseBody = await SafeReadResponseBodyAsync(response);
                                    attemptDetails.Add($"FAIL -> {uploadUrl} [{responseStatusText}] Body: {TrimForUi(responseBody, 220)}");
                                }
                                catch (Exception uploadEx)
                                {
                                    // Connection, TLS and timeout exceptions are recorded and
                                    // logged, and the next URL is still tried.
                                    lastTryException = uploadEx;
                                    attemptDetails.Add($"EX -> {uploadUrl} ({uploadEx.GetType().Name}: {TrimForUi(uploadEx.Message, 220)})");
                                    _logger?.Warning(uploadEx, "Log upload endpoint denemesi başarısız: {Url}", uploadUrl);
                                }
                            }

                            // The loop breaks only on success, so response holds a success status
                            // only if some URL accepted the file. If every attempt threw, response
                            // stays null and the file also counts as failed.
                            if (response == null || !response.IsSuccessStatusCode)
                            {
                                failCount++;
                                _logger?.Warning("Log dosyası gönderilemedi: {File}, Status: {Status}", 
                                    fileName, response?.StatusCode);
                                if (lastTryException != null)
                                {
                                    _logger?.Warning(lastTryException, "Log dosyası için son hata: {File}", fileName);
                                }
                                // Each failed file contributes one block: its name followed by one
                                // line per URL attempt.
                                failureDetails.Add($"Dosya: {fileName}\n{string.Join("\n", attemptDetails)}");
                            }
                            else
                            {
                                successCount++;
                            }
                            // Resets the per-file attempt state before the next file.
                            response = null;
                            lastTryException = null;
                        }
                        catch (Exception ex)
                        {
                            // Reached when reading the file throws. The file counts as failed, and
                            // the detail block records a single read-error line.
                            failCount++;
                            _logger?.Error(ex, "Log dosyası gönderilirken hata: {File}", logFile);
                            failureDetails.Add($"Dosya: {System.IO.Path.GetFileName(logFile)}\nEX -> Dosya okunamadı ({ex.GetType().Name}: {TrimForUi(ex.Message, 220)})");
                        }
                    }

                    // The progress dialog is closed before any result message box is shown.
                    progressDialog.Close();

                    // When no file succeeded, a warning lists the totals and at most 2500
                    // characters of failure detail. The finally below still re-enables the button
                    // after this return.
                    if (successCount == 0)
                    {
                        var failurePreview = failureDetails.Count > 0
                            ? "\n\nDetaylar:\n" + TrimForUi(string.Join("\n\n", failureDetails), 2500)
                            : string.Empty;

                        BackupClient.UI.Services.LocalizedMessageBox.Show(
                            $"Log gönderimi başarısız.\nToplam: {logFiles.Count}\nBaşarılı: {successCount}\nHatalı: {failCount}{failurePreview}",
                            "Uyarı",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // When at least one file succeeded, failure details are shown only if some
                    // file failed, capped at 1800 characters. The icon turns into a warning
                    // whenever failCount is above zero.
                    var failurePreviewSuccess = (failCount > 0 && failureDetails.Count > 0)
                        ? "\n\nBaşarısız dosya detayları:\n" + TrimForUi(string.Join("\n\n", failureDetails), 1800)
                        : string.Empty;

                    BackupClient.UI.Services.LocalizedMessageBox.Show(
                        $"Log gönderimi tamamlandı.\nToplam: {logFiles.Count}\nBaşarılı: {successCount}\nHatalı: {failCount}{failurePreviewSuccess}",
                        "Başarılı",
                        MessageBoxButton.OK,
                        failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // An unexpected error inside the upload block closes the dialog, logs the
                    // error and shows its message.
                    progressDialog.Close();
                    _logger?.Error(ex, "Loglar gönderilirken hata oluştu");
                    BackupClient.UI.Services.LocalizedMessageBox.ShowRaw($"Loglar gönderilirken hata oluştu:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Runs on every exit from the upload block, including the early return after
                    // total failure.
                    if (sender is System.Windows.Controls.Button btnFinally)
                    {
                        btnFinally.IsEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Log gönderme işlemi başlatılamadı");
                BackupClient.UI.Services.LocalizedMessageBox.ShowRaw("Log gönderme işlemi başlatılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static IEnumerable<string> BuildLogUploadBaseUrls(Shared.Contracts.Models.ServerConnection server)
        {
            var urls = new List<string>();

            // The configured scheme is tried first and https second, so a plain HTTP setting still
            // reaches a TLS server on the same port. A TLS setting stays on https only.
            var preferredScheme = server.UseTls ? "https" : "http";
            var fallbackScheme = "https";
            // Math.Max keeps the port at 1 or above. With Port 1 the lower port is also 1, so
            // those URLs repeat the first pair and are removed by Distinct.
            var likelyApiPort = Math.Max(1, server.Port - 1);

            // Öncelik: mevcut port (UI kullanıcı tarafı "API portu" olarak bunu kullanıyor)
            urls.Add($"{preferredScheme}://{server.Host}:{server.Port}/");
            // On a TLS server this repeats the first URL, and Distinct removes the copy.
            urls.Add($"{fallbackScheme}://{server.Host}:{server.Port}/");

            // Bazı sunucularda UI/API port ayrımı olabildiği için 1 port düşüğü varsayımını da dene.
            urls.Add($"{preferredScheme}://{server.Host}:{likelyApiPort}/");
            // Written with a literal https, so it matches the fallback scheme above.
            urls.Add($"https://{server.Host}:{likelyApiPort}/");

            // Case-insensitive Distinct keeps the first occurrence of each URL, so the try order
            // above is preserved.
            return urls.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the upload candidate list in configuration order, using three tiers. First come
        /// enabled API endpoint servers with a non-blank host, copied into new ServerConnection
        /// objects with only name, host, port and TLS. Only if that gives nothing, servers whose
        /// backup destination is Server are used. If there are none of those either, any server
        /// with a non-blank host is used.
        /// </summary>
        private static List<ServerConnection> BuildOrderedApiCandidates(ClientConfiguration config)
        {
            var ordered = new List<ServerConnection>();

            if (config.ApiEndpointServers != null && config.ApiEndpointServers.Count > 0)
            {
                ordered.AddRange(config.ApiEndpointServers
                    .Where(s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.Host))
                    .Select(s => new ServerConnection
                    {
                        Name = s.Name,
                        Host = s.Host,
                        Port = s.Port,
                        UseTls = s.UseTls
                    }));
            }

            // The fallback runs only when no API endpoint passed the filter. A list where every
            // endpoint is disabled therefore falls through to the Servers list.
            if (ordered.Count == 0 && config.Servers != null && config.Servers.Count > 0)
            {
                var backupApiServers = config.Servers
                    .Where(s => s.BackupDestination == BackupDestinationType.Server && !string.IsNullOrWhiteSpace(s.Host))
                    .ToList();

                if (backupApiServers.Count > 0)
                {
                    ordered.AddRange(backupApiServers);
                }
                else
                {
                    // This last tier accepts any server with a non-blank host, whatever its backup
                    // destination.
                    ordered.AddRange(config.Servers.Where(s => !string.IsNullOrWhiteSpace(s.Host)));
                }
            }

            return ordered;
        }

        /// <summary>
        /// Probes candidates one at a time in order and returns the first one that accepts a TCP
        /// connection within 2000 ms, or null if none does. With three unreachable hosts, the worst
        /// case is about 6 seconds.
        /// </summary>
        private static async Task<ServerConnection?> PickReachableServerAsync(IEnumerable<ServerConnection> candidates)
        {
            foreach (var candidate in candidates)
            {
                try
                {
                    using var tcpClient = new TcpClient();
                    var connectTask = tcpClient.ConnectAsync(candidate.Host, candidate.Port);
                    // The delay only caps how long we wait. The connect task is not cancelled
                    // here, and the client is disposed by the using when the iteration ends.
                    var timeoutTask = Task.Delay(2000);
                    var completed = await Task.WhenAny(connectTask, timeoutTask);

                    // Both conditions are needed: the connect task must finish before the delay,
                    // and the socket must report a connection. A connect task that faulted quickly
                    // fails the Connected check.
                    if (completed == connectTask && tcpClient.Connected)
                    {
                        return candidate;
                    }
                }
                catch
                {
                    // Bu aday erişilemiyor, sıradakini dene.
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the whole log as a text field named "logContent", together with the file name, the
        /// machine name and the current Windows user name, each as its own string part.
        /// </summary>
        private static MultipartFormDataContent CreateLogUploadContent(string fileName, string logContent)
        {
            return new MultipartFormDataContent
            {
                { new StringContent(fileName), "fileName" },
                { new StringContent(logContent), "logContent" },
                { new StringContent(Environment.MachineName), "machineName" },
                { new StringContent(Environment.UserName), "userName" }
            };
        }

        /// <summary>
        /// Reads the response body for failure reports. A blank body gives "-", and any read
        /// exception is swallowed and also gives "-", so building the report never throws.
        /// </summary>
        private static async Task<string> SafeReadResponseBodyAsync(System.Net.Http.HttpResponseMessage response)
        {
            try
            {
                var body = await response.Content.ReadAsStringAsync();
                return string.IsNullOrWhiteSpace(body) ? "-" : body.Trim();
            }
            catch
            {
                return "-";
            }
        }

        /// <summary>
        /// Prepares text for message boxes. Null or whitespace gives "-". Otherwise the text is
        /// trimmed and cut to maxLength with "..." appended. For example, a 300-character message
        /// with a maxLength of 220 becomes 223 characters.
        /// </summary>
        private static string TrimForUi(string? text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "-";
            }

            var trimmed = text.Trim();
            return trimmed.Length <= maxLength
                ? trimmed
                : trimmed.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Async void click handler for the update check. It picks a server, shows a cancellable
        /// progress window, and starts CheckForUpdatesAsync without awaiting it. On the early-exit
        /// paths and in the catch, the button is re-enabled here.
        /// </summary>
        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button)
            {
                button.IsEnabled = false;
            }

            System.Windows.Window? progressDialog = null;
            ServerConnection? server = null;

            try
            {
                // Mevcut versiyonu al
                var currentVersion = ClientApplicationVersion.GetForUpdateCheckAndDisplay();

                // The configuration comes from the service provider, and a failure here goes to
                // the catch at the end.
                var cfg = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                
                // The provisioned-installer result decides whether local server lists may be used
                // when no central server can be resolved. Its out value is discarded.
                var provisionedServerOk = BackupClient.Core.Services.LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _);
                // When the resolver finds a central server, it is used directly and the local
                // lists are not consulted.
                if (BackupClient.Network.ClientApiServerResolver.TryResolveCentralApiServer(
                        cfg,
                        provisionedServerOk,
                        out var centralPick,
                        out var centralWhenOnlyLocal))
                {
                    server = centralPick;
                }
                else
                {
                    // For a provisioned install with no central server, the resolver's message (or
                    // a default text) is shown and the check stops, without falling back to the
                    // local lists.
                    if (provisionedServerOk)
                    {
                        BackupClient.UI.Services.LocalizedMessageBox.Show(
                            centralWhenOnlyLocal ?? "Merkez sunucu adresi bulunamadı.",
                            "Merkez sunucu",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        if (sender is System.Windows.Controls.Button btnCentral)
                        {
                            btnCentral.IsEnabled = true;
                        }
                        return;
                    }

                    // Applies the same three-tier selection as BuildOrderedApiCandidates: enabled
                    // API endpoints first, then servers whose backup destination is Server, then
                    // any server with a host.
                    var enabledApiServers = new List<ServerConnection>();

                    if (cfg.ApiEndpointServers is { Count: > 0 })
                    {
                        enabledApiServers.AddRange(cfg.ApiEndpointServers
                            .Where(s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.Host))
                            .Select(api => new ServerConnection
                            {
                                Name = api.Name,
                                Host = api.Host,
                                Port = api.Port,
                                UseTls = api.UseTls
                            }));
                    }

                    if (enabledApiServers.Count == 0 && cfg.Servers is { Count: > 0 })
                    {
                        var backupApiServers = cfg.Servers
                            .Where(s => s.BackupDestination == BackupDestinationType.Server && !string.IsNullOrWhiteSpace(s.Host))
                            .ToList();
                        if (backupApiServers.Count > 0)
                        {
                            enabledApiServers.AddRange(backupApiServers);
                        }
                        else
                        {
                            enabledApiServers.AddRange(cfg.Servers.Where(s => !string.IsNullOrWhiteSpace(s.Host)));
                        }
                    }

                    if (enabledApiServers.Count > 0)
                    {
                        // The first server in list order is the default. It is kept if the probe
                        // below finds nothing reachable.
                        server = enabledApiServers.FirstOrDefault(); // LİSTE SIRASINA GÖRE İLK BULDUĞUNU KULLAN
                        
                        // Birden fazla aktif sunucu varsa, ilk erişilebilir olanı seç
                        if (enabledApiServers.Count > 1)
                        {
                            // The probe runs only when there is more than one candidate. It
                            // replaces the default with the first server that accepts TCP within
                            // 2000 ms.
                            foreach (var testServer in enabledApiServers)
                            {
                                try
                                {
                                    // Same connect-or-timeout probe as PickReachableServerAsync.
                                    // Exceptions from unreachable hosts are swallowed so the next
                                    // server is tried.
                                    using var tcpClient = new System.Net.Sockets.TcpClient();
                                    var connectTask = tcpClient.ConnectAsync(testServer.Host, testServer.Port);
                                    var timeoutTask = Task.Delay(2000);
                                    var completed = await Task.WhenAny(connectTask, timeoutTask);
                                    
                                    if (completed == connectTask && tcpClient.Connected)
                                    {
                                        server = testServer;
                                        break;
                                    }
                                }
                                catch
                                {
                                    // Bu sunucuya bağlanamadık, sıradakini dene
                                }
                            }
                        }
                    }
                }
                
                // A null server here means neither the resolver nor any local list produced a
                // host.
                if (server == null)
                {
                    BackupClient.UI.Services.LocalizedMessageBox.Show(
                        "Kayıtlı sunucu bulunamadı!\n\nLütfen önce 'Sunucular' sayfasından bir sunucu ekleyin ve kaydedin.\n\nGüncelleme kontrolü için sunucu bilgileri gereklidir.",
                        "Sunucu Bulunamadı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    if (sender is System.Windows.Controls.Button btn)
                    {
                        btn.IsEnabled = true;
                    }
                    return;
                }

                // This token source is shared by the dialog's Closing handler, the cancel button
                // and CheckForUpdatesAsync, so any way of dismissing the dialog cancels the check.
                var cancellationTokenSource = new CancellationTokenSource();
                var isCancelled = false;

                // Progress dialog oluştur
                progressDialog = new Window
                {
                    Title = "Güncelleme Kontrolü",
                    Width = 450,
                    Height = 180,
                    ResizeMode = ResizeMode.CanResize,
                    ShowInTaskbar = false,
                    WindowStyle = WindowStyle.SingleBorderWindow
                };

                BackupClient.UI.Services.WindowOwnerHelper.AssignSafeOwnerOrCenter(progressDialog);
                
                // Cancels on every close, including the title-bar button. When the cancel button
                // closes the window, isCancelled is already true, so this handler does not call
                // Cancel a second time.
                progressDialog.Closing += (s, e) =>
                {
                    if (!isCancelled)
                    {
                        isCancelled = true;
                        cancellationTokenSource.Cancel();
                    }
                };

                var panel = new System.Windows.Controls.StackPanel
                {
                    Margin = new Thickness(20),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 40))
                };

                var progressText = new System.Windows.Controls.TextBlock
                {
                    Text = "Sunucu bağlantısı kontrol ediliyor...",
                    FontSize = 13,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                };

                var progressBar = new System.Windows.Controls.ProgressBar
                {
                    Height = 20,
                    IsIndeterminate = true,
                    Margin = new Thickness(0, 0, 0, 15)
                };

                // Inline-styled blue cancel button, built in code because the dialog has no XAML.
                var cancelButton = new System.Windows.Controls.Button
                {
                    Content = "İptal",
                    Width = 100,
                    Height = 30,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246)),
                    Padding = new Thickness(15, 8, 15, 8),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                
                // Hover efektleri
                cancelButton.MouseEnter += (s, e) => 
                {
                    // Uses a darker blue while the pointer is over the button.
                    cancelButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
                };
                cancelButton.MouseLeave += (s, e) => 
                {
                    // Restores the original blue from the button's initializer.
                    cancelButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246));
                };
                
                // Marks the check as cancelled, signals the token, then closes the dialog. The
                // Closing handler sees the flag already set and skips its own Cancel.
                cancelButton.Click += (s, e) =>
                {
                    isCancelled = true;
                    cancellationTokenSource.Cancel();
                    progressDialog.Close();
                };

                panel.Children.Add(progressText);
                panel.Children.Add(progressBar);
                panel.Children.Add(cancelButton);
                progressDialog.Content = panel;

                // The dialog is shown non-modally, then CheckForUpdatesAsync is started as
                // fire-and-forget. That call receives the dialog, the status text, the chosen
                // server, the token source and the button, and takes over the rest of the check.
                progressDialog.Show();

                // Güncelleme kontrolünü başlat
                _ = CheckForUpdatesAsync(progressDialog, progressText, server, cancellationTokenSource, isCancelled, sender as System.Windows.Controls.Button, currentVersion, provisionedServerOk);
            }
            catch (Exception ex)
            {
                // Reached when an error occurs while resolving the server or building the dialog.
                // It logs the error, shows its message, and re-enables the button.
                _logger?.Error(ex, "Güncelleme kontrolü başlatılamadı");
                BackupClient.UI.Services.LocalizedMessageBox.Show($"Güncelleme kontrolü başlatılamadı:\n\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                
                if (sender is System.Windows.Controls.Button btn)
                {
                    btn.IsEnabled = true;
                }
            }
        }
    }
}
