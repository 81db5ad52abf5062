/*
 * Code-behind for the warning window about a license nearing expiry. The constructor fills every
 * field once from the license, using fallbacks for blank values, and the OK button closes the
 * window.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using BackupClient.UI.Services;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views;

public partial class LicenseExpiringSoonWindow : Window
{
    public LicenseExpiringSoonWindow(LicenseInfo license, string fallbackEmail, int remainingDays)
    {
        InitializeComponent();
        // Any failure while resolving services or applying branding falls back to the fixed vendor
        // name.
        try
        {
            App.ServiceProvider.GetRequiredService<BrandingService>().ApplyToWindow(this);
            var lang = App.ServiceProvider.GetRequiredService<UiLanguageService>();
            TxtVendorDisplayName.Text = lang.T("app.vendorDisplayName", "JalriDex");
        }
        catch
        {
            TxtVendorDisplayName.Text = "JalriDex";
        }

        // The summary is a fixed Turkish sentence built around the remaining day count, not text
        // taken from the language service.
        SummaryText.Text = $"Lisansınız {remainingDays} gün içinde sona erecek. Lütfen zamanında yenileme yapın.";
        // Shows the license number, else the license key, else a dash; the chosen value is
        // trimmed.
        if (!string.IsNullOrWhiteSpace(license.LicenseNumber))
        {
            LicenseNumberText.Text = license.LicenseNumber.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(license.LicenseKey))
        {
            LicenseNumberText.Text = license.LicenseKey.Trim();
        }
        else
        {
            LicenseNumberText.Text = "—";
        }

        if (!string.IsNullOrWhiteSpace(license.CustomerEmail))
        {
            EmailText.Text = license.CustomerEmail.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(fallbackEmail))
        {
            EmailText.Text = fallbackEmail.Trim();
        }
        else
        {
            EmailText.Text = "—";
        }

        // The expiry line appears only when a date exists; it is converted to local time and
        // formatted as day/month/year hours:minutes with Turkish culture.
        if (license.ExpiryDate.HasValue)
        {
            var local = license.ExpiryDate.Value.ToLocalTime();
            ExpiryDateText.Text = $"Bitiş tarihi: {local.ToString("dd/MM/yyyy HH:mm", new CultureInfo("tr-TR"))}";
            ExpiryDateText.Visibility = Visibility.Visible;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();

    private void RenewalLink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // Opens the link through the shell so the system's default handler is used; the event
            // is marked handled even when that fails.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // varsayılan tarayıcı hatası önemsizdir
        }

        e.Handled = true;
    }
}
