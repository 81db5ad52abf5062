/*
 * Code-behind for the license-problem window. The constructor fills the heading, license number,
 * email and server detail, preferring license values over fallbacks, and localizes the clear
 * button. Clicking that button purges the local license files and the service's cache, records
 * success in ClearedLocalLicense for the caller, and closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using BackupClient.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using BackupClient.UI.Services;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views;

public partial class LicenseIssueWindow : Window
{
    /// <summary>Kullanıcı yerel lisans dosyalarını sildiyse true.</summary>
    public bool ClearedLocalLicense { get; private set; }

    public LicenseIssueWindow(LicenseInfo? license, string? fallbackEmail, string serverDetailMessage, string? titleText = null)
    {
        InitializeComponent();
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

        // A blank title keeps the heading defined in the markup.
        if (!string.IsNullOrWhiteSpace(titleText))
        {
            HeadingText.Text = titleText;
        }

        // Uses the license number, then the key, then a dash; a null license also gives the dash.
        if (!string.IsNullOrWhiteSpace(license?.LicenseNumber))
        {
            LicenseNumberText.Text = license.LicenseNumber.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(license?.LicenseKey))
        {
            LicenseNumberText.Text = license.LicenseKey.Trim();
        }
        else
        {
            LicenseNumberText.Text = "—";
        }

        if (!string.IsNullOrWhiteSpace(license?.CustomerEmail))
        {
            EmailText.Text = license!.CustomerEmail!.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(fallbackEmail))
        {
            EmailText.Text = fallbackEmail.Trim();
        }
        else
        {
            EmailText.Text = "—";
        }

        // The server detail is shown, trimmed, only when it has text.
        if (!string.IsNullOrWhiteSpace(serverDetailMessage))
        {
            DetailBlock.Text = serverDetailMessage.Trim();
            DetailBlock.Visibility = Visibility.Visible;
        }

        // If the language service cannot be resolved, only the button text is set here, to the
        // fixed fallback.
        try
        {
            var lang = App.ServiceProvider.GetRequiredService<UiLanguageService>();
            BtnClearLocalLicense.Content = lang.T("license.issue.clearLocal", "Yerel lisansı kaldır ve yeni anahtar gir");
            BtnClearLocalLicense.ToolTip = lang.T(
                "license.issue.clearLocal.hint",
                "Bu bilgisayardaki kayıtlı lisans dosyalarını ve servis yansısını siler; uygulama yeniden lisans kaydına yönlendirilir. ProgramData için yönetici gerekebilir.");
        }
        catch
        {
            BtnClearLocalLicense.Content = "Yerel lisansı kaldır ve yeni anahtar gir";
        }
    }

    private void ClearLocalLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The purge runs before the cache clear; if either throws, the flag stays false and
            // the caller sees a plain dismissal.
            LocalLicenseArtifactsPurge.PurgeAllBestEffort();
            App.ServiceProvider.GetRequiredService<LicenseService>().ClearCache();
            ClearedLocalLicense = true;
        }
        catch
        {
            // yoksay
        }

        // The window closes whether or not the cleanup succeeded.
        Close();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();

    private void RenewalLink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // yoksay
        }

        // Marked handled even if launching the browser failed.
        e.Handled = true;
    }
}
