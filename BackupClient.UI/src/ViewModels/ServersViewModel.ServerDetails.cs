/*
 * Fills and resets the server editor's bindable fields from a ServerConnection, saves the whole
 * client configuration, and prepares Outlook data files for backup. LoadServerDetails copies a
 * saved entry into the fields, FTP and cloud settings included, while PrepareNewServerEntry sets
 * defaults for a new entry. The Outlook helpers find .pst/.ost files, close Outlook before a
 * backup and start it again afterwards. The SQL Mirror helpers build masked diagnostic strings and
 * check whether a direct-mode mirror has a UNC staging folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using BackupClient.SqlBackup;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Logging;
using System.Windows;
using System.Windows.Input;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel
{
    public void LoadServerDetails(ServerConnection server)
    {
        if (server is null) return;
        // Keeps the name as it was loaded, apart from the editable ServerName;
        // PrepareNewServerEntry sets it to null for a new entry.
        _editingServerOriginalName = server.Name;

        ServerName = server.Name;
        Host = server.Host;
        // Only Server destinations get the API port normalisation. A stored port of 0 or less
        // falls back to ApiHttpsListenPort before it is normalised against UseTls. Other
        // destinations keep the raw stored port.
        Port = server.BackupDestination == BackupDestinationType.Server
            ? JalriDexEnvironment.NormalizeBackupApiListenPort(server.Port > 0 ? server.Port : JalriDexEnvironment.ApiHttpsListenPort, server.UseTls)
            : server.Port;
        UseTls = server.UseTls;
        CertificatePath = server.CertificatePath ?? string.Empty;
        BackupDestination = server.BackupDestination;
        UseTransferCompression = server.UseTransferCompression;
        TransferCompressionFormat = NormalizeCompressionFormat(server.TransferCompressionFormat);
        LocalDiskPath = server.LocalDiskPath ?? string.Empty;

        if (server.FtpConfig is not null)
        {
            // Host, Port, Username, Password and RemotePath come from the normalised copy, while
            // UseSsl, TransferMethod and the flat-upload flag are read from the raw FtpConfig.
            var ftp = FtpConnectionHelper.NormalizeFtpConnectionDictionary(server.FtpConfig);
            FtpHost = ftp.GetValueOrDefault("Host", string.Empty);
            // A missing or non-numeric port, such as "abc", gives 21.
            FtpPort = int.TryParse(ftp.GetValueOrDefault("Port", "21"), out var fp) ? fp : 21;
            FtpUsername = ftp.GetValueOrDefault("Username", string.Empty);
            FtpPassword = ftp.GetValueOrDefault("Password", string.Empty);
            // A blank or whitespace-only remote path becomes "/", so the field never shows an
            // empty root.
            FtpRemotePath = string.IsNullOrWhiteSpace(ftp.GetValueOrDefault("RemotePath", "/"))
                ? "/"
                : ftp.GetValueOrDefault("RemotePath", "/");
            // bool.TryParse ignores case, so "True" and "true" turn SSL on; any value it cannot
            // parse, such as "yes", leaves it off.
            FtpUseSsl = bool.TryParse(server.FtpConfig.GetValueOrDefault("UseSsl", "false"), out var ssl) && ssl;
            FtpTransferMethod = FtpConnectionHelper.NormalizeFtpMethod(server.FtpConfig.GetValueOrDefault("TransferMethod", "Modern"));
            FtpUploadFlatToRemoteRoot = ReadFtpUploadFlatToRemoteRoot(server.FtpConfig);
        }
        else
        {
            FtpHost = string.Empty;
            FtpPort = 21;
            FtpUsername = string.Empty;
            FtpPassword = string.Empty;
            FtpRemotePath = "/";
            FtpUseSsl = false;
            FtpTransferMethod = "Modern";
            FtpUploadFlatToRemoteRoot = true;
        }
            
        if (server.CloudConfig is not null)
        {
            // The provider string must match exactly, case included. The SqlMirror branch is
            // reached only when no cloud provider matches, and it is chosen by the "Type" key, not
            // by "Provider".
            var provider = server.CloudConfig.GetValueOrDefault("Provider", string.Empty);
            if (provider == "GoogleDrive")
            {
                GoogleDriveFolder = server.CloudConfig.GetValueOrDefault("Folder", "Backup");
                GoogleDriveAccessToken = server.CloudConfig.GetValueOrDefault("AccessToken", string.Empty);
                GoogleDriveRefreshToken = server.CloudConfig.GetValueOrDefault("RefreshToken", string.Empty);
                GoogleDriveClientId = server.CloudConfig.GetValueOrDefault("ClientId", string.Empty);
                GoogleDriveClientSecret = server.CloudConfig.GetValueOrDefault("ClientSecret", string.Empty);
                GoogleDriveFolderId = server.CloudConfig.GetValueOrDefault("FolderId", string.Empty);
            }
            else if (provider == "OneDrive")
            {
                OneDriveFolder = server.CloudConfig.GetValueOrDefault("Folder", "Backup");
                OneDriveAccessToken = server.CloudConfig.GetValueOrDefault("AccessToken", string.Empty);
                OneDriveRefreshToken = server.CloudConfig.GetValueOrDefault("RefreshToken", string.Empty);
                OneDriveClientId = server.CloudConfig.GetValueOrDefault("ClientId", string.Empty);
                OneDriveClientSecret = server.CloudConfig.GetValueOrDefault("ClientSecret", string.Empty);
                OneDriveTenant = server.CloudConfig.GetValueOrDefault("Tenant", "common");
            }
            else if (provider == "Dropbox")
            {
                DropboxFolder = server.CloudConfig.GetValueOrDefault("Folder", "Backup");
                DropboxAccessToken = server.CloudConfig.GetValueOrDefault("AccessToken", string.Empty);
                DropboxRefreshToken = server.CloudConfig.GetValueOrDefault("RefreshToken", string.Empty);
                DropboxAppKey = server.CloudConfig.GetValueOrDefault("AppKey", string.Empty);
                DropboxAppSecret = server.CloudConfig.GetValueOrDefault("AppSecret", string.Empty);
            }
            else if (provider == "YandexDisk")
            {
                YandexDiskFolder = server.CloudConfig.GetValueOrDefault("Folder", "Backup");
                YandexDiskAccessToken = server.CloudConfig.GetValueOrDefault("AccessToken", string.Empty);
                YandexDiskRefreshToken = server.CloudConfig.GetValueOrDefault("RefreshToken", string.Empty);
                YandexDiskClientId = server.CloudConfig.GetValueOrDefault("ClientId", string.Empty);
                YandexDiskClientSecret = server.CloudConfig.GetValueOrDefault("ClientSecret", string.Empty);
            }
            else if (server.CloudConfig.GetValueOrDefault("Type", string.Empty) == "SqlMirror")
            {
                SqlMirrorServer = server.CloudConfig.GetValueOrDefault("Server", string.Empty);
                // 1433 is the default SQL Server port, used when the key is missing or not a
                // number.
                SqlMirrorPort = int.TryParse(server.CloudConfig.GetValueOrDefault("Port", "1433"), out var mp) ? mp : 1433;
                SqlMirrorUseSqlAuth = bool.TryParse(server.CloudConfig.GetValueOrDefault("UseSqlAuth", "false"), out var mua) && mua;
                SqlMirrorUsername = server.CloudConfig.GetValueOrDefault("Username", string.Empty);
                SqlMirrorPassword = server.CloudConfig.GetValueOrDefault("Password", string.Empty);
                SqlMirrorStagingUnc = server.CloudConfig.GetValueOrDefault("MirrorStagingUnc", string.Empty);
                SqlMirrorViaAgent = bool.TryParse(server.CloudConfig.GetValueOrDefault("MirrorViaAgent", "false"), out var mva) && mva;
                // An unparseable agent port falls back to RemoteAgentTcpPort, and the result
                // always goes through NormalizeRemoteAgentListenPort.
                SqlMirrorAgentPort = Shared.Contracts.JalriDexEnvironment.NormalizeRemoteAgentListenPort(
                    int.TryParse(server.CloudConfig.GetValueOrDefault("MirrorAgentPort", "26162"), out var map) ? map : JalriDexEnvironment.RemoteAgentTcpPort);
                SqlMirrorAgentAuth = server.CloudConfig.GetValueOrDefault("MirrorAgentAuth", string.Empty);
                SqlMirrorAgentTlsThumbprint = server.CloudConfig.GetValueOrDefault("MirrorAgentTlsThumbprint", string.Empty);
                SqlMirrorTargetSqlServer = server.CloudConfig.GetValueOrDefault("MirrorTargetSqlServer", "localhost");
                MirrorFreshnessSchema = server.CloudConfig.GetValueOrDefault("MirrorFreshnessSchema", "dbo");
                MirrorFreshnessTable = server.CloudConfig.GetValueOrDefault("MirrorFreshnessTable", string.Empty);
                MirrorFreshnessColumn = server.CloudConfig.GetValueOrDefault("MirrorFreshnessColumn", string.Empty);
            }
        }
        else
        {
            // With no CloudConfig, every provider's fields and the SQL Mirror fields go back to
            // the same defaults that PrepareNewServerEntry uses.
            GoogleDriveFolder = "Backup";
            GoogleDriveAccessToken = string.Empty;
            GoogleDriveRefreshToken = string.Empty;
            GoogleDriveClientId = string.Empty;
            GoogleDriveClientSecret = string.Empty;
            GoogleDriveFolderId = string.Empty;
            OneDriveFolder = "Backup";
            OneDriveAccessToken = string.Empty;
            OneDriveRefreshToken = string.Empty;
            OneDriveClientId = string.Empty;
            OneDriveClientSecret = string.Empty;
            OneDriveTenant = "common";
            DropboxFolder = "Backup";
            DropboxAccessToken = string.Empty;
            DropboxRefreshToken = string.Empty;
            DropboxAppKey = string.Empty;
            DropboxAppSecret = string.Empty;
            YandexDiskFolder = "Backup";
            YandexDiskAccessToken = string.Empty;
            YandexDiskRefreshToken = string.Empty;
            YandexDiskClientId = string.Empty;
            YandexDiskClientSecret = string.Empty;
            SqlMirrorServer = string.Empty;
            SqlMirrorPort = 1433;
            SqlMirrorUseSqlAuth = false;
            SqlMirrorUsername = string.Empty;
            SqlMirrorPassword = string.Empty;
            SqlMirrorStagingUnc = string.Empty;
            SqlMirrorViaAgent = false;
            SqlMirrorAgentPort = JalriDexEnvironment.RemoteAgentTcpPort;
            SqlMirrorAgentAuth = string.Empty;
            SqlMirrorAgentTlsThumbprint = string.Empty;
            SqlMirrorTargetSqlServer = "localhost";
            MirrorFreshnessSchema = "dbo";
            MirrorFreshnessTable = string.Empty;
            MirrorFreshnessColumn = string.Empty;
        }

        // Each selection list is cleared first and then refilled, so it mirrors the loaded server
        // exactly. A null list on the server leaves the selection empty.
        SelectedSqlBackupNames.Clear();
        foreach (var sqlName in server.SqlBackupNames ?? [])
            SelectedSqlBackupNames.Add(sqlName);

        SelectedBackupSetNames.Clear();
        foreach (var backupSetName in server.BackupSetNames ?? [])
            SelectedBackupSetNames.Add(backupSetName);

        SelectedOutlookBackupNames.Clear();
        foreach (var outlookName in server.OutlookBackupNames ?? [])
            SelectedOutlookBackupNames.Add(outlookName);
    }

    /// <summary>
    /// Sets the editor up for a new Server-destination entry with TLS on, Zip transfer compression
    /// and the API HTTPS port. The local disk path is filled in ahead of time from an existing
    /// local-disk entry.
    /// </summary>
    public void PrepareNewServerEntry()
    {
        _editingServerOriginalName = null;
        ServerName = string.Empty;
        Host = string.Empty;
        Port = JalriDexEnvironment.ApiHttpsListenPort;
        UseTls = true;
        CertificatePath = string.Empty;
        BackupDestination = BackupDestinationType.Server;
        UseTransferCompression = true;
        TransferCompressionFormat = "Zip";
        LocalDiskPath = ResolvePreferredLocalDiskPath();
        FtpHost = string.Empty;
        FtpPort = 21;
        FtpUsername = string.Empty;
        FtpPassword = string.Empty;
        FtpRemotePath = "/";
        FtpUseSsl = false;
        FtpTransferMethod = "Modern";
        FtpUploadFlatToRemoteRoot = true;
        GoogleDriveFolder = "Backup";
        GoogleDriveAccessToken = string.Empty;
        GoogleDriveRefreshToken = string.Empty;
        GoogleDriveClientId = string.Empty;
        GoogleDriveClientSecret = string.Empty;
        GoogleDriveFolderId = string.Empty;
        OneDriveFolder = "Backup";
        OneDriveAccessToken = string.Empty;
        OneDriveRefreshToken = string.Empty;
        OneDriveClientId = string.Empty;
        OneDriveClientSecret = string.Empty;
        OneDriveTenant = "common";
        DropboxFolder = "Backup";
        DropboxAccessToken = string.Empty;
        DropboxRefreshToken = string.Empty;
        DropboxAppKey = string.Empty;
        DropboxAppSecret = string.Empty;
        YandexDiskFolder = "Backup";
        YandexDiskAccessToken = string.Empty;
        YandexDiskRefreshToken = string.Empty;
        YandexDiskClientId = string.Empty;
        YandexDiskClientSecret = string.Empty;
        SqlMirrorServer = string.Empty;
        SqlMirrorPort = 1433;
        SqlMirrorUseSqlAuth = false;
        SqlMirrorUsername = string.Empty;
        SqlMirrorPassword = string.Empty;
        SqlMirrorStagingUnc = string.Empty;
        SqlMirrorViaAgent = false;
        SqlMirrorAgentPort = JalriDexEnvironment.RemoteAgentTcpPort;
        SqlMirrorAgentAuth = string.Empty;
        SqlMirrorAgentTlsThumbprint = string.Empty;
        SqlMirrorTargetSqlServer = "localhost";
        MirrorFreshnessSchema = "dbo";
        MirrorFreshnessTable = string.Empty;
        MirrorFreshnessColumn = string.Empty;

        SelectedSqlBackupNames.Clear();
        SelectedBackupSetNames.Clear();
        SelectedOutlookBackupNames.Clear();
    }

    private string ResolvePreferredLocalDiskPath()
    {
        // Takes the trimmed path of the last LocalDisk server in list order that has a non-blank
        // path. For example, entries with "D:\A", then "   ", then "E:\B " give "E:\B". With no
        // such server the result is empty.
        var lastLocalDisk = _config.Servers
            .Where(s => s.BackupDestination == BackupDestinationType.LocalDisk
                        && !string.IsNullOrWhiteSpace(s.LocalDiskPath))
            .Select(s => s.LocalDiskPath!.Trim())
            .LastOrDefault();
        if (!string.IsNullOrWhiteSpace(lastLocalDisk))
            return lastLocalDisk;
        return string.Empty;
    }

    /// <summary>
    /// Splits on the platform's invalid file-name characters and joins the pieces with "_". Empty
    /// pieces are dropped, so on Windows "a//b:c" becomes "a_b_c" rather than "a__b_c". Null or
    /// whitespace input gives an empty string.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        var segments = value.Split(invalid, StringSplitOptions.RemoveEmptyEntries);
        return string.Join("_", segments).Trim();
    }

    private static List<string> ResolveOutlookSourceFiles(OutlookBackupConfig cfg)
    {
        var result = new List<string>();
        if (cfg is null) return result;

        // Extensions are compared without regard to case, so ".PST" also matches. If neither file
        // type is enabled, no folder is scanned.
        var extSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (cfg.IncludePstFiles) extSet.Add(".pst");
        if (cfg.IncludeOstFiles) extSet.Add(".ost");
        if (extSet.Count == 0) return result;

        if (cfg.AutoDetectPaths)
        {
            // Distinct removes duplicates in case two special folders resolve to the same path.
            var paths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Outlook Files"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Outlook"),
            }.Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var p in paths)
                AddOutlookFilesFromPath(result, p, extSet);
        }

        // Custom paths are scanned even when auto-detect is off, and each may point to a single
        // file or to a folder.
        foreach (var customPath in cfg.CustomPaths ?? [])
            AddOutlookFilesFromPath(result, customPath, extSet);

        // Removes duplicates that show up when an auto-detected folder and a custom path overlap,
        // keeping the first occurrence of each path.
        return [.. result.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Returns true whenever an OUTLOOK process was running at the start, even if closing it
    /// failed. It returns false, without logging anything, when no such process exists.
    /// </summary>
    private static async Task<bool> TryCloseOutlookForBackupAsync(
        bool forceClose,
        Action<string>? logAction,
        CancellationToken ct)
    {
        var running = Process.GetProcessesByName("OUTLOOK");
        if (running.Length == 0)
            return false;

        logAction?.Invoke(LocalizedMessageBox.L("Outlook çalışıyor, yedekleme öncesi kapatılıyor..."));

        foreach (var process in running)
        {
            // Checked before each process, so a cancellation throws out of the method instead of
            // being logged.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (process.HasExited) continue;
                // Asks Outlook to close normally first, then waits 1.5 seconds. The process is
                // killed, together with its child processes, only when forceClose is set and it is
                // still running.
                process.CloseMainWindow();
                await Task.Delay(1500, ct);
                if (!process.HasExited && forceClose)
                {
                    process.Kill(entireProcessTree: true);
                    logAction?.Invoke(LocalizedMessageBox.L("  ⚠ Outlook zorla kapatıldı."));
                }
            }
            catch (Exception ex)
            {
                logAction?.Invoke(string.Format(LocalizedMessageBox.L("  ⚠ Outlook kapatma denemesi başarısız: {0}"), ex.Message));
            }
        }

        // Takes a fresh process list so the message reflects what is still running now, not the
        // array captured at the start.
        if (Process.GetProcessesByName("OUTLOOK").Any(static p => !p.HasExited))
            logAction?.Invoke(LocalizedMessageBox.L("  ⚠ Outlook tamamen kapanmadı; bazı PST/OST dosyaları kilitli kalabilir."));
        else
            logAction?.Invoke(LocalizedMessageBox.L("Outlook başarıyla kapatıldı."));

        return true;
    }

    /// <summary>
    /// Errors are logged and never thrown, so a failed restart does not affect the outcome of the
    /// backup.
    /// </summary>
    private static void TryReopenOutlook(Action<string>? logAction)
    {
        try
        {
            Process.Start("outlook.exe");
            logAction?.Invoke(LocalizedMessageBox.L("Outlook tekrar açıldı."));
        }
        catch (Exception ex)
        {
            logAction?.Invoke(string.Format(LocalizedMessageBox.L("  ⚠ Outlook tekrar açılamadı: {0}"), ex.Message));
        }
    }

    /// <summary>
    /// A path that is a file is added only if its extension matches. A path that is a folder is
    /// searched recursively. Any other path is ignored.
    /// </summary>
    private static void AddOutlookFilesFromPath(List<string> collector, string path, HashSet<string> extensions)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (File.Exists(path))
            {
                if (extensions.Contains(Path.GetExtension(path)))
                    collector.Add(path);
                return;
            }
            if (!Directory.Exists(path)) return;

            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                if (extensions.Contains(Path.GetExtension(file)))
                    collector.Add(file);
            }
        }
        catch
        {
            // Ignore inaccessible paths
        }
    }

    /// <summary>
    /// Returns true once the main file is written, even if the ProgramData mirror fails, and false
    /// only when the write or serialisation throws.
    /// </summary>
    private bool SaveConfiguration()
    {
        try
        {
            var dir = Path.GetDirectoryName(ConfigPath)!;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigPath, json);
            // The discard means the snapshot push is not awaited here, so its result or failure
            // does not change the return value. It runs only after the file write has succeeded.
            _ = ClientSettingsSnapshotService.PushSnapshotAsync(_config, CancellationToken.None);

            if (!BackupClient.Core.Configuration.ClientPathsLayout.TryMirrorClientConfigJson(json))
                _logger?.Warning(
                    "Sunucu ayarları kaydedildi ancak ProgramData client_config yansısı yazılamadı; zamanlanmış görev (SYSTEM) güncel listeyi göremeyebilir.");

            return true;
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Ayar dosyası kaydedilemedi: {Message}", ex.Message);
            // The message box is shown only on the UI thread. A call from a background thread logs
            // the error and returns false without opening a dialog.
            if (Application.Current?.Dispatcher.CheckAccess() == true)
                LocalizedMessageBox.ShowRaw("Ayar dosyası kaydedilemedi: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }
    }

    /// <summary>
    /// Trace odaklı teşhis satırı.
    /// Şifre / token benzeri anahtarlar maskelenir; çok uzun değerler kırpılır.
    /// </summary>
    private static string BuildSqlMirrorDiagnosticRunSummary(ServerConnection server, bool forceSqlFull, Guid? schedulerTaskId)
    {
        // The initial capacity only sizes the buffer ahead of time and does not limit the output.
        // Without CloudConfig the line ends with " cloud=(yok)".
        var sb = new StringBuilder(640);
        sb.Append("server=").Append(server.Name ?? string.Empty);
        sb.Append(" hostMain=").Append(server.Host ?? string.Empty);
        sb.Append(" dest=").Append(server.BackupDestination);
        sb.Append(" forceSqlFull=").Append(forceSqlFull);
        sb.Append(" schedTaskId=").Append(schedulerTaskId?.ToString("D") ?? "(null)");

        var cloudCfg = server.CloudConfig;
        if (cloudCfg == null || cloudCfg.Count == 0)
        {
            sb.Append(" cloud=(yok)");
            return sb.ToString();
        }

        sb.Append(" cloud{");
        // Keys are sorted case-insensitively so that lines from different runs can be compared.
        // For example, MirrorAgentAuth and Password print as "(redacted)", and a 200-character
        // MirrorStagingUnc prints as its first 180 characters followed by "…".
        foreach (var kv in cloudCfg.OrderBy(static x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            var k = kv.Key ?? string.Empty;
            var v = kv.Value ?? string.Empty;
            if (k.Contains("assword", StringComparison.OrdinalIgnoreCase)
                || k.Contains("AgentAuth", StringComparison.OrdinalIgnoreCase)
                || k.Contains("Token", StringComparison.OrdinalIgnoreCase)
                || k.Contains("Secret", StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, "Auth", StringComparison.OrdinalIgnoreCase))
                v = "(redacted)";
            else if (v.Length > 180)
                v = v[..180] + "…";
            sb.Append(' ').Append(k).Append('=').Append(v);
        }

        sb.Append(" }");
        return sb.ToString();
    }

    private static string FormatSqlMirrorRestorePlanForDiag(SqlMirrorRestorePlan plan)
    {
        var target = plan.Target;
        // Logs only the length of the agent credential, never its value. The SQL password is not
        // written out, while the SQL username is.
        var tokenLen = string.IsNullOrEmpty(plan.AgentAuth) ? 0 : plan.AgentAuth.Length;
        return $"viaAgent={plan.RestoreViaAgent} agentHost={plan.AgentHost} agentPort={plan.AgentPort} agentAuthLen={tokenLen} " +
               $"sqlTarget={target.Server}:{target.Port} useSqlAuth={target.UseSqlAuth} sqlUser={target.Username} " +
               $"stagingUnc={(string.IsNullOrEmpty(target.StagingUncPath) ? "(null)" : target.StagingUncPath)}";
    }

    /// <summary>
    /// Doğrudan SQL Mirror modunda (MirrorViaAgent=false) hedef SQL sunucusu bu PC'den yerel dosya yoluna
    /// erişemez; .bak dosyası UNC paylaşımına kopyalanmalı. UNC staging zorunludur. Agent modunda
    /// (MirrorViaAgent=true) UNC staging opsiyoneldir.
    /// </summary>
    private static string? GetSqlMirrorStagingUncValidationError(string? stagingUnc, bool requireUncStaging)
    {
        if (!requireUncStaging)
            return null;

        // The value is trimmed before it is checked, so a value of only spaces counts as missing.
        // Whether a trimmed value has UNC form is decided by
        // SqlBackupService.IsWellFormedMirrorStagingUnc.
        var u = (stagingUnc ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(u))
            return "Doğrudan SQL Mirror için «Ortak yedek klasörü (UNC)» zorunludur. Hedef SQL sunucusu bu bilgisayardaki yerel dosya yoluna erişemez; .bak bu paylaşıma kopyalanır ve restore oradan yapılır.\n\nRemote Agent kullanıyorsanız bu alan gerekmez — «Servis üzerinden haberleş» seçeneğini işaretleyin.\n\nÖrnek (doğrudan mod): \\\\SUNUCU\\BackupMirror";

        if (!SqlBackupService.IsWellFormedMirrorStagingUnc(u))
            return "Ortak yedek klasörü UNC biçiminde olmalıdır (ör. \\\\SUNUCU\\Paylaşım\\Klasör). Sürücü harfi veya yerel disk yolu yeterli değildir.";

        return null;
    }

    /// <summary>
    /// Kayıtlı sunucu yapılandırması için UNC staging doğrulaması.
    /// </summary>
    private static string? GetSqlMirrorStagingUncValidationErrorForServer(ServerConnection server)
    {
        // Destinations other than SqlMirror always pass.
        if (server.BackupDestination != BackupDestinationType.SqlMirror)
            return null;

        // Agent modu: UNC staging gerekmez.
        var mirrorViaAgent = bool.TryParse(
            server.CloudConfig?.GetValueOrDefault("MirrorViaAgent", "false"), out var v) && v;
        if (mirrorViaAgent)
            return null;

        // With no CloudConfig the agent flag is false and the staging value is null, so the check
        // returns the "required" message. Likewise, MirrorViaAgent="false" with a blank
        // MirrorStagingUnc fails.
        var stagingUnc = server.CloudConfig?.GetValueOrDefault("MirrorStagingUnc", string.Empty);
        return GetSqlMirrorStagingUncValidationError(stagingUnc, requireUncStaging: true);
    }
}
