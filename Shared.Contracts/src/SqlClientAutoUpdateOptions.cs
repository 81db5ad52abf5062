namespace Shared.Contracts;

public sealed class SqlClientAutoUpdateOptions
{
    public const string SectionName = "AutoUpdate";

    public bool Enabled { get; set; } = true;

    public bool CheckOnStartup { get; set; } = true;

    /// <summary>
    /// The defaults mean a check 30 seconds after startup, then every 60 minutes.
    /// </summary>
    public int CheckIntervalMinutes { get; set; } = 60;

    public int StartupDelaySeconds { get; set; } = 30;

    public string? BaseUrl { get; set; }

    public string? RemoteAgentStatusPath { get; set; }

    public string? RemoteAgentDownloadPath { get; set; }

    /// <summary>Explicit absolute URL for the remote-agent (or SQL-client) JSON status.</summary>
    public string StatusUrl { get; set; } = "";

    /// <summary>Optional download URL template; <c>{version}</c> is replaced with the target version.</summary>
    public string DownloadUrlTemplate { get; set; } = "";

    /// <summary>After a failed apply / launcher failure, avoid retry spam for this many minutes.</summary>
    public int RetryCooldownMinutes { get; set; } = 180;

    /// <summary>Optional <c>/api/license/validate</c> URL on the backup host.</summary>
    public string? ServerRegistryUrl { get; set; }

    /// <summary>How long to wait for the updated service to become healthy after an update.</summary>
    public int PostUpdateHealthTimeoutSeconds { get; set; } = 180;

    /// <summary>Optional health URL checked after an update.</summary>
    public string? PostUpdateHealthUrl { get; set; }

    /// <summary>Development-only when using <c>https://</c> backup API from this SQL Client.</summary>
    public bool DangerousAcceptInvalidCertificates { get; set; }

    /// <summary>
    /// Optional pinned TLS certificate thumbprint (hex) for the API host. Empty disables thumbprint pinning.
    /// </summary>
    public string TlsCertificateThumbprint { get; set; } = "";
}
