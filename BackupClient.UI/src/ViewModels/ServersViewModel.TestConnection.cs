/*
 * Loads the backup-set and Outlook-job lists from the shared configuration and runs the connection
 * test for the selected backup destination. TestConnectionAsync locks the UI through
 * BeginConnectionTestUi, sends the work to a test method for each destination type, and restores
 * the UI in its finally block. Each test reports through ShowConnectionTestMessage or
 * ShowConnectionTestMessageRaw. Each test rethrows OperationCanceledException, so the caller
 * decides between "cancelled" and "timed out". The token and browser sign-in helpers write
 * refreshed or new tokens into the view-model properties. They leave saving those tokens to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BackupClient.Network;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BackupClient.BackupEngine.Providers;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using BackupClient.UI.Services;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds AvailableBackupSets from _config.BackupSets. A null config list is replaced with an
    /// empty list and stored back, so later code that adds sets to the config needs no null check.
    /// </summary>
    private void LoadBackupSets()
    {
        // Clearing first makes repeated calls safe: a reload never leaves duplicates in the bound
        // collection.
        AvailableBackupSets.Clear();
        if (_config.BackupSets == null)
            _config.BackupSets = new System.Collections.Generic.List<BackupSetConfig>();
        foreach (var set in _config.BackupSets)
        {
            AvailableBackupSets.Add(set);
        }
    }

    /// <summary>
    /// Public entry point for other views that change _config.BackupSets and need the bound list to
    /// match.
    /// </summary>
    public void RefreshBackupSets()
    {
        LoadBackupSets();
    }

    /// <summary>
    /// Rebuilds AvailableOutlookBackups and may change the config while doing so. When the job list
    /// is null or empty, it moves the single legacy OutlookBackup into a new one-item list. It also
    /// writes a default name into every job that has none.
    /// </summary>
    private void LoadOutlookBackups()
    {
        AvailableOutlookBackups.Clear();
        if (_config.OutlookBackups == null || _config.OutlookBackups.Count == 0)
        {
            // Runs only when there is no job list yet. If both the list and the legacy object are
            // null, _config.OutlookBackups stays null and the loop below runs over an empty list.
            if (_config.OutlookBackup != null)
            {
                var legacy = _config.OutlookBackup;
                // The legacy job always becomes the first entry, so it gets the number 1.
                if (string.IsNullOrWhiteSpace(legacy.Name))
                    legacy.Name = "Outlook Yedekleme 1";
                _config.OutlookBackups = new System.Collections.Generic.List<OutlookBackupConfig> { legacy };
            }
        }

        // Unnamed jobs take their number from their position at the moment they are added. For
        // example, with jobs [A, unnamed, unnamed] the second gets "... 2" and the third gets "...
        // 3". The name is written into the config object itself, not only into the displayed copy.
        foreach (var job in _config.OutlookBackups ?? new System.Collections.Generic.List<OutlookBackupConfig>())
        {
            if (string.IsNullOrWhiteSpace(job.Name))
                job.Name = $"Outlook Yedekleme {AvailableOutlookBackups.Count + 1}";
            AvailableOutlookBackups.Add(job);
        }
    }

    public void RefreshOutlookBackups() => LoadOutlookBackups();

    /// <summary>
    /// RelayCommand generates a TestConnectionCommand that the view binds to. The UI begin and end
    /// calls bracket the whole test, and the finally block releases the UI on success, error or
    /// cancellation alike.
    /// </summary>
    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        BeginConnectionTestUi();
        try
        {
            // Stops at once if a cancellation was already requested before the switch starts.
            ConnectionTestCancellationToken.ThrowIfCancellationRequested();

            switch (BackupDestination)
            {
                case BackupDestinationType.NexusStorage:
                    // The storage client is created over the shared Nexus integration client and
                    // disposed before the success message is shown. A listing that fails throws
                    // into the general handler below.
                    using (var storage = new BackupClient.Network.Nexus.NexusStorageClient(
                               Services.NexusIntegrationService.Client))
                    {
                        await storage.ListAsync();
                    }

                    LocalizedMessageBox.Show("JalriDex bulut depolama bağlantısı doğrulandı.",
                        "JalriDex", MessageBoxButton.OK, MessageBoxImage.None);
                    break;
                case BackupDestinationType.Server:
                    await TestServerConnectionAsync();
                    break;
                case BackupDestinationType.Ftp:
                    await TestFtpConnectionAsync();
                    break;
                case BackupDestinationType.GoogleDrive:
                    await TestGoogleDriveConnectionAsync();
                    break;
                case BackupDestinationType.OneDrive:
                    await TestOneDriveConnectionAsync();
                    break;
                case BackupDestinationType.Dropbox:
                    await TestDropboxCloudAsync();
                    break;
                case BackupDestinationType.YandexDisk:
                    await TestYandexDiskCloudAsync();
                    break;
                case BackupDestinationType.LocalDisk:
                    TestLocalDiskConnection();
                    break;
                case BackupDestinationType.SqlMirror:
                    await TestSqlMirrorConnectionAsync();
                    break;
                // Reached by any BackupDestinationType value that has no case above.
                default:
                    ShowConnectionTestMessage("Desteklenmeyen yedekleme hedefi.", "Hata",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Each test method rethrows cancellations. An HttpClient.Timeout expiry or the
            // 8-second TCP timeout also surfaces here as OperationCanceledException. Checking the
            // user's token tells the two apart: a token that is set means the user cancelled, and
            // anything else counts as a timeout.
            if (ConnectionTestCancellationToken.IsCancellationRequested)
                ShowConnectionTestMessage("Bağlantı testi iptal edildi.", "İptal",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            else
                ShowConnectionTestMessage("Bağlantı testi zaman aşımına uğradı.", "Zaman aşımı",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Catches errors not handled inside the test methods, such as token-validation network
            // failures or Nexus listing errors. It shows the exception text to the user.
            ShowConnectionTestMessageRaw($"Bağlantı testi sırasında hata oluştu:\n{ex.Message}",
                "Bağlantı Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            EndConnectionTestUi();
        }
    }

    private async Task TestServerConnectionAsync()
    {
        _ = ConnectionTestCancellationToken;
        // An empty or whitespace Host falls back to "localhost"; other values are trimmed before
        // the connection attempt.
        string hostTrimmed = string.IsNullOrWhiteSpace(Host) ? "localhost" : Host.Trim();
        try
        {
            using var tcpClient = new TcpClient();
            // Links an 8-second timeout to the user's cancellation token, so either one cancels
            // ConnectAsync with OperationCanceledException.
            using var timeoutCts = CreateConnectionTestLinkedTimeout(TimeSpan.FromSeconds(8));
            await tcpClient.ConnectAsync(hostTrimmed, Port, timeoutCts.Token);

            // ConnectAsync normally throws on failure, so the else branch covers only a socket
            // that completed but is not connected.
            if (tcpClient.Connected)
            {
                ShowConnectionTestMessageRaw(
                    $"{hostTrimmed}:{Port} sunucusuna başarılı şekilde erişildi!",
                    "Bağlantı Başarılı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                ShowConnectionTestMessage(
                    $"{hostTrimmed}:{Port} adresine ulaşılamadı. Zaman aşımı veya bağlantı reddedildi.",
                    "Bağlantı Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrows to TestConnectionAsync, which decides whether this was a cancellation or a
            // timeout.
            throw;
        }
        catch (Exception)
        {
            // Refusals, unresolved host names and other socket errors all produce the same
            // unreachable warning.
            ShowConnectionTestMessage(
                $"{hostTrimmed}:{Port} adresine ulaşılamadı. Zaman aşımı veya bağlantı reddedildi.",
                "Bağlantı Hatası",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task TestFtpConnectionAsync()
    {
        // The normalized values are written back to the bound properties, so the form shows
        // exactly what was tested.
        FtpHost = FtpConnectionHelper.NormalizeCredential(FtpHost);
        FtpUsername = FtpConnectionHelper.NormalizeCredential(FtpUsername);
        FtpPassword = FtpConnectionHelper.NormalizeCredential(FtpPassword);
        if (string.IsNullOrWhiteSpace(FtpHost))
        {
            ShowConnectionTestMessage("FTP Host adresi girilmelidir.", "Uyarı",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Cancellation is checked only here. The connect and listing calls below receive
            // CancellationToken.None and run until they finish or fail on their own.
            ConnectionTestCancellationToken.ThrowIfCancellationRequested();

            // A port of zero or below becomes 21, and a null transfer method becomes "Modern".
            // await using disposes the client on every exit path.
            await using var client = FtpConnectionHelper.CreateClient(
                FtpHost,
                FtpPort > 0 ? FtpPort : 21,
                FtpUsername ?? string.Empty,
                FtpPassword ?? string.Empty,
                FtpUseSsl,
                FtpTransferMethod ?? "Modern");

            await client.AutoConnect(CancellationToken.None);

            string remote = FtpConnectionHelper.NormalizeRemotePath(FtpRemotePath);
            bool listed = true;
            try
            {
                // A failure to list the configured remote path is caught and remembered. It is not
                // treated as a failed connection yet, because the root listing below can still
                // succeed.
                await client.GetListing(remote, FluentFTP.FtpListOption.Auto, CancellationToken.None);
            }
            catch
            {
                listed = false;
            }

            if (listed)
            {
                ShowConnectionTestMessage(
                    $"FTP bağlantısı başarılı.\n{FtpHost}:{FtpPort}\nUzak klasör: {remote}",
                    "FTP Bağlantısı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // The root listing is the fallback. If it also throws, the exception goes to the
                // outer catch and is reported as a connection error; otherwise the connection is
                // reported as a success with a warning about the remote path.
                await client.GetListing("/", FluentFTP.FtpListOption.Auto, CancellationToken.None);
                ShowConnectionTestMessage(
                    $"FTP bağlantısı başarılı.\n{FtpHost}:{FtpPort}\n\nNot: '{remote}' yolu listelenemedi; kök dizin erişilebilir.",
                    "FTP Bağlantısı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The dialog title tells authentication failures apart from other FTP errors. Both
            // show the helper's formatted message.
            ShowConnectionTestMessageRaw(
                FtpConnectionHelper.FormatUserFacingError(ex),
                FtpConnectionHelper.IsAuthenticationFailure(ex)
                    ? "FTP — Kullanıcı adı / şifre"
                    : "FTP Bağlantı Hatası",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the outcome of TestGoogleDriveTokenAsync: an information icon on success and a warning
    /// otherwise. HTTP exceptions and timeouts are not caught here and reach TestConnectionAsync.
    /// </summary>
    private async Task TestGoogleDriveConnectionAsync()
    {
        ConnectionTestCancellationToken.ThrowIfCancellationRequested();

        var result = await TestGoogleDriveTokenAsync();
        ShowConnectionTestMessageRaw(
            result.Message,
            "Google Drive",
            MessageBoxButton.OK,
            result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Same pattern as the Google Drive test, using the OneDrive token check.
    /// </summary>
    private async Task TestOneDriveConnectionAsync()
    {
        ConnectionTestCancellationToken.ThrowIfCancellationRequested();

        var result = await TestOneDriveTokenAsync();
        ShowConnectionTestMessageRaw(
            result.Message,
            "OneDrive",
            MessageBoxButton.OK,
            result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Builds a Dropbox provider from the access token and a folder; the folder defaults to
    /// "Backup" when blank. It then asks the provider to test itself. A false result gives a
    /// warning, and an exception gives an error.
    /// </summary>
    private async Task TestDropboxCloudAsync()
    {
        if (string.IsNullOrWhiteSpace(DropboxAccessToken))
        {
            ShowConnectionTestMessage("Dropbox Access Token girin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Created outside the try block so the finally block can always dispose it, even when
        // initialization throws.
        var provider = BackupProviderFactory.CreateProvider(BackupDestinationType.Dropbox);
        try
        {
            ConnectionTestCancellationToken.ThrowIfCancellationRequested();
            // Only the access token and folder are passed. DropboxRefreshToken is not given to the
            // provider for this test.
            await provider.InitializeAsync(new Dictionary<string, string>
            {
                ["AccessToken"] = DropboxAccessToken.Trim(),
                ["Folder"] = string.IsNullOrWhiteSpace(DropboxFolder) ? "Backup" : DropboxFolder.Trim(),
            }, CancellationToken.None);
            var ok = await provider.TestConnectionAsync(CancellationToken.None);
            ShowConnectionTestMessage(
                ok ? "Dropbox bağlantısı başarılı." : "Dropbox bağlantısı doğrulanamadı.",
                "Dropbox",
                MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ShowConnectionTestMessageRaw(
                $"Dropbox testi başarısız:\n{ex.Message}",
                "Dropbox",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            await provider.DisposeAsync();
        }
    }

    /// <summary>
    /// Mirrors the Dropbox test for Yandex Disk: the token is required and the folder defaults to
    /// "Backup".
    /// </summary>
    private async Task TestYandexDiskCloudAsync()
    {
        if (string.IsNullOrWhiteSpace(YandexDiskAccessToken))
        {
            ShowConnectionTestMessage(
                "Yandex Disk OAuth token girin.",
                "Uyarı",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var provider = BackupProviderFactory.CreateProvider(BackupDestinationType.YandexDisk);
        try
        {
            ConnectionTestCancellationToken.ThrowIfCancellationRequested();
            await provider.InitializeAsync(new Dictionary<string, string>
            {
                ["AccessToken"] = YandexDiskAccessToken.Trim(),
                ["Folder"] = string.IsNullOrWhiteSpace(YandexDiskFolder) ? "Backup" : YandexDiskFolder.Trim(),
            }, CancellationToken.None);
            var ok = await provider.TestConnectionAsync(CancellationToken.None);
            ShowConnectionTestMessage(
                ok ? "Yandex Disk bağlantısı başarılı." : "Yandex Disk bağlantısı doğrulanamadı.",
                "Yandex Disk",
                MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ShowConnectionTestMessageRaw(
                $"Yandex Disk testi başarısız:\n{ex.Message}",
                "Yandex Disk",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            await provider.DisposeAsync();
        }
    }

    /// <summary>
    /// Checks the Google token and tries one refresh if the check fails. For example, with an
    /// expired token and complete refresh credentials: the first check fails, the refresh replaces
    /// GoogleDriveAccessToken, the second check passes, and the result is success with the
    /// "refreshed" message. The refresh changes only the view-model properties.
    /// </summary>
    public async Task<TokenTestResult> TestGoogleDriveTokenAsync()
    {
        if (string.IsNullOrWhiteSpace(GoogleDriveAccessToken))
        {
            return new TokenTestResult(false, "Google Access Token boş.");
        }

        // This client and its 20-second timeout are shared by both validation calls. A timeout
        // throws rather than returning false.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var ok = await ValidateGoogleTokenAsync(client, GoogleDriveAccessToken);
        if (ok)
        {
            return new TokenTestResult(true, "✓ Google token geçerli.");
        }

        // A refresh needs all three values. If any one is blank, the method returns a failure
        // without making a network call.
        if (string.IsNullOrWhiteSpace(GoogleDriveRefreshToken)
            || string.IsNullOrWhiteSpace(GoogleDriveClientId)
            || string.IsNullOrWhiteSpace(GoogleDriveClientSecret))
        {
            return new TokenTestResult(false, "✗ Token geçersiz ve yenileme bilgileri eksik.");
        }

        if (!await RefreshGoogleTokenFromVmAsync())
        {
            return new TokenTestResult(false, "✗ Token yenileme başarısız.");
        }

        // A second guard after the refresh, before the new token is validated again.
        if (string.IsNullOrWhiteSpace(GoogleDriveAccessToken))
        {
            return new TokenTestResult(false, "✗ Token yenileme başarısız.");
        }

        ok = await ValidateGoogleTokenAsync(client, GoogleDriveAccessToken);
        return ok
            ? new TokenTestResult(true, "✓ Token yenilendi. Kaydet ile kalıcı yapın.")
            : new TokenTestResult(false, "✗ Yenileme sonrası token doğrulanamadı.");
    }

    /// <summary>
    /// Same validate, refresh and revalidate flow as the Google check, using the Microsoft Graph
    /// drive endpoint and the OneDrive credential properties.
    /// </summary>
    public async Task<TokenTestResult> TestOneDriveTokenAsync()
    {
        if (string.IsNullOrWhiteSpace(OneDriveAccessToken))
        {
            return new TokenTestResult(false, "OneDrive Access Token boş.");
        }

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var ok = await ValidateOneDriveTokenAsync(client, OneDriveAccessToken);
        if (ok)
        {
            return new TokenTestResult(true, "✓ OneDrive token geçerli.");
        }

        if (string.IsNullOrWhiteSpace(OneDriveRefreshToken)
            || string.IsNullOrWhiteSpace(OneDriveClientId)
            || string.IsNullOrWhiteSpace(OneDriveClientSecret))
        {
            return new TokenTestResult(false, "✗ Token geçersiz ve yenileme bilgileri eksik.");
        }

        if (!await RefreshOneDriveTokenFromVmAsync())
        {
            return new TokenTestResult(false, "✗ Token yenileme başarısız.");
        }

        if (string.IsNullOrWhiteSpace(OneDriveAccessToken))
        {
            return new TokenTestResult(false, "✗ Token yenileme başarısız.");
        }

        ok = await ValidateOneDriveTokenAsync(client, OneDriveAccessToken);
        return ok
            ? new TokenTestResult(true, "✓ Token yenilendi. Kaydet ile kalıcı yapın.")
            : new TokenTestResult(false, "✗ Yenileme sonrası token doğrulanamadı.");
    }

    /// <summary>
    /// The token is valid only if the tokeninfo endpoint answers with a success status. Any error
    /// status returns false, but network failures throw. The token is trimmed and URL-escaped
    /// because it travels in the query string.
    /// </summary>
    private static async Task<bool> ValidateGoogleTokenAsync(HttpClient client, string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) return false;
        var url = $"https://oauth2.googleapis.com/tokeninfo?access_token={Uri.EscapeDataString(accessToken.Trim())}";
        using var response = await client.GetAsync(url);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Success means the bearer token can read the signed-in user's drive. The token is sent
    /// untrimmed, and callers have already rejected blank values.
    /// </summary>
    private static async Task<bool> ValidateOneDriveTokenAsync(HttpClient client, string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me/drive");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await client.SendAsync(req);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Runs a standard OAuth refresh_token grant with its own 30-second HttpClient. It returns
    /// false on an error status or a missing access token, and throws on network failure or
    /// timeout.
    /// </summary>
    private async Task<bool> RefreshGoogleTokenFromVmAsync()
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = GoogleDriveClientId,
            ["client_secret"] = GoogleDriveClientSecret,
            ["refresh_token"] = GoogleDriveRefreshToken,
            ["grant_type"] = "refresh_token"
        });

        using var response = await client.PostAsync("https://oauth2.googleapis.com/token", form);
        if (!response.IsSuccessStatusCode) return false;

        var token = await response.Content.ReadFromJsonAsync<GoogleTokenResponse>();
        if (token == null || string.IsNullOrWhiteSpace(token.AccessToken)) return false;

        GoogleDriveAccessToken = token.AccessToken;
        // When the response carries no new refresh token, the existing one is kept, so later
        // refreshes can still use it.
        if (!string.IsNullOrWhiteSpace(token.RefreshToken))
        {
            GoogleDriveRefreshToken = token.RefreshToken;
        }

        return true;
    }

    private async Task<bool> RefreshOneDriveTokenFromVmAsync()
    {
        // A blank tenant falls back to "common" in the token URL.
        var tenant = string.IsNullOrWhiteSpace(OneDriveTenant) ? "common" : OneDriveTenant;
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = OneDriveClientId,
            ["client_secret"] = OneDriveClientSecret,
            ["refresh_token"] = OneDriveRefreshToken,
            ["grant_type"] = "refresh_token",
            ["scope"] = "offline_access files.readwrite.all"
        });

        using var response = await client.PostAsync(
            $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token", form);
        if (!response.IsSuccessStatusCode) return false;

        var token = await response.Content.ReadFromJsonAsync<OneDriveTokenResponse>();
        if (token == null || string.IsNullOrWhiteSpace(token.AccessToken)) return false;

        OneDriveAccessToken = token.AccessToken;
        if (!string.IsNullOrWhiteSpace(token.RefreshToken))
        {
            OneDriveRefreshToken = token.RefreshToken;
        }

        return true;
    }

    /// <summary>
    /// Runs the interactive Google sign-in and stores the returned tokens in the view-model
    /// properties. Every exception, including cancellation through ct, is turned into a (false,
    /// message) result instead of being thrown.
    /// </summary>
    public async Task<(bool Success, string Message)> SignInGoogleDriveBrowserAsync(CancellationToken ct = default)
    {
        try
        {
            var result = await CloudOAuthBrowserLogin.AuthorizeGoogleAsync(
                GoogleDriveClientId,
                GoogleDriveClientSecret,
                ct);
            if (!result.Success || result.Tokens == null)
                return (false, result.Message);

            // The access token is always replaced. The refresh token is replaced only when the
            // sign-in returned one.
            GoogleDriveAccessToken = result.Tokens.AccessToken;
            if (!string.IsNullOrWhiteSpace(result.Tokens.RefreshToken))
                GoogleDriveRefreshToken = result.Tokens.RefreshToken;
            return (true, result.Message + " Sunucuyu kaydederek tokenları kalıcı yapın.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Same as the Google sign-in, but also passes OneDriveTenant to the Microsoft authorization.
    /// </summary>
    public async Task<(bool Success, string Message)> SignInOneDriveBrowserAsync(CancellationToken ct = default)
    {
        try
        {
            var result = await CloudOAuthBrowserLogin.AuthorizeMicrosoftOneDriveAsync(
                OneDriveClientId,
                OneDriveClientSecret,
                OneDriveTenant,
                ct);
            if (!result.Success || result.Tokens == null)
                return (false, result.Message);

            OneDriveAccessToken = result.Tokens.AccessToken;
            if (!string.IsNullOrWhiteSpace(result.Tokens.RefreshToken))
                OneDriveRefreshToken = result.Tokens.RefreshToken;
            return (true, result.Message + " Sunucuyu kaydederek tokenları kalıcı yapın.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Dropbox sign-in uses the app key and secret as its client credentials; exceptions become a
    /// (false, message) result.
    /// </summary>
    public async Task<(bool Success, string Message)> SignInDropboxBrowserAsync(CancellationToken ct = default)
    {
        try
        {
            var result = await CloudOAuthBrowserLogin.AuthorizeDropboxAsync(
                DropboxAppKey,
                DropboxAppSecret,
                ct);
            if (!result.Success || result.Tokens == null)
                return (false, result.Message);

            DropboxAccessToken = result.Tokens.AccessToken;
            if (!string.IsNullOrWhiteSpace(result.Tokens.RefreshToken))
                DropboxRefreshToken = result.Tokens.RefreshToken;
            return (true, result.Message + " Sunucuyu kaydederek tokenları kalıcı yapın.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Yandex Disk sign-in follows the same pattern, updating only the Yandex token properties.
    /// </summary>
    public async Task<(bool Success, string Message)> SignInYandexDiskBrowserAsync(CancellationToken ct = default)
    {
        try
        {
            var result = await CloudOAuthBrowserLogin.AuthorizeYandexDiskAsync(
                YandexDiskClientId,
                YandexDiskClientSecret,
                ct);
            if (!result.Success || result.Tokens == null)
                return (false, result.Message);

            YandexDiskAccessToken = result.Tokens.AccessToken;
            if (!string.IsNullOrWhiteSpace(result.Tokens.RefreshToken))
                YandexDiskRefreshToken = result.Tokens.RefreshToken;
            return (true, result.Message + " Sunucuyu kaydederek tokenları kalıcı yapın.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private void TestLocalDiskConnection()
    {
        // A blank path stops the test before any file-system access.
        if (string.IsNullOrWhiteSpace(LocalDiskPath))
        {
            ShowConnectionTestMessage("Yerel disk klasörü seçilmelidir.", "Uyarı",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            if (System.IO.Directory.Exists(LocalDiskPath))
            {
                // Test write access
                var testFile = System.IO.Path.Combine(LocalDiskPath, "test_write_access.tmp");
                // Writing and then deleting a probe file shows that the folder really accepts
                // writes, which Directory.Exists alone cannot tell. An existing file with this
                // name would be overwritten and then removed.
                System.IO.File.WriteAllText(testFile, "test");
                System.IO.File.Delete(testFile);

                ShowConnectionTestMessageRaw($"Yerel disk klasörüne erişim başarılı!\nKlasör: {LocalDiskPath}",
                    "Bağlantı Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                ShowConnectionTestMessageRaw($"Klasör bulunamadı: {LocalDiskPath}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Raised when the probe write or delete is refused; it is reported as a lack of write
            // permission.
            ShowConnectionTestMessageRaw($"Klasöre yazma izni yok: {LocalDiskPath}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            ShowConnectionTestMessageRaw($"Klasör erişim hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Seçili SQL yedekleri arasındaki ayna SQL profillerini döndürür.
    /// </summary>
    private List<SqlBackupConfig> GetSelectedMirrorSqlSourceProfiles()
    {
        // A null SqlBackups list is treated as empty. A profile is included when it uses the
        // mirror profile and its name matches any selected name, ignoring case. Two configs with
        // the same name are both returned, but a name selected twice does not return a config
        // twice.
        return (_config.SqlBackups ?? new List<SqlBackupConfig>())
            .Where(c => c.UseSqlMirrorProfile
                && SelectedSqlBackupNames.Any(n => string.Equals(n, c.Name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }
}
