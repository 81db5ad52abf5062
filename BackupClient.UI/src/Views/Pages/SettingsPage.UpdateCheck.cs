/*
 * Runs the settings page's manual update check and handles two certificate buttons.
 * CheckForUpdatesAsync probes the server over TCP, then asks an AutoUpdateService built on a
 * RestBackupApiClient for an UpdateCheckResponse. It then branches on that response: a failed
 * check or a policy block shows a message, a newer version offers a download in its own progress
 * window, and otherwise the user is told the app is current. ResolveUpdatePolicyMessage supplies
 * the text for the policy-blocked case. The two click handlers fill the client certificate path
 * box and run the server certificate fetch while the button shows a busy state.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupClient.Network;
using BackupClient.UI.Services;
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.DTOs;
using BackupClient.Core.Services;
using Shared.Contracts.Interfaces;
using Microsoft.Win32;
using System.Net.Security;
using CommunityToolkit.Mvvm.Messaging;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// Ayarlar sayfası
/// </summary>
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Runs one update check end to end: connectivity probe, policy read, then optional download
    /// and install. Cancellation is seen through the token source or the isCancelled flag passed
    /// in, and isCancelled is a copied value, so a later change by the caller is not seen here. The
    /// finally block always closes progressDialog and re-enables btn, on every return path.
    /// </summary>
    private async Task CheckForUpdatesAsync(
        Window progressDialog,
        TextBlock statusText,
        Shared.Contracts.Models.ServerConnection server,
        CancellationTokenSource cancellationTokenSource,
        bool isCancelled,
        Button btn,
        string currentVersion,
        bool forbidLocalHostEndpointFanout)
    {
        // Exceptions that escape the inner handlers land in the typed catches at the end, which
        // show a message box and re-enable btn. Cancellation thrown by the awaited delays arrives
        // there as TaskCanceledException.
        try
        {
            // Status changes go through Dispatcher.InvokeAsync so the TextBlock is only touched on
            // the UI thread that owns it.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                statusText.Text = "Sunucu bağlantısı test ediliyor...";
            });

            // 1) TCP bağlantı testi
            bool connectionSuccess = false;
            try
            {
                // The TCP probe only informs. Its outcome decides which log line is written, and
                // the HTTPS check below runs whether the probe succeeds or not.
                using var tcpClient = new TcpClient();
                var connectTask = tcpClient.ConnectAsync(server.Host, server.Port);
                // ConnectAsync has no timeout of its own, so it is raced against a 3000 ms delay.
                // If the user cancels, the delay completes as cancelled and WhenAny returns it
                // without throwing, and the check below picks that up.
                var delayTask = Task.Delay(3000, cancellationTokenSource.Token);
                var completedTask = await Task.WhenAny(connectTask, delayTask);

                if (cancellationTokenSource.Token.IsCancellationRequested || isCancelled)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        statusText.Text = "İşlem iptal edildi.";
                    });
                    if (btn != null) btn.IsEnabled = true;
                    return;
                }

                // Success needs both that the connect task finished first and that the socket
                // reports connected, so a connect that faulted first still counts as a failure.
                // Example: a host answering in 200 ms wins the race, while one needing 4 s loses
                // to the delay.
                if (completedTask == connectTask && tcpClient.Connected)
                {
                    connectionSuccess = true;
                    tcpClient.Close();
                    _logger?.Information("TCP bağlantısı başarılı: {Host}:{Port}", server.Host, server.Port);
                }
                else
                {
                    _logger?.Warning("TCP bağlantısı zaman aşımına uğradı, HTTP/HTTPS ile devam ediliyor: {Host}:{Port}", server.Host, server.Port);
                }
            }
            catch (SocketException ex)
            {
                // Socket errors raised while starting or awaiting the probe are logged and
                // swallowed here, so the method still continues to the HTTPS step.
                _logger?.Warning(ex, "TCP bağlantı hatası, HTTP/HTTPS ile devam ediliyor: {Host}:{Port}", server.Host, server.Port);
            }
            catch (Exception ex)
            {
                _logger?.Warning(ex, "TCP bağlantı testi başarısız, HTTP/HTTPS ile devam ediliyor: {Host}:{Port}", server.Host, server.Port);
            }

            if (!connectionSuccess)
            {
                _logger?.Information("TCP bağlantı testi başarısız, ancak HTTP/HTTPS üzerinden güncelleme kontrolü deneniyor: {Host}:{Port}", server.Host, server.Port);
            }

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                statusText.Text = "Güncellemeler kontrol ediliyor...";
            });
            // This is a short pause before the HTTPS step. Because it takes the caller's token, a
            // cancel during it throws TaskCanceledException into the outer catch, which then only
            // shows the cancelled status.
            await Task.Delay(500, cancellationTokenSource.Token);

            // TLS client sertifikasını (varsa) bulmaya çalış
            X509Certificate2? clientCert = null;

            // A client certificate is loaded only when TLS is on and the configured path exists.
            // It is opened with an empty password, and if loading fails clientCert stays null and
            // null is what the API client receives.
            if (server.UseTls && !string.IsNullOrWhiteSpace(server.CertificatePath) && File.Exists(server.CertificatePath))
            {
                try
                {
                    clientCert = new X509Certificate2(
                        server.CertificatePath,
                        string.Empty,
                        X509KeyStorageFlags.DefaultKeySet);
                }
                catch (Exception ex)
                {
                    _logger?.Warning(ex, "Sertifika yüklenemedi: {Path}", server.CertificatePath);
                }
            }

            // 3) Gerçek HTTPS güncelleme isteği (AutoUpdateService üzerinden)
            UpdateCheckResponse? response = null;
            Exception? lastException = null;
            AutoUpdateService? updateService = null;

            // Cancellation is checked again before the network request, so a cancel that arrived
            // after the probe check stops here.
            if (cancellationTokenSource.Token.IsCancellationRequested || isCancelled)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    statusText.Text = "İşlem iptal edildi.";
                });
                if (btn != null) btn.IsEnabled = true;
                return;
            }

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                statusText.Text = "Güncelleme bilgisi alınıyor...";
            });
            try
            {
                // The API client receives the optional certificate and the caller's
                // forbidLocalHostEndpointFanout flag unchanged. Its using declaration disposes it
                // when this try block ends.
                using var apiClient = new RestBackupApiClient(
                    server,
                    clientCert,
                    forbidLocalHostEndpointFanout: forbidLocalHostEndpointFanout);

                // updateService is held in the variable declared above the try, so the download
                // branch further down can reach it.
                updateService = new AutoUpdateService(apiClient, null);

                // The request is bounded to 30 seconds. The linked token fires on either the
                // user's token or this timeout, whichever comes first.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token, timeoutCts.Token);

                UpdateCheckResponse response2 = await updateService.CheckForUpdatesAsync(linkedCts.Token);
                response = response2;
                _logger?.Information("HTTPS ile güncelleme kontrolü başarılı");
            }
            catch (TaskCanceledException ex)
            {
                // A TaskCanceledException can come from the user or from the 30 s timeout, and
                // checking the caller's token and flag tells them apart. A user cancel ends
                // quietly with the cancelled status. A timeout is stored in lastException and
                // reported below.
                if (cancellationTokenSource.Token.IsCancellationRequested || isCancelled)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        statusText.Text = "İşlem iptal edildi.";
                    });
                    if (btn != null)
                    {
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            btn.IsEnabled = true;
                        });
                    }
                    return;
                }

                lastException = ex;
                _logger?.Warning(ex, "Güncelleme kontrolü zaman aşımına uğradı: {Host}:{Port}", server.Host, server.Port);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    statusText.Text = "Güncelleme kontrolü zaman aşımına uğradı.";
                });
            }
            catch (HttpRequestException ex)
            {
                // An HTTP failure is recorded rather than rethrown, so the null-response message
                // below can report it. Exception types not caught here go to the outer catches.
                lastException = ex;
                _logger?.Warning(ex, "HTTPS ile bağlantı başarısız, HTTP ile deneniyor: {Host}:{Port}", server.Host, server.Port);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    statusText.Text = "HTTPS bağlantısı başarısız.";
                });
            }

            // response is still null when either catch above ran. The user then sees
            // lastException's message after the fixed text, or only the fixed text if there is no
            // exception.
            if (response == null)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    LocalizedMessageBox.Show(
                        "Sunucudan güncelleme bilgisi alınamadı.\n\n" + (lastException?.Message ?? string.Empty),
                        "Güncelleme Kontrolü",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                });
                if (btn != null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        btn.IsEnabled = true;
                    });
                }
                return;
            }

            // This third cancellation check, made after the response arrives, keeps a cancel
            // during the request from going on to show update dialogs.
            if (cancellationTokenSource.Token.IsCancellationRequested || isCancelled)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    statusText.Text = "İşlem iptal edildi.";
                });
                if (btn != null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        btn.IsEnabled = true;
                    });
                }
                return;
            }

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                statusText.Text = "Yanıt değerlendiriliyor...";
            });

            // Branch order matters here. A failed check is reported before IsUpdateAllowed is
            // read, and a blocked policy is reported before IsUpdateAvailable. An update is
            // therefore offered only when the check succeeded and policy allows it.
            if (response.Outcome == UpdateCheckOutcome.CheckFailed)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    LocalizedMessageBox.Show(
                        response.CheckFailureMessage ?? "Güncelleme kontrolü başarısız oldu.",
                        "Güncelleme Kontrolü",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                });
                if (btn != null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        btn.IsEnabled = true;
                    });
                }
                return;
            }

            if (!response.IsUpdateAllowed)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    LocalizedMessageBox.Show(
                        ResolveUpdatePolicyMessage(response),
                        "Güncelleme Devre Dışı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
                if (btn != null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        btn.IsEnabled = true;
                    });
                }
                return;
            }

            if (response.IsUpdateAvailable)
            {
                // LatestVersion and ReleaseNotes are inserted as received, and currentVersion
                // comes from the caller. Both versions get a leading v, so 1.2.0 and 1.3.0 show as
                // v1.2.0 and v1.3.0.
                var msg = $"Yeni bir sürüm bulundu!\n\n" +
                          $"Mevcut Sürüm: v{currentVersion}\n" +
                          $"Yeni Sürüm: v{response.LatestVersion}\n\n" +
                          $"Sürüm Notları:\n{response.ReleaseNotes}\n\n" +
                          $"Şimdi indirip kurmak ister misiniz?";
                // result starts as No, so any outcome other than an explicit Yes is treated as
                // declining.
                var result = MessageBoxResult.No;
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    result = LocalizedMessageBox.Show(msg, "Güncelleme Mevcut", MessageBoxButton.YesNo, MessageBoxImage.Information);
                });

                // Declining, a missing download URL, or a missing service all end the method
                // silently; the finally block re-enables btn.
                if (result != MessageBoxResult.Yes || string.IsNullOrEmpty(response.DownloadUrl) || updateService == null)
                {
                    return;
                }

                // The download gets its own token source, separate from the check's, so the
                // progress window's cancel controls only the download.
                var downloadCancellationTokenSource = new CancellationTokenSource();
                var downloadCancelled = false;
                Window? downloadDialog = null;

                try
                {
                    // Window creation is guarded. If it throws, the user is told and the method
                    // returns before any download starts.
                    downloadDialog = new Window
                    {
                        Title = "Güncelleme İndiriliyor",
                        Width = 500,
                        Height = 250,
                        ResizeMode = ResizeMode.CanResize,
                        ShowInTaskbar = false,
                        WindowStyle = WindowStyle.SingleBorderWindow
                    };
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "Güncelleme penceresi oluşturulamadı");
                    LocalizedMessageBox.ShowRaw("Güncelleme penceresi oluşturulamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                WindowOwnerHelper.AssignSafeOwnerOrCenter(downloadDialog);

                // The progress window's content is built in code: status text, bar, percentage and
                // cancel button are stacked in that order on a dark panel.
                var panel = new StackPanel
                {
                    Margin = new Thickness(20),
                    Background = new SolidColorBrush(Color.FromRgb(30, 30, 40))
                };

                var downloadStatusText = new TextBlock
                {
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Colors.White),
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = TextWrapping.Wrap
                };

                var downloadProgressBar = new ProgressBar
                {
                    Height = 25,
                    Margin = new Thickness(0, 0, 0, 10)
                };

                var downloadPercentageText = new TextBlock
                {
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Colors.LightGray),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 15)
                };

                var cancelButton = new Button
                {
                    Content = "İptal",
                    Width = 100,
                    Height = 30,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Both the cancel button and closing the window cancel the download token.
                // downloadCancelled is set first, so the catch below can report a cancel even when
                // the exception thrown is not an OperationCanceledException.
                cancelButton.Click += (_, _) =>
                {
                    downloadCancelled = true;
                    downloadCancellationTokenSource.Cancel();
                    downloadStatusText.Text = "İptal ediliyor...";
                };

                // Closing also fires when this method closes the window after the download
                // returns, and by then the awaited call has already finished. The flag prevents a
                // second Cancel when the button was already used.
                downloadDialog.Closing += (_, _) =>
                {
                    if (!downloadCancelled)
                    {
                        downloadCancelled = true;
                        downloadCancellationTokenSource.Cancel();
                    }
                };

                panel.Children.Add(downloadStatusText);
                panel.Children.Add(downloadProgressBar);
                panel.Children.Add(downloadPercentageText);
                panel.Children.Add(cancelButton);
                downloadDialog.Content = panel;
                // The window is opened with Show rather than ShowDialog, so this method keeps
                // running and awaits the download while the window stays open.
                downloadDialog.Show();

                try
                {
                    // Progress<T> posts each report to the synchronization context captured at
                    // construction, so the handler sets the controls there. Example: 5,000,000
                    // downloaded of 20,000,000 gives 25.0, shown as 25%. Math.Min holds the bar at
                    // 100 if Downloaded passes Total. A null or zero Total switches the bar to
                    // indeterminate and clears the percentage.
                    var progress = new Progress<(long Downloaded, long? Total, string Status)>(p =>
                    {
                        if (p.Total.HasValue && p.Total.Value > 0)
                        {
                            var percent = Math.Min(((double)p.Downloaded / p.Total.Value) * 100.0, 100);
                            downloadProgressBar.IsIndeterminate = false;
                            downloadProgressBar.Value = percent;
                            downloadPercentageText.Text = $"{percent:F0}%";
                        }
                        else
                        {
                            downloadProgressBar.IsIndeterminate = true;
                            downloadPercentageText.Text = string.Empty;
                        }

                        downloadStatusText.Text = p.Status ?? string.Empty;
                    });

                    // A false result means the service reported failure without throwing.
                    // Exceptions, cancellation included, go to the catch below.
                    var ok = await updateService.DownloadAndInstallUpdateAsync(
                        response.DownloadUrl,
                        progress,
                        downloadCancellationTokenSource.Token);

                    var app = System.Windows.Application.Current;
                    // On success only the window is closed and a log line written; no success
                    // message is shown.
                    if (ok)
                    {
                        if (app?.Dispatcher != null)
                        {
                            await app.Dispatcher.InvokeAsync(() =>
                            {
                                _logger?.Information("Güncelleme indirme ve kurulum işlemi başlatıldı");
                                downloadDialog.Close();
                            });
                        }
                    }
                    else if (app?.Dispatcher != null)
                    {
                        await app.Dispatcher.InvokeAsync(() =>
                        {
                            downloadDialog.Close();
                            LocalizedMessageBox.Show(
                                "Güncelleme indirilemedi veya kurulamadı.",
                                "Güncelleme",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        });
                    }
                }
                catch (Exception downloadEx)
                {
                    var app = System.Windows.Application.Current;
                    if (app?.Dispatcher != null)
                    {
                        await app.Dispatcher.InvokeAsync(() =>
                        {
                            downloadDialog.Close();
                            // A cancel is reported as such when the flag was set by the button or
                            // the window, or when the exception itself is a cancellation. Anything
                            // else is shown as an error with its message.
                            if (downloadCancelled || downloadEx is OperationCanceledException)
                            {
                                LocalizedMessageBox.Show(
                                    "Güncelleme indirme işlemi iptal edildi.",
                                    "Güncelleme",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                            }
                            else
                            {
                                LocalizedMessageBox.Show(
                                    "Güncelleme indirilirken hata oluştu:\n\n" + downloadEx.Message,
                                    "Hata",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                            }
                        });
                    }
                }
            }
            else
            {
                // Reaching this branch means the check succeeded, policy allowed updates and no
                // newer version was reported.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    LocalizedMessageBox.Show(
                        $"Uygulamanız güncel.\n\nMevcut Sürüm: v{currentVersion}",
                        "Güncelleme Kontrolü",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
            }
        }
        catch (SocketException socketEx)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _logger?.Warning(socketEx, "TCP bağlantı hatası: {Host}:{Port}", server?.Host, server?.Port);
                LocalizedMessageBox.Show(
                    "Sunucuya bağlanılamadı.\n\n" + socketEx.Message,
                    "Güncelleme Kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            });
            if (btn != null)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    btn.IsEnabled = true;
                });
            }
        }
        catch (HttpRequestException httpEx)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _logger?.Warning(httpEx, "HTTPS bağlantı hatası: {Host}:{Port}", server?.Host, server?.Port);
                LocalizedMessageBox.Show(
                    "Güncelleme sunucusuna HTTPS ile bağlanılamadı.\n\n" + httpEx.Message,
                    "Güncelleme Kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            });
            if (btn != null)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    btn.IsEnabled = true;
                });
            }
        }
        catch (TaskCanceledException tcex)
        {
            // The return inside this lambda exits only the lambda. A user cancel skips the log and
            // the message box but still reaches the btn re-enable below.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (cancellationTokenSource?.Token.IsCancellationRequested == true || isCancelled)
                {
                    statusText.Text = "İşlem iptal edildi.";
                    return;
                }

                _logger?.Warning(tcex, "HTTPS güncelleme kontrolü zaman aşımına uğradı: {Host}:{Port}", server?.Host, server?.Port);
                LocalizedMessageBox.Show(
                    "Güncelleme kontrolü zaman aşımına uğradı.",
                    "Güncelleme Kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            });
            if (btn != null)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    btn.IsEnabled = true;
                });
            }
        }
        catch (Exception ex)
        {
            // Anything not matched by the catches above is logged at error level and shown to the
            // user with its message.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _logger?.Error(ex, "Güncelleme kontrol işlemi sırasında beklenmeyen hata");
                LocalizedMessageBox.Show(
                    "Güncelleme kontrolü sırasında beklenmeyen bir hata oluştu:\n\n" + ex.Message,
                    "Güncelleme Kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            });
            if (btn != null)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    btn.IsEnabled = true;
                });
            }
        }
        finally
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                progressDialog?.Close();
                if (btn != null) btn.IsEnabled = true;
            });
        }
    }

    /// <summary>
    /// Chooses the text for a policy-blocked update. A non-blank MessageFallback is returned as is,
    /// without localization. Otherwise MessageKey, then Message, then the fixed key
    /// update.policy.disabledMessage is passed to LocalizedMessageBox.L. Example: a blank fallback,
    /// a MessageKey of spaces and a Message of x give L(x).
    /// </summary>
    private static string ResolveUpdatePolicyMessage(UpdateCheckResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.MessageFallback))
        {
            return response.MessageFallback;
        }

        // When MessageKey is blank, Message is used as a lookup key for L rather than as display
        // text.
        var messageKey = string.IsNullOrWhiteSpace(response.MessageKey)
            ? response.Message
            : response.MessageKey;
        return LocalizedMessageBox.L(string.IsNullOrWhiteSpace(messageKey)
            ? "update.policy.disabledMessage"
            : messageKey);
    }

    /// <summary>
    /// Only fills TxtClientCert with the chosen path; the file is not opened or checked here.
    /// Cancelling the dialog leaves the box unchanged. The filter lists .pfx and .cer files first,
    /// with an all-files option.
    /// </summary>
    private void BtnBrowseCert_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Sertifika Seç",
            Filter = "Sertifika Kodları (*.pfx;*.cer)|*.pfx;*.cer|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() == true)
        {
            TxtClientCert.Text = dlg.FileName;
        }
    }

    /// <summary>
    /// The handler is async void because it is an event handler. An exception from the certificate
    /// fetch still leaves this handler after the finally block has restored the button.
    /// </summary>
    private async void BtnDownloadServerCert_Click(object sender, RoutedEventArgs e)
    {
        // Without a service provider the click does nothing and the button is left untouched.
        if (App.ServiceProvider == null)
        {
            return;
        }

        // The current caption is saved before it is replaced with the busy glyph. A null Content
        // falls back to the download arrow, so the restore step has text to put back.
        var oldContent = BtnDownloadServerCert.Content?.ToString() ?? "⬇";
        try
        {
            BtnDownloadServerCert.IsEnabled = false;
            BtnDownloadServerCert.Content = "⏳";
            // The button stays disabled for the whole awaited call, so further clicks cannot start
            // a second fetch until it ends.
            await EnsureServerCertificateVisibleAsync(silent: true);
        }
        finally
        {
            BtnDownloadServerCert.Content = oldContent;
            BtnDownloadServerCert.IsEnabled = true;
        }
    }
}
