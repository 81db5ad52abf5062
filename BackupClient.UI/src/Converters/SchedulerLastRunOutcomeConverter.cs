/*
 * Turns a scheduler task's last run into a localized label: failed, success or none. The label is
 * looked up through the UI language service, with Turkish fallback text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BackupClient.UI.Services;
using Shared.Contracts.Models;

namespace BackupClient.UI.Converters;

public sealed class SchedulerLastRunOutcomeConverter : IValueConverter
{
    /// <summary>
    /// Returns the fallback when there is no service provider or language service, when the lookup
    /// returns null, or when it throws.
    /// </summary>
    private static string Loc(string key, string fallback)
    {
        try
        {
            return (App.ServiceProvider?.GetService(typeof(UiLanguageService)) as UiLanguageService)?.T(key, fallback)
                ?? fallback;
        }
        catch { return fallback; }
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not SchedulerTask task)
            return Loc("scheduler.grid.lastRunOutcome.none", "—");
        try
        {
            // The error flag is checked only when a scheduler run time exists. A task that has
            // only a last successful run time is reported as a success.
            if (task.LastSchedulerRunUtc is DateTime)
                return task.LastSchedulerRunHadErrors
                    ? Loc("scheduler.grid.lastRunOutcome.failed", "Başarısız")
                    : Loc("scheduler.grid.lastRunOutcome.success", "Başarılı");
            if (task.LastSuccessfulRunUtc is DateTime)
                return Loc("scheduler.grid.lastRunOutcome.success", "Başarılı");
        }
        catch { return Loc("scheduler.grid.lastRunOutcome.none", "—"); }

        return Loc("scheduler.grid.lastRunOutcome.none", "—");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
