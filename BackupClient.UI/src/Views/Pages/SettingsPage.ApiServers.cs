/*
 * Implements the API-server part of the settings page: approving detected server certificate
 * changes, checking that API servers are reachable, editing the ordered API server list, and
 * pulling that list from a configured server. The certificate and health-check handlers build
 * their dialogs in code and keep their state in local variables captured by lambdas. The editing
 * handlers each reread the list from the editor (GetApiServersFromEditor or
 * ParseApiServerListText), change it, and write it back with SetApiServerList, marking it dirty so
 * it still has to be saved. The sync path fetches a server list over HTTP(S), trying schemes in
 * order, and replaces the editor contents with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Serilog;
using BackupClient.UI.Services;
using BackupClient.Security;
using BackupClient.UI.ViewModels;
using Shared.Contracts;
using Shared.Contracts.Models;
using Shared.Contracts.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace BackupClient.UI.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Shows a modal, searchable list of pending certificate changes from
        /// ClientSettingsSnapshotService and lets the user approve selected hosts or all of them.
        /// The local pending and filtered lists are shared by the filter function and both button
        /// handlers. pending is reloaded from the service after each successful approval, so the
        /// grid always shows what the service still holds.
        /// </summary>
        private void BtnApproveServerCertChange_Click(object sender, RoutedEventArgs e)
        {
            var pending = ClientSettingsSnapshotService.GetPendingServerCertificateChanges().ToList();
            var filtered = pending.ToList();
            // With nothing pending, no dialog opens; the sync status UI is still refreshed so the
            // page matches the empty state.
            if (pending.Count == 0)
            {
                LocalizedMessageBox.Show("Onay bekleyen sertifika değişikliği bulunmuyor.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshSettingsSyncStatusUi();
                return;
            }

            var dialog = new Window
            {
                Title = "Sertifika Değişimi Onay Listesi",
                Width = 980,
                Height = 560,
                ResizeMode = ResizeMode.CanResize,
                Background = new SolidColorBrush(Color.FromRgb(22, 30, 72))
            };
            // The helper's name says it sets an owner for the dialog or centers it when no owner
            // is available.
            WindowOwnerHelper.AssignSafeOwnerOrCenter(dialog);

            // IsReadOnly and CanUserAddRows = false keep the grid for display only; Extended
            // selection allows several rows to be approved at once.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Margin = new Thickness(0, 0, 0, 10),
                CanUserAddRows = false,
                IsReadOnly = true
            };
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Host",
                Binding = new System.Windows.Data.Binding("Host"),
                Width = 170
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Eski Thumbprint",
                Binding = new System.Windows.Data.Binding("OldThumbprint"),
                Width = 260
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Yeni Thumbprint",
                Binding = new System.Windows.Data.Binding("NewThumbprint"),
                Width = 260
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Tespit Zamanı",
                Binding = new System.Windows.Data.Binding("DetectedAtUtc") { StringFormat = "dd/MM/yyyy HH:mm:ss" },
                Width = 150
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Mesaj",
                Binding = new System.Windows.Data.Binding("Message"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            grid.ItemsSource = filtered;

            var txtSearch = new TextBox
            {
                MinWidth = 320,
                Margin = new Thickness(0, 0, 10, 8),
                ToolTip = "Host veya thumbprint ile filtrele",
                Text = string.Empty
            };
            var txtFilterInfo = new TextBlock
            {
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var btnApproveSelected = new Button { Content = "Seçilenleri Onayla", MinWidth = 160, Margin = new Thickness(0, 0, 10, 0) };
            var btnApproveAll = new Button { Content = "Tümünü Onayla", MinWidth = 140, Margin = new Thickness(0, 0, 10, 0) };
            var btnCancel = new Button { Content = "Kapat", MinWidth = 100 };

            // Rebuilds filtered from pending on every call. An empty or whitespace keyword shows
            // everything; otherwise a row stays when the keyword appears, ignoring case, in Host,
            // NewThumbprint or OldThumbprint. A null field never matches because the
            // null-conditional comparison gives false. For example, with 5 pending rows and the
            // keyword "abc" matching 2 of them, the info text reads 2/5.
            void RefreshFilteredGrid()
            {
                var keyword = txtSearch.Text?.Trim() ?? string.Empty;
                filtered = string.IsNullOrWhiteSpace(keyword)
                    ? pending.ToList()
                    : pending.Where(item =>
                        (item.Host?.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (item.NewThumbprint?.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (item.OldThumbprint?.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();

                grid.ItemsSource = filtered;
                txtFilterInfo.Text = $"Gösterilen kayıt: {filtered.Count}/{pending.Count}";
            }

            btnApproveSelected.Click += (_, _) =>
            {
                // Selected hosts are copied before RefreshFilteredGrid rebinds ItemsSource,
                // because rebinding can clear the grid's selection. Rows with a blank Host are
                // dropped, so selecting only such rows counts as no selection.
                var selectedHosts = grid.SelectedItems
                    .Cast<ClientSettingsSnapshotService.PendingServerCertPinChange>()
                    .Select(item => item.Host)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();
                RefreshFilteredGrid();
                // The service is not called when nothing usable is selected; count stays 0 and the
                // warning below is shown.
                var count = selectedHosts.Count == 0
                    ? 0
                    : ClientSettingsSnapshotService.ApprovePendingServerCertificateChangesForHosts(selectedHosts);
                if (count > 0)
                {
                    // Reloads from the service rather than removing rows locally, so pending
                    // matches the service's state after approval.
                    pending = ClientSettingsSnapshotService.GetPendingServerCertificateChanges().ToList();
                    filtered = pending.ToList();
                    grid.ItemsSource = filtered;
                    StatusText.Text = $"Seçili {count} host sertifika değişikliği onaylandı.";
                    StatusText.Foreground = (Brush)FindResource("SuccessBrush");
                    LocalizedMessageBox.Show("Seçili host sertifika değişikliği onaylandı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                    RefreshSettingsSyncStatusUi();
                    // Closes the dialog once every change is approved; otherwise the current
                    // search text is applied again to the reduced list.
                    if (pending.Count == 0)
                        dialog.Close();
                    else
                        RefreshFilteredGrid();
                    return;
                }
                // This warning also appears when hosts were selected but the service approved none
                // of them, because only count is tested.
                LocalizedMessageBox.Show("Onaylamak için önce en az bir kayıt seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            };

            btnApproveAll.Click += (_, _) =>
            {
                // Approves everything the service holds, regardless of the current filter or
                // selection.
                var count = ClientSettingsSnapshotService.ApproveAllPendingServerCertificateChanges();
                if (count > 0)
                {
                    pending = ClientSettingsSnapshotService.GetPendingServerCertificateChanges().ToList();
                    filtered = pending.ToList();
                    grid.ItemsSource = filtered;
                    StatusText.Text = $"{count} host için sertifika değişikliği onaylandı.";
                    StatusText.Foreground = (Brush)FindResource("SuccessBrush");
                    LocalizedMessageBox.Show("Sertifika değişiklikleri onaylandı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                    RefreshSettingsSyncStatusUi();
                    if (pending.Count == 0)
                        dialog.Close();
                    else
                        RefreshFilteredGrid();
                    return;
                }
                LocalizedMessageBox.Show("Onaylanacak sertifika değişikliği bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            };

            // Filtering runs on each keystroke.
            txtSearch.TextChanged += (_, _) => RefreshFilteredGrid();
            btnCancel.Click += (_, _) => dialog.Close();

            var topPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            topPanel.Children.Add(new TextBlock
            {
                Text = "Arama:",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 8)
            });
            topPanel.Children.Add(txtSearch);
            topPanel.Children.Add(txtFilterInfo);

            var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actionPanel.Children.Add(btnApproveSelected);
            actionPanel.Children.Add(btnApproveAll);
            actionPanel.Children.Add(btnCancel);

            var content = new StackPanel { Margin = new Thickness(16) };
            content.Children.Add(new TextBlock
            {
                Text = "Sertifika değişikliği tespit edilen hostlar",
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
            content.Children.Add(new TextBlock
            {
                Text = LocalizedMessageBox.L(
                    "Bu liste yalnızca merkezi API sunucusunun TLS sertifikası, daha önce istemcide sabitlenen parmak izinden farklı olduğunda dolar. İlk kurulumda veya sunucu sertifikası hiç değişmediyse kayıt olmaz (boş liste normal). Sunucunun güncel public sertifikasını indirmek için Ayarlar bölümündeki «Sunucudan sertifikayı indir» düğmesini kullanın."),
                Foreground = Brushes.LightGray,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
                MaxWidth = 920
            });
            content.Children.Add(topPanel);
            content.Children.Add(grid);
            content.Children.Add(actionPanel);
            dialog.Content = content;

            // Applies the initial filter so the count text is filled in before the dialog opens.
            // ShowDialog blocks until the dialog is closed, and the status refresh after it picks
            // up any approvals made inside.
            RefreshFilteredGrid();
            dialog.ShowDialog();
            RefreshSettingsSyncStatusUi();
        }

        /// <summary>
        /// Manual sync. Non-silent mode always contacts the server, marks the editor dirty and
        /// reports the outcome in message boxes.
        /// </summary>
        private async void BtnSyncApiServers_Click(object sender, RoutedEventArgs e)
        {
            await SyncApiServerListFromServerAsync(silent: false);
        }

        /// <summary>
        /// Probes each API server in the editor over up to two schemes and logs the results in a
        /// progress dialog. The dialog is opened with Show, not ShowDialog, so this async handler
        /// can keep updating it while the requests run.
        /// </summary>
        private async void BtnApiHealthCheck_Click(object sender, RoutedEventArgs e)
        {
            var servers = GetApiServersFromEditor();
            if (servers.Count == 0)
            {
                LocalizedMessageBox.Show("Sağlık testi için en az bir API sunucusu tanımlayın.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new Window
            {
                Title = "Backup - Servis Bağlantı Sağlık Testi",
                Width = 820,
                Height = 500,
                ResizeMode = ResizeMode.CanMinimize,
                Background = new SolidColorBrush(Color.FromRgb(22, 30, 72))
            };
            WindowOwnerHelper.AssignSafeOwnerOrCenter(dialog);
            // The dialog cannot be closed until every server has been checked; the Closing handler
            // cancels any attempt while completed is false.
            var completed = false;

            dialog.Closing += (_, ce) =>
            {
                if (!completed)
                    ce.Cancel = true;
            };

            var txtStatus = new TextBlock
            {
                Text = "Sağlık testi hazırlanıyor...",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var pb = new ProgressBar { Minimum = 0, Maximum = 100, Height = 10, Value = 0, Margin = new Thickness(0, 0, 0, 8) };
            var txtLog = new TextBox
            {
                IsReadOnly = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.Wrap,
                Background = new SolidColorBrush(Color.FromRgb(18, 26, 64)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 70, 120)),
                Padding = new Thickness(8),
                Height = 330
            };
            var btnClose = new Button
            {
                Content = "Tamam",
                IsEnabled = false,
                Width = 90,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            btnClose.Click += (_, _) => dialog.Close();

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(txtStatus);
            panel.Children.Add(pb);
            panel.Children.Add(txtLog);
            panel.Children.Add(btnClose);
            dialog.Content = panel;
            dialog.Show();

            // Appends one line to the log and keeps the newest line visible.
            void AppendLog(string line)
            {
                txtLog.AppendText(line + Environment.NewLine);
                txtLog.ScrollToEnd();
            }

            int totalChecks = servers.Count;
            int healthyCount = 0;

            for (int i = 0; i < totalChecks; i++)
            {
                var server = servers[i];
                // Progress reflects the servers already finished. With 3 servers it shows 0, 33.3
                // and 66.7 while testing, then 100 after the loop.
                pb.Value = ((double)i / totalChecks) * 100d;
                txtStatus.Text = $"Test ediliyor: {server.Name} ({i + 1}/{totalChecks})";

                AppendLog($"=== {server.Name} | {server.Host}:{server.Port} ===");

                // Effective endpoint may fallback from HTTPS to HTTP in service clients.
                // Mirror that behavior in the health check so it reflects real connectivity.
                var candidates = server.UseTls
                    ? new (string scheme, bool isTls)[] { ("https", true), ("http", false) }
                    : new (string scheme, bool isTls)[] { ("http", false), ("https", true) };

                // A server is healthy once any one of its three endpoints answers with a reachable
                // status on some scheme.
                bool endpointHealthy = false;
                // The loop stops at the first scheme that proves healthy. With UseTls, HTTPS is
                // tried first; without it, HTTP is tried first and a healthy HTTP result stops the
                // loop through the !server.UseTls check.
                foreach (var (scheme, isTls) in candidates)
                {
                    var baseUrl = $"{scheme}://{server.Host}:{server.Port}";

                    try
                    {
                        // A new client is used for each scheme with an 8-second timeout. Each of
                        // the three requests can take that long, so an unresponsive scheme costs
                        // up to about 24 seconds.
                        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

                        using var statusResp = await client.GetAsync(baseUrl + "/api/update/status");
                        var statusReachable = IsReachableStatus(statusResp.StatusCode);
                        AppendLog($"  {(statusReachable ? "✓" : "✗")} {baseUrl}/api/update/status -> {(int)statusResp.StatusCode} {statusResp.StatusCode}");

                        using var apiListResp = await client.GetAsync(baseUrl + "/api/integration/client-api-servers");
                        var apiListReachable = IsReachableStatus(apiListResp.StatusCode);
                        AppendLog($"  {(apiListReachable ? "✓" : "✗")} {baseUrl}/api/integration/client-api-servers -> {(int)apiListResp.StatusCode} {apiListResp.StatusCode}");

                        // A fixed placeholder clientId is sent; a 400, 401 or 403 reply still
                        // counts as reachable.
                        using var restoreResp = await client.GetAsync(baseUrl + "/api/backup/restore-files?clientId=health-check");
                        var restoreReachable = IsReachableStatus(restoreResp.StatusCode);
                        AppendLog($"  {(restoreReachable ? "✓" : "✗")} {baseUrl}/api/backup/restore-files -> {(int)restoreResp.StatusCode} {restoreResp.StatusCode}");

                        if (statusReachable || apiListReachable || restoreReachable)
                        {
                            endpointHealthy = true;
                        }

                        if (endpointHealthy && isTls)
                        {
                            AppendLog("  Sonuç: TLS endpoint erişilebilir.");
                            break;
                        }
                        if (endpointHealthy && !server.UseTls)
                        {
                            AppendLog("  Sonuç: HTTP endpoint erişilebilir.");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in any request skips that scheme's remaining requests and
                        // moves to the next scheme. A result already marked healthy in this
                        // iteration is kept.
                        AppendLog($"  ✗ {baseUrl} bağlantı hatası: {ex.GetType().Name} - {ex.Message}");
                    }
                }

                if (endpointHealthy)
                {
                    healthyCount++;
                    AppendLog("  Genel durum: Sağlıklı");
                }
                else
                {
                    AppendLog("  Genel durum: Erişilemiyor");
                }

                AppendLog(string.Empty);
            }

            pb.Value = 100;
            txtStatus.Text = $"Sağlık testi tamamlandı — Sağlıklı: {healthyCount}/{totalChecks}";
            AppendLog($"Özet: Sağlıklı endpoint sayısı = {healthyCount}/{totalChecks}");
            // Clearing the close guard and enabling the button happen only after all servers are
            // checked.
            completed = true;
            btnClose.IsEnabled = true;
        }

        /// <summary>
        /// Treats the HTTP layer as reachable when the server answers with 2xx, or with 400, 401 or
        /// 403, which show that the route exists even though the request was rejected. For example,
        /// 200 and 401 return true; 404, 500 and 503 return false.
        /// </summary>
        private static bool IsReachableStatus(System.Net.HttpStatusCode statusCode)
        {
            var code = (int)statusCode;
            // Endpoint exists and HTTP layer is reachable even if auth/validation fails.
            return (code >= 200 && code <= 299) || code == 400 || code == 401 || code == 403;
        }

        /// <summary>
        /// Adds one server to the end of the editor list after validating the host and port. An
        /// empty name defaults to the host.
        /// </summary>
        private void BtnAddManualApiServer_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtManualServerName.Text?.Trim() ?? string.Empty;
            var host = TxtManualServerHost.Text?.Trim() ?? string.Empty;
            var portText = TxtManualServerPort.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(host))
            {
                LocalizedMessageBox.Show("Lütfen IP/Host alanını girin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Rejects non-numbers and anything outside 1–65535. For example, "0" and "70000" fail
            // and "443" passes.
            if (!int.TryParse(portText, out var port) || port <= 0 || port > 65535)
            {
                LocalizedMessageBox.Show("Lütfen geçerli bir port numarası girin (1-65535).", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The list is reparsed from the text box so the new entry is appended to whatever the
            // user has typed there.
            var servers = ParseApiServerListText(TxtApiServerList.Text);
            servers.Add(new ApiEndpointServer
            {
                Name = string.IsNullOrWhiteSpace(name) ? host : name,
                Host = host,
                Port = port,
                UseTls = ChkManualServerTls.IsChecked == true,
                IsEnabled = true
            });

            // markDirty keeps the change pending until the settings are saved.
            SetApiServerList(servers, markDirty: true);

            TxtManualServerName.Text = string.Empty;
            TxtManualServerHost.Text = string.Empty;
            // The form is reset to its defaults after the add: HTTPS listen port and TLS on.
            TxtManualServerPort.Text = JalriDexEnvironment.ApiHttpsListenPort.ToString();
            ChkManualServerTls.IsChecked = true;
        }

        /// <summary>
        /// Removes the selected server by its position. The index is checked against the freshly
        /// read list because the list box and the parsed editor list can differ in length.
        /// </summary>
        private void BtnRemoveSelectedApiServer_Click(object sender, RoutedEventArgs e)
        {
            var selectedIndex = LstApiServers.SelectedIndex;
            if (selectedIndex < 0)
            {
                LocalizedMessageBox.Show("Lütfen silmek için listeden bir sunucu seçin.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var servers = GetApiServersFromEditor();
            if (selectedIndex >= servers.Count)
                return;

            servers.RemoveAt(selectedIndex);
            SetApiServerList(servers, true);

            // Keeps a selection after removal: the same position, or the new last item when the
            // last one was removed. For example, removing index 2 from 3 items selects index 1.
            if (servers.Count > 0)
                LstApiServers.SelectedIndex = Math.Min(selectedIndex, servers.Count - 1);
        }

        /// <summary>
        /// Swaps the selected server with the one above it. Index 0 or no selection does nothing.
        /// </summary>
        private void BtnMoveApiServerUp_Click(object sender, RoutedEventArgs e)
        {
            var index = LstApiServers.SelectedIndex;
            if (index <= 0)
                return;

            var servers = GetApiServersFromEditor();
            if (index >= servers.Count)
                return;

            (servers[index - 1], servers[index]) = (servers[index], servers[index - 1]);
            SetApiServerList(servers, true);
            // The selection follows the moved item, so repeated clicks keep moving the same
            // server.
            LstApiServers.SelectedIndex = index - 1;
        }

        /// <summary>
        /// Swaps the selected server with the one below it. The last item, or an index beyond the
        /// parsed list, does nothing.
        /// </summary>
        private void BtnMoveApiServerDown_Click(object sender, RoutedEventArgs e)
        {
            var index = LstApiServers.SelectedIndex;
            if (index < 0)
                return;

            var servers = GetApiServersFromEditor();
            if (index >= servers.Count - 1)
                return;

            (servers[index], servers[index + 1]) = (servers[index + 1], servers[index]);
            SetApiServerList(servers, true);
            LstApiServers.SelectedIndex = index + 1;
        }

        /// <summary>
        /// Replaces the editor's API server list with the list published by the first configured
        /// server that has a host. In silent mode it does nothing when the editor already has
        /// entries, shows no messages, and does not mark the settings dirty. Every exception is
        /// logged and only reported to the user when not silent.
        /// </summary>
        private async Task SyncApiServerListFromServerAsync(bool silent)
        {
            try
            {
                var settings = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                var currentServers = ParseApiServerListText(TxtApiServerList.Text);

                if (silent && currentServers.Count > 0)
                    return;

                // Only the first server with a non-blank host is asked; the others are not tried
                // if it fails.
                var sourceServer = settings.Servers.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Host));
                if (sourceServer == null)
                {
                    if (!silent)
                        LocalizedMessageBox.Show("Senkronizasyon için erişilebilir bir sunucu bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // The shared 10-second client is disposed when this method returns, after the
                // fetch has finished.
                var (syncedServers, usedFallback) = await FetchApiServerListWithFallbackAsync(client, sourceServer);

                // Both an empty and an unavailable result leave the current editor contents
                // unchanged.
                if (syncedServers == null || syncedServers.Count == 0)
                {
                    if (!silent)
                        LocalizedMessageBox.Show("Sunucuda paylaşılmış API listesi bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                SetApiServerList(syncedServers, markDirty: !silent);
                if (!silent)
                {
                    var message = "Sunucudan API listesi alındı. Kaydet ile kalıcı hale getirebilirsiniz.";
                    // The extra note is added only when FetchApiServerListWithFallbackAsync
                    // reports that a scheme after the first one supplied the list.
                    if (usedFallback)
                        message += "\n\nNot: HTTPS başarısız olduğu için HTTP fallback kullanıldı.";

                    LocalizedMessageBox.ShowRaw(
                        message,
                        "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                _logger?.Warning(ex, "API sunucu listesi senkronize edilemedi");
                if (!silent)
                    LocalizedMessageBox.ShowRaw("Senkronizasyon başarısız: " + ex.Message, "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Tries each scheme in turn and returns the first non-empty list that deserializes. A
        /// failed status, an empty body, a JSON error or a network error all move on to the next
        /// scheme. UsedFallback is true only when the list came from a scheme after the first; with
        /// UseTls only HTTPS is tried, so it is then always false.
        /// </summary>
        private static async Task<(List<ApiEndpointServer>? Servers, bool UsedFallback)> FetchApiServerListWithFallbackAsync(HttpClient client, ServerConnection sourceServer)
        {
            var schemes = (sourceServer.UseTls ? new[] { "https" } : new[] { "http", "https" })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            for (var i = 0; i < schemes.Length; i++)
            {
                var scheme = schemes[i];
                var endpoint = $"{scheme}://{sourceServer.Host}:{sourceServer.Port}/api/integration/client-api-servers";

                try
                {
                    using var response = await client.GetAsync(endpoint);
                    if (!response.IsSuccessStatusCode)
                        continue;

                    var json = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrWhiteSpace(json))
                        continue;

                    // Case-insensitive property matching lets lower-case JSON names map onto the
                    // model's properties.
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<List<ApiEndpointServer>>(json,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (parsed != null && parsed.Count > 0)
                        return (parsed, i > 0);
                }
                catch
                {
                    // Try next scheme.
                }
            }

            // No scheme gave a usable list; the caller treats this the same as an empty list.
            return (null, false);
        }
    }
}
