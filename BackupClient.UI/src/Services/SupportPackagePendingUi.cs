/*
 * At startup, offers to resend support package zip files that were saved locally after a failed
 * send. If any exist, a Yes/No prompt shows how many there are. On Yes, each file is resent in
 * turn through SupportPackageSendService, and each result gets its own message box: the tracking
 * code on success, the server message on failure. An exception for one file is shown, and the loop
 * continues with the next file.
 */
using BackupClient.Core.SupportDiagnostics;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts.Support;
using System.Threading;
using System.Windows;

namespace BackupClient.UI.Services;

/// <summary>Uygulama açılışında yerelde kalmış destek paketlerini sorar ve yeniden gönderir.</summary>
public static class SupportPackagePendingUi
{
    public static async System.Threading.Tasks.Task TryResendPendingIfAnyAsync(System.IServiceProvider services, Window? owner)
    {
        var pending = SupportPackageSendService.EnumeratePendingZipFiles();
        if (pending.Count == 0) return;
        var msg = $"Daha önce gönderilememiş {pending.Count} destek paketi yerel olarak saklandı.\n\n" +
                  $"Şimdi yeniden göndermeyi denemek ister misiniz?";
        // Every message box here uses owner when one is given, so it opens over that window;
        // otherwise the box has no owner.
        var r = owner != null
            ? MessageBox.Show(owner, msg, "Destek paketi", MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(msg, "Destek paketi", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;
        var svc = services.GetRequiredService<SupportPackageSendService>();
        foreach (var z in pending)
        {
            try
            {
                // No cancellation is used, and each resend is awaited before the next one starts.
                var o = await svc.ResendPendingAsync(z, SupportPackageSourceType.ControlCenter, "JalriDex Control Center", null, CancellationToken.None);
                if (o.Success)
                    _ = owner != null
                        ? MessageBox.Show(owner, "Gönderildi.\nTakip Kodu: " + o.TrackingCode, "Destek paketi", MessageBoxButton.OK, MessageBoxImage.Information)
                        : MessageBox.Show("Gönderildi.\nTakip Kodu: " + o.TrackingCode, "Destek paketi", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    _ = owner != null
                        ? MessageBox.Show(owner, "Gönderilemedi: " + o.ServerMessage, "Destek paketi", MessageBoxButton.OK, MessageBoxImage.Warning)
                        : MessageBox.Show("Gönderilemedi: " + o.ServerMessage, "Destek paketi", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                _ = owner != null
                    ? MessageBox.Show(owner, ex.Message, "Destek paketi", MessageBoxButton.OK, MessageBoxImage.Error)
                    : MessageBox.Show(ex.Message, "Destek paketi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
