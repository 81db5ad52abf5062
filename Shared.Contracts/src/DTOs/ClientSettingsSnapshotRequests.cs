namespace Shared.Contracts.DTOs;

/// <summary>
/// Body of <c>POST api/client-settings/snapshot</c>: the client's whole configuration as JSON, with
/// the identity of the machine that sent it.
/// </summary>
public sealed class ClientSettingsSnapshotRequest
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string? LicenseKey { get; set; }
    public string ConfigurationJson { get; set; } = string.Empty;
}

/// <summary>
/// Body of <c>POST api/client-settings/bootstrap</c>: what the client last knew, so the server can
/// tell whether to hand back a newer snapshot or report a conflict.
/// </summary>
public sealed class ClientSettingsBootstrapRequest
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public long LastKnownSnapshotId { get; set; }
    public DateTime? LastSyncAtUtc { get; set; }
    public bool HasPendingLocalChanges { get; set; }
}
