/*
 * Bit flags for license features. Each member after None is a distinct power of two, from bit 0 up
 * to bit 27, so features can be combined with bitwise OR and tested with AND or HasFlag. None is 0
 * and means no feature. For example, FileBackup | Encryption is 1 + 16 = 17. All 28 used bits fit
 * within the default int underlying type.
 */
namespace Shared.Contracts.Models;

public enum LicenseFeature
{
    None = 0,
    FileBackup = 1 << 0,
    SqlBackup = 1 << 1,
    IncrementalBackup = 1 << 2,
    Compression = 1 << 3,
    Encryption = 1 << 4,
    MultipleBackupSets = 1 << 5,
    ScheduledBackups = 1 << 6,
    EmailNotifications = 1 << 7,
    BandwidthThrottling = 1 << 8,
    RetentionPolicies = 1 << 9,
    CloudStorage = 1 << 10,
    MultiServer = 1 << 11,
    AuditLogging = 1 << 12,
    RoleBasedAccess = 1 << 13,
    ApiAccess = 1 << 14,
    CustomIntegrations = 1 << 15,
    // Features that Nexus modules grant (NexusLicenseAuthority).
    BackupManagement = 1 << 16,
    Scheduling = 1 << 17,
    RestoreOperations = 1 << 18,
    TelegramNotifications = 1 << 19,
    DiskSpaceCheck = 1 << 20,
    CompressionBrotli = 1 << 21,
    CompressionLz4 = 1 << 22,
    EncryptionAes256Gcm = 1 << 23,
    ConflictHandling = 1 << 24,
    ParallelBackup = 1 << 25,
    CloudBackup = 1 << 26,
    MultiClient = 1 << 27
}
