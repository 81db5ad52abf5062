/*
 * Shows a modal dialog after an update check fails to connect, offering to add a Windows Firewall
 * permission. Only the firewall button closes the dialog with DialogResult true, and that alone
 * triggers UpdateCheckFirewallInteraction.TryEnsureFromUiProcess. The outcome is then reported in
 * a message box.
 */
using System.Windows;
using System.Windows.Controls;
using BackupClient.Core.Services;

namespace BackupClient.UI.Services;

/// <summary>
/// Internet/TLS güncelleme başarısızlığı — Windows Güvenlik Duvarı kuralı önerisi.
/// </summary>
public static class UpdateCheckFailureDialogPresenter
{
    public static void ShowForConnectivityFailure(Window? owner)
    {
        // Falls back to the main window; if that is also null, the dialog centres on screen
        // instead of on its owner.
        owner ??= System.Windows.Application.Current?.MainWindow;

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Güncelleme sunucusuna ulaşılamadı.\n" +
                   "Windows Güvenlik Duvarı veya ağ bağlantısı engelliyor olabilir.\n" +
                   "Lütfen AJalriDex Control Center için internet erişimine izin verin.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // The window is created before the buttons so their click handlers can capture it and set
        // its result.
        var dlg = new Window
        {
            Title = "Güncelleme",
            Content = panel,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };

        var btnFirewall = new Button
        {
            Content = "Güvenlik Duvarı İzni Ver",
            MinWidth = 180,
            Margin = new Thickness(0, 0, 8, 0)
        };
        var btnOk = new Button { Content = "Tamam", MinWidth = 100, IsDefault = true };

        btnFirewall.Click += (_, _) =>
        {
            // Setting DialogResult on a window shown with ShowDialog already closes it; the Close
            // call follows it.
            dlg.DialogResult = true;
            dlg.Close();
        };
        btnOk.Click += (_, _) =>
        {
            dlg.DialogResult = false;
            dlg.Close();
        };

        buttons.Children.Add(btnFirewall);
        buttons.Children.Add(btnOk);
        panel.Children.Add(buttons);

        dlg.ShowDialog();

        // Closing through the title bar leaves DialogResult null, and Enter triggers the default
        // OK button, so both count as declining.
        if (dlg.DialogResult != true)
            return;

        var result = UpdateCheckFirewallInteraction.TryEnsureFromUiProcess();
        if (result == FirewallEnsureResult.Success)
        {
            MessageBox.Show("Güvenlik duvarı izni eklendi. Lütfen güncelleme kontrolünü tekrar deneyin.", "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Every result other than Success, not only an outright failure, lands on this warning.
        MessageBox.Show(
            "Güvenlik duvarı kuralı eklenemedi. Lütfen uygulamayı «Yönetici olarak çalıştır» ile açıp tekrar deneyin; ayrıntılar günlükte.",
            "Güncelleme",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
