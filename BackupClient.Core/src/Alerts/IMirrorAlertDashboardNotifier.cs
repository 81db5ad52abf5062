/*
 * Lets alert publishing tell a dashboard that stored mirror alerts may have changed.
 */
namespace BackupClient.Core.Alerts;

public interface IMirrorAlertDashboardNotifier
{
    void NotifyMirrorAlertsMayHaveChanged();
}
