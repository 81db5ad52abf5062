/*
 * Turns a two-letter country code into a bitmap loaded from a web address built from the
 * lowercased code. Any other input, or a failure while building the image, gives UnsetValue so the
 * binding falls back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace BackupClient.UI.Converters;

public sealed class CountryCodeToFlagImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string code || code.Length != 2)
            return DependencyProperty.UnsetValue;

        try
        {
            var uri = new Uri($"https://flagcdn.com/w40/{code.ToLowerInvariant()}.png", UriKind.Absolute);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = uri;
            bi.DecodePixelWidth = 56;
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bi.EndInit();
            // The bitmap is frozen only when CanFreeze allows it. A bitmap that cannot be frozen
            // is still returned, instead of causing an exception.
            if (bi.CanFreeze)
                bi.Freeze();
            return bi;
        }
        catch
        {
            return DependencyProperty.UnsetValue;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
