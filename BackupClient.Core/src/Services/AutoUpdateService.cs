/*
 * Checks a server for a newer client release and, on request, downloads the installer, verifies it
 * and hands installation to an elevated batch watchdog before ending the current process.
 * CheckForUpdatesAsync resolves the license update feed and builds a request from the client id
 * and license key it finds in local files. It then posts that request either to the license's
 * public base URL (sealed offline mode) or through the injected API client. Every path that
 * returns stores the check time in a small JSON state file and yields a response object instead of
 * throwing; only cancellation escapes. DownloadAndInstallUpdateAsync takes a named session mutex
 * and a static in-process flag, streams the file over HTTPS, checks its size, its PE version
 * against the URL's version query and its signature, writes and starts the watchdog script, stops
 * services and calls Environment.Exit.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.ServiceProcess;
using System.Text.Json;
using BackupClient.Core.Security;
using BackupClient.Network;
using Serilog;
using Shared.Contracts.DTOs;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Shared.Contracts.Security;
using InstalledProductNames = Shared.Contracts.InstalledProductNames;
using Shared.Logging;
using PinnedTlsHttpClientFactory = BackupClient.Network.PinnedTlsHttpClientFactory;

namespace BackupClient.Core.Services;

/// <summary>
/// Each instance holds only the API client and the optional channel provider. The
/// install-in-progress flag and the state file path are static, so every instance in the process
/// shares them.
/// </summary>
public class AutoUpdateService
{
    private readonly ILogger _logger = Log.ForContext<AutoUpdateService>();
    private readonly IBackupApiClient _apiClient;
    /// <summary>
    /// When this is null, the feed is null. The "disabled" shortcut can then never trigger, and no
    /// UpdateFeed is set on the request.
    /// </summary>
    private readonly ILicenseUpdateChannelProvider? _licenseUpdateChannel;

    /// <summary>Kurulum indirme/yönetici istemi akışı: ilk istek tamamlanana kadar ikinci bastırılır.</summary>
    private static int _installInProgress;

    /// <summary>Çalışan bir kurulum varken yeni güncelleme indirme başlatılmamalı.</summary>
    public static bool IsUpdateInstallInProgress => Volatile.Read(ref _installInProgress) != 0;

    /// <summary>
    /// Computed once when the type initializes. GetLastUpdateCheckUtc reads this file and
    /// SaveLastUpdateCheckUtc rewrites it.
    /// </summary>
    private static readonly string UpdateStatePath = Path.Combine(
        AbClientPaths.AppDataAbRoot(),
        "update_state.json");

    /// <param name="licenseUpdateChannel">Lisans önbelleğinden <c>stable</c>/<c>beta</c>/<c>disabled</c> güncelleme kanalı.</param>
    public AutoUpdateService(IBackupApiClient apiClient, ILicenseUpdateChannelProvider? licenseUpdateChannel = null)
    {
        _apiClient = apiClient;
        _licenseUpdateChannel = licenseUpdateChannel;
    }

    /// <summary>
    /// Güncelleme kontrol sonucunu döndürür.
    /// UI burada yönetilmez; caller UI'ye mesaj basar.
    /// </summary>
    public async Task<UpdateCheckResponse?> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        // This one string goes into the request and is also reported as LatestVersion on skip and
        // failure responses, so a caller comparing the two sees no newer version.
        var currentVersion = ClientApplicationVersion.GetForUpdateCheckAndDisplay();
        _logger.Information("Update.Check.Start");
        _logger.Information("Update.Check.CurrentVersion={Current}", currentVersion);

        try
        {
            // Trims and lower-cases the feed, so " Beta " becomes "beta". The exact match below is
            // therefore case-insensitive in effect.
            var feed = _licenseUpdateChannel?.GetResolvedUpdateFeed()?.Trim().ToLowerInvariant();
            if (string.Equals(feed, "disabled", StringComparison.Ordinal))
            {
                _logger.Information("Güncelleme kanalı lisans profilinde devre dışı; kontrol atlandı.");
                // A skipped check still counts as a check. It records the time and clears the
                // connectivity failure context exactly like the network paths do.
                SaveLastUpdateCheckUtc(DateTime.UtcNow);
                UpdateCheckTelemetry.ClearConnectivityFailureContext();
                var skip = new UpdateCheckResponse
                {
                    IsUpdateAvailable = false,
                    LatestVersion = currentVersion,
                    DownloadUrl = string.Empty,
                    ReleaseNotes = string.Empty,
                    IsMandatory = false
                };
                skip.ApplyClientOutcomeFromFlags();
                LogUpdateCheckOutcome(skip, "(feed-disabled)", "(none)");
                return skip;
            }

            // The platform is fixed; only the version, client id, license key and feed vary
            // between requests.
            var request = new UpdateCheckRequest
            {
                CurrentVersion = currentVersion,
                Platform = "win-x64"
            };

            var clientId = TryLoadClientIdFromConfig();
            request.ClientId = clientId;
            // Finds the local license matching the client id, which may be null when no config
            // exists. A missing or whitespace-only key is sent as null, never as an empty string.
            var parsedLic = await LocalLicenseFileReader.TryLoadBestCandidateAsync(clientId, ct).ConfigureAwait(false);
            request.LicenseKey = string.IsNullOrWhiteSpace(parsedLic?.LicenseKey)
                ? null
                : parsedLic.LicenseKey.Trim();
            // Only the two known channel names are forwarded. Any other value, null included,
            // leaves UpdateFeed at its default.
            if (feed is "beta" or "stable")
                request.UpdateFeed = feed;

            _logger.Information("Güncelleme kontrolü başlatılıyor. Mevcut sürüm: {Version}", currentVersion);

            // In sealed offline mode the injected API client is bypassed entirely. Without a
            // usable PublicBaseUrl the method returns CheckFailed without any network call.
            if (LicenseService.IsProvisionedSealedInstallerOfflineMode())
            {
                if (!LicenseService.TryGetInstallerPublicBaseUrl(out var pub) || string.IsNullOrWhiteSpace(pub))
                {
                    _logger.Information("[Update] sealed: PublicBaseUrl missing; güncelleme kontrolü başarısız.");
                    SaveLastUpdateCheckUtc(DateTime.UtcNow);
                    UpdateCheckTelemetry.ClearConnectivityFailureContext();
                    return BuildUpdateCheckFailedInternal(currentVersion,
                        "Güncelleme kontrolü yapılamadı. PublicBaseUrl (lisans özeti) bulunamadı.",
                        detail: null,
                        urlContextForLog: "(sealed-public-base-url-missing)");
                }

                // Used only for logging. TryPostCheckAsync receives the trimmed base itself, and a
                // trailing slash on the base is removed here so the logged path has no double
                // slash.
                var statusUrlLog = pub.Trim().TrimEnd('/') + "/api/update/check";
                UpdateCheckResponse? publicBaseUpdate;
                // Any exception from the sealed call becomes a CheckFailed response. The user
                // message is the SSL-specific one when the exception looks like a certificate
                // failure.
                try
                {
                    publicBaseUpdate =
                        await UpdateCheckViaPublicBaseUrl.TryPostCheckAsync(pub.Trim(), request, _logger, ct)
                            .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "[Update] sealed PublicBaseUrl kontrolü başarısız.");
                    SaveLastUpdateCheckUtc(DateTime.UtcNow);
                    UpdateCheckTelemetry.ClearConnectivityFailureContext();
                    return BuildUpdateCheckFailedFromExceptionInternal(currentVersion, ex, statusUrlLog);
                }

                // A null result is treated as a failed check, not as "no update", so the caller
                // can tell the two apart.
                if (publicBaseUpdate == null)
                {
                    _logger.Warning("[Update] sealed PublicBaseUrl yanıtı alınamadı (null).");
                    SaveLastUpdateCheckUtc(DateTime.UtcNow);
                    UpdateCheckTelemetry.ClearConnectivityFailureContext();
                    return BuildUpdateCheckFailedInternal(currentVersion,
                        "Güncelleme kontrolü yapılamadı. Sunucudan geçerli yanıt alınamadı.",
                        detail: null,
                        urlContextForLog: statusUrlLog);
                }

                _logger.Information("[Update] policy response received (PublicBaseUrl). Allowed={Allowed}, Required={Required}, Policy={Policy}, Channel={Channel}, MessageKey={MessageKey}",
                    publicBaseUpdate.IsUpdateAllowed,
                    publicBaseUpdate.IsUpdateRequired,
                    publicBaseUpdate.EffectiveUpdatePolicy,
                    publicBaseUpdate.Channel,
                    publicBaseUpdate.MessageKey);

                // These three policy checks only log. The response is returned with its flags
                // untouched, so the caller must act on IsUpdateAllowed and IsUpdateRequired
                // itself.
                if (!publicBaseUpdate.IsUpdateAllowed)
                {
                    _logger.Information("[Update] skipped because updates disabled by policy");
                }

                if (publicBaseUpdate.IsUpdateRequired)
                {
                    _logger.Warning("[Update] required update detected");
                }

                if (string.Equals(publicBaseUpdate.MessageKey, "update.policy.rolloutExcluded", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Information("[Update] rollout excluded");
                }

                // The comparison result is written at Debug level only and does not change the
                // returned response.
                var semanticCompare = SemanticVersionComparer.Compare(currentVersion, publicBaseUpdate.LatestVersion);
                _logger.Debug("[Update] semantic compare result Current={Current} Latest={Latest} Compare={Compare}",
                    currentVersion,
                    publicBaseUpdate.LatestVersion,
                    semanticCompare);

                publicBaseUpdate.ApplyClientOutcomeFromFlags();
                SaveLastUpdateCheckUtc(DateTime.UtcNow);
                UpdateCheckTelemetry.ClearConnectivityFailureContext();
                LogUpdateCheckOutcome(publicBaseUpdate, statusUrlLog, "(none)");
                return publicBaseUpdate;
            }

            // Normal mode: the request goes through the injected API client, and the log label
            // reflects that.
            try
            {
                var updateResponse = await _apiClient.CheckForUpdatesAsync(request, ct);

                _logger.Information("[Update] policy response received. Allowed={Allowed}, Required={Required}, Policy={Policy}, Channel={Channel}, MessageKey={MessageKey}",
                    updateResponse.IsUpdateAllowed,
                    updateResponse.IsUpdateRequired,
                    updateResponse.EffectiveUpdatePolicy,
                    updateResponse.Channel,
                    updateResponse.MessageKey);

                if (!updateResponse.IsUpdateAllowed)
                {
                    _logger.Information("[Update] skipped because updates disabled by policy");
                }

                if (updateResponse.IsUpdateRequired)
                {
                    _logger.Warning("[Update] required update detected");
                }

                if (string.Equals(updateResponse.MessageKey, "update.policy.rolloutExcluded", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Information("[Update] rollout excluded");
                }

                var semanticCompare = SemanticVersionComparer.Compare(currentVersion, updateResponse.LatestVersion);
                _logger.Debug("[Update] semantic compare result Current={Current} Latest={Latest} Compare={Compare}",
                    currentVersion,
                    updateResponse.LatestVersion,
                    semanticCompare);

                updateResponse.ApplyClientOutcomeFromFlags();
                SaveLastUpdateCheckUtc(DateTime.UtcNow);
                UpdateCheckTelemetry.ClearConnectivityFailureContext();
                LogUpdateCheckOutcome(updateResponse, "(RestBackupApiClient update/check + fallback)", "(none)");
                return updateResponse;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && UpdateCheckConnectivityClassifier.IsConnectivityFailure(ex))
            {
                UpdateCheckFailureLogger.LogMappedFailure(ex);
                SaveLastUpdateCheckUtc(DateTime.UtcNow);
                UpdateCheckTelemetry.ClearConnectivityFailureContext();
                return BuildUpdateCheckFailedFromExceptionInternal(
                    currentVersion,
                    ex,
                    "(RestBackupApiClient update/check + fallback)");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through both catch blocks without touching the state file.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Güncelleme kontrolü sırasında beklenmeyen hata oluştu: {Message}", ex.Message);
            SaveLastUpdateCheckUtc(DateTime.UtcNow);
            UpdateCheckTelemetry.ClearConnectivityFailureContext();
            return BuildUpdateCheckFailedFromExceptionInternal(currentVersion, ex, "(unexpected)");
        }
    }

    /// <summary>
    /// Writes one log line per field. urlContext is a label and can be a placeholder such as
    /// "(feed-disabled)" rather than a URL. An empty exceptionFull is logged as "(none)".
    /// </summary>
    private void LogUpdateCheckOutcome(UpdateCheckResponse r, string urlContext, string exceptionFull)
    {
        _logger.Information("Update.Check.Url={Url}", urlContext);
        _logger.Information("Update.Check.LatestVersion={V}", r.LatestVersion);
        _logger.Information("Update.Check.DownloadUrl={U}", string.IsNullOrWhiteSpace(r.DownloadUrl) ? "(empty)" : r.DownloadUrl);
        _logger.Information("Update.Check.Result={Result}", r.Outcome);
        _logger.Information("Update.Check.Exception.Full={Detail}", string.IsNullOrWhiteSpace(exceptionFull) ? "(none)" : exceptionFull);
    }

    /// <param name="urlContextForLog">
    /// Update.Check.Url olarak loglanan istek bağlamı.
    /// </param>
    private UpdateCheckResponse BuildUpdateCheckFailedInternal(
        string currentVersion,
        string userMessage,
        string? detail,
        string urlContextForLog = "(check-failed)")
    {
        // A failure reports the current version as the latest and leaves DownloadUrl empty, so no
        // caller can offer a download from a failed check.
        var r = new UpdateCheckResponse
        {
            Outcome = UpdateCheckOutcome.CheckFailed,
            IsUpdateAvailable = false,
            LatestVersion = currentVersion,
            DownloadUrl = string.Empty,
            ReleaseNotes = string.Empty,
            IsMandatory = false,
            CheckFailureMessage = userMessage,
            CheckFailureDetail = detail
        };
        _logger.Warning("Update.Check.Result={Result} Message={Msg}", UpdateCheckOutcome.CheckFailed, userMessage);
        LogUpdateCheckOutcome(r, urlContextForLog,
            string.IsNullOrWhiteSpace(detail) ? "(none)" : detail);
        return r;
    }

    private UpdateCheckResponse BuildUpdateCheckFailedFromExceptionInternal(
        string currentVersion,
        Exception ex,
        string urlContextForLog = "(exception)")
    {
        // Picks the SSL/TLS message when the detector flags the exception. In both cases the full
        // ex.ToString(), stack trace included, is stored as CheckFailureDetail.
        var sslLike = UpdateSslFailureDetector.IsLikelySslOrCertificateFailure(ex);
        var msg = sslLike
            ? "Güncelleme kontrolü yapılamadı. SSL/TLS sertifika doğrulaması başarısız."
            : "Güncelleme kontrolü yapılamadı.";
        var detail = ex.ToString();
        return BuildUpdateCheckFailedInternal(currentVersion, msg, detail, urlContextForLog);
    }

    /// <summary>
    /// Returns null when the file is missing, the JSON is unreadable, the value is blank or the
    /// value fails to parse. RoundtripKind keeps the UTC kind that the "O" format wrote, so a value
    /// ending in Z comes back as DateTimeKind.Utc.
    /// </summary>
    public DateTime? GetLastUpdateCheckUtc()
    {
        try
        {
            if (!File.Exists(UpdateStatePath)) return null;
            var state = JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(UpdateStatePath));
            if (state == null || string.IsNullOrWhiteSpace(state.LastCheckUtc)) return null;
            if (DateTime.TryParse(state.LastCheckUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return dt;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// All errors are swallowed, so an unwritable profile folder never turns a successful check
    /// into a failure. The whole file is replaced on every call.
    /// </summary>
    private static void SaveLastUpdateCheckUtc(DateTime utc)
    {
        try
        {
            var folder = Path.GetDirectoryName(UpdateStatePath);
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            var json = JsonSerializer.Serialize(
                new UpdateState { LastCheckUtc = utc.ToString("O") },
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(UpdateStatePath, json);
        }
        catch { }
    }

    /// <summary>
    /// Returns null for a missing file, invalid JSON or a blank ClientId. Property names match
    /// case-insensitively, so "clientId" and "ClientId" both work.
    /// </summary>
    private static string? TryLoadClientIdFromConfig()
    {
        try
        {
            var configPath = AbClientPaths.ClientConfigPath();
            if (!File.Exists(configPath))
            {
                return null;
            }

            var json = File.ReadAllText(configPath);
            var config = JsonSerializer.Deserialize<ClientConfiguration>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return string.IsNullOrWhiteSpace(config?.ClientId) ? null : config.ClientId.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Güncelleme setup dosyasını indirip UAC ile kurulumu başlatır.
    /// Kurulum başlatılınca uygulama kapatılır.
    /// </summary>
    public async Task<bool> DownloadAndInstallUpdateAsync(
        string downloadUrl,
        IProgress<(long bytes, long? total, string message)>? progress = null,
        CancellationToken ct = default)
    {
        // These three values record what this call actually acquired. The finally blocks then
        // release only this call's own locks and never those held by a competing call.
        System.Threading.Mutex? crossProcessMutex = null;
        var holdCrossProcess = false;
        var holdInProcess = false;
        try
        {
            try
            {
                /// <summary><b>Local\</b>: aynı oturumdaki farklı Control Center süreçleri için.</summary>
                crossProcessMutex = new System.Threading.Mutex(false, @"Local\JalriDex.ControlCenter.UpdateInstall");
            }
            catch (Exception exLock)
            {
                // If the named mutex cannot be created, only the static in-process flag guards the
                // install and other processes are not excluded.
                _logger.Warning(exLock, "Güncelleme kilidi (Mutex) oluşturulamadı; süreç içi kitle ile devam ediliyor.");
                crossProcessMutex = null;
            }

            // WaitOne with a zero timeout never blocks. If another process in the session holds
            // the mutex, this call reports through progress and returns false at once.
            if (crossProcessMutex is { } singleRunMutex && !singleRunMutex.WaitOne(TimeSpan.Zero))
            {
                _logger.Warning("Başka bir Control Center güncelleme indir/kur akışını zaten başlatmış; bu çağrı iptal.");
#pragma warning disable CA1804
                try { progress?.Report((0, null, "Güncelleme başka pencerede veya kurulumda zaten çalışıyor.")); } catch { }
#pragma warning restore CA1804
                return false;
            }

            if (crossProcessMutex is not null)
                holdCrossProcess = true;

            // Mutex ownership is re-entrant per thread, so a second call on the same thread would
            // pass WaitOne. This atomic swap of the static flag catches that case. A previous
            // value of 1 means another call in this process owns the install.
            var prev = Interlocked.Exchange(ref _installInProgress, 1);
            if (prev == 1)
            {
                _logger.Warning("Güncelleme kurulumu zaten başlatılmış, ikinci çağrı engellendi.");
#pragma warning disable CA1804
                try { progress?.Report((0, null, "Kurulum zaten başlatıldı, ikinci işlem engellendi.")); } catch { }
#pragma warning restore CA1804
                // This call never set holdInProcess, so the flag stays owned by the first caller.
                // holdCrossProcess may be true, though, so the outer finally releases the mutex
                // this call did take.
                return false;
            }

            holdInProcess = true;

            // Temp klasörünü al
            var tempPath = Path.GetTempPath();
            // Benzersiz klasör oluştur uyuşmazlığı önlemek için
            var uniqueFolder = Path.Combine(tempPath, $"backupplatform-update_{Guid.NewGuid():N}");
            // A new GUID-named folder per attempt means leftover or parallel downloads never share
            // an installer path or a watchdog script.
            Directory.CreateDirectory(uniqueFolder);
            var installerFile = Path.Combine(uniqueFolder, "BackupClient.Bootstrapper.exe");

            _logger.Information("Güncelleme dosyası indiriliyor: {Url} -> {Target}", downloadUrl, installerFile);
            // Every progress report is wrapped in its own try, so a throwing IProgress handler can
            // never abort the download or install.
            try { progress?.Report((0, null, "Bağlantı kuruluyor...")); } catch (Exception ex) { _logger.Warning(ex, "Progress reporting hatası (başlangıç): {Message}", ex.Message); }

            // Setup indir (DownloadInstallerWithFallbackAsync = HTTPS / downloadUrl; http fallback yok)
            var downloadOutcome = await DownloadInstallerWithFallbackAsync(downloadUrl, installerFile, progress, ct);
            // TotalBytes is null when the server sent no Content-Length. In that case the size
            // comparison below is skipped.
            var totalBytesRead = downloadOutcome.TotalBytesRead;
            var totalBytes = downloadOutcome.TotalBytes;
            _logger.Information("Güncelleme indirme endpoint'i seçildi: {Url}", downloadOutcome.ResolvedUrl);

            // Dosya doğrula
            var fileInfo = new FileInfo(installerFile);
            // Checks run in this order: file exists and is non-empty, size equals Content-Length,
            // PE version matches the URL, signature is verified, and the 1 MiB floor is applied.
            // Each failure throws into the outer catch.
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                var errorMsg = $"Setup dosyası indirilemedi veya boş: {installerFile}";
                _logger.Error(errorMsg);
                throw new FileNotFoundException(errorMsg, installerFile);
            }

            if (totalBytes.HasValue && fileInfo.Length != totalBytes.Value)
            {
                var errorMsg = $"Setup dosyası boyutu uyuşmuyor! Beklenen: {totalBytes.Value}, İndirilen: {fileInfo.Length}";
                _logger.Error(errorMsg);
                throw new InvalidDataException(errorMsg);
            }

            _logger.Information("İndirme tamamlandı: {File}, Boyut: {Size} bytes, Beklenen: {Expected} bytes",
                installerFile, fileInfo.Length, totalBytes);

            try { progress?.Report((totalBytesRead, totalBytes, "İndirme tamamlandı, dosya doğrulanıyor...")); } catch (Exception ex) { _logger.Warning(ex, "Progress reporting hatası (tamamlandı): {Message}", ex.Message); }

            var resolvedUrl = downloadOutcome.ResolvedUrl;
            if (TryGetVersionQueryFromApiUpdateDownloadUrl(resolvedUrl, out var expectedVersionFromUrl))
            {
                var actualVersion = NormalizeVersionFromFileVersionString(FileVersionInfo.GetVersionInfo(installerFile).FileVersion ?? "");
                var expectedVersion = NormalizeVersionQueryToken(expectedVersionFromUrl);
                if (!Version.TryParse(expectedVersion, out var expectedParsed) ||
                    !Version.TryParse(actualVersion ?? "", out var actualParsed) ||
                    !expectedParsed.Equals(actualParsed))
                {
                    _logger.Error("Update.Download.VersionMismatch expected={Exp} actual={Act} url={Url}",
                        expectedVersion, actualVersion, resolvedUrl);
                    throw new InvalidDataException("İndirilen kurulum paketinin dosya sürümü (" + (actualVersion ?? "?") + "), sunucunun ilan ettiği sürüm (" + expectedVersionFromUrl + ") ile eşleşmiyor. Sunucuda Updates klasörüne doğru Bootstrapper/Setup EXE koyun veya dosya adı ile PE sürümünü eşleştirin.");
                }

                _logger.Information("Update.Download.VersionVerified={Version}", actualVersion);
            }

            // Runs after the content checks and before the installer path is written into the
            // watchdog script.
            SignedUpdateVerifier.Verify(installerFile);

            _logger.Information("Kurulum (Setup) başlatılıyor...");
            try { progress?.Report((totalBytesRead, totalBytes, "Kurulum hazırlığı: log dosyası oluşturuluyor...")); } catch { }

            // Log dosyası oluştur (log tutulacak klasör varsa kullan; yoksa oluştur)
            string setupLogFile;
            try
            {
                // Only the directory of setupLogFile is used later. The final name is built again
                // below with the process id added.
                var logDir = ClientLogPath.GetSetupLogDirectory();
                Directory.CreateDirectory(logDir);
                // Timestamp ile benzersiz dosya adı oluştur (çakışma önlemek için)
                setupLogFile = Path.Combine(logDir, $"Setup_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                _logger.Information("Setup log dosyası oluşturuldu: {LogFile}", setupLogFile);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Log klasörü oluşturulamadı, temp klasörü kullanılıyor");
                setupLogFile = Path.Combine(Path.GetTempPath(), $"backupplatform-setup_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                _logger.Information("Alternatif log dosyası: {LogFile}", setupLogFile);
            }

            var currentProcessId = Environment.ProcessId;
            // Gives a name such as Setup_<pid>_<timestamp>.log in whichever directory was chosen
            // above, either the setup log folder or the temp folder.
            var uniqueLogFile = Path.Combine(Path.GetDirectoryName(setupLogFile)!, $"Setup_{currentProcessId}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            _logger.Information("Setup log dosyası: {LogFile}", uniqueLogFile);

            _logger.Information("Kurulum hazırlığı: {InstallerFile}, Client Process ID: {ProcessId}", installerFile, currentProcessId);

            if (!File.Exists(installerFile))
            {
                var errorMsg = $"Setup dosyası bulunamadı: {installerFile}";
                _logger.Error(errorMsg);
                throw new FileNotFoundException(errorMsg, installerFile);
            }

            // A fresh FileInfo is used for logging and for the size floor that follows: anything
            // under 1,048,576 bytes is rejected even if it matched Content-Length.
            var fi = new FileInfo(installerFile);
            _logger.Information("Setup dosyası bilgileri: Boyut={Size} bytes, Tarih={Date}, TamYol={FullPath}",
                fi.Length, fi.LastWriteTime, fi.FullName);

            // EXE dosyası boyutu çok küçükse uyarı ver (muhtemelen indirme başarısız)
            if (fi.Length < 1024 * 1024) // 1 MB'den küçükse
            {
                var errorMsg = $"Setup dosyası çok küçük, muhtemelen indirme başarısız: {fi.Length} bytes";
                _logger.Error(errorMsg);
                throw new InvalidDataException(errorMsg);
            }

            // The path of the running executable is baked into the script, so the updated build is
            // started from this same path afterwards.
            var controlCenterExe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(controlCenterExe) || !File.Exists(controlCenterExe))
            {
                throw new InvalidOperationException(
                    "Control Center yürütülebilir yolu alınamadı; güncelleme sonrası otomatik açılış planlanamaz.");
            }

            // The script sits in the same unique folder as the installer, and its name carries
            // this process id.
            var watchdogPath = Path.Combine(uniqueFolder, $"cc_update_wait_{currentProcessId}.cmd");
            WriteControlCenterUpdateWatchdogScript(watchdogPath, installerFile, uniqueLogFile, controlCenterExe);

            try
            {
                try { progress?.Report((totalBytesRead, totalBytes, "Kurulum başlatılıyor (UAC onayından sonra Control Center kapanır; kurulum bitince yeniden açılır)...")); } catch { }

                // The runas verb goes through UAC, so the script and the installer it starts run
                // elevated. If the user declines, Process.Start throws, and the exception is
                // logged below and rethrown to the outer catch.
                var watchStartInfo = new ProcessStartInfo
                {
                    FileName = watchdogPath,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(installerFile) ?? uniqueFolder
                };

                // Disposing releases only the process handle. The script keeps running after this
                // process exits.
                using var watchdog = Process.Start(watchStartInfo);
                if (watchdog is null)
                {
                    throw new InvalidOperationException("Kurulum gözlemcisi (cmd) başlatılamadı.");
                }

                _logger.Information(
                    "Kurulum gözlemcisi başlatıldı (kurulum bitene kadar bekler, ardından CC’yi açar). Watchdog={Path}",
                    watchdogPath);

                // Gives the elevated script a moment to start before services are stopped.
                // Cancellation here throws into the catch below.
                await Task.Delay(800, ct);

                // Names are de-duplicated case-insensitively. The first name whose controller can
                // be queried ends the loop, whether or not that service was running. Names that
                // throw, for example because they are not installed, fall through to the next.
                var serviceStopOrder = InstalledProductNames.ControlCenterWindowsServiceStopOrder
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var stopped = false;
                Exception? lastStopEx = null;
                foreach (var serviceName in serviceStopOrder)
                {
                    try
                    {
                        using var sc = new ServiceController(serviceName);
                        if (sc.Status is ServiceControllerStatus.StartPending or ServiceControllerStatus.Running)
                        {
                            _logger.Information("Service durduruluyor: {ServiceName}", serviceName);
                            sc.Stop();
                            // Waits at most 60 seconds. A timeout throws, is stored as lastStopEx,
                            // and the next name in the order is tried.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                            _logger.Information("Service durduruldu: {ServiceName}", serviceName);
                        }
                        stopped = true;
                        break;
                    }
                    catch (Exception sex)
                    {
                        lastStopEx = sex;
                    }
                }

                // A warning is logged only when no name succeeded at all. Stop failures never
                // abort the update, because the installer is already running.
                if (!stopped && lastStopEx is not null)
                    _logger.Warning(lastStopEx, "Service durdurulurken hata oluştu (normal olabilir): {Message}", lastStopEx.Message);

                try { progress?.Report((totalBytesRead, totalBytes, "Control Center kapatılıyor; kurulum tamamlanınca otomatik açılacak.")); }
                catch (Exception pex) { _logger.Warning(pex, "Progress reporting hatası (kapanış): {Message}", pex.Message); }

                _logger.Information(
                    "Control Center sonlandırılıyor; kurulum betiği tamamlanınca yeniden başlatılacak. Log: {LogFile}",
                    uniqueLogFile);
            }
            catch (Exception startEx)
            {
                _logger.Error(startEx, "Kurulum başlatılırken hata oluştu: {Message}", startEx.Message);
                throw;
            }
            finally
            {
                // Releases the flag and the mutex before the process exits and clears both hold
                // values. The outer finally then does not repeat the release.
                if (holdInProcess)
                {
                    Interlocked.Exchange(ref _installInProgress, 0);
                    holdInProcess = false;
                }

                if (holdCrossProcess)
                {
                    try
                    {
                        crossProcessMutex?.ReleaseMutex();
                    }
                    catch
                    {
                        // ignore
                    }

                    try
                    {
                        crossProcessMutex?.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }

                    crossProcessMutex = null;
                    holdCrossProcess = false;
                }
            }

            // Kurulum sürerken üst süreç kapanır.
            Environment.Exit(0);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure after the locks were taken ends here. It is logged, reported through
            // progress, written to a separate error file, and rethrown to the caller.
            _logger.Error(ex, "Güncelleme indirme/kurma işlemi başarısız. Hata Tipi: {ExceptionType}, Mesaj: {Message}",
                ex.GetType().Name, ex.Message);

            // Kullanıcıya hata mesajı göster
            try { progress?.Report((0, null, $"Hata: {ex.Message}")); }
            catch (Exception reportEx) { _logger.Warning(reportEx, "Progress reporting hatası (hata durumu): {Message}", reportEx.Message); }

            // Hata detaylarını log dosyasına yaz (UpdateError için ayrı dosya)
            try
            {
                var errorLogDir = ClientLogPath.GetLogDirectory();
                Directory.CreateDirectory(errorLogDir);
                // The timestamp has one-second resolution, so two failures within the same second
                // write to the same file name.
                var errorLogFile = Path.Combine(errorLogDir, $"UpdateError_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                var errorDetails = $"Güncelleme Hatası - {DateTime.Now:dd/MM/yyyy HH:mm:ss}\n" +
                                 $"Hata Tipi: {ex.GetType().Name}\n" +
                                 $"Mesaj: {ex.Message}\n" +
                                 $"StackTrace:\n{ex.StackTrace}\n" +
                                 $"Inner Exception: {ex.InnerException?.Message ?? "Yok"}\n";
                File.WriteAllText(errorLogFile, errorDetails);
                _logger.Information("Hata detayları log dosyasına yazıldı: {ErrorLogFile}", errorLogFile);
            }
            catch (Exception logEx)
            {
                _logger.Warning(logEx, "Hata log dosyası yazılamadı");
            }

            throw;
        }
        finally
        {
            // Matters for failures thrown before the inner try was reached, such as download,
            // size, version or signature errors. Those paths never ran the inner finally.
            if (holdInProcess)
                Interlocked.Exchange(ref _installInProgress, 0);

            if (holdCrossProcess && crossProcessMutex is not null)
            {
                try { crossProcessMutex.ReleaseMutex(); } catch { }
                crossProcessMutex.Dispose();
            }
        }
    }

    private static string GetInstallerExitCodeMessage(int exitCode, string logFilePath)
    {
        if (exitCode == 1638 || exitCode == unchecked((int)0x80070666))
        {
            /// <summary>1638/0x80070666: setup aynı veya daha yeni bir sürümün zaten yüklü olduğunu bildirir.</summary>
            return
                "Kurulum başlatıldı ancak setup, aynı veya daha yeni bir sürümün zaten yüklü olduğunu bildirdi (Exit code: 1638/0x80070666). " +
                "Bu genelde sunucuda dağıtılan setup dosyasının sürümü ile UpdateSettings:LatestVersion değerinin uyumsuz olduğunu gösterir. Detay log: " + logFilePath;
        }

        if (exitCode == 1603)
        {
            return "Kurulum başarısız oldu (Exit code: 1603). Genellikle yetki, dosya kilidi veya Windows Installer sorunudur. Detay log: " + logFilePath;
        }

        return $"Kurulum başarısız oldu. Exit code: {exitCode}. Log dosyasına bakın: {logFilePath}";
    }

    /// <summary>
    /// Aday indirme URL'lerini sırayla dener; ilk başarılı indirme sonucu döner.
    /// </summary>
    private async Task<InstallerDownloadOutcome> DownloadInstallerWithFallbackAsync(
        string downloadUrl,
        string installerFile,
        IProgress<(long bytes, long? total, string message)>? progress,
        CancellationToken ct)
    {
        // The HTTPS check runs first. The list then holds just the given URL, so the loop makes a
        // single attempt.
        var remaining = BuildDownloadCandidateUrls(downloadUrl);
        Exception? lastFailure = null;
        foreach (var candidateUrl in remaining)
        {
            // A relative or malformed candidate is skipped silently. If every candidate is
            // skipped, the generic "no suitable endpoint" exception is thrown.
            if (!Uri.TryCreate(candidateUrl, UriKind.Absolute, out var uri))
                continue;

            using var candidateClient = CreateDownloadHttpClient(uri, TimeSpan.FromSeconds(90));
            try
            {
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // to disk below instead of being buffered in memory.
                using var response = await candidateClient.GetAsync(candidateUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status is recorded as the last failure and the loop moves on
                    // without reading the body.
                    lastFailure = new HttpRequestException($"HTTP {(int)response.StatusCode} ({candidateUrl})");
                    continue;
                }

                response.EnsureSuccessStatusCode();
                var totalBytes = response.Content.Headers.ContentLength;
                try
                {
                    progress?.Report((0, totalBytes,
                        $"Toplam boyut: {(totalBytes.HasValue ? $"{totalBytes.Value / 1024.0 / 1024.0:F2} MB" : "bilinmiyor")}"));
                }
                catch (Exception progressEx)
                {
                    _logger.Warning(progressEx, "Progress reporting hatası (boyut bilgisi): {Message}", progressEx.Message);
                }

                // FileMode.Create truncates any earlier partial file at this path before writing.
                await using var output = new FileStream(installerFile, FileMode.Create, FileAccess.Write, FileShare.Read);
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                var buffer = new byte[8192];
                long totalRead = 0;
                var lastUiMs = DateTime.UtcNow;
                long lastUiTotal = 0;
                int lastPct = -1;
                int read;
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    totalRead += read;
                    // Integer percent, for example 3,000,000 read of 12,000,000 gives 25. Without
                    // Content-Length it stays 0.
                    var percent = totalBytes.HasValue ? (int)((totalRead * 100) / totalBytes.Value) : 0;
                    var message = totalBytes.HasValue
                        ? $"İndiriliyor: {totalRead / 1024.0 / 1024.0:F2} MB / {totalBytes.Value / 1024.0 / 1024.0:F2} MB (%{percent})"
                        : $"İndiriliyor: {totalRead / 1024.0 / 1024.0:F2} MB";
                    var now = DateTime.UtcNow;
                    // Throttles UI updates: a report is sent when the percent changes, 700 ms have
                    // passed, or 512 KiB arrived since the last report. With an unknown size only
                    // the last two conditions apply.
                    if (percent != lastPct || (now - lastUiMs).TotalMilliseconds >= 700 || (totalRead - lastUiTotal) >= 512 * 1024)
                    {
                        try
                        {
                            progress?.Report((totalRead, totalBytes, message));
                        }
                        catch (Exception progressEx)
                        {
                            _logger.Warning(progressEx, "Progress reporting hatası (indirme devam ediyor): {Message}", progressEx.Message);
                        }

                        lastUiMs = now;
                        lastUiTotal = totalRead;
                        lastPct = percent;
                    }
                }

                return new InstallerDownloadOutcome(totalRead, totalBytes, candidateUrl);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                lastFailure = ex;
                _logger.Warning(ex, "Güncelleme indirme denemesi başarısız: {Url}", candidateUrl);
                TryDeleteFileQuiet(installerFile);
            }
        }

        // Rethrows the last recorded failure. With no usable candidate, a new HttpRequestException
        // is thrown instead.
        throw lastFailure ?? new HttpRequestException("Güncelleme dosyası indirilemedi: uygun endpoint bulunamadı.");
    }

    private static void TryDeleteFileQuiet(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>API update/check yanıtındaki indirme URL'sinden <c>?version=</c> sorgu değeri (dosya sürümü karşılaştırması).</summary>
    private static bool TryGetVersionQueryFromApiUpdateDownloadUrl(string absoluteUrl, out string version)
    {
        version = "";
        if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out var uri))
            return false;
        if (uri.PathAndQuery.IndexOf("/api/update/download", StringComparison.OrdinalIgnoreCase) < 0)
            return false;

        var query = uri.Query;
        if (string.IsNullOrEmpty(query) || query.Length < 2)
            return false;

        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // Skips parts that have no '=' or an empty key before it, such as "flag" or "=x".
            if (eq <= 0) continue;
            var k = Uri.UnescapeDataString(part[..eq]).Trim();
            if (!string.Equals(k, "version", StringComparison.OrdinalIgnoreCase))
                continue;
            version = Uri.UnescapeDataString(part[(eq + 1)..]).Trim();
            // The first version key decides the result. An empty value returns false without
            // looking for later version keys.
            return !string.IsNullOrWhiteSpace(version);
        }

        return false;
    }

    /// <summary>
    /// Dosya sürümü dizesinden ilk virgülden önceki kısmı döndürür; boşsa <see langword="null"/>.
    /// </summary>
    private static string? NormalizeVersionFromFileVersionString(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        var comma = s.IndexOf(',');
        if (comma >= 0)
            s = s[..comma].Trim();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Sunucu indirme URL'sindeki <c>version</c> değerinden baştaki <c>v</c> ve <c>+</c> sonrası atılır.
    /// </summary>
    private static string NormalizeVersionQueryToken(string? raw)
    {
        var t = raw?.Trim() ?? "";
        if (t.Length > 0 && (t[0] == 'v' || t[0] == 'V'))
            t = t[1..].Trim();
        var plus = t.IndexOf('+');
        if (plus >= 0)
            t = t[..plus].Trim();
        return t;
    }

    private static HttpClient CreateDownloadHttpClient(Uri uri, TimeSpan timeout)
    {
        // The HTTPS rule is enforced before any client exists. For HTTPS, the pinned-TLS factory
        // gets the host and port taken from the URI.
        TransportSecurity.RequireHttps(uri.AbsoluteUri);
        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return PinnedTlsHttpClientFactory.CreateHttpClient(
                new ServerConnection { Name = "update-download", Host = uri.Host, Port = uri.Port, UseTls = true },
                timeout,
                null);
        }

        return new HttpClient { Timeout = timeout };
    }

    private static List<string> BuildDownloadCandidateUrls(string downloadUrl)
    {
        TransportSecurity.RequireHttps(downloadUrl);
        return new List<string> { downloadUrl };
    }

    /// <summary>
    /// Gözlemci betiği: kurulumu /norestart ile çalıştırır; başarılı çıkış kodunda CC tekrar başlatılır.
    /// </summary>
    private static void WriteControlCenterUpdateWatchdogScript(
        string watchdogPath,
        string installerPath,
        string logFilePath,
        string controlCenterExePath)
    {
        // Doubles every double quote in the paths before they are placed inside the quoted set
        // assignments.
        static string Q(string p) => p.Replace("\"", "\"\"");

        var inst = Q(installerPath);
        var log = Q(logFilePath);
        var cc = Q(controlCenterExePath);

        // Runs the installer passively with /norestart and a log file. Exit codes 0, 3010 and 1641
        // continue; any other code ends the script with that code and the client is not started
        // again. On continuing, it waits 5 seconds and then checks for the executable up to 120
        // times at 2-second intervals, starting it on the first hit.
        string[] lines =
        {
            "@echo off",
            "chcp 65001 >nul",
            "setlocal",
            "set \"INSTALLER=" + inst + "\"",
            "set \"LOG=" + log + "\"",
            "set \"CC=" + cc + "\"",
            "\"%INSTALLER%\" /install /update /passive /norestart /log \"%LOG%\"",
            "set INSTALLER_EXIT=%ERRORLEVEL%",
            "if %INSTALLER_EXIT% equ 0 goto wait_launch",
            "if %INSTALLER_EXIT% equ 3010 goto wait_launch",
            "if %INSTALLER_EXIT% equ 1641 goto wait_launch",
            "exit /b %INSTALLER_EXIT%",
            ":wait_launch",
            "timeout /t 5 /nobreak >nul",
            "for /l %%i in (1,1,120) do (",
            "  if exist \"%CC%\" (",
            "    start \"\" \"%CC%\"",
            "    exit /b 0",
            "  )",
            "  timeout /t 2 /nobreak >nul",
            ")",
            "exit /b 0",
        };
        // Using Environment.NewLine gives CRLF line endings, which cmd expects. The encoding
        // writes UTF-8 without a byte order mark, and the script switches cmd to code page 65001.
        File.WriteAllText(watchdogPath, string.Join(Environment.NewLine, lines) + Environment.NewLine, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// The whole state file: one round-trip ("O") timestamp string. An empty value reads back as
    /// "no previous check".
    /// </summary>
    private sealed class UpdateState
    {
        public string LastCheckUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// ResolvedUrl is the candidate that succeeded. DownloadAndInstallUpdateAsync uses it for the
    /// version query check. TotalBytes is null without Content-Length.
    /// </summary>
    private sealed record InstallerDownloadOutcome(long TotalBytesRead, long? TotalBytes, string ResolvedUrl);
}
