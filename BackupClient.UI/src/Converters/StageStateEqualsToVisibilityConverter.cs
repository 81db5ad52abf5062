/*
 * WPF value converters turn a BackupStageUiState into what a stage row shows: an opacity, a
 * Visibility that is on for a single chosen state, and a background brush. All three are one-way,
 * and ConvertBack throws NotSupportedException, so bindings that use them must not write back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using BackupClient.UI.ViewModels;

namespace BackupClient.UI.Converters;

public sealed class StageStateToOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Pending dims to 0.55 and Skipped to 0.45. Every other state stays fully opaque at 1.0,
        // and so does any value that isn't a BackupStageUiState.
        return value is BackupStageUiState s
            ? s switch
            {
                BackupStageUiState.Pending => 0.55,
                BackupStageUiState.Skipped => 0.45,
                _ => 1.0
            }
            : 1.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class StageStateEqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The converter parameter names the state to show for, and Enum.TryParse matches it
        // case-insensitively. For example, parameter "failed" shows the element only when the
        // state is Failed. A non-enum value, a missing or non-string parameter, or a name that
        // doesn't parse all collapse the element.
        if (value is not BackupStageUiState s || parameter is not string expected)
        {
            return Visibility.Collapsed;
        }

        return Enum.TryParse(expected, true, out BackupStageUiState expectedEnum)
            ? s == expectedEnum ? Visibility.Visible : Visibility.Collapsed
            : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class StageStateToRowBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-enum value gets the same brush as the default arm below, so unknown input looks
        // like an unlisted state such as Pending.
        if (value is not BackupStageUiState s)
        {
            return new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(30, 40, 53));
        }

        // Each call creates a new brush, so every bound row gets its own instance.
        return s switch
        {
            BackupStageUiState.Active => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(36, 52, 71)),
            BackupStageUiState.Completed => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(25, 34, 46)),
            BackupStageUiState.Failed => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(50, 30, 34)),
            BackupStageUiState.Skipped => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(26, 34, 44)),
            _ => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(30, 40, 53))
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
