/*
 * Formats a scheduler task's last run as local date-time text. It prefers the last scheduler run
 * over the last successful run. It shows a dash when the value is not a task, when neither time is
 * set, or when formatting fails.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Shared.Contracts.Models;

namespace BackupClient.UI.Converters;

public sealed class SchedulerLastRunConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not SchedulerTask task)
            return "—";
        try
        {
            if (task.LastSchedulerRunUtc is { } utc)
                return FormatUtcLocal(utc, culture);
            if (task.LastSuccessfulRunUtc is { } u2)
                return FormatUtcLocal(u2, culture);
        }
        catch { return "—"; }

        return "—";
    }

    private static string FormatUtcLocal(DateTime dt, CultureInfo culture)
    {
        DateTime u;
        // An Unspecified time is treated as UTC, not as local time. For example, a stored
        // unspecified 09:00 shows as 12:00 on a machine three hours ahead of UTC.
        switch (dt.Kind)
        {
            case DateTimeKind.Utc:
                u = dt;
                break;
            case DateTimeKind.Local:
                u = dt.ToUniversalTime();
                break;
            default:
                u = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                break;
        }
        var local = u.ToLocalTime();
        return local.ToString("dd/MM/yyyy HH:mm", culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
