using System.Text.Json.Serialization;
using Shared.Contracts.Enums;

namespace Shared.Contracts.Models;

/// <summary>
/// One chunk of a file in a backup.
/// </summary>
public sealed class ChunkInfo
{
    /// <summary>Chunk order index within a file.</summary>
    public int Index { get; set; }

    /// <summary>Byte offset where this chunk begins.</summary>
    public long Offset { get; set; }

    /// <summary>Byte count of this chunk.</summary>
    public int Size { get; set; }

    /// <summary>SHA-256 hash of this chunk's content.</summary>
    public required string Hash { get; set; }

    /// <summary>
    /// True after the chunk has been successfully uploaded to the server.
    /// </summary>
    public bool IsUploaded { get; set; }
}

public sealed class ServerConnection
{
    private string _name = string.Empty;
    public required string Name
    {
        get => _name;
        // Null-safe and trimmed, so names and hosts match without stray whitespace.
        set => _name = (value ?? string.Empty).Trim();
    }

    private string _host = string.Empty;
    public required string Host
    {
        get => _host;
        set => _host = (value ?? string.Empty).Trim();
    }

    public int Port { get; set; } = JalriDexEnvironment.ApiHttpsListenPort;
    public bool UseTls { get; set; } = true;
    public string TlsCertificateThumbprint { get; set; } = string.Empty;
    public string? CertificatePath { get; set; }
    public string? CertificatePassword { get; set; }

    /// <summary>
    /// Backend type for syncing: LocalDisk, FTP, Google Drive, OneDrive, Dropbox, Yandex Disk.
    /// </summary>
    public BackupDestinationType BackupDestination { get; set; }

    /// <summary>Local disk base path when BackupDestination is LocalDisk.</summary>
    public string? LocalDiskPath { get; set; }

    /// <summary>
    /// Keys are matched case-insensitively by ReadFtpConfigValue even though the dictionary itself
    /// may use default comparison.
    /// </summary>
    public Dictionary<string, string>? FtpConfig { get; set; }
    public Dictionary<string, string>? CloudConfig { get; set; }

    public List<string> SqlBackupNames { get; set; } = [];
    /// <summary>
    /// Bu sunucuyu hedef seçen yedek kümesi adları.
    /// </summary>
    public List<string> BackupSetNames { get; set; } = [];
    public List<string> OutlookBackupNames { get; set; } = [];
    public bool UseTransferCompression { get; set; } = true;
    public string TransferCompressionFormat { get; set; } = "Zip";

    /// <summary>Backup API upload tuning the Control Center copies onto each alternate endpoint it tries.</summary>
    public int CompleteAfterNetworkHealWaitSeconds { get; set; } = 600;
    public bool EnableResumableUpload { get; set; }
    public int UploadAlternatePathRetryCount { get; set; }
    public bool EnableBackupUploadResume { get; set; }
    public int BackupUploadAlternatePathRetryCount { get; set; }

    /// <summary>
    /// FTP hedefinde <see cref="FtpConfig"/> içindeki host, yerel diskte yol, diğer hedeflerde <c>Host</c> gösterilir.
    /// </summary>
    [JsonIgnore]
    public string ConnectionDisplayHost => BackupDestination == BackupDestinationType.Ftp
        ? (ReadFtpConfigValue(FtpConfig, "Host") ?? Host)
        : BackupDestination == BackupDestinationType.LocalDisk
            ? (LocalDiskPath ?? string.Empty).Trim()
            : Host;

    [JsonIgnore]
    public int ConnectionDisplayPort => BackupDestination == BackupDestinationType.Ftp
        ? int.TryParse(ReadFtpConfigValue(FtpConfig, "Port"), out var p)
            ? p
            : 21
        : Port;

    [JsonIgnore]
    public bool ConnectionDisplayUseTls => BackupDestination == BackupDestinationType.Ftp
        ? bool.TryParse(ReadFtpConfigValue(FtpConfig, "UseSsl"), out var b) && b
        : UseTls;

    /// <summary>
    /// Listelerde kısa hedef özeti (FTP sunucu/port, yerel yol, bulut vb.).
    /// </summary>
    [JsonIgnore]
    public string TargetEndpointSummary
    {
        get
        {
            if (BackupDestination == BackupDestinationType.Ftp)
            {
                // For FTP, a blank or missing Host entry falls back to the Host property.
                var ftpHost = ReadFtpConfigValue(FtpConfig, "Host") ?? Host;
                var ftpPort = int.TryParse(ReadFtpConfigValue(FtpConfig, "Port"), out var fp) ? fp : 21;
                if (!string.IsNullOrWhiteSpace(ftpHost))
                    return $"{ftpHost.Trim()}:{ftpPort}";
                // Used when both the FTP entry and Host are blank, e.g. "ftp:21".
                return $"ftp:{ftpPort}";
            }

            return BackupDestination switch
            {
                BackupDestinationType.LocalDisk when !string.IsNullOrWhiteSpace(LocalDiskPath) => LocalDiskPath.Trim(),
                BackupDestinationType.LocalDisk => "Yerel disk",
                BackupDestinationType.GoogleDrive or BackupDestinationType.OneDrive or BackupDestinationType.Dropbox or BackupDestinationType.YandexDisk when !string.IsNullOrWhiteSpace(Host) => $"{Host.Trim()}:{Port}",
                BackupDestinationType.GoogleDrive or BackupDestinationType.OneDrive or BackupDestinationType.Dropbox or BackupDestinationType.YandexDisk => "Cloud",
                _ => $"{Host.Trim()}:{Port}",
            };
        }
    }

    private static string? ReadFtpConfigValue(Dictionary<string, string>? ftp, string canonicalKey)
    {
        if (ftp == null || ftp.Count == 0) return null;
        // Linear scan because key casing in stored configuration may vary; the first
        // case-insensitive match wins.
        foreach (var kv in ftp)
        {
            if (!string.Equals(kv.Key, canonicalKey, StringComparison.OrdinalIgnoreCase)) continue;
            var fp = kv.Value?.Trim();
            // A matching key with a blank value yields null, so callers fall back as if the key
            // were absent.
            return string.IsNullOrEmpty(fp) ? null : fp;
        }
        return null;
    }
}
