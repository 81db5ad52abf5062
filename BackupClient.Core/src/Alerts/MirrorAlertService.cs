/*
 * Turns a mirror execution result into a MirrorAlertEvent, adding dealer and license data from the
 * license profile and license service. The event then passes a status gate, a minimum severity
 * check and a rate-limit window kept on disk. Only after those does it get persisted, the
 * dashboard get notified and an automatic full backup possibly get scheduled. Email and WhatsApp
 * webhook delivery follow, each with three attempts and doubling delays. Settings for a dealer
 * override the global options when the profile's dealer id matches an active dealer entry in the
 * configuration. EnqueuePublish runs PublishAsync on the thread pool and logs any exception.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BackupClient.Core.Services;
using Serilog;
using Shared.Contracts.Models;
using ILogger = Serilog.ILogger;

namespace BackupClient.Core.Alerts;

/// <summary>
/// Mirror post-execution immediate alerts (email + optional WhatsApp webhook). Isolated from mirror engine.
/// </summary>
public sealed class MirrorAlertService
{
    /// <summary>
    /// One client is shared by every instance for webhook posts. The 25-second timeout applies to
    /// each attempt, so one WhatsApp send can take roughly 78 seconds: three timeouts plus the 1 s
    /// and 2 s delays.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Serializes the webhook body, which has a single text property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly Shared.Contracts.Models.ClientConfiguration _config;
    private readonly LicenseProfileClientService _licenseProfile;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Optional. When null, no dashboard refresh is requested.
    /// </summary>
    private readonly IMirrorAlertDashboardNotifier? _dashboardNotifier;
    /// <summary>
    /// Optional. When null, automatic full-backup recovery is never attempted.
    /// </summary>
    private readonly Shared.Contracts.Interfaces.IMirrorAlertAutoRecoveryHandler? _autoRecovery;
    private readonly ILogger _logger = Log.ForContext<MirrorAlertService>();

    public MirrorAlertService(
        Shared.Contracts.Models.ClientConfiguration config,
        LicenseProfileClientService licenseProfile,
        LicenseService licenseService,
        IMirrorAlertDashboardNotifier? dashboardNotifier = null,
        Shared.Contracts.Interfaces.IMirrorAlertAutoRecoveryHandler? autoRecovery = null)
    {
        _config = config;
        _licenseProfile = licenseProfile;
        _licenseService = licenseService;
        _dashboardNotifier = dashboardNotifier;
        _autoRecovery = autoRecovery;
    }

    /// <summary>Fire-and-forget; never throws to caller.</summary>
    public void EnqueuePublish(MirrorExecutionResult result, string serverName)
    {
        // The task is discarded, so the catch below is what keeps failures from going unobserved.
        // CancellationToken.None means a caller cannot cancel a queued publish.
        _ = Task.Run(async () =>
        {
            try
            {
                await PublishAsync(result, serverName, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Mirror.Alert publish arka plan hatası (mirror sonucu değişmez)");
            }
        });
    }

    /// <summary>
    /// Order matters: the gates and the rate-limit check run before the event is persisted, so
    /// suppressed events leave no history entry and trigger no auto recovery. When called directly,
    /// a cancelled token makes a retry delay throw OperationCanceledException out of this method.
    /// </summary>
    public async Task PublishAsync(MirrorExecutionResult result, string serverName, CancellationToken ct)
    {
        var profile = _licenseProfile.CurrentProfile;
        // The profile's own DealerId comes first and the branding profile's DealerId second. This
        // id picks the dealer settings and feeds the rate-limit key.
        var dealerIdFromProfile = profile?.DealerId ?? profile?.BrandingProfile?.DealerId;
        // Fallback chain: branding DisplayName, then WindowTitlePrefix, then the literal "Genel".
        // A whitespace-only value counts as missing.
        var dealerName = profile?.BrandingProfile?.DisplayName?.Trim();
        if (string.IsNullOrWhiteSpace(dealerName))
        {
            dealerName = profile?.BrandingProfile?.WindowTitlePrefix?.Trim();
        }

        if (string.IsNullOrWhiteSpace(dealerName))
        {
            dealerName = "Genel";
        }

        var licenseKeyLocal = profile?.LicenseKey?.Trim();

        // A failed license lookup is swallowed. The event then carries an empty LicenseId and
        // CustomerName instead of aborting the alert.
        LicenseInfo? licInfo = null;
        try
        {
            licInfo = await _licenseService.GetCurrentLicenseAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }

        // The null-coalescing chain only skips nulls. An empty LicenseNumber is kept, and the
        // serial number text is used only when LicenseNumber is null.
        var serialStr = licInfo?.LicenseNumber
            ?? licInfo?.LicenseSerialNo?.ToString()
            ?? string.Empty;
        var custLocal = licInfo?.CustomerName?.Trim() ?? string.Empty;

        var alert = new MirrorAlertEvent
        {
            JobId = result.JobId,
            DatabaseName = result.DatabaseName ?? string.Empty,
            ServerName = serverName ?? string.Empty,
            Status = result.Status ?? string.Empty,
            OccurredAtUtc = result.CompletedAtUtc == default ? DateTime.UtcNow : result.CompletedAtUtc,
            Message = result.UserMessage ?? string.Empty,
            TechnicalDetail = result.TechnicalDetail ?? string.Empty,
            Suggestion = result.Suggestion ?? string.Empty,
            Severity = MirrorAlertRouting.MapStatusToSeverity(result.Status),
            DealerId = dealerIdFromProfile,
            DealerName = dealerName,
            LicenseId = serialStr,
            LicenseKeyMasked = MirrorAlertRouting.MaskLicenseKey(licenseKeyLocal),
            CustomerName = custLocal,
        };

        // Without a MirrorAlerts section, default global options are used, so the gates still
        // apply.
        var global = _config.MirrorAlerts?.Global ?? new MirrorAlertGlobalOptions();
        var dealer = FindDealerSettings(dealerIdFromProfile);

        // This directory holds both the rate-limit state and the alert history used below.
        var alertsRoot = MirrorAlertPathHelper.ResolveAlertsRootDirectory(_config.MirrorAlerts);

        if (!MirrorAlertRouting.PassesStatusGate(result.Status, dealer, global))
        {
            _logger.Information("Mirror.Alert: durum {Status} için bayi/genel bayrak kapalı; gönderilmedi.", result.Status);
            return;
        }

        // When a dealer entry was found, its MinimumSeverity is used. Otherwise the global minimum
        // applies.
        if (!MirrorAlertRouting.PassesMinimumSeverity(alert.Severity, dealer?.MinimumSeverity ?? global.MinimumSeverity))
        {
            _logger.Information("Mirror.Alert: şiddet {Sev} minimum altında; gönderilmedi.", alert.Severity);
            return;
        }

        // Example: a dealer with RateLimitMinutes 15 gets a 15-minute window. A dealer with 0, or
        // no dealer, gets the global default. If that default is 0 or negative, 5 minutes is used.
        var windowMin = dealer?.IsActive == true && dealer.RateLimitMinutes > 0
            ? dealer.RateLimitMinutes
            : global.DefaultRateLimitMinutes;
        if (windowMin <= 0)
        {
            windowMin = 5;
        }

        // The key includes technical detail and suggestion. A repeat of the identical failure on
        // the same database and license is throttled, but a new status or different detail starts
        // its own window.
        var rateKey = MirrorAlertPersistence.BuildRateLimitKey(
            dealerIdFromProfile,
            licenseKeyLocal,
            alert.DatabaseName,
            alert.Status,
            alert.TechnicalDetail,
            alert.Suggestion);
        // A true result means a matching event fell inside the window. Nothing is persisted,
        // notified or sent.
        if (MirrorAlertPersistence.TryShouldSendRateLimited(alertsRoot, rateKey, windowMin, out var nextAllowed))
        {
            _logger.Information(
                "Mirror.Alert: aynı olay {Window} dk içinde tekrarlandı; kanal gönderimi atlandı. Sonraki={Next}",
                windowMin,
                nextAllowed);
            return;
        }

        // The event is recorded before any channel is tried, so it stays in the history even if
        // email and WhatsApp both fail. The out flag comes from the persisted history and gates
        // auto recovery below.
        MirrorAlertPersistence.AppendAndSummarize(alertsRoot, alert, 100, out var failedForAutoRecovery);

        try
        {
            // A notifier exception is logged and ignored so it cannot stop auto recovery or
            // channel delivery.
            _dashboardNotifier?.NotifyMirrorAlertsMayHaveChanged();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Mirror.Alert: gösterge yenileme bildirimi başarısız (yok sayıldı)");
        }

        // Four conditions must all hold: the persistence flag, the global option, a handler, and a
        // ValidationFailed status compared case-insensitively. Dealer settings play no part here.
        if (failedForAutoRecovery
            && global.AutoRecoveryFullBackupAfterThreeConsecutiveValidationFailures
            && _autoRecovery != null
            && string.Equals(alert.Status, "ValidationFailed", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Only a true result is logged. A false return is silent, and an exception is
                // logged below without affecting delivery.
                var enqueued = _autoRecovery.TryScheduleFullSqlBackupForMirror(alert.ServerName, alert.DatabaseName, "Mirror.AutoRecovery");
                if (enqueued)
                {
                    _logger.Warning("Mirror.AutoRecovery: ardışık 3 doğrulama hatası sonrası tam SQL yedeklemesi zamanlandı Server={Server} Database={Db}",
                        alert.ServerName,
                        alert.DatabaseName);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Mirror.AutoRecovery: tam yedek tetikleme başarısız Server={Server} Database={Db}", alert.ServerName, alert.DatabaseName);
            }
        }

        // Channels run independently in a fixed order, email then WhatsApp. A failed channel does
        // not skip the other, and the outcome is only logged, not returned.
        var dispatched = new List<string>();
        var failed = new List<string>();

        if (ShouldUseEmail(dealer, global, out var to, out var cc))
        {
            var mailOk = await TrySendEmailWithRetriesAsync(alert, global, to, cc, ct).ConfigureAwait(false);
            if (mailOk)
            {
                dispatched.Add("email");
            }
            else
            {
                failed.Add("email");
            }
        }

        if (ShouldUseWhatsApp(dealer, global, out var webhookUrl))
        {
            var waOk = await TrySendWhatsAppWithRetriesAsync(alert, webhookUrl, ct).ConfigureAwait(false);
            if (waOk)
            {
                dispatched.Add("whatsapp");
            }
            else
            {
                failed.Add("whatsapp");
            }
        }

        _logger.Information(
            "Mirror.Alert: DatabaseName={Db} Status={Status} Severity={Sev} SentChannels={Sent} FailedChannels={Fail}",
            alert.DatabaseName,
            alert.Status,
            alert.Severity,
            string.Join(",", dispatched),
            string.Join(",", failed));
    }

    /// <summary>
    /// Returns only an active entry whose id matches; the first match wins when ids repeat. A null
    /// id or no dealer list gives null, which makes every later decision use the global options.
    /// </summary>
    private DealerMirrorAlertSettings? FindDealerSettings(Guid? dealerId)
    {
        if (dealerId == null || _config.MirrorAlerts?.Dealers == null)
        {
            return null;
        }

        return _config.MirrorAlerts.Dealers.FirstOrDefault(d => d.IsActive && d.DealerId == dealerId.Value);
    }

    /// <summary>
    /// With an active dealer, its EmailEnabled decides and the global Enabled is ignored; its To
    /// and Cc replace the global ones when not blank. Otherwise the global Enabled decides. Either
    /// way, a blank To falls back to SmtpSettings.ToAddresses joined with ';'. Example: blank
    /// dealer and global To with ToAddresses [a, b] gives "a;b". Returns true only when a recipient
    /// remains.
    /// </summary>
    private bool ShouldUseEmail(DealerMirrorAlertSettings? dealer, MirrorAlertGlobalOptions global, out string to, out string cc)
    {
        to = string.Empty;
        cc = string.Empty;
        var emailDefaults = global.Email;

        if (dealer is { IsActive: true })
        {
            if (!dealer.EmailEnabled)
            {
                return false;
            }

            to = !string.IsNullOrWhiteSpace(dealer.EmailTo) ? dealer.EmailTo!.Trim() : emailDefaults.To.Trim();
            cc = !string.IsNullOrWhiteSpace(dealer.EmailCc) ? dealer.EmailCc!.Trim() : emailDefaults.Cc.Trim();
        }
        else
        {
            if (!emailDefaults.Enabled)
            {
                return false;
            }

            to = emailDefaults.To.Trim();
            cc = emailDefaults.Cc.Trim();
        }

        if (string.IsNullOrWhiteSpace(to) && _config.SmtpSettings?.ToAddresses is { Count: > 0 })
        {
            to = string.Join(";", _config.SmtpSettings.ToAddresses);
        }

        return !string.IsNullOrWhiteSpace(to);
    }

    /// <summary>
    /// An active dealer with WhatsAppEnabled uses its own URL, or else the global URL, even when
    /// global WhatsApp is disabled. Without a dealer, the global Enabled flag and a non-blank
    /// global URL are both required.
    /// </summary>
    private static bool ShouldUseWhatsApp(DealerMirrorAlertSettings? dealer, MirrorAlertGlobalOptions global, out string url)
    {
        url = string.Empty;

        if (dealer is { IsActive: true })
        {
            if (!dealer.WhatsAppEnabled)
            {
                return false;
            }

            url = (dealer.WhatsAppWebhookUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                url = (global.WhatsApp.WebhookUrl ?? string.Empty).Trim();
            }

            return !string.IsNullOrWhiteSpace(url);
        }

        if (!global.WhatsApp.Enabled)
        {
            return false;
        }

        url = (global.WhatsApp.WebhookUrl ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(url);
    }

    /// <summary>
    /// Each SMTP value comes from the alert Email options first and from SmtpSettings second. A
    /// missing host or sender returns false without any send attempt.
    /// </summary>
    private async Task<bool> TrySendEmailWithRetriesAsync(
        MirrorAlertEvent evt,
        MirrorAlertGlobalOptions global,
        string toRaw,
        string ccRaw,
        CancellationToken ct)
    {
        var smtp = global.Email;
        var host = string.IsNullOrWhiteSpace(smtp.SmtpHost)
            ? _config.SmtpSettings?.Host?.Trim() ?? string.Empty
            : smtp.SmtpHost.Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Port precedence: the alert port if positive, then the SmtpSettings port, then 587 when
        // there are no SmtpSettings.
        var port = smtp.SmtpPort > 0 ? smtp.SmtpPort : _config.SmtpSettings?.Port ?? 587;
        var user = string.IsNullOrWhiteSpace(smtp.Username)
            ? _config.SmtpSettings?.Username ?? string.Empty
            : smtp.Username;
        var pass = string.IsNullOrWhiteSpace(smtp.Password)
            ? _config.SmtpSettings?.Password ?? string.Empty
            : smtp.Password;
        var from = string.IsNullOrWhiteSpace(smtp.From)
            ? _config.SmtpSettings?.FromAddress?.Trim() ?? string.Empty
            : smtp.From.Trim();
        if (string.IsNullOrWhiteSpace(from))
        {
            return false;
        }

        // SSL follows the host's source. When the alert host is blank, SmtpSettings.UseSsl applies
        // (true if absent); otherwise the alert options' UseSsl applies.
        var useSsl = string.IsNullOrWhiteSpace(smtp.SmtpHost) ? _config.SmtpSettings?.UseSsl ?? true : smtp.UseSsl;

        var subject = $"[BackupPlatform] [{evt.DealerName}] SQL Mirror Alert - {evt.Status} - {evt.DatabaseName}";
        var body = $"Sunucu: {evt.ServerName}\r\n" +
                   $"Veritabanı: {evt.DatabaseName}\r\n" +
                   $"Durum: {evt.Status}\r\n" +
                   $"Saat: {evt.OccurredAtUtc:O}\r\n\r\n" +
                   $"Mesaj:\r\n{evt.Message}\r\n\r\n" +
                   $"Teknik:\r\n{evt.TechnicalDetail}\r\n\r\n" +
                   $"Öneri:\r\n{evt.Suggestion}";
        // Up to three attempts, with 1000 ms before the second attempt and 2000 ms before the
        // third.
        int delayMs = 1000;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The client and message are created anew for each attempt, so each retry starts
                // from fresh, undisposed objects.
                using var smtpClient = new System.Net.Mail.SmtpClient(host, port)
                {
                    EnableSsl = useSsl,
                };
                // A blank username means the process's default network credentials are sent
                // instead of a user and password pair.
                smtpClient.Credentials = string.IsNullOrWhiteSpace(user)
                    ? System.Net.CredentialCache.DefaultNetworkCredentials
                    : new System.Net.NetworkCredential(user, pass);

                using var msg = new System.Net.Mail.MailMessage
                {
                    From = new System.Net.Mail.MailAddress(from),
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = false,
                };

                // Recipients split on ';' or ',' with trimming and empty parts dropped. Example:
                // "a@x; b@x,,c@x" adds three addresses. A malformed address throws here and counts
                // as a failed attempt.
                foreach (var t in toRaw.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    msg.To.Add(t);
                }

                if (!string.IsNullOrWhiteSpace(ccRaw))
                {
                    foreach (var c in ccRaw.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        msg.CC.Add(c);
                    }
                }

                await smtpClient.SendMailAsync(msg, ct).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Mirror.Alert e-posta denemesi {Attempt}/3 başarısız", attempt + 1);
            }

            // Breaking after the third attempt avoids waiting on a delay that no retry would
            // follow.
            if (attempt == 2)
            {
                break;
            }

            // The token also cancels the wait. A cancellation throws instead of returning false.
            await Task.Delay(delayMs, ct).ConfigureAwait(false);
            delayMs *= 2;
        }

        return false;
    }

    /// <summary>
    /// The message carries the masked license key, never the raw one. A non-success HTTP status is
    /// retried just like an exception, with the same 1 s and 2 s delays.
    /// </summary>
    private async Task<bool> TrySendWhatsAppWithRetriesAsync(MirrorAlertEvent evt, string url, CancellationToken ct)
    {
        var text = $"[BackupPlatform]\nBayi: {evt.DealerName}\nMüşteri/Lisans: {evt.LicenseKeyMasked}\nDB: {evt.DatabaseName}\nDurum: {evt.Status}\nMesaj: {evt.Message}";
        var payload = JsonSerializer.Serialize(new
        {
            text,
        }, JsonOpts);

        int delayMs = 1000;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // A new request is built each attempt, since an HttpRequestMessage cannot be sent
                // twice.
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    return true;
                }

                _logger.Warning("Mirror.Alert WhatsApp HTTP {Code}", (int)resp.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Mirror.Alert WhatsApp denemesi {Attempt}/3 başarısız", attempt + 1);
            }

            if (attempt == 2)
            {
                break;
            }

            await Task.Delay(delayMs, ct).ConfigureAwait(false);
            delayMs *= 2;
        }

        return false;
    }
}
