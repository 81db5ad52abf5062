namespace BackupClient.Core.Services;

/// <summary>
/// While a required update holds the global guard, the Control Center neither moves between
/// pages nor starts a backup, restore or other critical work; without a guard nothing is blocked.
/// </summary>
public static class UpdateGuardNavigationPolicy
{
    public static bool CanNavigate(IGlobalUpdateGuard? guard) => !IsBlockedByRequiredUpdate(guard);

    public static bool CanRunCriticalOperation(IGlobalUpdateGuard? guard) => !IsBlockedByRequiredUpdate(guard);

    private static bool IsBlockedByRequiredUpdate(IGlobalUpdateGuard? guard) =>
        guard is { IsLocked: true } && (guard.Current == null || guard.Current.IsUpdateRequired || guard.Current.IsMandatory);
}
