using System.Text.Json.Serialization;
using Shared.Contracts.Enums;

namespace Shared.Contracts.Models;

public sealed class ClientConfiguration
{
    /// <summary>
    /// A new random id is generated on each construction, so a configuration deserialized without
    /// this field gets a fresh id rather than an empty one.
    /// </summary>
    public string ClientId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>Dosya işlem DB’ye nakledilirken kullanılan istemci seri numarası.</summary>
    public int ClientSerialNumber { get; set; }

    /// <summary>
    /// Defaults to the machine name at construction time, so configurations created on different
    /// hosts get different names.
    /// </summary>
    public string ClientName { get; set; } = Environment.MachineName;
    public List<ServerConnection> Servers { get; set; } = [];
    public List<FolderSyncJobConfig> FolderSyncJobs { get; set; } = [];
    public List<BackupSetConfig> BackupSets { get; set; } = [];

    // Enterprise: SQL backups are configured as named targets and selected by Tasks/Servers.
    public List<SqlBackupConfig> SqlBackups { get; set; } = [];
    public List<ApiEndpointServer> ApiEndpointServers { get; set; } = [];
    /// <summary>
    /// A single optional Outlook backup is kept alongside the list below; both can be populated at
    /// once, and nothing here reconciles them.
    /// </summary>
    public OutlookBackupConfig? OutlookBackup { get; set; }
    public List<OutlookBackupConfig> OutlookBackups { get; set; } = [];
    /// <summary>
    /// With the default of 1024 KB, a 10 MB file splits into 10 chunks.
    /// </summary>
    public int ChunkSizeKb { get; set; } = 1024;
    public int MaxParallelUploads { get; set; } = 4;
    public int RetryCount { get; set; } = 3;
    public int RetryDelaySeconds { get; set; } = 5;
    /// <summary>
    /// Zero is the default; the model applies no limit of its own, so any meaning of zero rests
    /// with the code that reads it.
    /// </summary>
    public int BandwidthLimitKbps { get; set; }
    public int BackupApiAuthorizeTimeoutSeconds { get; set; }
    public int BackupApiChunkTimeoutSeconds { get; set; }
    public int BackupApiCompleteTimeoutSeconds { get; set; }
    public bool UseAsyncBackup { get; set; }
    public string BackupPerformanceProfile { get; set; } = "Balanced";
    public string SchedulerTriggerMode { get; set; } = "TaskScheduler";
    /// <summary>
    /// Each destination kind has its own enable flag and day count; all default to on and 60 days,
    /// so changing one leaves the others untouched.
    /// </summary>
    public bool AutoDeleteBackupsEnabled { get; set; } = true;
    public int AutoDeleteBackupsAfterDays { get; set; } = 60;
    public bool AutoDeleteLocalBackupsEnabled { get; set; } = true;
    public int AutoDeleteLocalBackupsAfterDays { get; set; } = 60;
    public bool AutoDeleteServiceBackupsEnabled { get; set; } = true;
    public int AutoDeleteServiceBackupsAfterDays { get; set; } = 60;
    public bool AutoDeleteFtpBackupsEnabled { get; set; } = true;
    public int AutoDeleteFtpBackupsAfterDays { get; set; } = 60;
    public string LogLevel { get; set; } = "Information";
    public bool SendTicketToAllApiServers { get; set; } = true;
    public bool UiLanguageInitialized { get; set; }
    public string UiTheme { get; set; } = "Dark";
    public string UiFontFamily { get; set; } = "Segoe UI";
    /// <summary>Geçerli UI dil kimliği (örn. tr, en, en-US); kullanıcı seçimi kalır.</summary>
    public string UiLanguage { get; set; } = "en";

    /// <summary>Güncelleme sunucusundaki <c>ui-language-packs</c> için son eşitlenen sürüm etiketi.</summary>
    public string LastUiLanguagePackSyncVersion { get; set; } = "";

    public SmtpSettings? SmtpSettings { get; set; }
    public ClientLocalizationSettings Localization { get; set; } = new();
    /// <summary>İstemci ↔ koordinatör mesaj güvenliği ayarları.</summary>
    public ClientCoordinatorSecuritySettings CoordinatorSecurity { get; set; } = new();
    public ClientMirrorAlertConfiguration MirrorAlerts { get; set; } = new ClientMirrorAlertConfiguration();
    public SqlRestoreSettings SqlRestore { get; set; } = new SqlRestoreSettings();

    /// <summary>
    /// Null when no offline activation key has been supplied.
    /// </summary>
    public string? OfflineActivationPublicKeyPem { get; set; }


    /// <summary>false (varsayılan): ACL/mirası atlanır. true: DACL geri yüklü, erişim sorun olabilir.</summary>
    public bool SqlRestoreAllowExtendedAcl { get; set; }
}

public sealed class FolderSyncJobConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    private string _name = "Eşitleme";
    private string _backupSetSourceName = string.Empty;
    private string _targetServerName = string.Empty;

    public string Name
    {
        get => _name;
        // Null, empty or whitespace names fall back to the default name, so Name is never blank;
        // other values are trimmed.
        set => _name = string.IsNullOrWhiteSpace(value) ? "Eşitleme" : value.Trim();
    }

    public bool IsEnabled { get; set; } = true;

    /// <summary>Kaynak yolları alınacak yedek kümesinin adı.</summary>
    public string BackupSetSourceName
    {
        get => _backupSetSourceName;
        // Null becomes empty and surrounding whitespace is removed, so lookups by set name compare
        // trimmed text.
        set => _backupSetSourceName = (value ?? string.Empty).Trim();
    }

    /// <summary>Koordinatör üzerinde tanımlı hedef sunucu adı.</summary>
    public string TargetServerName
    {
        get => _targetServerName;
        set => _targetServerName = (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// true: kaynakta silinen dosyalar hedefte de silinir.
    /// false: kaynakta olmayan hedef dosyalar kalır.
    /// </summary>
    public bool DeleteOnTargetWhenDeletedOnSource { get; set; }

    public bool AutoScheduleEnabled { get; set; }
    /// <summary>
    /// Minutes and hours are separate fields; the defaults give a 20-minute interval with zero
    /// hours.
    /// </summary>
    public int AutoScheduleIntervalMinutes { get; set; } = 20;
    public int AutoScheduleIntervalHours { get; set; } = 0;
    public bool DirectSyncMode { get; set; } = true;
    public bool IncludeSubfolders { get; set; } = true;

    /// <summary>Son başarılı eşitlemenin zamanı (UTC).</summary>
    public DateTime? LastSuccessfulSyncUtc { get; set; }

    public bool EnableModifiedAfterFilter { get; set; }
    public DateTime? ModifiedAfterLocal { get; set; }
    /// <summary>
    /// Both a local and a UTC cutoff are stored; nothing in this model keeps them in step.
    /// </summary>
    public DateTime? ModifiedAfterUtc { get; set; }

    /// <summary>Dosya ad desenleri eşleşirse süzdürür. Boşsa tümü.</summary>
    public bool EnableFileNameFilter { get; set; }
    public string? FileNamePatterns { get; set; }
}

public sealed class ClientCoordinatorSecuritySettings
{
    /// <summary>true: koordinatör mesajlarının imzalı olması zorunludur.</summary>
    public bool RequireSignedCoordinatorMessages { get; set; }

    /// <summary>İstemci ile koordinatör saatleri arasında izin verilen en büyük fark (saniye). Varsayılan 300 sn.</summary>
    public int CoordinatorMessageMaxSkewSeconds { get; set; } = 300;
}

public sealed class ClientLocalizationSettings
{
    /// <summary>Önbelleğin geçerli sayılması için gereken en az çeviri anahtarı sayısı.</summary>
    public int MinimumTranslationKeysForValidCache { get; set; } = 20;
}

public sealed class ApiEndpointServer
{
    public string Name { get; set; } = "Primary API";
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = JalriDexEnvironment.ApiHttpsListenPort;
    public bool UseTls { get; set; } = true;
    public string TlsCertificateThumbprint { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
}

public sealed class OutlookBackupConfig
{
    private string _name = "Outlook Yedekleme 1";

    /// <summary>
    /// Same fallback rule as the sync job name: blank input restores the default name.
    /// </summary>
    public string Name { get => _name; set => _name = string.IsNullOrWhiteSpace(value) ? "Outlook Yedekleme 1" : value.Trim(); }
    public bool IsEnabled { get; set; } = true;
    public bool CloseOutlookBeforeBackup { get; set; } = true;
    public bool ReopenOutlookAfterBackup { get; set; }
    public bool ForceCloseIfNeeded { get; set; } = true;
    public bool IncludePstFiles { get; set; } = true;
    public bool IncludeOstFiles { get; set; } = true;
    public bool AutoDetectPaths { get; set; } = true;
    public List<string> CustomPaths { get; set; } = [];
    public string LastBackupTarget { get; set; } = string.Empty;

    /// <summary>
    /// Stored as text, not a DateTime, so the format is whatever the writer chose; empty means no
    /// backup recorded.
    /// </summary>
    public string LastBackupAt { get; set; } = string.Empty;


}

public sealed class SqlRestoreSettings
{
    /// <summary>
    /// İstemci yedekleri yerel diskte ararken bulunamazsa (başka PC ile paylaşılmış veya aynı makinede başka bir disk) denenir.
    /// Örn. \\Sunucu\Paylasim\Yedekler veya D:\YedekDepolari.
    /// </summary>
    public string FallbackNetworkPath { get; set; } = string.Empty;
}
