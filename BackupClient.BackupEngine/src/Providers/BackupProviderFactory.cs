using System;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// Yedekleme hedef tipine göre ilgili <see cref="IBackupProvider"/> örneği üretir.
/// </summary>
public static class BackupProviderFactory
{
    /// <summary>
    /// 1 = FTP, 2 = Google Drive, 3 = OneDrive (Microsoft Graph),
    /// 6 = Dropbox, 7 = Yandex Disk.
    /// </summary>
    public static IBackupProvider CreateProvider(BackupDestinationType destinationType) => destinationType switch
    {
        BackupDestinationType.Ftp => new FtpBackupProvider(),
        BackupDestinationType.GoogleDrive => new GoogleDriveBackupProvider(),
        BackupDestinationType.OneDrive => new OneDriveBackupProvider(),
        BackupDestinationType.Dropbox => new DropboxBackupProvider(),
        BackupDestinationType.YandexDisk => new YandexDiskBackupProvider(),
        _ => throw new NotSupportedException($"Desteklenmeyen yedekleme hedefi: {destinationType}")
    };
}
