/*
 * Raises the mirror-alert change event, ignoring any exception it throws, then always asks the
 * dashboard view model to refresh its alerts.
 */
using BackupClient.Core.Alerts;
using BackupClient.UI.ViewModels;
using Shared.Contracts;

namespace BackupClient.UI.Services;

/// <summary>Sunucu uyarı veritabanı yazıldıktan sonra panodaki uyarı görünümünü tazeler.</summary>
public sealed class MirrorAlertDashboardNotifier : IMirrorAlertDashboardNotifier
{
    public void NotifyMirrorAlertsMayHaveChanged()
    {
        try
        {
            MirrorAlertChangeBus.RaiseMirrorAlertsPersisted();
        }
        catch
        {
        }

        DashboardViewModel.RequestMirrorAlertRefresh();
    }
}
