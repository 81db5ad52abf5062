/*
 * Saves the server form of the servers view into the shared configuration, either updating the
 * entry being edited or adding a new one. SaveServer first fills fixed host values for
 * destinations without a user endpoint and works out the endpoint to store. It then runs
 * validation that returns early with a warning, and copies the form into a ServerConnection with a
 * destination-specific settings dictionary. On success it carries a rename into backup sets'
 * target lists, persists through SaveConfiguration, resyncs mirror schedules and reloads the list.
 * BrowseCertificate fills CertificatePath from a file dialog.
 */
using BackupClient.UI.Services;
using BackupClient.UI.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Contracts;
using Shared.Contracts.Models;
using Shared.Contracts.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BackupClient.UI.ViewModels
{
    public partial class ServersViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit's source generator exposes this method as SaveServerCommand for binding; it
        /// takes no parameter and reads all its input from the view model's own properties.
        /// </summary>
        [RelayCommand]
        private void SaveServer()
        {
            // Reset first so that any early return below leaves the flag false; it becomes true
            // only after the configuration is written and the list reloaded.
            LastSaveSucceeded = false;
            // Destinations with no user-entered endpoint get a fixed Host label and fixed Port and
            // UseTls values. These go into the form properties before any validation, so they stay
            // there even if a later check rejects the save.
            if (BackupDestination == BackupDestinationType.NexusStorage)
            {
                // For this destination, port 443 with TLS on is set regardless of what the form
                // held.
                Host = "Nexus ataması";
                Port = 443;
                UseTls = true;
            }
            else if (BackupDestination == BackupDestinationType.GoogleDrive)
            {
                // Cloud providers get Port 0 and no TLS; their real connection details go into the
                // CloudConfig dictionary built further down.
                Host = "Google Drive";
                Port = 0;
                UseTls = false;
            }
            else if (BackupDestination == BackupDestinationType.OneDrive)
            {
                Host = "Microsoft OneDrive";
                Port = 0;
                UseTls = false;
            }
            else if (BackupDestination == BackupDestinationType.Dropbox)
            {
                Host = "Dropbox";
                Port = 0;
                UseTls = false;
            }
            else if (BackupDestination == BackupDestinationType.YandexDisk)
            {
                Host = "Yandex Disk";
                Port = 0;
                UseTls = false;
            }

            // For SqlMirror the stored host is the mirror server field, falling back to Host when
            // that is blank; every other destination uses Host as is.
            string effectiveEndpointHost = BackupDestination == BackupDestinationType.SqlMirror
                ? (string.IsNullOrWhiteSpace(SqlMirrorServer) ? Host : SqlMirrorServer!)
                : Host;
            // In agent mode SqlMirror uses the agent port, replacing any value of 0 or below with
            // RemoteAgentTcpPort before normalizing; e.g. SqlMirrorAgentPort 0 stores the
            // normalized default port. Without the agent SqlMirrorPort is used, and other
            // destinations keep Port.
            int effectiveEndpointPort = BackupDestination == BackupDestinationType.SqlMirror
                ? (SqlMirrorViaAgent
                    ? JalriDexEnvironment.NormalizeRemoteAgentListenPort(SqlMirrorAgentPort > 0 ? SqlMirrorAgentPort : JalriDexEnvironment.RemoteAgentTcpPort)
                    : SqlMirrorPort)
                : Port;

            // The token checks run before the name check, so a missing token is reported even when
            // the name is also empty.
            if (BackupDestination == BackupDestinationType.Dropbox && string.IsNullOrWhiteSpace(DropboxAccessToken))
            {
                LocalizedMessageBox.Show("Dropbox Access Token girin.", "Uyarı", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (BackupDestination == BackupDestinationType.YandexDisk && string.IsNullOrWhiteSpace(YandexDiskAccessToken))
            {
                LocalizedMessageBox.Show("Yandex Disk OAuth token girin.", "Uyarı", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // A blank or whitespace-only name stops the save; otherwise the name is trimmed and
            // written back, so the lookup and rename logic below compare trimmed names.
            if (string.IsNullOrWhiteSpace(ServerName))
            {
                LocalizedMessageBox.Show("Sunucu Adı boş bırakılamaz.", "Uyarı", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
            ServerName = ServerName.Trim();

            // A Server destination with no host is saved as localhost, and Host is updated too so
            // the form shows what was stored.
            if (BackupDestination == BackupDestinationType.Server && string.IsNullOrWhiteSpace(effectiveEndpointHost))
            {
                effectiveEndpointHost = "localhost";
                Host = effectiveEndpointHost;
            }

            // SqlMirror has no default host; an empty value here means both SqlMirrorServer and
            // Host were blank.
            if (BackupDestination == BackupDestinationType.SqlMirror && string.IsNullOrWhiteSpace(effectiveEndpointHost))
            {
                LocalizedMessageBox.Show("SQL Mirror için hedef sunucu boş bırakılamaz.", "Uyarı", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // SqlMirror inputs are checked before an entry is changed or added, so a rejected save
            // leaves the configuration as it was.
            if (BackupDestination == BackupDestinationType.SqlMirror)
            {
                if (!SelectedSqlBackupNames.Any())
                {
                    LocalizedMessageBox.Show("SQL Mirror için en az bir SQL yedekleme seçmelisiniz.", "Uyarı",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                // Every selected SQL backup must use full plus differential mode; any that do not
                // are listed by name in the warning and nothing is saved.
                var nonFdLinks = _config.SqlBackups
                    .Where(x => SelectedSqlBackupNames.Contains(x.Name) && !x.UseFullAndDifferential)
                    .Select(x => x.Name).ToList();
                if (nonFdLinks.Count > 0)
                {
                    LocalizedMessageBox.Show(
                        "SQL Mirror hedefinde sadece 'Full + Fark' yöntemi kullanan SQL yedeklemeler seçilebilir.\n\nUygun olmayanlar: " + string.Join(", ", nonFdLinks),
                        "Kural İhlali", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // A UNC staging path is required only when the mirror does not go through the
                // agent; the validator returns null for acceptable input and a message otherwise.
                var mirrorGoErr = GetSqlMirrorStagingUncValidationError(SqlMirrorStagingUnc, requireUncStaging: !SqlMirrorViaAgent);
                if (mirrorGoErr != null)
                {
                    LocalizedMessageBox.Show(mirrorGoErr, "SQL Mirror", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                // Only the pass or fail result and the error text are used here; the normalized
                // value is discarded, and the stored freshness fields are rebuilt from the raw
                // inputs further down. A generic message is shown if no error text comes back.
                if (!BackupClient.SqlBackup.SqlMirrorCatalogSnapshot.TryNormalizeFreshnessInputs(
                        MirrorFreshnessSchema,
                        MirrorFreshnessTable,
                        MirrorFreshnessColumn,
                        out _,
                        out var freshErr))
                {
                    LocalizedMessageBox.Show(
                        freshErr ?? "Veri güncellik ayarları geçersiz.",
                        "SQL Mirror",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }

            // With no entry being edited, the lookup uses the new name, so a name that matches a
            // stored one, ignoring case and surrounding spaces, updates that entry instead of
            // adding a duplicate; e.g. "Backup01" matches a stored " backup01". When editing, the
            // original name is used, so a rename still finds the old entry.
            ServerConnection? existing = string.IsNullOrWhiteSpace(_editingServerOriginalName)
                ? _config.Servers.FirstOrDefault(x => string.Equals(x.Name?.Trim(), ServerName, StringComparison.OrdinalIgnoreCase))
                : _config.Servers.FirstOrDefault(x => string.Equals(x.Name?.Trim(), _editingServerOriginalName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Kept so that backup sets pointing at the old name can be repointed after the
                // update.
                string oldServerName = existing.Name;
                existing.Name = ServerName;
                existing.Host = effectiveEndpointHost;
                existing.Port = effectiveEndpointPort;
                existing.UseTls = UseTls;
                // A whitespace-only certificate path is stored as null.
                existing.CertificatePath = string.IsNullOrWhiteSpace(CertificatePath) ? null : CertificatePath;
                existing.BackupDestination = BackupDestination;
                existing.UseTransferCompression = UseTransferCompression;
                existing.TransferCompressionFormat = NormalizeCompressionFormat(TransferCompressionFormat);
                // LocalDiskPath is kept only for LocalDisk, so switching to another destination
                // clears it.
                existing.LocalDiskPath = BackupDestination == BackupDestinationType.LocalDisk ? LocalDiskPath : null;

                // FTP and cloud settings are rebuilt from the form and cleared for destinations
                // that do not use them, so an entry moved to another destination keeps no stale
                // settings.
                if (BackupDestination == BackupDestinationType.Ftp)
                    existing.FtpConfig = BuildFtpConfigDictionary();
                else existing.FtpConfig = null;

                // Each cloud dictionary holds a Provider key plus that provider's folder and
                // credential fields, taken from the current form values.
                if (BackupDestination == BackupDestinationType.GoogleDrive)
                {
                    existing.CloudConfig = new Dictionary<string, string>
                    {
                        ["Provider"] = "GoogleDrive",
                        ["Folder"] = GoogleDriveFolder,
                        ["AccessToken"] = GoogleDriveAccessToken,
                        ["RefreshToken"] = GoogleDriveRefreshToken,
                        ["ClientId"] = GoogleDriveClientId,
                        ["ClientSecret"] = GoogleDriveClientSecret,
                        ["FolderId"] = GoogleDriveFolderId
                    };
                }
                else if (BackupDestination == BackupDestinationType.OneDrive)
                {
                    existing.CloudConfig = new Dictionary<string, string>
                    {
                        ["Provider"] = "OneDrive",
                        ["Folder"] = OneDriveFolder,
                        ["AccessToken"] = OneDriveAccessToken,
                        ["RefreshToken"] = OneDriveRefreshToken,
                        ["ClientId"] = OneDriveClientId,
                        ["ClientSecret"] = OneDriveClientSecret,
                        ["Tenant"] = OneDriveTenant
                    };
                }
                else if (BackupDestination == BackupDestinationType.Dropbox)
                {
                    existing.CloudConfig = new Dictionary<string, string>
                    {
                        ["Provider"] = "Dropbox",
                        ["Folder"] = DropboxFolder,
                        ["AccessToken"] = DropboxAccessToken,
                        ["RefreshToken"] = DropboxRefreshToken,
                        ["AppKey"] = DropboxAppKey,
                        ["AppSecret"] = DropboxAppSecret
                    };
                }
                else if (BackupDestination == BackupDestinationType.YandexDisk)
                {
                    existing.CloudConfig = new Dictionary<string, string>
                    {
                        ["Provider"] = "YandexDisk",
                        ["Folder"] = YandexDiskFolder,
                        ["AccessToken"] = YandexDiskAccessToken,
                        ["RefreshToken"] = YandexDiskRefreshToken,
                        ["ClientId"] = YandexDiskClientId,
                        ["ClientSecret"] = YandexDiskClientSecret
                    };
                }
                else if (BackupDestination == BackupDestinationType.SqlMirror)
                {
                    // The freshness settings depend on the table. With no table, the column is
                    // stored empty and the schema as "dbo"; with a table, a blank schema still
                    // becomes "dbo". Example: table " Orders ", schema "", column " Updated "
                    // stores dbo, Orders and Updated.
                    string fmTableTrimmed = (MirrorFreshnessTable ?? string.Empty).Trim();
                    string fmColumn = string.IsNullOrEmpty(fmTableTrimmed) ? string.Empty : (MirrorFreshnessColumn ?? string.Empty).Trim();
                    string fmSchema = string.IsNullOrEmpty(fmTableTrimmed)
                        ? "dbo"
                        : string.IsNullOrWhiteSpace(MirrorFreshnessSchema) ? "dbo" : MirrorFreshnessSchema.Trim();
                    // The dictionary's Port keeps SqlMirrorPort even in agent mode, while
                    // existing.Port above holds the agent port. MirrorAgentPort repeats the same
                    // fallback and normalization, and a blank target SQL server is stored as
                    // localhost.
                    existing.CloudConfig = new Dictionary<string, string>
                    {
                        ["Type"] = "SqlMirror",
                        ["Server"] = SqlMirrorServer,
                        ["Port"] = SqlMirrorPort.ToString(),
                        ["UseSqlAuth"] = SqlMirrorUseSqlAuth.ToString(),
                        ["Username"] = SqlMirrorUsername,
                        ["Password"] = SqlMirrorPassword,
                        ["MirrorStagingUnc"] = SqlMirrorStagingUnc ?? "",
                        ["MirrorViaAgent"] = SqlMirrorViaAgent.ToString(),
                        ["MirrorAgentPort"] = JalriDexEnvironment.NormalizeRemoteAgentListenPort(SqlMirrorAgentPort > 0 ? SqlMirrorAgentPort : JalriDexEnvironment.RemoteAgentTcpPort).ToString(),
                        ["MirrorAgentAuth"] = SqlMirrorAgentAuth ?? "",
                        ["MirrorAgentTlsThumbprint"] = SqlMirrorAgentTlsThumbprint ?? "",
                        ["MirrorTargetSqlServer"] = string.IsNullOrWhiteSpace(SqlMirrorTargetSqlServer) 
                            ? "localhost" 
                            : SqlMirrorTargetSqlServer.Trim(),
                        ["MirrorFreshnessSchema"] = fmSchema,
                        ["MirrorFreshnessTable"] = fmTableTrimmed,
                        ["MirrorFreshnessColumn"] = fmColumn
                    };
                }
                else existing.CloudConfig = null;

                // The lists are cleared and refilled in place rather than replaced, so the entry
                // keeps its existing list instances.
                existing.SqlBackupNames.Clear();
                foreach (var name in SelectedSqlBackupNames) existing.SqlBackupNames.Add(name);

                existing.OutlookBackupNames.Clear();
                foreach (var name in SelectedOutlookBackupNames) existing.OutlookBackupNames.Add(name);

                // A SqlMirror entry keeps no backup sets; its set list is emptied whatever the
                // form selection holds.
                if (BackupDestination != BackupDestinationType.SqlMirror)
                {
                    existing.BackupSetNames.Clear();
                    foreach (var name in SelectedBackupSetNames) existing.BackupSetNames.Add(name);
                }
                else
                {
                    existing.BackupSetNames.Clear();
                }

                // The comparison is ordinal, so a case-only rename such as "srv" to "SRV" is also
                // carried into the backup sets.
                if (!string.Equals(oldServerName, ServerName, StringComparison.Ordinal))
                {
                    foreach (var set in _config.BackupSets)
                    {
                        // The new name is added only where the old one was removed and is not
                        // already present, so a set gains no second copy of the same target.
                        if (set.TargetServerNames.Remove(oldServerName))
                        {
                            if (!set.TargetServerNames.Contains(ServerName))
                                set.TargetServerNames.Add(ServerName);
                        }
                    }
                }
            }
            else
            {
                // The new entry copies the selection collections into fresh lists, so later
                // changes to the form selections do not alter it.
                var newServer = new ServerConnection
                {
                    Name = ServerName, Host = effectiveEndpointHost, Port = effectiveEndpointPort,
                    UseTls = UseTls, CertificatePath = string.IsNullOrWhiteSpace(CertificatePath) ? null : CertificatePath,
                    BackupDestination = BackupDestination,
                    UseTransferCompression = UseTransferCompression,
                    TransferCompressionFormat = NormalizeCompressionFormat(TransferCompressionFormat),
                    LocalDiskPath = BackupDestination == BackupDestinationType.LocalDisk ? LocalDiskPath : null,
                    SqlBackupNames = new List<string>(SelectedSqlBackupNames),
                    BackupSetNames = BackupDestination == BackupDestinationType.SqlMirror ? new List<string>() : new List<string>(SelectedBackupSetNames),
                    OutlookBackupNames = new List<string>(SelectedOutlookBackupNames)
                };
                // FtpConfig and CloudConfig are set only for their own destinations; for others
                // they keep whatever ServerConnection initializes them to.
                if (BackupDestination == BackupDestinationType.Ftp)
                    newServer.FtpConfig = BuildFtpConfigDictionary();
                if (BackupDestination == BackupDestinationType.GoogleDrive)
                {
                    newServer.CloudConfig = new Dictionary<string, string>
                    {
                        ["Provider"] = "GoogleDrive", 
                        ["Folder"] = GoogleDriveFolder,
                        ["AccessToken"] = GoogleDriveAccessToken,
                        ["RefreshToken"] = GoogleDriveRefreshToken,
                        ["ClientId"] = GoogleDriveClientId,
                        ["ClientSecret"] = GoogleDriveClientSecret,
                        ["FolderId"] = GoogleDriveFolderId
                    };
                }
                else if (BackupDestination == BackupDestinationType.OneDrive)
                {
                    newServer.CloudConfig = new Dictionary<string, string>
                    {
                        ["Provider"] = "OneDrive", 
                        ["Folder"] = OneDriveFolder,
                        ["AccessToken"] = OneDriveAccessToken,
                        ["RefreshToken"] = OneDriveRefreshToken,
                        ["ClientId"] = OneDriveClientId,
                        ["ClientSecret"] = OneDriveClientSecret,
                        ["Tenant"] = OneDriveTenant
                    };
                }
                else if (BackupDestination == BackupDestinationType.Dropbox)
                {
                    newServer.CloudConfig = new Dictionary<string, string>
                    {
                        ["Provider"] = "Dropbox",
                        ["Folder"] = DropboxFolder,
                        ["AccessToken"] = DropboxAccessToken,
                        ["RefreshToken"] = DropboxRefreshToken,
                        ["AppKey"] = DropboxAppKey,
                        ["AppSecret"] = DropboxAppSecret
                    };
                }
                else if (BackupDestination == BackupDestinationType.YandexDisk)
                {
                    newServer.CloudConfig = new Dictionary<string, string>
                    {
                        ["Provider"] = "YandexDisk",
                        ["Folder"] = YandexDiskFolder,
                        ["AccessToken"] = YandexDiskAccessToken,
                        ["RefreshToken"] = YandexDiskRefreshToken,
                        ["ClientId"] = YandexDiskClientId,
                        ["ClientSecret"] = YandexDiskClientSecret
                    };
                }
                else if (BackupDestination == BackupDestinationType.SqlMirror)
                {
                    // The same freshness defaulting as in the update branch: no table means an
                    // empty column and schema "dbo".
                    string fmTableTrimmedNew = (MirrorFreshnessTable ?? string.Empty).Trim();
                    string fmColumnNew = string.IsNullOrEmpty(fmTableTrimmedNew)
                        ? string.Empty
                        : (MirrorFreshnessColumn ?? string.Empty).Trim();
                    string fmSchemaNew = string.IsNullOrEmpty(fmTableTrimmedNew)
                        ? "dbo"
                        : string.IsNullOrWhiteSpace(MirrorFreshnessSchema) ? "dbo" : MirrorFreshnessSchema.Trim();
                    // The key layout matches the update branch, so readers of the configuration
                    // see the same keys for new and updated mirror entries.
                    newServer.CloudConfig = new Dictionary<string, string>
                    {
                        ["Type"] = "SqlMirror",
                        ["Server"] = SqlMirrorServer,
                        ["Port"] = SqlMirrorPort.ToString(),
                        ["UseSqlAuth"] = SqlMirrorUseSqlAuth.ToString(),
                        ["Username"] = SqlMirrorUsername,
                        ["Password"] = SqlMirrorPassword,
                        ["MirrorStagingUnc"] = SqlMirrorStagingUnc ?? "",
                        ["MirrorViaAgent"] = SqlMirrorViaAgent.ToString(),
                        ["MirrorAgentPort"] = JalriDexEnvironment.NormalizeRemoteAgentListenPort(SqlMirrorAgentPort > 0 ? SqlMirrorAgentPort : JalriDexEnvironment.RemoteAgentTcpPort).ToString(),
                        ["MirrorAgentAuth"] = SqlMirrorAgentAuth ?? "",
                        ["MirrorAgentTlsThumbprint"] = SqlMirrorAgentTlsThumbprint ?? "",
                        ["MirrorTargetSqlServer"] = string.IsNullOrWhiteSpace(SqlMirrorTargetSqlServer) 
                            ? "localhost" 
                            : SqlMirrorTargetSqlServer.Trim(),
                        ["MirrorFreshnessSchema"] = fmSchemaNew,
                        ["MirrorFreshnessTable"] = fmTableTrimmedNew,
                        ["MirrorFreshnessColumn"] = fmColumnNew
                    };
                }
                // The new entry is appended only after every validation above has passed.
                _config.Servers.Add(newServer);
            }

            // The entry in _config has already been changed or added at this point, so a failed
            // write leaves the in-memory configuration ahead of the file. The list is not reloaded
            // and LastSaveSucceeded stays false.
            if (!SaveConfiguration())
            {
                LocalizedMessageBox.Show("Sunucu bilgileri kaydedilemedi. Lütfen dosya izinlerini kontrol edin.", "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // Mirror profili secili SQL yedekleri icin otomatik plan senkronizasyonu yap
            foreach (var mirrorLink in _config.SqlBackups.Where(x => x.UseSqlMirrorProfile))
            {
                // Runs for every SQL backup flagged with the mirror profile, not only those
                // selected for this server, and only after the write has succeeded.
                BackupClient.UI.Helpers.SqlMirrorScheduleSync.SyncAfterSqlBackupSave(_config, mirrorLink.Name);
            }

            // After reloading, the saved name becomes the name under edit, so saving the same form
            // again updates this entry by that name.
            LoadServers();
            _editingServerOriginalName = ServerName;
            LastSaveSucceeded = true;
            LocalizedMessageBox.Show("Sunucu bilgileri kaydedildi.", "Başarılı", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        [RelayCommand]
        private void BrowseCertificate()
        {
            // The filter offers .pfx and .cer files first, with an all-files fallback.
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Sertifika Seç", Filter = "Sertifika Kodları (*.pfx;*.cer)|*.pfx;*.cer|All files (*.*)|*.*" };
            // ShowDialog returns a nullable bool; only an explicit true assigns the path, so
            // cancelling leaves CertificatePath unchanged.
            if (dialog.ShowDialog() == true) CertificatePath = dialog.FileName;
        }
    }
}
