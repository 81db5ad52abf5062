using System.Windows;
using System.Windows.Controls;

namespace BackupClient.UI.Services;

/// <summary>Marka sloganını iki satıra böler ("\n" ile ayrılmış metin).</summary>
public static class BrandSloganHelper
{
    /// <summary>
    /// The first line goes to <paramref name="line1"/>, the rest to <paramref name="line2"/>, which
    /// is collapsed when there is no second line. Both take the theme's slogan brush.
    /// </summary>
    public static void ApplyToTwoTextBlocks(TextBlock line1, TextBlock line2, string? slogan)
    {
        var text = (slogan ?? string.Empty).Replace("\r\n", "\n").Trim();
        var split = text.IndexOf('\n');
        var first = split < 0 ? text : text[..split].Trim();
        var second = split < 0 ? string.Empty : text[(split + 1)..].Replace('\n', ' ').Trim();

        line1.Text = first;
        line2.Text = second;
        line1.Visibility = first.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        line2.Visibility = second.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        line1.SetResourceReference(TextBlock.ForegroundProperty, "BrandSloganBurgundyBrush");
        line2.SetResourceReference(TextBlock.ForegroundProperty, "BrandSloganBurgundyBrush");
    }
}
