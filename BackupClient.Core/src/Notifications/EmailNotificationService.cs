/*
 * Sends backup completion and failure notices as HTML e-mail over SMTP, using settings given at
 * construction. A null settings object turns every send into a no-op. Both public methods build a
 * subject and body, then share SendEmailAsync. That method creates one SmtpClient per message and
 * logs failures instead of throwing.
 */
using Serilog;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using System.Net.Mail;
using System.Net;

namespace BackupClient.Core.Notifications;

/// <summary>
/// SMTP üzerinden e-posta bildirimi gönderen servis.
/// </summary>
public sealed class EmailNotificationService : INotificationService
{
    /// <summary>
    /// Null means e-mail notifications are disabled.
    /// </summary>
    private readonly SmtpSettings? _settings;
    private readonly ILogger _logger = Log.ForContext<EmailNotificationService>();

    public EmailNotificationService(SmtpSettings? settings)
    {
        _settings = settings;
    }

    public async Task SendBackupCompletedAsync(string backupSetName, long totalSize, int fileCount, CancellationToken ct = default)
    {
        // Returns before any text is formatted when settings are absent.
        if (_settings == null) return;

        var subject = $"✅ Yedekleme Tamamlandı: {backupSetName}";
        // The timestamp uses local time in dd/MM/yyyy HH:mm:ss form. The size goes through
        // FormatBytes.
        var body = $"""
            <h2>Yedekleme Başarıyla Tamamlandı</h2>
            <table>
                <tr><td><strong>Yedekleme Seti:</strong></td><td>{backupSetName}</td></tr>
                <tr><td><strong>Dosya Sayısı:</strong></td><td>{fileCount:N0}</td></tr>
                <tr><td><strong>Toplam Boyut:</strong></td><td>{FormatBytes(totalSize)}</td></tr>
                <tr><td><strong>Tamamlanma:</strong></td><td>{DateTime.Now:dd/MM/yyyy HH:mm:ss}</td></tr>
            </table>
            """;

        await SendEmailAsync(subject, body, ct);
    }

    public async Task SendBackupFailedAsync(string backupSetName, string errorMessage, CancellationToken ct = default)
    {
        if (_settings == null) return;

        var subject = $"❌ Yedekleme Hatası: {backupSetName}";
        var body = $"""
            <h2>Yedekleme Başarısız</h2>
            <table>
                <tr><td><strong>Yedekleme Seti:</strong></td><td>{backupSetName}</td></tr>
                <tr><td><strong>Hata:</strong></td><td style="color:red">{errorMessage}</td></tr>
                <tr><td><strong>Zaman:</strong></td><td>{DateTime.Now:dd/MM/yyyy HH:mm:ss}</td></tr>
            </table>
            """;

        await SendEmailAsync(subject, body, ct);
    }

    private async Task SendEmailAsync(string subject, string htmlBody, CancellationToken ct)
    {
        // An empty recipient list also skips sending without any log entry.
        if (_settings == null || _settings.ToAddresses.Count == 0) return;

        try
        {
            // A new client is created for each message and disposed when the method ends.
            using var client = new SmtpClient(_settings.Host, _settings.Port)
            {
                Credentials = new NetworkCredential(_settings.Username, _settings.Password),
                EnableSsl = _settings.UseSsl
            };

            // An invalid sender address throws while the MailAddress is built. That exception is
            // caught below like any send error.
            var message = new MailMessage
            {
                From = new MailAddress(_settings.FromAddress),
                Subject = subject,
                Body = htmlBody,
                IsBodyHtml = true
            };

            foreach (var to in _settings.ToAddresses)
                message.To.Add(to);

            await client.SendMailAsync(message, ct);
            _logger.Information("E-posta gönderildi: {Subject}", subject);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through ct, is logged and swallowed. Callers
            // cannot tell whether the mail went out.
            _logger.Error(ex, "E-posta gönderilemedi: {Subject}", subject);
        }
    }

    /// <summary>
    /// Uses binary units with culture-formatted decimals. For example, 1536 gives 1.5 KB (1,5 under
    /// Turkish culture) and 5368709120 gives 5.00 GB. Negative values fall into the byte branch.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
    };
}
