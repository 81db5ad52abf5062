/*
 * Collects backups stored in Google Drive for each configured Google Drive server connection and
 * appends them to the page's shared _allBackups list as remote BackupEntry rows. For each server
 * it reads the folder and token settings from CloudConfig and tries a token refresh when the
 * access token is blank. It then lists the folder's files with retries and keeps only
 * backup-candidate files. Per-server failures are collected instead of thrown, and rows whose key
 * is already present are skipped, so repeated calls add no duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages
{
    public partial class RestorePage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Returns null when there is nothing to report, including when no Google Drive servers are
        /// configured; otherwise returns one combined error message.
        /// </summary>
        private async Task<string> LoadGoogleDriveBackupsAsync()
        {
            ClientConfiguration clientConfiguration = RestorePage.LoadClientConfig();
            // The null-conditional covers both a missing configuration and a missing server list.
            if (clientConfiguration?.Servers == null || clientConfiguration.Servers.Count == 0)
            {
                return null;
            }
            List<ServerConnection> list = clientConfiguration.Servers
                .Where(s => s.BackupDestination == BackupDestinationType.GoogleDrive && s.CloudConfig != null)
                .ToList();
            if (list.Count == 0)
            {
                return null;
            }
            List<string> errors = new List<string>();
            // Separates the case where every server failed from a partial failure, which changes
            // the returned message.
            bool anyListed = false;
            foreach (ServerConnection server in list)
            {
                try
                {
                    Dictionary<string, string> cloudConfig = server.CloudConfig;
                    // An empty FolderId is passed on to the listing call as is; the folder name
                    // serves only as a display label in SourcePath.
                    string folderId = CollectionExtensions.GetValueOrDefault(cloudConfig, "FolderId", string.Empty);
                    string folderName = CollectionExtensions.GetValueOrDefault(cloudConfig, "Folder", "Backup");
                    string accessToken = CollectionExtensions.GetValueOrDefault(cloudConfig, "AccessToken", string.Empty);
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        if (!await TryRefreshGoogleDriveAccessTokenAsync(server.Name, CancellationToken.None))
                        {
                            errors.Add(server.Name + ": Google Drive erişim anahtarı yok (Sunucular / Google ile oturum açın).");
                            continue;
                        }
                        // The refreshed token is read by reloading the configuration and finding
                        // the server again by name; the loop keeps iterating the earlier snapshot
                        // in list.
                        clientConfiguration = RestorePage.LoadClientConfig();
                        ServerConnection serverConnection = RestorePage.FindGoogleDriveServer(clientConfiguration, server.Name);
                        Dictionary<string, string> refreshedConfig = serverConnection?.CloudConfig;
                        // If the server is no longer found or has no AccessToken, this yields an
                        // empty string, which the next check reports as an error.
                        accessToken = (refreshedConfig == null ? null : CollectionExtensions.GetValueOrDefault(refreshedConfig, "AccessToken", string.Empty)) ?? string.Empty;
                    }
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        errors.Add(server.Name + ": Google Drive jetonu alınamadı.");
                        continue;
                    }
                    List<RestorePage.GoogleDriveFileItem> files = await ListGoogleDriveBackupFilesWithRetryAsync(server.Name, accessToken, folderId, CancellationToken.None);
                    // Set as soon as the listing succeeds, even when it returns no candidate
                    // files.
                    anyListed = true;
                    foreach (RestorePage.GoogleDriveFileItem file in files)
                    {
                        if (!RestorePage.IsGoogleDriveBackupCandidateFile(file))
                        {
                            continue;
                        }
                        // For example, server "Office" and file id "abc" give
                        // "googledrive|Office|abc"; the duplicate check below ignores case.
                        string key = "googledrive|" + server.Name + "|" + file.Id;
                        if (_allBackups.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        string extension = System.IO.Path.GetExtension(file.Name ?? string.Empty);
                        // Falls back to the Drive file id when the file has no usable name.
                        string backupName = string.IsNullOrWhiteSpace(file.Name) ? file.Id : file.Name;
                        string fileKindTag = BackupClient.Core.Restore.RestoreBackupDisplayHelper.InferContentKindTag(file.Name, backupName, extension, null);
                        // Only the "sql" tag maps to SQL; every other kind is shown as "Dosya".
                        string backupType = string.Equals(fileKindTag, "sql", StringComparison.OrdinalIgnoreCase) ? "SQL" : "Dosya";
                        DateTime value = RestorePage.ParseGoogleDriveModifiedTime(file.ModifiedTime);
                        _allBackups.Add(new BackupEntry
                        {
                            Key = key,
                            BackupName = backupName,
                            FriendlyBackupName = BackupClient.Core.Restore.RestoreBackupDisplayHelper.TryGetFriendlyBackupName(null, backupName),
                            ContentKindTag = fileKindTag,
                            SourcePath = "Google Drive (" + folderName + ")",
                            SourceFullPath = key,
                            Size = RestorePage.FormatDriveFileSize(file.Size),
                            BackupDate = value.ToString("dd/MM/yyyy HH:mm"),
                            BackupDateTime = value,
                            Extension = extension,
                            BackupType = backupType,
                            IsDirectory = false,
                            IsRemote = true,
                            RemoteProvider = "GoogleDrive",
                            RemoteEndpoint = server.Name,
                            RemoteFileId = file.Id,
                            RemotePath = file.Name
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Catching per server lets the remaining servers still be listed after one
                    // fails.
                    errors.Add(server.Name + ": " + ex.Message);
                }
            }
            // For example, if both of two servers fail, the bare joined errors are returned; if
            // one lists and one fails, the message gets the partial-failure prefix.
            if (!anyListed && errors.Count > 0)
            {
                return string.Join(" ", errors);
            }
            if (errors.Count > 0)
            {
                return "Bazı Google Drive hedeflerinde yedek listesi alınamadı: " + string.Join(" ", errors);
            }
            return null;
        }
    }
}
