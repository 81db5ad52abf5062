/*
 * Picks a brush for a mirror-health key by comparing the trimmed text with the MirrorHealthUiKeys
 * constants, ignoring case. Nothing is written back to the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using BackupClient.UI.ViewModels;

namespace BackupClient.UI.Converters;

/// <summary>Mirror gönderim anahtarı: Completed / Idle / Stale / Critical.</summary>
public sealed class CcMirrorHealthKeyToBrushConverter : IValueConverter
{
    /// <summary>
    /// Idle is used for the None key, Ok for Completed and Stale for Stale.
    /// </summary>
    private static readonly SolidColorBrush Ok = CreateBrush(0x22, 0xC5, 0x5E);
    private static readonly SolidColorBrush Stale = CreateBrush(0xF5, 0x9E, 0x0B);
    private static readonly SolidColorBrush Bad = CreateBrush(0xEF, 0x44, 0x44);
    private static readonly SolidColorBrush Idle = CreateBrush(0x94, 0xA3, 0xB8);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var s = (value as string ?? string.Empty).Trim();
        // Only None, Completed and Stale get their own brush. Anything else falls through to Bad,
        // including Critical, an unknown key, null or an empty string.
        if (string.Equals(s, MirrorHealthUiKeys.None, StringComparison.OrdinalIgnoreCase))
            return Idle;
        if (string.Equals(s, MirrorHealthUiKeys.Completed, StringComparison.OrdinalIgnoreCase))
            return Ok;
        if (string.Equals(s, MirrorHealthUiKeys.Stale, StringComparison.OrdinalIgnoreCase))
            return Stale;
        return Bad;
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
