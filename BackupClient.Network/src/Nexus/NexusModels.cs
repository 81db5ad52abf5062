namespace BackupClient.Network.Nexus;

/// <summary>
/// The trust file downloaded from the Nexus panel: issuer origin, tenant, and the RSA public key
/// (base64 SubjectPublicKeyInfo) with its key id that configuration tokens must be signed with.
/// </summary>
public sealed record NexusTrust
{
    public string Issuer { get; init; } = "";
    public string TenantSlug { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string PublicKey { get; init; } = "";
}

/// <summary>
/// Local enrollment state. Times are Unix seconds; the Highest* values are the last accepted token
/// version and issue time, so an older signed token cannot be replayed.
/// </summary>
public sealed class NexusState
{
    public NexusTrust? Trust { get; set; }
    public string PrivateKey { get; set; } = "";
    public string LicenseId { get; set; } = "";
    public string ConfigurationToken { get; set; } = "";
    public int HighestConfigVersion { get; set; }
    public long HighestIssuedAt { get; set; }
    public long LastSeenTime { get; set; }
    public long LastOnlineTime { get; set; }
    public bool Enabled { get; set; }
    public bool Denied { get; set; }
}

/// <summary>
/// Payload of a signed configuration token. Times are Unix seconds. The arrays default to null so a
/// token that omits them is rejected by <see cref="NexusProtocol.VerifyConfiguration"/>.
/// </summary>
public sealed class NexusConfiguration
{
    public string Issuer { get; init; } = "";
    public string Audience { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string ProjectCode { get; init; } = "";
    public int SchemaVersion { get; init; }
    public string LicenseId { get; init; } = "";
    public string TenantId { get; init; } = "";
    public string CustomerId { get; init; } = "";
    public int ConfigVersion { get; init; }
    public long IssuedAt { get; init; }
    public long NotBefore { get; init; }
    public long ExpiresAt { get; init; }
    public long LicenseExpiresAt { get; init; }
    public bool OfflineAllowed { get; init; }
    public long OfflineUntil { get; init; }
    public int DeviceLimit { get; init; }
    public string QuotaBytes { get; init; } = null!;
    public string[] AllowedModules { get; init; } = null!;
    public string? PrimaryNodeId { get; init; }
    public NexusStorageTarget[] StorageTargets { get; init; } = null!;
}

public sealed class NexusStorageTarget
{
    public string NodeId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public string Role { get; init; } = "";
    public string Status { get; init; } = "";
    public bool CanUpload { get; init; }
    public bool CanRead { get; init; }
    public string? AccessToken { get; init; }
}

/// <summary>An operation notice queued locally and sent to Nexus on the next successful sync.</summary>
public sealed record NexusEvent(string EventId, string Type, string OccurredAt, string? JobId, string? BackupType, string? ErrorCode, string? NodeId, string? SizeBytes);

/// <summary>
/// Enabled: a connection is configured; Online: the configuration was just confirmed by the server;
/// FromCache: the last verified configuration is used while the server cannot be reached.
/// </summary>
public sealed record NexusSyncResult(bool Enabled, bool Online, bool FromCache, string Message, NexusConfiguration? Configuration);
