/*
 * Maps a health-level string from a binding to one of four shared brushes. Text other than the
 * three exact labels falls back to the neutral brush, and nothing is converted back to the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BackupClient.UI.Converters;

/// <summary>Ana panel özeti: Healthy / Warning / Critical.</summary>
public sealed class CcGlobalHealthLevelToBrushConverter : IValueConverter
{
    /// <summary>
    /// Each brush is created once and frozen, so every binding shares the same immutable instance.
    /// </summary>
    private static readonly SolidColorBrush Healthy = CreateBrush(0x22, 0xC5, 0x5E);
    private static readonly SolidColorBrush Warning = CreateBrush(0xF5, 0x9E, 0x0B);
    private static readonly SolidColorBrush Critical = CreateBrush(0xEF, 0x44, 0x44);
    private static readonly SolidColorBrush Neutral = CreateBrush(0x94, 0xA3, 0xB8);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Matching is case-sensitive after trimming: " Warning " gives Warning, but "warning",
        // null or a non-string gives Neutral.
        var s = (value as string ?? string.Empty).Trim();
        return s switch
        {
            "Critical" => Critical,
            "Warning" => Warning,
            "Healthy" => Healthy,
            _ => Neutral,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;

    private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
