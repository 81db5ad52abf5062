namespace Shared.Contracts;

/// <summary>
/// Well-known relative paths and development-only fallback URLs for Remote Agent auto-update.
/// Operators normally set <c>AutoUpdate:BaseUrl</c> in configuration.
/// </summary>
public static class RemoteAgentAutoUpdateDefaults
{
    /// <summary>Default to API controllers on the backup host.</summary>
    public const string DefaultRemoteAgentStatusPath = "/api/update/remote-agent/status";

    /// <summary>
    /// Appended to the backup host base URL, like the status path.
    /// </summary>
    public const string DefaultRemoteAgentDownloadPath = "/api/update/remote-agent/download";

    /// <summary>Development fallback only (not used in production builds).</summary>
    public static string DevelopmentFallbackStatusUrl =>
        $"https://localhost:{JalriDexEnvironment.ApiHttpsListenPort}{DefaultRemoteAgentStatusPath}";

    /// <summary>Development fallback only (not used in production builds).</summary>
    public static string DevelopmentFallbackDownloadUrlTemplate =>
        $"https://localhost:{JalriDexEnvironment.ApiHttpsListenPort}{DefaultRemoteAgentDownloadPath}?version={{version}}";
}
