/*
 * Shows a task's next planned local run, taken from SchedulerTaskPlanner, as date text. A late
 * marker is added when that time has passed. A dash is shown when there is no task or no next run.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Shared.Contracts.Models;
using BackupClient.Core.Scheduling;

namespace BackupClient.UI.Converters;

public sealed class SchedulerNextRunConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not SchedulerTask task)
            return "—";
        var t = SchedulerTaskPlanner.GetNextRunLocalForDisplay(task);
        if (t == null) return "—";
        try
        {
            var s = t.Value.ToString("dd/MM/yyyy HH:mm", culture);
            // A three-second grace period keeps a run that is due right now from being marked
            // late. The marker is in Turkish only for culture names that start with "tr".
            if (t.Value < DateTime.Now.AddSeconds(-3))
            {
                var late = culture.Name.StartsWith("tr", StringComparison.OrdinalIgnoreCase) ? "\u00A0gecikmiş" : "\u00A0late";
                s += late;
            }
            return s;
        }
        catch { return "—"; }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
