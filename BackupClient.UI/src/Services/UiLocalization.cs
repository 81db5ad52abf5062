/*
 * Asks the registered UiLanguageService, when the service provider and service exist, to refresh
 * localized text in the visual tree; any exception is swallowed.
 */
using System.Net.Http;
using System.Text.Json;
using BackupClient.Core.Branding;

namespace BackupClient.UI.Services;

public static class UiLocalization
{
    public static void RefreshAllOpenWindows()
    {
        try
        {
            var uiLang = App.ServiceProvider?.GetService(typeof(UiLanguageService)) as UiLanguageService;
            uiLang?.NotifyVisualTreeLocalizationRefresh();
        }
        catch
        {
        }
    }
}
