namespace Shared.Contracts.Models;

public enum LicenseFeature
{
    /// <summary>
    /// Each feature is a distinct bit, so features combine into one mask, for example
    /// FileBackup|Compression = 9.
    /// </summary>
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
    CustomIntegrations = 1 << 15
}
