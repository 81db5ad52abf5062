/*
 * Loads the current license, then shows the license-issue window modally on the UI thread and
 * reports whether the user cleared the local license.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BackupClient.Core.Services;
using BackupClient.UI.Services;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views;

public static class LicenseIssueDialog
{
    /// <summary>
    /// Bağlantı/sunucu ya da lisans sunucu kısıtları durumlarında uyarı gösterir.
    /// </summary>
    public static async Task<LicenseIssueDialogResult> ShowBlockedAsync(
        Window? owner,
        LicenseService licenseService,
        string fallbackEmail,
        string serverDetailMessage,
        string? headingText = null)
    {
        LicenseInfo? license = null;
        // A failed lookup leaves the license null, and the window then shows dashes or the
        // fallback email.
        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is
            // why the window is created through the dispatcher below.
            license = await licenseService.GetCurrentLicenseAsync().ConfigureAwait(false);
        }
        catch
        {
            // yoksay
        }

        var app = Application.Current;
        if (app?.Dispatcher is null)
        {
            // Without an application dispatcher, the window is never shown and the result is a
            // plain dismissal.
            return LicenseIssueDialogResult.Dismissed;
        }

        return await app.Dispatcher.InvokeAsync(() =>
        {
            var win = new LicenseIssueWindow(license, fallbackEmail, serverDetailMessage, headingText)
            {
                Owner = owner ?? app.MainWindow
            };
            win.ShowDialog();
            return win.ClearedLocalLicense
                ? LicenseIssueDialogResult.ClearedLocalLicense
                : LicenseIssueDialogResult.Dismissed;
        }).Task;
    }
}
