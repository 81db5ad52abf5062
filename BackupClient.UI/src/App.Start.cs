using System.Windows;
using BackupClient.BackupEngine.Engine;
using BackupClient.Core.Notifications;
using BackupClient.Core.Orchestration;
using BackupClient.Core.Services;
using BackupClient.UI.ViewModels;
using BackupClient.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Shared.Security.Encryption;
using Shared.Security.Integrity;

namespace BackupClient.UI;

public partial class App
{
    /// <summary>The shell windows (login, licence registration, dashboard) and what they are built from.</summary>
    private static void AddShellWindows(IServiceCollection services)
    {
        services.AddSingleton<IEncryptionService, AesEncryptionService>();
        services.AddSingleton<IIntegrityService, HmacIntegrityService>();
        services.AddSingleton<ICompressionService, GZipCompressionService>();
        services.AddSingleton<INotificationService>(sp => new EmailNotificationService(sp.GetRequiredService<ClientConfiguration>().SmtpSettings));
        services.AddSingleton<BackupOrchestrator>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<LoginView>();
        services.AddTransient<LicenseRegistrationView>();
        services.AddTransient<ChangePasswordView>();
        services.AddTransient<DashboardView>();
        services.AddTransient<BackupSetupWizardWindow>();
    }

    /// <summary>
    /// Opens the first window. A provisioned installer opens the dashboard, whose first licence
    /// check sends an unaccepted licence to registration; a Nexus-managed licence opens the
    /// dashboard once Nexus accepts it; without a licence key the registration window opens;
    /// otherwise the sign-in window, which validates the licence before the dashboard.
    /// </summary>
    private async Task ShowStartWindowAsync()
    {
        var licenseService = ServiceProvider.GetRequiredService<LicenseService>();
        Window first;
        if (DeferDashboardNavigationForProvisionedStartup)
        {
            first = ServiceProvider.GetRequiredService<DashboardView>();
        }
        else if (licenseService.IsNexusManaged)
        {
            var validation = await licenseService.ValidateLicenseAsync(silent: true);
            first = validation.IsValid && validation.License != null && validation.License.IsActive()
                ? ServiceProvider.GetRequiredService<DashboardView>()
                : ServiceProvider.GetRequiredService<LicenseRegistrationView>();
        }
        else if (string.IsNullOrWhiteSpace(await licenseService.GetCurrentLicenseKeyAsync()))
        {
            first = ServiceProvider.GetRequiredService<LicenseRegistrationView>();
        }
        else
        {
            first = ServiceProvider.GetRequiredService<LoginView>();
        }

        Log.Information("Control Center ilk pencere: {Window}", first.GetType().Name);
        MainWindow = first;
        first.Show();
    }
}
