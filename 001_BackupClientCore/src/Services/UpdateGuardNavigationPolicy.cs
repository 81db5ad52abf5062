namespace BackupClient.Core.Services;

/// <summary>
/// While a required update holds the global guard, the UI neither navigates away nor starts a
/// backup, sync or restore.
/// </summary>
public static class UpdateGuardNavigationPolicy
{
    public static bool CanNavigate(IGlobalUpdateGuard guard) => !guard.IsLocked;

    public static bool CanRunCriticalOperation(IGlobalUpdateGuard guard) => !guard.IsLocked;
}
