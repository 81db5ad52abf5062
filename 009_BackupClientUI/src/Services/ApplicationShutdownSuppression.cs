namespace BackupClient.UI.Services;

/// <summary>
/// Set just before the application shuts itself down (restart after a licence change); the
/// dashboard then closes without its exit question and clears the flag.
/// </summary>
public static class ApplicationShutdownSuppression
{
    private static volatile bool _suppressDashboardClosePrompts;

    public static bool SuppressDashboardClosePrompts
    {
        get => _suppressDashboardClosePrompts;
        set => _suppressDashboardClosePrompts = value;
    }
}
