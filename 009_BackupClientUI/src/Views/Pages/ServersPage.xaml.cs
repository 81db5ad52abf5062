using System;
using System.Windows.Data;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

public class BackupDestinationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is ServerConnection server)
        {
            // Enum values missing from this switch fall through to the unknown label rather than
            // throwing.
            var destination = server.BackupDestination switch
            {
                Shared.Contracts.Enums.BackupDestinationType.FTP => "FTP Sunucuya",
                Shared.Contracts.Enums.BackupDestinationType.Local => "Yerel Diske",
                Shared.Contracts.Enums.BackupDestinationType.SQLServer => "SQL Sunucusuna (Mirror)",
                Shared.Contracts.Enums.BackupDestinationType.ControlCenter => "JalriDex Control Center Sunucusuna",
                Shared.Contracts.Enums.BackupDestinationType.GoogleDrive => "Google Drive",
                Shared.Contracts.Enums.BackupDestinationType.OneDrive => "OneDrive",
                Shared.Contracts.Enums.BackupDestinationType.CloudEcosystem => "JalriDex Bulut Depolama (Otomatik)",
                Shared.Contracts.Enums.BackupDestinationType.Dropbox => "Dropbox",
                Shared.Contracts.Enums.BackupDestinationType.YandexDisk => "Yandex Disk",
                _ => "Bilinmeyen"
            };
            // The Turkish label doubles as the lookup key for L, so editing any label text above
            // also needs a matching change wherever L's entries are defined.
            return BackupClient.UI.Services.LocalizedMessageBox.L(destination);
        }
        // Anything that is not a ServerConnection, including null, shows this raw Turkish text
        // without going through L, unlike the localized fallback above.
        return "Bilinmeyen";
    }

    /// <summary>
    /// The binding is display-only, so writing back from the target fails.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
