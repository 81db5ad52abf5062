/*
 * Command-line uninstaller: it reads setup-style switches, picks a mode, removes the product
 * through msiexec, and then cleans up the machine. --force-cleanup-only skips msiexec and runs
 * only the forced cleanup. A silent run without purgedata keeps ProgramData: it runs msiexec,
 * sweeps the registry, and uses the forced cleanup only when msiexec fails or is skipped. The full
 * path also reads the client config and local license up front. After msiexec it asks the license
 * servers to deactivate, then purges license files and the ProgramData root. Most steps catch and
 * log their own exceptions through UninstallRunLog, so later steps still run.
 */
using System.Net.Http.Json;
using System.Text.Json;
using JalriDex.UninstallForceCleanup;
using BackupClient.Core.Services;
using BackupClient.Network;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Contracts.Security;

namespace BackupClient.Uninstall;

internal static class Program
{
    /// <summary>
    /// Negative internal codes kept apart from msiexec's codes: -998 marks an exception escaping
    /// RunMandatoryMsiUninstall, and -997 marks a failed product-code enumeration.
    /// </summary>
    private const int MsiExitExceptionMarker = -998;
    private const int MsiExitEnumerateFailed = -997;

    private static readonly JsonSerializerOptions ConfigJson = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions ApiReadJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Inno uyumlu sessiz / çok sessiz argümanları.</summary>
    private static bool IsSilentSetupSwitch(string arg)
    {
        // Surrounding whitespace is ignored and the comparison is case-insensitive, so "
        // /VERYSILENT" also counts.
        var t = arg.Trim();
        return t.Equals("/silent", StringComparison.OrdinalIgnoreCase)
               || t.Equals("/verysilent", StringComparison.OrdinalIgnoreCase)
               || t.Equals("-silent", StringComparison.OrdinalIgnoreCase)
               || t.Equals("-verysilent", StringComparison.OrdinalIgnoreCase)
               || t.Equals("--silent", StringComparison.OrdinalIgnoreCase)
               || t.Equals("--verysilent", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ArgsHasSwitch(string[] args, string shortForm, string longForm)
    {
        foreach (var a in args)
        {
            var t = a.Trim();
            if (string.Equals(t, shortForm, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, longForm, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool IsRunningElevated()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(id);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <returns>0 başarılı; aksi halde son msiexec çıkış kodu veya negatif iç kod.</returns>
    private static int RunMandatoryMsiUninstall(bool noMsi, bool silent)
    {
        // Returns -3 for --no-msi, -997 when enumeration throws, and -1 when no code is found. It
        // returns 0 on the first successful code, and otherwise the exit code of the last attempt,
        // which is -2 when that attempt threw.
        if (noMsi)
        {
            UninstallRunLog.Warning("--no-msi: MSI kaldırması atlandı (desteklenmeyen).", null);
            return -3;
        }

        var msiPath = InstalledBackupUninstallLauncher.GetMsiExecFullPath();
        UninstallRunLog.MsiexecPath(msiPath);

        IReadOnlyList<string> codes;
        try
        {
            codes = MsiProductCodeDiscovery.EnumerateAllProductCodeGuids();
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
            return MsiExitEnumerateFailed;
        }

        UninstallRunLog.InstallerUninstallProductCode(codes.Count == 0 ? "(none)" : string.Join(";", codes));
        if (codes.Count == 0)
        {
            UninstallRunLog.ProductCodeSource("none");
            UninstallRunLog.Warning("MSI ürün kodu install_info.json veya kayıt defterinde bulunamadı.", null);
            return -1;
        }

        // Only chooses the logged source label: install_info when that file's code is among the
        // enumerated codes, registry otherwise. The list order is unchanged.
        var fromInfo = MsiProductCodeDiscovery.TryReadProductCodeFromInstallInfoJson();
        UninstallRunLog.ProductCodeSource(
            fromInfo != null && codes.Any(c => string.Equals(c, fromInfo, StringComparison.OrdinalIgnoreCase))
                ? "install_info"
                : "registry");

        // Each code is tried fully quiet (/qn) first; REBOOT=ReallySuppress stops msiexec from
        // restarting the machine, which is why 3010 is accepted as success.
        static string ArgsQn(string productCode) => $"/x {productCode} /qn REBOOT=ReallySuppress";
        static string ArgsPassive(string productCode) => $"/x {productCode} /passive REBOOT=ReallySuppress";

        UninstallRunLog.InstallerUninstallMode("MSI");
        var lastAttemptExit = -1;
        foreach (var productCode in codes)
        {
            UninstallRunLog.ProductCode(productCode);
            UninstallRunLog.InstallerUninstallMsiAttempt(productCode);

            var args = ArgsQn(productCode);
            try
            {
                UninstallRunLog.MsiStarted();
                var exit = InstalledBackupUninstallLauncher.StartMsiExecAndWait(msiPath, args);
                UninstallRunLog.MsiExitCode(exit);
                UninstallRunLog.InstallerUninstallMsiExitCode(exit);
                lastAttemptExit = exit;
                // Interactive runs retry a failed quiet attempt once with /passive, which shows
                // progress only; silent runs keep the /qn result.
                if (!InstalledBackupUninstallLauncher.IsMsiUninstallSuccessCode(exit) && !silent)
                {
                    args = ArgsPassive(productCode);
                    UninstallRunLog.MsiStarted();
                    exit = InstalledBackupUninstallLauncher.StartMsiExecAndWait(msiPath, args);
                    UninstallRunLog.MsiExitCode(exit);
                    UninstallRunLog.InstallerUninstallMsiExitCode(exit);
                    lastAttemptExit = exit;
                }

                // Stops at the first product code that uninstalls, and the remaining codes are not
                // attempted.
                if (InstalledBackupUninstallLauncher.IsMsiUninstallSuccessCode(exit))
                {
                    UninstallRunLog.MsiCompleted();
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // args holds whichever argument string was running when the exception hit, so the
                // log shows either the /qn or the /passive form.
                UninstallRunLog.MsiStartFailed(msiPath, args, ex.ToString());
                UninstallRunLog.ExceptionStructured(ex);
                UninstallRunLog.Warning("msiexec başlatılamadı veya bekleme hatası; sıradaki ürün kodu veya zorunlu temizlik.", null);
                lastAttemptExit = -2;
            }
        }

        // Example: with two codes in a silent run, if the first exits 1603 and the second throws,
        // the result is -2.
        return lastAttemptExit;
    }

    /// <summary>MSI ile kaldırma başarılı sayılabilir mi (Windows Installer çıkış kodları).</summary>
    private static bool IsMsiOutcomeSuccess(int msiExit) =>
        msiExit == 0 || InstalledBackupUninstallLauncher.IsMsiUninstallSuccessCode(msiExit);

    /// <summary>
    /// MSI temiz değilken ek güvenlik ağı: zorunlu temizlik.
    /// </summary>
    private static void RunFallbackForceCleanup(UninstallForceCleanupOptions options)
    {
        // Completion is logged in finally, so Started and Completed always appear as a pair even
        // when the cleanup throws; the exception is logged, not rethrown.
        UninstallRunLog.InstallerUninstallMode("FallbackForceCleanup");
        UninstallRunLog.FallbackForceCleanupStarted();
        try
        {
            UninstallForceCleanup.Run(options);
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
        }
        finally
        {
            UninstallRunLog.FallbackForceCleanupCompleted();
        }
    }

    private const string UninstallCompletedUserMessage =
        "BackupPlatform kaldırma/temizlik tamamlandı. Yeniden başlatmanız önerilir.";

    private const string UninstallPartialCleanupMessage =
        "Kaldırma sırasında bazı kalıntılar temizlenemedi. Log dosyasını kontrol edin.";

    public static async Task<int> Main(string[] args)
    {
        UninstallRunLog.Initialize();

        // quiet covers silent plus --quiet and only suppresses the message boxes; it does not
        // change which data is purged.
        var silent = args.Any(IsSilentSetupSwitch);
        var purgeProgramData = ArgsHasSwitch(args, "/purgedata", "--purgedata")
                               || ArgsHasSwitch(args, "-purgedata", "-purgedata");
        // Unlike the other switches, --no-msi is compared without trimming.
        var noMsi = args.Any(a => string.Equals(a, "--no-msi", StringComparison.OrdinalIgnoreCase));
        var quiet = silent || args.Any(a =>
            string.Equals(a, "--quiet", StringComparison.OrdinalIgnoreCase));

        // Runs the forced cleanup with only a log callback, skipping msiexec, the prompt and
        // server deactivation, and always exits 0. Leftover markers only change which message is
        // shown.
        if (ArgsHasSwitch(args, "--force-cleanup-only", "-force-cleanup-only"))
        {
            UninstallRunLog.Mode("ForceCleanupOnly", keepProgramData: false);
            UninstallRunLog.Started();
            UninstallRunLog.IsElevated(IsRunningElevated());
            UninstallRunLog.InstallerUninstallMode("ForceCleanupOnly");
            try
            {
                UninstallForceCleanup.Run(new UninstallForceCleanupOptions(Log: s => UninstallRunLog.Info(s)));
            }
            catch (Exception ex)
            {
                UninstallRunLog.ExceptionStructured(ex);
            }

            if (!quiet)
            {
                var logPath = UninstallRunLog.TryGetLogFilePath();
                // Markers still present after the cleanup select the partial-failure text, with
                // the log path appended, and the last argument shows the box as an error.
                bool partialNAttA = UninstallForceCleanup.AreNuclearCleanupMarkersStillPresent();
                Win32MessageBox.Show(
                    partialNAttA
                        ? UninstallPartialCleanupMessage + (string.IsNullOrEmpty(logPath) ? "" : "\n\n" + logPath)
                        : UninstallCompletedUserMessage,
                    "JalriDex",
                    partialNAttA);
            }

            UninstallRunLog.Completed();
            return 0;
        }

        if (!silent)
        {
            // When ShowYesNo returns false (No is the default button), the program exits with 2
            // before any mode is logged or anything is removed.
            if (!Win32MessageBox.ShowYesNo(
                    "BackupPlatform kaldırılacak. Lisans ve yerel ayarlar da silinsin mi?",
                    "BackupPlatform — kaldırma",
                    defaultToNo: true))
            {
                return 2;
            }
        }

        bool keepProgramData;
        string modeLabel;
        // Silent with purgedata gives Silent with ProgramData purged, silent alone gives Upgrade
        // with ProgramData kept, and interactive gives User with ProgramData purged.
        if (silent)
        {
            if (purgeProgramData)
            {
                keepProgramData = false;
                modeLabel = "Silent";
            }
            else
            {
                keepProgramData = true;
                modeLabel = "Upgrade";
            }
        }
        else
        {
            keepProgramData = false;
            modeLabel = "User";
        }

        UninstallRunLog.Mode(modeLabel, keepProgramData);
        UninstallRunLog.Started();
        UninstallRunLog.IsElevated(IsRunningElevated());

        var exitCode = 0;
        var showPartialCleanupFailureUi = false;

        try
        {
            if (keepProgramData)
            {
                await RunKeepProgramDataUninstallAsync(noMsi, silent, quiet).ConfigureAwait(false);
            }
            else
            {
                // Only the full path reports leftovers through its return value; true becomes exit
                // code 1 and the partial-failure dialog.
                showPartialCleanupFailureUi =
                    await RunFullProgramDataUninstallAsync(noMsi, silent).ConfigureAwait(false);
                if (showPartialCleanupFailureUi)
                    exitCode = 1;
            }
        }
        catch (Exception ex)
        {
            // Anything escaping the chosen path sets exit code 1. On a purge run the forced
            // cleanup and local purges run here, so a crash midway still removes local data; a
            // keep-data run only reports partial failure.
            UninstallRunLog.ExceptionStructured(ex);
            exitCode = 1;
            if (!keepProgramData)
            {
                RunFallbackForceCleanup(new UninstallForceCleanupOptions(Log: s => UninstallRunLog.Info(s)));
                showPartialCleanupFailureUi = UninstallForceCleanup.AreNuclearCleanupMarkersStillPresent();
                try
                {
                    PurgeLocalLicenseArtifacts(s => UninstallRunLog.Warning(s, null));
                    UninstallFilesystemCleanup.PurgeEntireProgramDatjalriDexPlatformRoot();
                    UninstallFilesystemCleanup.RemovePublicDesktopControlCenterShortcuts();
                    UninstallFilesystemCleanup.RemoveProgramDataStartMenuShortcutFolder();
                }
                catch (Exception exFallback)
                {
                    UninstallRunLog.ExceptionStructured(exFallback);
                    showPartialCleanupFailureUi = true;
                }
            }
            else
            {
                showPartialCleanupFailureUi = true;
            }
        }
        finally
        {
            // Runs after both success and failure; quiet runs show no dialog but still log
            // Completed.
            if (!quiet)
            {
                var logPath = UninstallRunLog.TryGetLogFilePath();
                if (showPartialCleanupFailureUi)
                {
                    var msg = string.IsNullOrWhiteSpace(logPath)
                        ? UninstallPartialCleanupMessage
                        : UninstallPartialCleanupMessage + "\n\n" + logPath;
                    Win32MessageBox.Show(msg, "BackupPlatform — kaldırma", isError: true);
                }
                else
                {
                    Win32MessageBox.Show(UninstallCompletedUserMessage, "JalriDex", isError: false);
                }
            }

            UninstallRunLog.Completed();
        }

        return exitCode;
    }

    /// <summary>«Program Verilerini Koru; yerel ayarlar silinecek» — ProgramData dosyaları korunur.</summary>
    private static Task RunKeepProgramDataUninstallAsync(bool noMsi, bool silent, bool quiet)
    {
        // Runs synchronously and hands back a completed Task, so Main can await both paths the
        // same way.
        UninstallRunLog.InstallerUninstallMode("MSI");
        var msiExit = 0;
        try
        {
            msiExit = RunMandatoryMsiUninstall(noMsi, silent);
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
            msiExit = MsiExitExceptionMarker;
        }

        UninstallRunLog.InstallerUninstallMsiExitCode(msiExit);
        try
        {
            // The registry sweep runs whatever msiexec returned; its failures are logged and do
            // not stop the fallback or the shortcut removal.
            UninstallRegistrySweep.RemoveOurProductUninstallRegistryEntries(s => UninstallRunLog.Info(s));
            UninstallRegistrySweep.RemoveOurProductInstallerProductsEntries(s => UninstallRunLog.Info(s));
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
        }

        // ProgramData and user-profile purging are switched off here, so the forced cleanup keeps
        // data even when msiexec failed or was skipped.
        if (noMsi || !IsMsiOutcomeSuccess(msiExit))
        {
            RunFallbackForceCleanup(new UninstallForceCleanupOptions(
                PurgeProgramData: false,
                PurgeUserProfileFolders: false,
                Log: s => UninstallRunLog.Info(s)));
        }

        // These shortcut removals are not wrapped in a try, so an exception from them reaches the
        // catch in Main.
        UninstallFilesystemCleanup.RemovePublicDesktopControlCenterShortcuts();
        UninstallFilesystemCleanup.RemoveProgramDataStartMenuShortcutFolder();
        return Task.CompletedTask;
    }

    /// <summary>Tam kaldırma: ProgramData dahil; bkz. komut satırı <c>-verysilent -purgedata</c>.</summary>
    private static async Task<bool> RunFullProgramDataUninstallAsync(bool noMsi, bool silent)
    {
        ClientConfiguration? config = null;
        try
        {
            // The config and local license are read first, but they are used only after msiexec
            // and the forced cleanup have run. Read failures are logged and leave the values null.
            var cfgPath = AbClientPaths.ClientConfigPath();
            if (File.Exists(cfgPath))
            {
                var json = await File.ReadAllTextAsync(cfgPath);
                config = JsonSerializer.Deserialize<ClientConfiguration>(json, ConfigJson);
            }
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
        }

        // The config's client id is passed as the preferred candidate, and it also fills in when
        // the license record has no client id.
        var preferredClientId = config?.ClientId?.Trim();
        LocalLicenseInfo? local = null;
        try
        {
            local = await LocalLicenseFileReader.TryLoadBestCandidateAsync(preferredClientId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
        }

        var msiExit = 0;
        try
        {
            msiExit = RunMandatoryMsiUninstall(noMsi, silent);
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
            msiExit = MsiExitExceptionMarker;
        }

        UninstallRunLog.InstallerUninstallMsiExitCode(msiExit);
        try
        {
            UninstallRegistrySweep.RemoveOurProductUninstallRegistryEntries(s => UninstallRunLog.Info(s));
            UninstallRegistrySweep.RemoveOurProductInstallerProductsEntries(s => UninstallRunLog.Info(s));
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
        }

        var fallbackNeeded = noMsi || !IsMsiOutcomeSuccess(msiExit);
        if (fallbackNeeded)
        {
            // Only a log callback is passed, leaving the other cleanup options at their defaults,
            // unlike the keep-data path.
            RunFallbackForceCleanup(new UninstallForceCleanupOptions(Log: s => UninstallRunLog.Info(s)));
        }

        if (local is null)
        {
            UninstallRunLog.Info("Yerel lisans dosyası bulunamadı; sunucu pasifleştirme atlanıyor.");
        }
        else
        {
            var key = local.LicenseKey?.Trim();
            var cid = string.IsNullOrWhiteSpace(local.ClientId) ? preferredClientId : local.ClientId.Trim();
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(cid))
            {
                UninstallRunLog.Info("Yerel lisans kaydında anahtar veya istemci kimliği eksik; sunucu çağrısı atlanıyor.");
            }
            else
            {
                // Base URLs are tried in order until one reports success or returns one of the
                // listed error codes.
                var endpoints = BuildServiceApiBases(config);
                if (endpoints.Count == 0)
                {
                    UninstallRunLog.Warning("API sunucu adresi bulunamadı; sunucuda pasifleştirme atlanıyor.", null);
                }
                else
                {
                    var payload = new LicenseDeactivateRequest
                    {
                        LicenseKey = key,
                        ClientId = cid,
                        Reason = "Backup.Uninstall aracı",
                        RequireActiveClientBinding = true,
                    };

                    var posted = false;
                    foreach (var endpoint in endpoints)
                    {
                        try
                        {
                            var requestUrl = endpoint.TrimEnd('/') + "/api/license/deactivate";
                            // A new client is created per endpoint with a 35-second timeout. A
                            // throw from the HTTPS check in CreateHttpClientForUrl is caught like
                            // a network error, and the next endpoint is tried.
                            using var client = CreateHttpClientForUrl(requestUrl, TimeSpan.FromSeconds(35));
                            using var res = await client.PostAsJsonAsync(requestUrl, payload).ConfigureAwait(false);
                            var parsed =
                                await res.Content.ReadFromJsonAsync<LicenseDeactivateResponse>(ApiReadJson).ConfigureAwait(false);
                            // Becomes true once any response body was parsed, even an error reply,
                            // so the unreachable warning only appears when every endpoint threw.
                            posted = true;
                            if (parsed?.IsSuccess == true)
                            {
                                UninstallRunLog.Info("Sunucu: lisans pasifleştirildi.");
                                break;
                            }

                            UninstallRunLog.Warning(
                                $"Sunucu yanıtı: {parsed?.ErrorCode ?? "?"} — {parsed?.ErrorMessage ?? res.StatusCode.ToString()}",
                                null);

                            // These error codes end the loop; any other error code moves on to the
                            // next endpoint.
                            if (string.Equals(parsed?.ErrorCode, "LICENSE_NOT_ACTIVE_ON_SERVER", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(parsed?.ErrorCode, "LICENSE_NOT_ACTIVE_ON_CLIENT", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(parsed?.ErrorCode, "CLIENT_NOT_REGISTERED_FOR_LICENSE", StringComparison.OrdinalIgnoreCase))
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            UninstallRunLog.ExceptionStructured(ex);
                            UninstallRunLog.Warning($"Sunucu hatası ({endpoint}).", null);
                        }
                    }

                    if (!posted)
                        UninstallRunLog.Warning("Sunucuya ulaşılamadı; yalnızca yerel veri temizlenecek.", null);
                }
            }
        }

        try
        {
            // License files and the ProgramData root are purged after the server attempt, whatever
            // it returned.
            PurgeLocalLicenseArtifacts(s => UninstallRunLog.Warning(s, null));
            UninstallFilesystemCleanup.PurgeEntireProgramDatjalriDexPlatformRoot();
            UninstallFilesystemCleanup.RemovePublicDesktopControlCenterShortcuts();
            UninstallFilesystemCleanup.RemoveProgramDataStartMenuShortcutFolder();
        }
        catch (Exception ex)
        {
            UninstallRunLog.ExceptionStructured(ex);
        }

        // True means cleanup markers remain; Main then returns 1 and shows the partial-failure
        // dialog.
        return UninstallForceCleanup.AreNuclearCleanupMarkersStillPresent();
    }

    private static void PurgeLocalLicenseArtifacts(Action<string> append)
    {
        try
        {
            // An exception escaping the best-effort purge is reported through append instead of
            // aborting the caller's remaining cleanup steps.
            LocalLicenseArtifactsPurge.PurgeAllBestEffort(append);
        }
        catch (Exception ex)
        {
            append("Uyarı: yerel lisans temizliği: " + ex.ToString());
        }
    }

    /// <summary>Kurulum / lisans ile uyumlu: önce API uç noktaları, ardından istemci ajan sunucu adresleri.</summary>
    private static List<string> BuildServiceApiBases(ClientConfiguration? config)
    {
        var urls = new List<string>();

        // A missing or unreadable config yields no endpoints, so deactivation is skipped with a
        // warning.
        if (config is null)
            return urls;

        if (config.ApiEndpointServers != null)
        {
            // Enabled API endpoint servers come first, then Server-destination backup servers.
            // Distinct removes duplicates case-insensitively and keeps the first occurrences in
            // order.
            foreach (var e in config.ApiEndpointServers.Where(x => x.IsEnabled && !string.IsNullOrWhiteSpace(x.Host)))
                AddServiceEndpointVariants(urls, e.Host, e.Port, e.UseTls);
        }

        if (config.Servers != null)
        {
            foreach (var s in config.Servers.Where(s =>
                         s.BackupDestination == BackupDestinationType.Server &&
                         !string.IsNullOrWhiteSpace(s.Host)))
            {
                AddServiceEndpointVariants(urls, s.Host, s.Port, s.UseTls);
            }
        }

        return urls.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void AddServiceEndpointVariants(List<string> urls, string host, int port, bool useTls)
    {
        host = host.Trim();
        // A blank host or a non-positive port adds nothing.
        if (string.IsNullOrWhiteSpace(host) || port <= 0)
            return;

        if (useTls)
        {
            urls.Add($"https://{host}:{port}");
            var httpPort = Math.Max(1, port - 1);
            urls.Add($"http://{host}:{httpPort}");
            urls.Add($"http://{host}:{port}");
        }
        else
        {
            urls.Add($"http://{host}:{port}");
            urls.Add($"https://{host}:{port}");
        }
    }

    private static HttpClient CreateHttpClientForUrl(string requestUrl, TimeSpan timeout)
    {
        // RequireHttps checks the URL and returns the Uri that the credentials are applied to. The
        // credential handler wraps the handler created by TransportSecurity.
        var requestUri = TransportSecurity.RequireHttps(requestUrl);
        var http = new HttpClient(new ClientApiCredentialHandler(TransportSecurity.CreateHttpHandler()))
        {
            Timeout = timeout
        };
        ClientApiCredentials.Apply(http, requestUri);
        return http;
    }
}
