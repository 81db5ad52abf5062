/*
 * Builds a size-limited support zip from recent log files, sanitized configuration copies, machine
 * and network diagnostics, and issue summaries. BuildAsync creates a unique temp build folder
 * holding a staging tree and collects log files newer than a clamped cutoff. On each pass it fills
 * staging, runs the log analyzer on a sample, writes the summaries, and zips staging. If the zip
 * is over 50 MB, it drops the oldest log and retries; when one log is left, it truncates the
 * largest staged log and zips once more. Log text and JSON go through SupportPackageSanitizer
 * before being written, and most per-file helpers swallow errors so only the affected entry is
 * left out.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using BackupClient.Core.Services;
using BackupClient.Network;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Models;
using Shared.Contracts.RemoteAgentUpdate;
using Shared.Contracts.Support;
using Shared.Logging;

namespace BackupClient.Core.SupportDiagnostics;

/// <summary>Yerel destek paketi; secret değerler temizlenerek yazılır.</summary>
public sealed class SupportPackageBuilder
{
    /// <summary>
    /// Shared serializer settings for every JSON file written here: indented output, null
    /// properties omitted, and enums written as camelCase strings, so an issue's severity appears
    /// as text rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWrite = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Upper bound for the finished zip, 50 × 1024 × 1024 = 52,428,800 bytes; BuildAsync compares
    /// the zip's on-disk length against it after each pass.
    /// </summary>
    private const long MaxZipBytes = 50 * 1024 * 1024;

    /// <summary>
    /// Returns the zip path, the issues from the last analyzer run, and whether logs were dropped
    /// or truncated to meet the size limit. The build folder is not deleted here; the returned
    /// ZipPath points into it.
    /// </summary>
    public async Task<SupportPackageBuildResult> BuildAsync(
        ClientConfiguration config,
        SupportPackageSourceType sourceType,
        int logRetentionHours,
        string rawLicenseKey,
        string dealerId,
        string customerName,
        CancellationToken ct = default)
    {
        Log.Information(
            "SupportPackage.Build.Start retentionHours={Hours} source={Source}",
            logRetentionHours,
            sourceType);

        // A fresh GUID in "N" format gives each call its own build folder under the temp
        // directory, so repeated or concurrent builds do not overwrite each other's staging or
        // zip.
        var build = Path.Combine(Path.GetTempPath(), "JalriDex", "SupportBuild_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(build);
        // The four subfolders are created up front; later passes only delete files inside them, so
        // the folders remain for the next pass to write into.
        var staging = Path.Combine(build, "staging");
        Directory.CreateDirectory(Path.Combine(staging, "logs"));
        Directory.CreateDirectory(Path.Combine(staging, "diagnostics"));
        Directory.CreateDirectory(Path.Combine(staging, "config-sanitized"));
        Directory.CreateDirectory(Path.Combine(staging, "summary"));

        // Retention is clamped to 1..168 hours before the cutoff is computed: 0 becomes one hour
        // and 500 becomes seven days. Sorting newest first puts the oldest log at the end of the
        // list, which is where trimming removes from.
        var cutoff = DateTime.UtcNow.AddHours(-Math.Clamp(logRetentionHours, 1, 168));
        var logFiles = CollectLogFiles(cutoff)
            .OrderByDescending(f => f.LastWriteUtc)
            .ToList();

        IReadOnlyList<DetectedIssueDto> lastIssues = Array.Empty<DetectedIssueDto>();
        string? trimNote = null;
        var trimmed = false;
        var zipPath = Path.Combine(build, "support-package.zip");

        // Each pass rebuilds the whole staging tree and zip from the current logFiles list; the
        // loop runs at most 12 passes.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // With no logs in the window, a placeholder note is written so the logs folder in the
            // zip is not empty.
            if (logFiles.Count == 0)
            {
                await WriteMinimalLogPlaceholderAsync(staging, ct).ConfigureAwait(false);
            }
            else
            {
                await CopyLogsToStagingAsync(staging, logFiles, ct).ConfigureAwait(false);
            }

            await WriteDiagnosticsAsync(config, staging, sourceType, rawLicenseKey, ct).ConfigureAwait(false);
            await WriteConfigSanitizedAsync(staging, ct).ConfigureAwait(false);

            // The analyzer reads the original log files rather than the staged copies and runs
            // again on every pass, so the issues reflect only the logs still kept.
            var analyzerSample = BuildAnalyzerSample(logFiles);
            lastIssues = SupportPackageLogAnalyzer.Analyze(analyzerSample, DateTime.UtcNow).ToList();
            await WriteSummaryFilesAsync(staging, lastIssues, config, sourceType, rawLicenseKey, dealerId, customerName, ct)
                .ConfigureAwait(false);

            // ZipFile.CreateFromDirectory throws if the destination file already exists, and the
            // zip sits outside staging, so an earlier pass's zip must be removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // With includeBaseDirectory false, logs/, diagnostics/, config-sanitized/, summary/
            // and support-readme.txt sit at the archive root.
            ZipFile.CreateFromDirectory(staging, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            var len = new FileInfo(zipPath).Length;
            if (len <= MaxZipBytes)
            {
                break;
            }

            trimmed = true;
            // Integer division reports whole megabytes: a 73,400,320-byte zip shows as 70 MB
            // against the 50 MB limit.
            trimNote = $"Paket boyutu {len / (1024 * 1024)} MB — eski loglar çıkarılarak {MaxZipBytes / (1024 * 1024)} MB altına indiriliyor.";
            // With one log or none left there is nothing to drop, so the largest staged file is
            // cut to its tail, the zip is rebuilt once more, and the loop ends after that rebuild.
            if (logFiles.Count <= 1)
            {
                await ShrinkLargestLogInStagingAsync(staging, ct).ConfigureAwait(false);
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                ZipFile.CreateFromDirectory(staging, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
                break;
            }

            // Removes the oldest remaining log, since the list is ordered newest first.
            logFiles.RemoveAt(logFiles.Count - 1);
            // Clears the previous pass's files so the dropped log's staged copy does not reach the
            // next zip; support-readme.txt at the staging root is simply overwritten on the next
            // pass.
            TryClearStagingContent(staging);
        }

        Log.Information(
            "SupportPackage.Build.Completed zip={Zip} bytes={Bytes} trimmed={Trimmed}",
            zipPath,
            new FileInfo(zipPath).Length,
            trimmed);

        return new SupportPackageBuildResult
        {
            ZipPath = zipPath,
            Issues = lastIssues,
            TrimmedForSize = trimmed,
            TrimNote = trimNote,
        };
    }

    /// <summary>
    /// Deletes every file under the four staging subfolders, recursing into nested log folders, but
    /// keeps the directories themselves. A file that cannot be deleted stays in place.
    /// </summary>
    private static void TryClearStagingContent(string staging)
    {
        foreach (var sub in new[] { "logs", "diagnostics", "config-sanitized", "summary" })
        {
            var d = Path.Combine(staging, sub);
            if (!Directory.Exists(d))
            {
                continue;
            }

            foreach (var f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(f);
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

    /// <summary>
    /// FullPath is where the log is read from, ArchiveRelativePath is its place under logs/ in the
    /// zip, and LastWriteUtc drives both the cutoff and the ordering.
    /// </summary>
    private sealed record LogFileEntry(string FullPath, string ArchiveRelativePath, DateTime LastWriteUtc);

    /// <summary>
    /// Gathers log files from four source directories, each mapped to a prefix folder in the
    /// archive. Entries are keyed by full path, compared case-insensitively, so a file reachable
    /// through two sources appears once, with the archive path from the source scanned last.
    /// </summary>
    private static List<LogFileEntry> CollectLogFiles(DateTime cutoffUtc)
    {
        var set = new Dictionary<string, LogFileEntry>(StringComparer.OrdinalIgnoreCase);
        void Add(string dir, string prefix)
        {
            // A blank or missing directory contributes nothing instead of throwing.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (!IsLogExtension(file))
                {
                    continue;
                }

                // A file that vanishes or cannot be inspected during enumeration is skipped
                // silently.
                try
                {
                    var fi = new FileInfo(file);
                    // Files last written before the cutoff fall outside the retention window and
                    // are skipped.
                    if (fi.LastWriteTimeUtc < cutoffUtc)
                    {
                        continue;
                    }

                    // A file sub\a.log under the setup directory becomes "setup/sub/a.log"; the
                    // replacement gives forward slashes throughout.
                    var rel = Path.Combine(prefix, Path.GetRelativePath(dir, file)).Replace('\\', '/');
                    set[file] = new LogFileEntry(file, rel, fi.LastWriteTimeUtc);
                }
                catch
                {
                    // yut
                }
            }
        }

        // Order matters for duplicates: a later Add overwrites an earlier entry for the same file.
        Add(ClientLogPath.GetLogDirectory(), "control");
        Add(ClientLogPath.GetSetupLogDirectory(), "setup");
        Add(ClientLogPath.GetLegacyExeAdjacentLogRootPath(), "legacy_exe");
        Add(Path.Combine(JalriDexEnvironment.SqlClientDataRoot(), "logs"), "sqlclient");

        return set.Values.ToList();
    }

    /// <summary>
    /// Only .log, .txt and .jsonl files count as logs, matched case-insensitively.
    /// </summary>
    private static bool IsLogExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".log", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".txt", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".jsonl", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies each log into staging/logs at its archive path, passing the text through
    /// SanitizeLooseJsonLineHints and writing it as UTF-8.
    /// </summary>
    private static async Task CopyLogsToStagingAsync(
        string staging,
        IReadOnlyList<LogFileEntry> files,
        CancellationToken ct)
    {
        foreach (var f in files)
        {
            var dest = Path.Combine(staging, "logs", f.ArchiveRelativePath);
            var parent = Path.GetDirectoryName(dest);
            // Creates nested folders such as logs/setup/sub before the file is written.
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // A read or write failure skips only that file; the remaining files are still copied.
            try
            {
                var text = await ClientLogPath.ReadLogFileTextSharedAsync(f.FullPath, ct).ConfigureAwait(false);
                text = SupportPackageSanitizer.SanitizeLooseJsonLineHints(text);
                await File.WriteAllTextAsync(dest, text, Encoding.UTF8, ct).ConfigureAwait(false);
            }
            catch
            {
                // tek dosya bozsa diğerleri devam
            }
        }
    }

    /// <summary>
    /// Writes a single note file into logs/ when the window holds no logs; the directory is created
    /// again in case it is missing.
    /// </summary>
    private static async Task WriteMinimalLogPlaceholderAsync(string staging, CancellationToken ct)
    {
        var note = Path.Combine(staging, "logs", "no-logs-in-window.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(note)!);
        await File.WriteAllTextAsync(
            note,
            "Seçilen süre penceresinde log dosyası bulunamadı.\n",
            Encoding.UTF8,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the text the analyzer inspects from up to 12 files, newest first, each cut to its
    /// last 96 × 1024 characters and sanitized. The size check runs before each append, so the
    /// sample can pass 512 × 1024 characters by one file. Five full tails reach 491,520; the sixth
    /// is still added, giving 589,824 plus line breaks; the seventh is refused.
    /// </summary>
    private static string BuildAnalyzerSample(IReadOnlyList<LogFileEntry> files)
    {
        var sb = new StringBuilder();
        foreach (var f in files.Take(12))
        {
            if (sb.Length >= 512 * 1024)
            {
                break;
            }

            // An unreadable file is left out of the sample.
            try
            {
                // Sharing ReadWrite and Delete lets the file be read while a logger still holds it
                // open for writing.
                using var fs = new FileStream(f.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs);
                var text = reader.ReadToEnd();
                if (text.Length > 96 * 1024)
                {
                    // Keeps the end of the file, where the most recent entries are.
                    text = text[^(96 * 1024)..];
                }

                text = SupportPackageSanitizer.SanitizeLooseJsonLineHints(text);
                sb.AppendLine(text);
            }
            catch
            {
                // ignore
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Finds the largest file under staging/logs by byte length and rewrites it as UTF-8 with only
    /// its last 256 × 1024 characters; a shorter file keeps all its text. Errors are ignored,
    /// leaving the file as it was.
    /// </summary>
    private static async Task ShrinkLargestLogInStagingAsync(string staging, CancellationToken ct)
    {
        var logsDir = Path.Combine(staging, "logs");
        if (!Directory.Exists(logsDir))
        {
            return;
        }

        var biggest = Directory.EnumerateFiles(logsDir, "*", SearchOption.AllDirectories)
            .Select(p => new FileInfo(p))
            .OrderByDescending(f => f.Length)
            .FirstOrDefault();
        if (biggest == null)
        {
            return;
        }

        try
        {
            var text = await File.ReadAllTextAsync(biggest.FullName, ct).ConfigureAwait(false);
            const int maxChars = 256 * 1024;
            var tail = text.Length <= maxChars ? text : text[^maxChars..];
            await File.WriteAllTextAsync(biggest.FullName, tail, Encoding.UTF8, ct).ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Writes the diagnostics folder: application and machine info, a TCP reachability probe, and
    /// sanitized copies of license, branding, update, mirror, agent and dashboard state. For
    /// update, mirror, agent and dashboard, a missing source produces a JSON object with a "note"
    /// field instead of leaving the file out. License and branding summaries are omitted when their
    /// source is absent.
    /// </summary>
    private static async Task WriteDiagnosticsAsync(
        ClientConfiguration config,
        string staging,
        SupportPackageSourceType sourceType,
        string rawLicenseKey,
        CancellationToken ct)
    {
        var diag = Path.Combine(staging, "diagnostics");
        var version = SafeReadVersion();
        // Falls back to a fixed display name when the entry assembly has no product attribute.
        var product = TryReadProductName() ?? "BackupPlatform Client";

        var appInfo = new JsonObject
        {
            ["appName"] = product,
            ["appVersion"] = version,
            ["sourceType"] = sourceType.ToString(),
            ["builtAtUtc"] = DateTime.UtcNow.ToString("O"),
        };
        await WriteJsonAsync(Path.Combine(diag, "app-info.json"), appInfo, ct).ConfigureAwait(false);

        var machine = new JsonObject
        {
            ["machineName"] = Environment.MachineName,
            ["osVersion"] = Environment.OSVersion.ToString(),
            ["is64Bit"] = Environment.Is64BitOperatingSystem,
            ["userInteractive"] = Environment.UserInteractive,
            ["framework"] = RuntimeInformation.FrameworkDescription,
        };
        await WriteJsonAsync(Path.Combine(diag, "machine-info.json"), machine, ct).ConfigureAwait(false);

        var net = await ProbeNetworkAsync(config, ct).ConfigureAwait(false);
        await WriteJsonAsync(Path.Combine(diag, "network-test.json"), net, ct).ConfigureAwait(false);

        var licSrc = JalriDexEnvironment.ClientLicenseProfileJsonPath();
        await TryWriteSanitizedFileAsync(
            licSrc,
            Path.Combine(diag, "license-summary.json"),
            ct).ConfigureAwait(false);

        // Takes the first branding path that exists, in EnumerateBrandingJsonPaths order.
        var brandingPath = EnumerateBrandingJsonPaths().FirstOrDefault(File.Exists);
        if (brandingPath != null)
        {
            await TryWriteSanitizedFileAsync(
                brandingPath,
                Path.Combine(diag, "branding-summary.json"),
                ct).ConfigureAwait(false);
        }

        var upResolve = new RemoteAgentUpdateResolveRequest
        {
            ExecutableDirectoryForSqlClientUpdateJson = AppContext.BaseDirectory,
        };
        string? updatePathUsed = null;
        // Distinct removes duplicate candidate paths; only the first existing file is summarized,
        // and then the loop breaks.
        foreach (var p in RemoteAgentUpdateEndpointResolver.EnumerateSqlClientUpdateJsonPaths(upResolve).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(p))
            {
                continue;
            }

            updatePathUsed = p;
            // The sanitized text is parsed back into a node so it nests inside the summary as a
            // JSON object rather than an escaped string. A JSON null literal parses to null and is
            // replaced by an empty object.
            var node = SupportPackageSanitizer.SanitizeJson(await File.ReadAllTextAsync(p, ct).ConfigureAwait(false));
            var summarized = new JsonObject
            {
                ["sourcePath"] = p,
                ["sanitizedJson"] = JsonNode.Parse(node) ?? new JsonObject(),
            };
            await WriteJsonAsync(Path.Combine(diag, "update-resolver-summary.json"), summarized, ct).ConfigureAwait(false);
            break;
        }

        if (updatePathUsed == null)
        {
            await WriteJsonAsync(
                Path.Combine(diag, "update-resolver-summary.json"),
                new JsonObject { ["note"] = "SQL_Client_Update.json bulunamadı." },
                ct).ConfigureAwait(false);
        }

        var alerts = JalriDexEnvironment.ClientMirrorAlertsLogPath();
        if (File.Exists(alerts))
        {
            await TryWriteSanitizedFileAsync(alerts, Path.Combine(diag, "mirror-health-summary.json"), ct).ConfigureAwait(false);
        }
        else
        {
            await WriteJsonAsync(
                Path.Combine(diag, "mirror-health-summary.json"),
                new JsonObject { ["note"] = "mirror-alerts.json yok." },
                ct).ConfigureAwait(false);
        }

        var agentState = JalriDexEnvironment.AgentStatusJsonPath();
        if (File.Exists(agentState))
        {
            await TryWriteSanitizedFileAsync(agentState, Path.Combine(diag, "agent-status.json"), ct).ConfigureAwait(false);
        }
        else
        {
            await WriteJsonAsync(
                Path.Combine(diag, "agent-status.json"),
                new JsonObject { ["note"] = "agent-status.json yok." },
                ct).ConfigureAwait(false);
        }

        var dash = AbClientPaths.LinkedBackupAgentsStatePath();
        if (File.Exists(dash))
        {
            await TryWriteSanitizedFileAsync(dash, Path.Combine(diag, "dashboard-summary.json"), ct).ConfigureAwait(false);
        }
        else
        {
            await WriteJsonAsync(
                Path.Combine(diag, "dashboard-summary.json"),
                new JsonObject { ["note"] = "linked_backup_agents.json yok." },
                ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists candidate branding locations in priority order; iteration is lazy, so FirstOrDefault
    /// stops at the first hit.
    /// </summary>
    private static IEnumerable<string> EnumerateBrandingJsonPaths()
    {
        yield return JalriDexEnvironment.ClientBrandingJsonPath();
        yield return Path.Combine(JalriDexEnvironment.AppDataRoamingRoot(), "branding.json");
    }

    /// <summary>
    /// Resolves the central API server from the configuration and license state, then attempts a
    /// TCP connect with a three-second limit. Any exception is recorded as tcpError with
    /// tcpReachable false, so the method returns a result object instead of throwing.
    /// </summary>
    private static async Task<JsonObject> ProbeNetworkAsync(ClientConfiguration config, CancellationToken ct)
    {
        var probe = new JsonObject();
        try
        {
            var useDash = LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out var licNorm);
            // When no server resolves, placeholder values are written and no connection is
            // attempted.
            if (!ClientApiServerResolver.TryResolveCentralApiServer(config, useDash, out var srv, out _))
            {
                probe["host"] = "(unresolved)";
                probe["port"] = 0;
                probe["useTls"] = false;
                probe["tcpReachable"] = false;
                probe["tcpError"] = "Merkez sunucu adresi bulunamadı.";
                return probe;
            }

            probe["host"] = srv.Host;
            probe["port"] = srv.Port;
            probe["useTls"] = srv.UseTls;
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(srv.Host, srv.Port);
            // Whichever task finishes first wins. A connect within 3000 ms counts as reachable
            // only if the client reports Connected; if the delay wins, tcpReachable is false and
            // no tcpError is set.
            var completed = await Task.WhenAny(connectTask, Task.Delay(3000, ct)).ConfigureAwait(false);
            probe["tcpReachable"] = completed == connectTask && client.Connected;
            // A connect task that completed without a connection, for example by faulting, gets an
            // explanatory tcpError.
            if (!client.Connected && completed == connectTask)
            {
                probe["tcpError"] = "connect completed but not connected";
            }
        }
        catch (Exception ex)
        {
            probe["tcpReachable"] = false;
            probe["tcpError"] = ex.Message;
        }

        return probe;
    }

    /// <summary>
    /// Copies sanitized versions of up to four configuration files into config-sanitized. For the
    /// client config, the SQL client settings and the update JSON, only the first existing
    /// candidate from each resolver list is used. appsettings.json is taken from the application
    /// base directory.
    /// </summary>
    private static async Task WriteConfigSanitizedAsync(string staging, CancellationToken ct)
    {
        var cfgDir = Path.Combine(staging, "config-sanitized");
        var resolveReq = new RemoteAgentUpdateResolveRequest
        {
            ExecutableDirectoryForSqlClientUpdateJson = AppContext.BaseDirectory,
        };

        foreach (var p in RemoteAgentUpdateEndpointResolver.EnumerateClientConfigPaths(resolveReq).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(p))
            {
                continue;
            }

            await TryWriteSanitizedCopyAsync(p, Path.Combine(cfgDir, "client_config.sanitized.json"), ct).ConfigureAwait(false);
            break;
        }

        foreach (var p in RemoteAgentUpdateEndpointResolver.EnumerateSqlClientSettingsPaths(resolveReq).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(p))
            {
                continue;
            }

            await TryWriteSanitizedCopyAsync(p, Path.Combine(cfgDir, "SQL_Client_Settings.sanitized.json"), ct).ConfigureAwait(false);
            break;
        }

        foreach (var p in RemoteAgentUpdateEndpointResolver.EnumerateSqlClientUpdateJsonPaths(resolveReq).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(p))
            {
                continue;
            }

            await TryWriteSanitizedCopyAsync(p, Path.Combine(cfgDir, "SQL_Client_Update.sanitized.json"), ct).ConfigureAwait(false);
            break;
        }

        var appsettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(appsettings))
        {
            await TryWriteSanitizedCopyAsync(appsettings, Path.Combine(cfgDir, "appsettings.sanitized.json"), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the source, runs SupportPackageSanitizer.SanitizeJson on it, and writes the result as
    /// UTF-8. Any exception during reading, sanitizing or writing is swallowed, so the destination
    /// may be missing afterwards.
    /// </summary>
    private static async Task TryWriteSanitizedCopyAsync(string sourcePath, string destPath, CancellationToken ct)
    {
        try
        {
            var raw = await File.ReadAllTextAsync(sourcePath, ct).ConfigureAwait(false);
            var clean = SupportPackageSanitizer.SanitizeJson(raw);
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            await File.WriteAllTextAsync(destPath, clean, Encoding.UTF8, ct).ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Checking existence before delegating lets a missing source return quietly, without an
    /// exception being raised and caught.
    /// </summary>
    private static async Task TryWriteSanitizedFileAsync(string sourcePath, string destPath, CancellationToken ct)
    {
        if (!File.Exists(sourcePath))
        {
            return;
        }

        await TryWriteSanitizedCopyAsync(sourcePath, destPath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes detected-issues.json and a human-readable summary under summary/, and
    /// support-readme.txt at the staging root. The raw license key appears only through
    /// MaskLicenseKey, while the customer name and dealer id are written as given.
    /// </summary>
    private static async Task WriteSummaryFilesAsync(
        string staging,
        IReadOnlyList<DetectedIssueDto> issues,
        ClientConfiguration _config,
        SupportPackageSourceType sourceType,
        string rawLicenseKey,
        string dealerId,
        string customerName,
        CancellationToken ct)
    {
        var summaryDir = Path.Combine(staging, "summary");
        // The stream is closed at the end of the using block, before the later writes, so the file
        // is complete when zipped.
        await using (var fs = File.Create(Path.Combine(summaryDir, "detected-issues.json")))
        {
            await JsonSerializer.SerializeAsync(fs, issues, JsonWrite, ct).ConfigureAwait(false);
        }

        var human = new StringBuilder();
        human.AppendLine("BackupPlatform — destek özeti");
        human.AppendLine("Oluşturulma (UTC): " + DateTime.UtcNow.ToString("O"));
        human.AppendLine("Makine: " + Environment.MachineName);
        human.AppendLine("Kaynak: " + sourceType);
        human.AppendLine("Müşteri adı: " + customerName);
        human.AppendLine("BayiId: " + dealerId);
        human.AppendLine("Lisans (maskeli): " + SupportPackageSanitizer.MaskLicenseKey(rawLicenseKey));
        human.AppendLine();
        human.AppendLine("--- Tespit edilen sorunlar ---");
        // Writes one line per issue as [Severity] Code: UserMessage, plus an indented suggestion
        // only when SuggestedAction has text.
        foreach (var i in issues)
        {
            human.AppendLine($"[{i.Severity}] {i.Code}: {i.UserMessage}");
            if (!string.IsNullOrWhiteSpace(i.SuggestedAction))
            {
                human.AppendLine("  Öneri: " + i.SuggestedAction);
            }
        }

        if (issues.Count == 0)
        {
            human.AppendLine("(Otomatik kural eşleşmesi yok — loglar manuel incelenebilir.)");
        }

        await File.WriteAllTextAsync(
            Path.Combine(summaryDir, "human-readable-summary.txt"),
            human.ToString(),
            Encoding.UTF8,
            ct).ConfigureAwait(false);

        // Takes the first five issues in analyzer order, without re-sorting; an empty list
        // produces a single placeholder line.
        var top5 = issues.Take(5).Select(i => i.Code + ": " + i.UserMessage).ToList();
        var ready = new StringBuilder();
        ready.AppendLine("BackupPlatform destek paketi — support-readme.txt");
        ready.AppendLine("Paket oluşturulma (UTC): " + DateTime.UtcNow.ToString("O"));
        ready.AppendLine("Makine: " + Environment.MachineName);
        ready.AppendLine("Uygulama sürümü: " + SafeReadVersion());
        ready.AppendLine("Kaynak: " + sourceType);
        ready.AppendLine("Lisans (maskeli): " + SupportPackageSanitizer.MaskLicenseKey(rawLicenseKey));
        ready.AppendLine();
        ready.AppendLine("En önemli 5 sorun:");
        foreach (var t in top5)
        {
            ready.AppendLine(" - " + t);
        }

        if (top5.Count == 0)
        {
            ready.AppendLine(" - (Yok)");
        }

        ready.AppendLine();
        ready.AppendLine("Teknik destek bu dosyayı takip kodu ile eşleştirir (yükleme sonrası oluşur).");
        await File.WriteAllTextAsync(
            Path.Combine(staging, "support-readme.txt"),
            ready.ToString(),
            Encoding.UTF8,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the parent directory, then writes the node serialized with JsonWrite as UTF-8.
    /// </summary>
    private static async Task WriteJsonAsync(string path, JsonNode node, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, node.ToJsonString(JsonWrite), Encoding.UTF8, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Falls back to the entry assembly version when the version lookup throws, and to "?" when
    /// that is unavailable too.
    /// </summary>
    private static string SafeReadVersion()
    {
        try
        {
            return ClientApplicationVersion.GetForUpdateCheckAndDisplay();
        }
        catch
        {
            return Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";
        }
    }

    /// <summary>
    /// Returns null rather than throwing when there is no entry assembly, no product attribute, or
    /// reflection fails.
    /// </summary>
    private static string? TryReadProductName()
    {
        try
        {
            return Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        }
        catch
        {
            return null;
        }
    }
}
