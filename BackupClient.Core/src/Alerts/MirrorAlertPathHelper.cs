using Shared.Contracts;
using Shared.Contracts.Models;

namespace BackupClient.Core.Alerts;

/// <summary>Mirror uyarı kayıtlarının kök klasörü.</summary>
public static class MirrorAlertPathHelper
{
    /// <summary>The configured AlertStorageRootPath when set, otherwise ProgramData\JalriDex\Alerts.</summary>
    public static string ResolveAlertsRootDirectory(ClientMirrorAlertConfiguration? config)
    {
        var configured = config?.Options?.AlertStorageRootPath?.Trim();
        return string.IsNullOrWhiteSpace(configured)
            ? JalriDexEnvironment.ClientMirrorAlertsDirectory()
            : configured;
    }
}
