namespace BackupClient.Core.Services;

/// <summary>
/// While the update guard holds a required (or mandatory) update, page changes and critical work
/// (backup, restore, settings changes) wait for the update. A locked guard without a stored response
/// counts as required; no guard blocks nothing.
/// </summary>
public static class UpdateGuardNavigationPolicy
{
    public static bool CanNavigate(IGlobalUpdateGuard? guard) => !IsRequiredUpdateActive(guard);

    public static bool CanRunCriticalOperation(IGlobalUpdateGuard? guard) => !IsRequiredUpdateActive(guard);

    private static bool IsRequiredUpdateActive(IGlobalUpdateGuard? guard)
    {
        if (guard is null || !guard.IsLocked)
            return false;

        var current = guard.Current;
        return current is null || current.IsUpdateRequired || current.IsMandatory;
    }
}
