/*
 * Drives the forced password change after a login. The login screen fills in the user, the server
 * address, the TLS flag, the client id and the temporary session. SubmitAsync checks the input and
 * sends the change to that server over a new REST client; on success it turns the temporary token
 * and permissions into the signed-in session. Failures are shown through ErrorMessage and HasError
 * instead of being thrown, and PasswordChangedSucceeded tells the caller the change went through.
 */
using BackupClient.Network;
using BackupClient.Security;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;

namespace BackupClient.UI.ViewModels;

/// <summary>
/// Sunucu ilk girişte şifre değişikliği istediğinde açılan pencerenin modeli. Giriş ekranı kullanıcıyı,
/// sunucuyu ve geçici oturumu doldurur; başarıda <see cref="PasswordChangedSucceeded"/> yükselir.
/// </summary>
public partial class ChangePasswordViewModel : ObservableObject
{
    private const int MinimumPasswordLength = 8;
    private readonly ClientAuthService _authService;

    public ChangePasswordViewModel(ClientAuthService authService)
    {
        _authService = authService;
    }

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    public string CurrentUsername { get; set; } = string.Empty;

    /// <summary>"host:port" of the server the login went to.</summary>
    public string CurrentServerAddress { get; set; } = string.Empty;

    public bool ServerUseTls { get; set; }

    public string? ClientId { get; set; }

    /// <summary>The login's temporary token; the change is only attempted while it is valid.</summary>
    public string? TempToken { get; set; }

    public DateTime TempExpiry { get; set; }

    /// <summary>The login reply's permissions; with the token they become the session once the change succeeds.</summary>
    public List<string> TempPermissions { get; set; } = new();

    public bool RememberMe { get; set; }

    public event EventHandler? PasswordChangedSucceeded;

    public async Task SubmitAsync(string oldPassword, string newPassword)
    {
        // Clears the previous attempt's message; every failure path sets both properties again
        // through Fail.
        HasError = false;
        ErrorMessage = string.Empty;

        // The checks stop at the first failure: empty fields, then length, then same password,
        // then expired token, then bad address. No request is sent until all of them pass.
        if (string.IsNullOrEmpty(oldPassword) || string.IsNullOrEmpty(newPassword))
        {
            Fail("Mevcut ve yeni şifre gereklidir.");
            return;
        }

        if (newPassword.Length < MinimumPasswordLength)
        {
            Fail($"Yeni şifre en az {MinimumPasswordLength} karakter olmalıdır.");
            return;
        }

        if (string.Equals(oldPassword, newPassword, StringComparison.Ordinal))
        {
            Fail("Yeni şifre mevcut şifreden farklı olmalıdır.");
            return;
        }

        // TempExpiry is compared with DateTime.UtcNow, so it is read as a UTC time.
        if (string.IsNullOrWhiteSpace(TempToken) || TempExpiry <= DateTime.UtcNow)
        {
            Fail("Oturum süresi doldu. Lütfen yeniden giriş yapın.");
            return;
        }

        if (!TryParseServerAddress(CurrentServerAddress, out var host, out var port))
        {
            Fail("Sunucu adresi geçersiz. Lütfen yeniden giriş yapın.");
            return;
        }

        try
        {
            // One 30-second limit covers the whole request; when it runs out, the cancellation
            // reaches the catch below as a failure message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var server = new ServerConnection
            {
                Name = "ChangePassword",
                Host = host,
                Port = port,
                UseTls = ServerUseTls
            };
            using var api = new RestBackupApiClient(server);
            await api.ChangePasswordAsync(new ChangePasswordRequest
            {
                Username = CurrentUsername,
                OldPassword = oldPassword,
                NewPassword = newPassword,
                ClientId = ClientId
            }, cts.Token).ConfigureAwait(true);

            Log.Information("Şifre değiştirildi: {User}", CurrentUsername);
            // The session is handed over as a direct sign-in does, before the dashboard opens.
            _authService.SetToken(TempToken, TempExpiry);
            _authService.SetPermissions(TempPermissions);
            // The new password, not the old one, is cached, with the API scope formatted from the
            // same connection that made the change.
            LoginSessionCache.SaveValidatedSession(CurrentUsername, newPassword, ClientId ?? string.Empty,
                LoginSessionCache.FormatApiScope(server), TempToken, TempExpiry, TempPermissions, RememberMe);
            // Raised only after the token, permissions and cache are set, so handlers see the
            // finished session.
            PasswordChangedSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Şifre değiştirme başarısız: {User}", CurrentUsername);
            Fail("Şifre değiştirilemedi: " + ex.Message);
        }
    }

    private void Fail(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    /// <summary>
    /// Splits at the last colon: "backup.local:8443" gives host "backup.local" and port 8443.
    /// ":8443", text with no colon, a non-number, or a port of 0 or above 65535 return false with
    /// the host left empty.
    /// </summary>
    private static bool TryParseServerAddress(string address, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        var text = (address ?? string.Empty).Trim();
        var colon = text.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(text[(colon + 1)..], out port) || port is <= 0 or > 65535)
            return false;
        host = text[..colon];
        return true;
    }
}
