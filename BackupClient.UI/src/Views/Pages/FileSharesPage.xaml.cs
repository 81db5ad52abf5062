using System.Windows;
using System.Windows.Controls;
using BackupClient.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.DTOs;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// Bu istemcinin sunucudaki yedek dosyaları için açtığı paylaşım bağlantıları: listeler, yenisini
/// oluşturur, kapatır ve süresi dolmuş ya da kapatılmış bağlantıyı yeniden etkinleştirir.
/// </summary>
public partial class FileSharesPage : UserControl
{
    private readonly IBackupApiClient _api;
    private readonly ClientConfiguration _config;

    public FileSharesPage()
    {
        InitializeComponent();
        _api = App.ServiceProvider.GetRequiredService<IBackupApiClient>();
        _config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        // The dashboard keeps one instance, so the list is reloaded each time the page is shown.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Display wrapper for one link. Url prefers the public URL and falls back to the download URL
    /// when the public one is blank.
    /// </summary>
    private sealed class ShareRow(FileShareLinkDto link)
    {
        public FileShareLinkDto Link { get; } = link;
        public string Url => !string.IsNullOrWhiteSpace(Link.PublicUrl) ? Link.PublicUrl! : Link.DownloadUrl;
        /// <summary>
        /// Expiry is shown in local time as day/month/year with 24-hour hours and minutes.
        /// </summary>
        public string ExpiresText => Link.ExpiresAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// With a download limit the text reads used/limit, e.g. 3/10. Without one it is just the
        /// successful count, e.g. 3.
        /// </summary>
        public string DownloadsText => Link.MaxDownloads is { } max ? $"{Link.SuccessfulDownloads}/{max}" : Link.SuccessfulDownloads.ToString();

        /// <summary>A revoked link reads as closed before an expired one.</summary>
        public string StatusText => Link.IsRevoked ? "Kapalı" : Link.ExpiresAt <= DateTime.UtcNow ? "Süresi doldu" : "Aktif";
    }

    /// <summary>
    /// Returns false and writes the reason to the status line when the ClientId is blank after
    /// trimming. Callers stop then.
    /// </summary>
    private bool TryGetClientId(out string clientId)
    {
        clientId = _config.ClientId?.Trim() ?? string.Empty;
        if (clientId.Length > 0)
            return true;
        TxtStatus.Text = "İstemci kimliği yok; paylaşım bağlantıları için önce kayıt olun.";
        return false;
    }

    private async Task RefreshAsync()
    {
        if (!TryGetClientId(out var clientId))
            return;
        try
        {
            TxtStatus.Text = "Paylaşımlar yükleniyor...";
            var result = await _api.GetFileShareLinksAsync(clientId);
            // A null result and an unsuccessful one are reported alike, with "yanıt yok" when
            // there is no error text.
            if (result is not { IsSuccess: true })
            {
                TxtStatus.Text = "Paylaşımlar alınamadı: " + (result?.ErrorMessage ?? "yanıt yok");
                return;
            }

            // Newest links come first, and the count shown is the size of the server's list.
            SharesDataGrid.ItemsSource = result.Shares.OrderByDescending(s => s.CreatedAt).Select(s => new ShareRow(s)).ToList();
            TxtStatus.Text = $"Paylaşım sayısı: {result.Shares.Count}";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Paylaşımlar alınamadı: " + ex.Message;
        }
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void SharesDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A new link for the same file starts from the selected row.
        if (SharesDataGrid.SelectedItem is ShareRow row && row.Link.BackupFileId != Guid.Empty)
            TxtFileId.Text = row.Link.BackupFileId.ToString("D");
    }

    private void BtnCopyLink_Click(object sender, RoutedEventArgs e)
    {
        // A row with no URL cannot be copied, so it is treated like no selection.
        if (SharesDataGrid.SelectedItem is not ShareRow row || string.IsNullOrWhiteSpace(row.Url))
        {
            LocalizedMessageBox.Show("Lütfen bir paylaşım seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Clipboard.SetText(row.Url);
        TxtStatus.Text = "Bağlantı panoya kopyalandı.";
    }

    private async void BtnRevoke_Click(object sender, RoutedEventArgs e)
    {
        // Revoke needs both a selected row and a client id. Without a row it returns with no
        // prompt.
        if (SharesDataGrid.SelectedItem is not ShareRow row || !TryGetClientId(out var clientId))
            return;
        if (LocalizedMessageBox.ShowYesNo("Seçili paylaşım bağlantısı kapatılsın mı?", "Backup", MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // The list is reloaded after the call so the row's status comes from the server.
            await _api.RevokeFileShareLinkAsync(row.Link.Id, clientId);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Bağlantı kapatılamadı: " + ex.Message;
        }
    }

    private async void BtnReactivate_Click(object sender, RoutedEventArgs e)
    {
        if (SharesDataGrid.SelectedItem is not ShareRow row)
        {
            LocalizedMessageBox.Show("Lütfen bir paylaşım seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TryGetClientId(out var clientId))
            return;
        // Days must be a positive whole number. Zero, negatives and non-numbers are rejected
        // before any request.
        if (!int.TryParse(TxtReactivateDays.Text.Trim(), out var days) || days <= 0)
        {
            LocalizedMessageBox.Show("Süre pozitif bir gün sayısı olmalıdır.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var result = await _api.ReactivateFileShareLinkAsync(row.Link.Id, new ReactivateFileShareLinkRequest { ClientId = clientId, ExpireAfterDays = days });
            if (!result.IsSuccess)
            {
                TxtStatus.Text = "Bağlantı yeniden etkinleştirilemedi: " + result.ErrorMessage;
                return;
            }

            await RefreshAsync();
            // The success text is written after the refresh, because the refresh replaces the
            // status with the share count.
            TxtStatus.Text = "Bağlantı yeniden etkinleştirildi.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Bağlantı yeniden etkinleştirilemedi: " + ex.Message;
        }
    }

    private async void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetClientId(out var clientId))
            return;
        if (!Guid.TryParse(TxtFileId.Text.Trim(), out var fileId))
        {
            LocalizedMessageBox.Show("Geçerli bir yedek dosyası kimliği girin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(TxtExpireDays.Text.Trim(), out var days) || days <= 0)
        {
            LocalizedMessageBox.Show("Süre pozitif bir gün sayısı olmalıdır.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty box means no download limit (null). Any text that is entered must be a positive
        // number.
        int? maxDownloads = null;
        if (!string.IsNullOrWhiteSpace(TxtMaxDownloads.Text))
        {
            if (!int.TryParse(TxtMaxDownloads.Text.Trim(), out var max) || max <= 0)
            {
                LocalizedMessageBox.Show("En çok indirme sayısı pozitif olmalıdır.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            maxDownloads = max;
        }

        try
        {
            // A code is required only when the box is checked, not when it is indeterminate. A
            // blank note is sent as null, and any other note is trimmed.
            var result = await _api.CreateFileShareLinkAsync(fileId, new CreateFileShareLinkRequest
            {
                ClientId = clientId,
                ExpireAfterDays = days,
                RequireDownloadCode = ChkRequireCode.IsChecked == true,
                MaxDownloads = maxDownloads,
                Note = string.IsNullOrWhiteSpace(TxtNote.Text) ? null : TxtNote.Text.Trim()
            });
            if (result is not { IsSuccess: true })
            {
                TxtStatus.Text = "Bağlantı oluşturulamadı: " + (result?.ErrorMessage ?? "yanıt yok");
                return;
            }

            // The refresh runs first so its share count does not overwrite the creation message.
            await RefreshAsync();
            // The URL goes through ShareRow to keep the public-then-download preference. The
            // download code is appended only when the server returned one.
            var url = result.Share == null ? string.Empty : new ShareRow(result.Share).Url;
            TxtStatus.Text = "Bağlantı oluşturuldu: " + url
                             + (string.IsNullOrWhiteSpace(result.DownloadCode) ? string.Empty : "  İndirme kodu: " + result.DownloadCode);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Bağlantı oluşturulamadı: " + ex.Message;
        }
    }
}
