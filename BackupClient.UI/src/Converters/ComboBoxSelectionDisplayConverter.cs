/*
 * Builds the text shown for a ComboBox selection from a multi-binding where value 0 is the
 * selected item and value 1 is DisplayMemberPath. A ComboBoxItem gives its content text. Any other
 * object gives its own ToString if that is overridden; otherwise it tries the path property, then
 * a Name property, then an empty string.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BackupClient.UI.Converters;

/// <summary>
/// ComboBox kapalıyken seçilen öğeyi metin olarak gösterir; <see cref="ComboBoxItem"/> sarmalayıcısı gelirse içindeki metni açar.
/// </summary>
public sealed class ComboBoxSelectionDisplayConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 1 || values[0] == null)
            return string.Empty;

        var v0 = values[0];
        if (v0 == DependencyProperty.UnsetValue)
            return string.Empty;

        // DisplayMemberPath veya ItemTemplate; henüz bağlı değilse UnsetValue gelebilir
        if (values.Length > 2) { _ = values[2]; }
        if (values.Length > 3) { _ = values[3]; }

        var item = v0 as ComboBoxItem;
        if (item != null)
            return item.Content?.ToString() ?? string.Empty;

        var memberPath = CoerceDisplayMemberPath(values.Length > 1 ? values[1] : null);
        var full = v0.GetType().FullName ?? string.Empty;
        var o = v0.ToString() ?? string.Empty;
        // A class with no ToString override returns its full type name, such as "Ns.Person". That
        // text equals full, so the code moves on to the property lookups.
        if (!string.Equals(o, full, StringComparison.Ordinal))
            return o;

        if (!string.IsNullOrWhiteSpace(memberPath))
        {
            var byPath = TryGetMemberString(v0, memberPath);
            if (byPath != null)
                return byPath;
        }

        var n = TryGetMemberString(v0, "Name");
        if (n != null)
            return n;

        return string.Empty;
    }

    private static string? CoerceDisplayMemberPath(object? v)
    {
        // UnsetValue arrives before the binding is ready. It counts as no path, and so does a
        // blank or non-string value.
        if (v == null || v == DependencyProperty.UnsetValue)
            return null;
        if (v is not string s || string.IsNullOrWhiteSpace(s))
            return null;
        return s;
    }

    /// <summary>
    /// A missing public instance property gives null, so the caller tries the next fallback. A
    /// property whose value is null gives an empty string, which is returned as is. A reflection
    /// failure also gives null.
    /// </summary>
    private static string? TryGetMemberString(object selected, string memberName)
    {
        try
        {
            var p = selected.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) return null;
            return p.GetValue(selected)?.ToString() ?? string.Empty;
        }
        catch { return null; }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
