using Shared.Contracts.DTOs;
using System.Text.Json.Serialization;

namespace Shared.Contracts.Enums;

public enum ScheduleFrequency
{
    Daily,
    Weekly,
    Monthly
}

public enum BackupType
{
    Full,
    Incremental,
    SqlDatabase
}

public enum BackupDestinationType
{
    Server,
    Ftp,
    GoogleDrive,
    OneDrive,
    LocalDisk,
    SqlMirror,
    Dropbox,
    YandexDisk,

    /// <summary>Reserved <see cref="DestinationProviderRegistry"/> code for Nexus upload.</summary>
    NexusStorage
}

/// <summary>Server-side target for post-upload replication (external connector copy of completed backup).</summary>
public enum ReplicationTarget
{
    /// <summary>
    /// Numbers are given explicitly because they are persisted; new targets must not reuse a value.
    /// </summary>
    None = 0,
    GoogleDrive = 1,
    OneDrive = 2,
    Ftp = 3,
    Sftp = 4,
    Dropbox = 5,
    YandexDisk = 6
}

public enum ChangeDetectionMethod
{
    SizeAndTimestamp,
    Hash,
    SizeTimestampAndHash
}

public enum BackupJobStatus
{
    Pending,
    Authorizing,
    InProgress,
    Uploading,
    Completed,
    Failed,
    Cancelled,
    PartiallyCompleted
}

public enum RestoreJobStatus
{
    Requested,
    Preparing,
    Ready,
    Downloading,
    Completed,
    Failed
}

public enum ServerErrorCode
{
    /// <summary>
    /// Codes start at 1001 and are sent on the wire; reordering or renumbering breaks older
    /// clients.
    /// </summary>
    None = 0,
    QuotaExceeded = 1001,
    AccountInactive = 1002,
    PaymentRequired = 1003,
    Unauthorized = 1004,
    InvalidRequest = 1005,
    ServerBusy = 1006,
    InternalError = 1007,
    RateLimited = 1008,
    CertificateInvalid = 1009,
    IntegrityCheckFailed = 1010,
    /// <summary>Lisans depolama tüketimi kotayı aştı (retention + mevcut özetten türetilir; yeni upload engellenir).</summary>
    LicenseStorageQuotaExceeded = 1011
}

/// <summary>Sabah express'te okunmuş dosyanın SentSubfolder'da karşılaşacağı çakışma davranışı (SE06/SE10; üst ayarı USB patikasında analog).</summary>
public enum SentSubfolderConflictMode
{
    /// <summary>Hedefte aynı ada sahip dosyayı bırak; kaynakta yerinde kalsın.</summary>
    Skip = 0,
    /// <summary>Hedefi override et (NTFS şeffaf şifreleme etkileyebilir; FAT edge'ler için Skip denenmeli).</summary>
    Overwrite = 1,
    /// <summary>Kaynak tarih/zaman kopya'dan daha yeniyse üzerine yazma; aynı veya eski ise skip.</summary>
    DateCheck = 2
}

/// <summary>Lisans güncelleme politikası (sunucuda resolve edilir; MSI yüklenmez). 
/// Müşteri tarafında Stable/Beta politikaları sunucu tarafında
/// <see cref="Shared.Contracts.DTOs.UpdateReleaseChannelPolicy"/> üzerinden doğrulanır.</summary>
public enum LicenseUpdatePolicy
{
    /// <summary>No per-license override; platform/global policy applies.</summary>
    Inherit = 0,
    /// <summary>
    /// Values are fixed numbers; Inherit = 0 is the default for an unset policy.
    /// </summary>
    Disabled = 1,
    StableOnly = 2,
    BetaAllowed = 3
}

/// <summary>Result of the client asking the update server whether a build is available.</summary>
public enum UpdateCheckOutcome
{
    NoUpdate,
    UpdateAvailable,
    /// <summary>Expected failures (timeout, network, DNS): client should log at Information only — no stack trace noise.</summary>
    CheckFailed
}

/// <summary>Installer storage-limit band computed from stored bytes; Mirror/Cloud enforce OverQuota at ingest; Normal/Warning surface limit breach at next license validate (mirror/cloud <c>check-in</c>, cloud <c>cloud/check-in</c>) with older binaries there not blocking ingest cap.</summary>
public enum LicenseStorageQuotaStatus
{
    /// <summary>
    /// Numbering does not follow severity: Warning = 2 was added after OverQuota = 1, so compare by
    /// name.
    /// </summary>
    Normal = 0,
    OverQuota = 1,
    Warning = 2,
}
