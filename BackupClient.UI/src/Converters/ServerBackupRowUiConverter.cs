/*
 * Derives row-level UI values for a server backup row from two strings: the remote action
 * currently running and the row's command argument. The parameter selects which value is returned.
 * Every mode depends on one test: whether the two strings match. An unknown mode gives UnsetValue,
 * and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BackupClient.UI.Services;

namespace BackupClient.UI.Converters;

/// <summary>
/// Sunucu yedekleme (AD/Hyper-V/vSphere) satırında satır zeminine vurgu ve Uzaktan / Yedekle durumu için DRY.
/// parameter: "IsRowBackupRunning" | "RowBackground" | "StopVisible" | "SecondaryVisible" | "BackupButtonContent".
/// values: [0] RemoteBackupAction, [1] BackupServerCommandAction (ButonCmdArg).
/// </summary>
public sealed class ServerBackupRowUiConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var mode = parameter as string ?? "";
        // The strings are read only when at least two values are supplied. A blank remote action
        // means nothing is running. The match ignores case and surrounding spaces, so "ad "
        // matches "AD".
        var rem = values != null && values.Length >= 2 ? values[0] as string : null;
        var com = (values != null && values.Length >= 2 ? values[1] : null) as string ?? "";
        var running = !string.IsNullOrWhiteSpace(rem)
                      && string.Equals(rem.Trim(), com.Trim(), StringComparison.OrdinalIgnoreCase);

        switch (mode)
        {
            case "RowBackground":
                // A running row gets a new translucent brush on every call, while idle rows share
                // the Transparent brush.
                return running
                    ? new SolidColorBrush(Color.FromArgb(102, 198, 40, 40))
                    : Brushes.Transparent;
            case "StopVisible":
                return running ? Visibility.Visible : Visibility.Collapsed;
            case "SecondaryVisible":
                return running ? Visibility.Collapsed : Visibility.Visible;
            case "IsRowBackupRunning":
                return running;
            case "BackupButtonContent":
                return TranslateLiteral(running ? "Yedekleniyor…" : "Yedekle");
            default:
                return DependencyProperty.UnsetValue;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Returns the original text when no language service is registered or when translation throws.
    /// </summary>
    internal static string TranslateLiteral(string t)
    {
        try
        {
            if (App.ServiceProvider?.GetService(typeof(UiLanguageService)) is UiLanguageService loc)
                return loc.TranslateLiteral(t);
        }
        catch { }
        return t;
    }
}
