/*
 * Shows the license-expiring-soon window modally on the application's dispatcher, owned by the
 * given window or else the main window, and returns a task that completes once the window closes.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BackupClient.UI.Services;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views;

public static class LicenseExpiringSoonDialog
{
    /// <summary>Lisans süresi dolmak üzere uyarı penceresini UI thread'inde gösterir.</summary>
    public static Task ShowAsync(Window? owner, LicenseInfo license, string fallbackEmail, int remainingDays)
    {
        var app = Application.Current;
        if (app?.Dispatcher is null)
        {
            // Without an application dispatcher, nothing is shown and the call completes at once.
            return Task.CompletedTask;
        }

        return app.Dispatcher.InvokeAsync(() =>
        {
            var win = new LicenseExpiringSoonWindow(license, fallbackEmail, remainingDays)
            {
                Owner = owner ?? app.MainWindow
            };
            win.ShowDialog();
        }).Task;
    }
}
