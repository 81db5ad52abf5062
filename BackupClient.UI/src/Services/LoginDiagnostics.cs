/*
 * Builds the diagnostics for a login attempt: a per-process correlation id, masked email and
 * license key, readable exception text, and a per-UTC-day artifact file beside the regular logs.
 * Each Log* method pushes CorrelationId and LoginEvent into the Serilog log context for one
 * structured event. It then appends a shorter line with the same id to the artifact file, so both
 * outputs can be matched. Timestamp lookups and artifact writes catch their own IO failures, and a
 * lock serializes artifact appends within the process.
 */
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Serilog;
using Serilog.Context;
using BackupClient.Core.Configuration;
using BackupClient.Network;
using Shared.Contracts;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

/// <summary>Giriş tanılaması: korelasyon kimliği, secret maskeleme ve istemci artefaktı.</summary>
public static class LoginDiagnostics
{
    /// <summary>
    /// Serializes artifact appends between threads of this process only; other processes are not
    /// coordinated.
    /// </summary>
    private static readonly object FileGate = new();

    private static int _correlationSeq;

    /// <summary>Biçim: LOGIN-YYYYMMDD-XXX (süreç içi artan).</summary>
    public static string NewCorrelationId()
    {
        // The counter starts at 0, so the first id ends in 001. Values wrap modulo 1000, making
        // the 1000th call 000 and the 1001st 001 again. The date part is UTC, not local time.
        var n = Interlocked.Increment(ref _correlationSeq) % 1000;
        return $"LOGIN-{DateTime.UtcNow:yyyyMMdd}-{n:D3}";
    }

    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email) || email.IndexOf('@') < 0)
            return "***";
        // The split limit of 2 keeps any further @ inside the domain part, and parts[1] exists
        // because an @ was found above.
        var parts = email.Trim().Split('@', 2);
        var local = parts[0];
        var domain = parts[1];
        if (local.Length <= 1)
            return "*" + domain;
        return local[0] + new string('*', Math.Max(1, local.Length - 2)) + local[^1] + "@" + domain;
    }

    public static string MaskLicenseKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "(none)";
        var k = key.Trim();
        // Keys of eight characters or fewer are fully hidden, since four characters from each end
        // would reveal all of them. A 12-character key "ABCD1234WXYZ" becomes "ABCD...WXYZ".
        if (k.Length <= 8) return "****";
        return k[..4] + "..." + k[^4..];
    }

    /// <summary>TCP/network gibi durumlarda ex.Message boş kalabilir; okunabilir metin ver.</summary>
    public static string NonEmptyExceptionMessage(Exception? ex)
    {
        // A null exception also reaches the fallback text.
        if (!string.IsNullOrWhiteSpace(ex?.Message)) return ex!.Message.Trim();
        return "Bağlantı sırasında teknik hata oluştu.";
    }

    public static string FormatExceptionChain(Exception? ex)
    {
        if (ex == null) return string.Empty;
        var sb = new StringBuilder();
        // Walks from the outermost exception inward, writing one header line per level followed by
        // its stack trace when present. TrimEnd drops the final newline.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            sb.AppendLine($"--- {cur.GetType().FullName}: {NonEmptyExceptionMessage(cur)}");
            if (!string.IsNullOrWhiteSpace(cur.StackTrace))
                sb.AppendLine(cur.StackTrace);
        }
        return sb.ToString().TrimEnd();
    }

    public static string ResolveLoginArtifactFilePath()
    {
        try
        {
            // One file per UTC day, login-yyyyMMdd.log, inside the shared client log directory.
            return Path.Combine(Shared.Logging.ClientLogPath.GetLogDirectory(), $"login-{DateTime.UtcNow:yyyyMMdd}.log");
        }
        catch
        {
            // Used only when resolving the log directory throws. This branch creates its folder
            // itself and is not guarded, so an exception here reaches the caller, including
            // AppendArtifactLine, which resolves the path outside its try.
            var fb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalriDex", "Logs");
            Directory.CreateDirectory(fb);
            return Path.Combine(fb, $"login-{DateTime.UtcNow:yyyyMMdd}.log");
        }
    }

    public static void AppendArtifactLine(string correlationId, string line)
    {
        var path = ResolveLoginArtifactFilePath();
        lock (FileGate)
        {
            // Failures to create the folder or append are ignored, so writing the artifact cannot
            // fail the calling login code.
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                // Each line starts with a round-trip UTC timestamp and the correlation id, so
                // lines from interleaved attempts can be told apart.
                File.AppendAllText(path, $"[{DateTime.UtcNow:O}] CorrelationId={correlationId} {line}{Environment.NewLine}", Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    public static void LogWithCorrelation(ILogger logger, string correlationId, string loginEvent, Action scopedLog)
    {
        // Both properties are attached to events written inside scopedLog and removed in reverse
        // order when the scopes are disposed. They appear only if the logger enriches from the log
        // context.
        using var scope = LogContext.PushProperty("CorrelationId", correlationId);
        using var scopeEvent = LogContext.PushProperty("LoginEvent", loginEvent);
        scopedLog();
    }

    public static string ClassifyConfigSource(string? loadedConfigPath)
    {
        if (string.IsNullOrWhiteSpace(loadedConfigPath)) return "unknown";
        var p = loadedConfigPath.Trim();
        // Order matters: "CommonApplicationData" also contains "ApplicationData", so the
        // machine-wide test must run first. A path under C:\ProgramData gives ProgramData_cache
        // and one under AppData\Roaming gives AppData_cache. An AppData\Local path matches neither
        // and falls through to the appsettings test.
        if (p.IndexOf("ProgramData", StringComparison.OrdinalIgnoreCase) >= 0
            || p.IndexOf("CommonApplicationData", StringComparison.OrdinalIgnoreCase) >= 0)
            return "ProgramData_cache";
        if (p.IndexOf("ApplicationData", StringComparison.OrdinalIgnoreCase) >= 0
            || p.IndexOf("Roaming", StringComparison.OrdinalIgnoreCase) >= 0)
            return "AppData_cache";
        if (p.IndexOf("appsettings", StringComparison.OrdinalIgnoreCase) >= 0)
            return "AppSettings";
        return "client_config_path";
    }

    public static void LogLoginAttempt(
        ILogger logger,
        string correlationId,
        string maskedEmail,
        ServerConnection? primaryCandidate,
        string candidateSummaries,
        ClientConfiguration? config)
    {
        var baseDir = AppContext.BaseDirectory;
        var appDataBp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalriDex");
        var programDataBp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalriDex");
        var ver = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";
        // With no loaded config the path is the dash placeholder, for which File.Exists is false,
        // so the timestamp stays null.
        var loadedPath = ClientPathsLayout.LastLoadedClientConfigurationPath ?? "—";
        var configSource = ClassifyConfigSource(ClientPathsLayout.LastLoadedClientConfigurationPath);
        var brandingPath = JalriDexEnvironment.ClientBrandingJsonPath();
        DateTime? brandingMtime = null;
        try
        {
            if (File.Exists(brandingPath))
                brandingMtime = File.GetLastWriteTimeUtc(brandingPath);
        }
        catch { }

        DateTime? cfgMtime = null;
        try
        {
            if (File.Exists(loadedPath))
                cfgMtime = File.GetLastWriteTimeUtc(loadedPath);
        }
        catch { }

        // Without a primary candidate, host, port and TLS are logged as dash, 0 and false.
        var baseUrl = primaryCandidate != null ? ClientApiServerResolver.FormatApiBaseUrl(primaryCandidate) : "—";
        LogWithCorrelation(logger, correlationId, "Login.Attempt", () => logger.Information(
            "Login.Attempt EmailMasked={EmailMasked} BaseUrl={BaseUrl} Host={Host} Port={Port} Tls={Tls} ConfigSource={ConfigSource} LoadedConfigPath={LoadedPath} ConfigLastWriteUtc={CfgMtime} CandidateEndpoints={Candidates} BaseDirectory={BaseDir} AppDatjalriDexPlatform={AppDataBp} ProgramDatjalriDexPlatform={PdBp} AppVersion={Ver} BrandingCachePath={BrPath} BrandingLastWriteUtc={BrMtime}",
            maskedEmail,
            baseUrl,
            primaryCandidate?.Host ?? "—",
            primaryCandidate?.Port ?? 0,
            primaryCandidate?.UseTls ?? false,
            configSource,
            loadedPath,
            cfgMtime,
            candidateSummaries,
            baseDir,
            appDataBp,
            programDataBp,
            ver,
            brandingPath,
            brandingMtime));
        // The artifact line repeats only the key fields; the full detail goes to the structured
        // log.
        AppendArtifactLine(correlationId, $"Login.Attempt EmailMasked={maskedEmail} BaseUrl={baseUrl} ConfigSource={configSource} LoadedConfigPath={loadedPath} Candidates={candidateSummaries}");
    }

    public static void LogServerResolution(ILogger logger, string correlationId, ServerConnection resolved, string resolutionSource, string? lastCachedServerSummary, string? licenseKeyMasked)
    {
        var loadedPath = ClientPathsLayout.LastLoadedClientConfigurationPath ?? "—";
        DateTime? cfgMtime = null;
        try
        {
            if (File.Exists(loadedPath))
                cfgMtime = File.GetLastWriteTimeUtc(loadedPath);
        }
        catch { }

        // Candidate config paths are joined with " | " so the search order fits in one property.
        var searchPaths = string.Join(" | ", ClientPathsLayout.GetClientConfigurationCandidatePaths());
        LogWithCorrelation(logger, correlationId, "Login.ServerResolution", () => logger.Information(
            "Login.ServerResolution ResolvedHost={Host} ResolvedPort={Port} UseTls={Tls} Source={Source} ResolvedBaseUrl={BaseUrl} LastCachedServerSummary={LastCached} CacheFilePath={CachePath} CacheLastWriteUtc={CacheMtime} ConfigSearchPaths={SearchPaths} LicenseKeyMasked={LicMask} PublicControlPlane=(n/a)",
            resolved.Host,
            resolved.Port,
            resolved.UseTls,
            resolutionSource,
            ClientApiServerResolver.FormatApiBaseUrl(resolved),
            lastCachedServerSummary ?? "—",
            loadedPath,
            cfgMtime,
            searchPaths,
            licenseKeyMasked ?? "(none)"));
        AppendArtifactLine(correlationId, $"Login.ServerResolution host={resolved.Host} port={resolved.Port} source={resolutionSource} base={ClientApiServerResolver.FormatApiBaseUrl(resolved)} cacheFile={loadedPath} lic={licenseKeyMasked ?? "(none)"}");
    }

    public static void LogConnectionFailed(
        ILogger logger,
        string correlationId,
        string attemptedBaseUrl,
        string host,
        int port,
        string configSource,
        Exception? exception,
        string? httpMethodPath,
        TimeSpan? elapsed = null)
    {
        // Computed before the callback runs. With a null exception the message is the fallback
        // text and the empty chain is logged as a dash.
        var msg = NonEmptyExceptionMessage(exception);
        var chain = FormatExceptionChain(exception);
        // The elapsed time is logged under timeoutSeconds as total seconds, and is null when not
        // supplied.
        LogWithCorrelation(logger, correlationId, "Login.ConnectionFailed", () => logger.Error(
            exception,
            "Login.ConnectionFailed attemptedBaseUrl={AttemptedBaseUrl} host={Host} port={Port} configSource={ConfigSource} timeoutSeconds={TimeoutSec} requestEndpoint={RequestEndpoint} exceptionType={ExType} exceptionMessage={ExMessage} stackTrace={Stack}",
            attemptedBaseUrl,
            host,
            port,
            configSource,
            elapsed?.TotalSeconds,
            httpMethodPath ?? "—",
            exception?.GetType().FullName ?? "none",
            msg,
            string.IsNullOrWhiteSpace(chain) ? "—" : chain));
        AppendArtifactLine(correlationId, $"Login.ConnectionFailed url={attemptedBaseUrl} host={host} port={port} source={configSource} endpoint={httpMethodPath ?? "—"} timeout={elapsed} err={msg}");
    }

    public static void TryOpenLastLoginLogOrFolder(string? artifactPath)
    {
        try
        {
            // An existing artifact file is opened with its associated program through the shell;
            // otherwise the log directory itself is opened.
            if (!string.IsNullOrWhiteSpace(artifactPath) && File.Exists(artifactPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = artifactPath,
                    UseShellExecute = true,
                });
                return;
            }

            var logDir = Shared.Logging.ClientLogPath.GetLogDirectory();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = logDir,
                UseShellExecute = true,
            });
        }
        catch
        {
            try
            {
                // Reached when either open attempt or the log-directory lookup throws. A failure
                // here too is ignored.
                var fb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalriDex", "Logs");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fb,
                    UseShellExecute = true,
                });
            }
            catch { }
        }
    }
}
