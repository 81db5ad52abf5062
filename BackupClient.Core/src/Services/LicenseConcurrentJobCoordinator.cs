/*
 * Reserves, keeps alive and releases a concurrent-job slot on the license server around a client
 * job. TryReserveAsync returns a job id that callers pass to RunPeriodicTouchLoopAsync while the
 * job runs and to ReleaseAsync when it ends. For Guid.Empty, meaning nothing is tracked,
 * ReleaseAsync, TryTouchAsync and the touch loop return at once. When the server cannot be reached
 * or answers ambiguously, sealed-installer offline mode lets the job proceed, while other setups
 * block it with a connection message. Server errors are logged and turned into return values.
 */
using Serilog;
using Shared.Contracts.DTOs;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;

namespace BackupClient.Core.Services;

/// <summary>
/// Copy/Backup/Download/ServerBackup öncesi lisans-merkez doğrulaması.
/// </summary>
public sealed class LicenseConcurrentJobCoordinator
{
    private const string MsgConnection =
        "Lisans sunucusuna ulaşılamadı. İnternet / firewall / sunucu bağlantısını kontrol edin.";

    private const string MsgLimit = "Lisans client limitine ulaşıldı.";

    private static readonly ILogger Log = Serilog.Log.ForContext<LicenseConcurrentJobCoordinator>();

    private readonly IBackupApiClient _api;
    private readonly LicenseService _licenseService;
    private readonly ClientConfiguration _config;

    public LicenseConcurrentJobCoordinator(IBackupApiClient api, LicenseService licenseService, ClientConfiguration config)
    {
        _api = api;
        _licenseService = licenseService;
        _config = config;
    }

    /// <summary>Lisans sunucusundaki <see cref="Shared.Contracts.DTOs.ClientConcurrencyReserveRequest.ClientAgentId"/> ile hizala.</summary>
    private static string ResolveAgentId(ClientConfiguration config)
    {
        // A missing or blank ClientId falls back to the machine name, so the server still gets a
        // per-computer id; for example host PC01 is sent as machine:PC01.
        var id = (config.ClientId ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(id))
            return id;
        return "machine:" + Environment.MachineName;
    }

    /// <summary>İş başlamadan önce lisans sunucusunda eşzamanlı iş kotası ayırır; izin yoksa kullanıcı mesajı döner.</summary>
    public async Task<(bool Allowed, Guid JobId, string? UserMessage, string? TechnicalDetail, string? ErrorCode)>
        TryReserveAsync(string jobType, CancellationToken ct = default)
    {
        try
        {
            // Without a license key no quota applies. The job is allowed with Guid.Empty, so later
            // touch and release calls do nothing.
            var key = await _licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(key))
                return (true, Guid.Empty, null, null, null);

            var agentId = ResolveAgentId(_config);
            // This id is only sent in the request. The id that is tracked afterwards is the one
            // the server returns in resp.JobId.
            var jobId = Guid.NewGuid();
            // The job type is trimmed and lowercased, and a blank one defaults to backup; for
            // example " Copy " is sent as copy.
            var req = new ClientConcurrencyReserveRequest
            {
                LicenseKey = key.Trim(),
                ClientAgentId = agentId,
                JobId = jobId,
                JobType = string.IsNullOrWhiteSpace(jobType)
                    ? "backup"
                    : jobType.Trim().ToLowerInvariant(),
            };

            Log.Information("[LicenseConcurrency] reserve check JobType={JobType} JobId={JobId}", req.JobType, jobId);
            var resp = await _api.ReserveLicenseConcurrencyAsync(req, ct).ConfigureAwait(false);
            // A null response is handled the same way as an unreachable server.
            if (resp == null)
            {
                Log.Information("LicenseConcurrency.FailReason=ConnectionRefused LicenseConcurrency.UserMessage={UserMessage}", MsgConnection);
                // In sealed-installer offline mode an unreachable server does not block the job.
                // The job is allowed untracked, but the error code is still returned so callers
                // can see why.
                if (LicenseService.IsProvisionedSealedInstallerOfflineMode())
                    return (true, Guid.Empty, null, null, "LicenseConcurrencyUnavailable");
                return (false, Guid.Empty, MsgConnection, null, "LicenseConcurrencyUnavailable");
            }

            if (!resp.Allowed)
            {
                var code = (resp.ErrorCode ?? string.Empty).Trim();

                // A denial with no code, message or detail cannot be told apart from a transport
                // failure, so it takes the same unreachable path.
                if (string.IsNullOrEmpty(code) && string.IsNullOrWhiteSpace(resp.UserMessage)
                    && string.IsNullOrWhiteSpace(resp.TechnicalDetail))
                {
                    Log.Information("LicenseConcurrency.FailReason=ConnectionRefused LicenseConcurrency.UserMessage={UserMessage}", MsgConnection);
                    if (LicenseService.IsProvisionedSealedInstallerOfflineMode())
                        return (true, Guid.Empty, null, null, "LicenseConcurrencyUnavailable");
                    return (false, Guid.Empty, MsgConnection, null, "LicenseConcurrencyUnavailable");
                }

                // A denial without a code whose message contains one of the known limit phrases is
                // mapped to the limit code. Matching ignores case.
                if (string.IsNullOrEmpty(code) && LooksLikeServerConcurrencyCapDeny(resp.UserMessage))
                    code = "LicenseConcurrencyLimitReached";

                if (string.Equals(
                        code,
                        "LicenseConcurrencyLimitReached",
                        StringComparison.OrdinalIgnoreCase))
                {
                    Log.Information("LicenseConcurrency.FailReason=LimitReached LicenseConcurrency.UserMessage={UserMessage}", MsgLimit);
                    Log.Warning(
                        "[LicenseConcurrency] rejected User={User} Tech={Tech}",
                        resp.UserMessage,
                        resp.TechnicalDetail);
                    // The user sees the fixed limit message instead of the server's text, while
                    // the server's technical detail and the code are passed on.
                    return (false, Guid.Empty, MsgLimit, resp.TechnicalDetail, code);
                }

                if (string.Equals(
                        code,
                        "LicenseConcurrencyUnavailable",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // The classified reason only affects the log line. The user always gets the
                    // same connection message here.
                    var reason = ClassifyUnavailableLogReason(resp.TechnicalDetail);
                    Log.Information("LicenseConcurrency.FailReason={FailReason} LicenseConcurrency.UserMessage={UserMessage}", reason, MsgConnection);
                    if (LicenseService.IsProvisionedSealedInstallerOfflineMode())
                        return (true, Guid.Empty, null, null, code);
                    return (false, Guid.Empty, MsgConnection, resp.TechnicalDetail, code);
                }

                Log.Information("LicenseConcurrency.FailReason={FailReason} LicenseConcurrency.UserMessage={UserMessage}",
                    string.IsNullOrWhiteSpace(code) ? "Denied" : code,
                    resp.UserMessage ?? string.Empty);
                Log.Warning(
                    "[LicenseConcurrency] rejected User={User} Tech={Tech}",
                    resp.UserMessage,
                    resp.TechnicalDetail);
                // Any other denial passes the server's own message through, and an empty code is
                // returned as null.
                return (false, Guid.Empty, resp.UserMessage, resp.TechnicalDetail, string.IsNullOrEmpty(code) ? null : code);
            }

            // An allowed reply that needs no server tracking, or that carries no job id, returns
            // Guid.Empty so no touch or release is sent.
            if (!resp.RequiresServerTracking || resp.JobId == Guid.Empty)
                return (true, Guid.Empty, null, null, null);

            Log.Information("[LicenseConcurrency] allowed JobId={JobId}", resp.JobId);
            return (true, resp.JobId, null, null, null);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[LicenseConcurrency] reserve unexpected");
            Log.Information("LicenseConcurrency.FailReason=ConnectionRefused LicenseConcurrency.UserMessage={UserMessage}", MsgConnection);
            // Any exception, including cancellation through ct, follows the unreachable path. The
            // exception message becomes the technical detail when the job is blocked.
            if (LicenseService.IsProvisionedSealedInstallerOfflineMode())
                return (true, Guid.Empty, null, null, "LicenseConcurrencyUnavailable");
            return (false, Guid.Empty, MsgConnection, ex.Message, "LicenseConcurrencyUnavailable");
        }
    }

    /// <summary>
    /// Used for logging only. Timeout or cancellation wording maps to Timeout, and everything else,
    /// refusal text or not, maps to ConnectionRefused.
    /// </summary>
    private static string ClassifyUnavailableLogReason(string? technicalDetail)
    {
        var td = technicalDetail ?? string.Empty;
        if (td.Contains("TaskCanceledException", StringComparison.OrdinalIgnoreCase)
            || td.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || td.Contains("The operation was canceled", StringComparison.OrdinalIgnoreCase)
            || td.Contains("The request was canceled", StringComparison.OrdinalIgnoreCase))
            return "Timeout";
        if (td.Contains("Connection refused", StringComparison.OrdinalIgnoreCase)
            || td.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
            || td.Contains("SocketError.ConnectionRefused", StringComparison.OrdinalIgnoreCase))
            return "ConnectionRefused";
        return "ConnectionRefused";
    }

    /// <summary>Eski lisans-merkez sürümlerinde ayrı hata kodu olmadan limit metni dönebilir.</summary>
    private static bool LooksLikeServerConcurrencyCapDeny(string? um)
    {
        // Null or blank text never matches, so a denial without a message keeps its empty code.
        return !string.IsNullOrWhiteSpace(um)
            && (um.Contains("aynı anda en fazla", StringComparison.OrdinalIgnoreCase)
                || um.Contains("client işlemi çalıştırabilirsiniz", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sends the end state of the job so the server can free the slot. Errors are logged and
    /// swallowed so releasing never throws into the caller's cleanup.
    /// </summary>
    public async Task ReleaseAsync(Guid jobId, bool failed, bool cancelled, string? error, CancellationToken ct = default)
    {
        if (jobId == Guid.Empty)
            return;

        try
        {
            await _api.ReleaseLicenseConcurrencyAsync(new ClientConcurrencyReleaseRequest
            {
                JobId = jobId,
                Cancelled = cancelled,
                Failed = failed,
                ErrorMessage = error,
            }, ct).ConfigureAwait(false);

            // When both flags are set, cancelled wins for the log line; both flags are sent to the
            // server either way.
            if (cancelled)
                Log.Information("[LicenseConcurrency] released cancelled JobId={JobId}", jobId);
            else if (failed)
                Log.Warning("[LicenseConcurrency] job failed (released) JobId={JobId}", jobId);
            else
                Log.Information("[LicenseConcurrency] released JobId={JobId}", jobId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[LicenseConcurrency] release failed JobId={JobId}", jobId);
        }
    }

    /// <summary>
    /// Sunucudaki iş kaydını canlı tutar; hata durumunda false döner.
    /// </summary>
    public async Task<bool> TryTouchAsync(Guid jobId, CancellationToken ct = default)
    {
        // Untracked jobs report success so callers do not count them as touch failures.
        if (jobId == Guid.Empty)
            return true;

        try
        {
            var ok = await _api.TouchLicenseConcurrencyJobAsync(new ClientConcurrencyTouchRequest
            {
                JobId = jobId,
            }, ct).ConfigureAwait(false);
            return ok;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[LicenseConcurrency] touch exception JobId={JobId}", jobId);
            return false;
        }
    }

    /// <summary>
    /// 45 sn'de bir touch gönderir.
    /// Ağ kopsa bile iş sürer — başarısız touch döngüyü durdurmaz; devam eder.
    /// </summary>
    public async Task RunPeriodicTouchLoopAsync(Guid jobId, CancellationToken ct)
    {
        if (jobId == Guid.Empty)
            return;

        var consecutiveFailures = 0;
        var interval = TimeSpan.FromSeconds(45);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The first touch happens one interval after the start, not at once.
                    // Cancelling during the wait ends the loop quietly.
                    await Task.Delay(interval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Checked again because the delay can complete at the same moment cancellation is
                // requested.
                if (ct.IsCancellationRequested)
                    break;
                if (await TryTouchAsync(jobId, ct).ConfigureAwait(false))
                {
                    consecutiveFailures = 0;
                    Log.Debug("[LicenseConcurrency] periodic touch ok JobId={JobId}", jobId);
                }
                else
                {
                    // A failed touch never stops the loop; only the streak counter grows, and the
                    // next success resets it to zero.
                    consecutiveFailures++;
                    Log.Debug(
                        "[LicenseConcurrency] periodic touch failed (non-fatal) JobId={JobId} Streak={Streak}",
                        jobId,
                        consecutiveFailures);
                    // Warns on every fifth consecutive failure, at streaks of 5, 10, 15 and so on.
                    // The failures in between are logged at debug level only.
                    if (consecutiveFailures >= 5 && consecutiveFailures % 5 == 0)
                        Log.Warning(
                            "[LicenseConcurrency] periodic touch failed {Streak} times consecutively; job continues JobId={JobId}",
                            consecutiveFailures,
                            jobId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
    }

    /// <summary>İsteğe bağlı özet (Settings / teşhis); hata durumunda null.</summary>
    public async Task<ClientLimitSummaryDto?> TryGetSummaryAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing key returns null, the same value as a failed fetch.
            var key = await _licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(key))
                return null;

            return await _api.GetLicenseClientLimitSummaryAsync(key, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[LicenseConcurrency] summary fetch failed");
            return null;
        }
    }
}
