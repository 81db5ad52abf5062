namespace Shared.Contracts;

/// <summary>
/// In-process notification for client builds when mirror alert storage changes.
/// </summary>
public static class MirrorAlertChangeBus
{
    /// <summary>
    /// Static event: subscribers stay referenced until they unsubscribe. It fires only within the
    /// process that raises it.
    /// </summary>
    public static event Action? MirrorAlertsPersisted;

    /// <summary>
    /// Null-conditional invoke makes raising with no subscribers a no-op.
    /// </summary>
    public static void RaiseMirrorAlertsPersisted() => MirrorAlertsPersisted?.Invoke();
}
