/*
 * Turns a backup catalog entry into a readable local file path for restore, and lists Google Drive
 * files page by page. Local entries pass through unchanged. Remote ones are downloaded into a
 * temporary folder, using a service endpoint list, FTP, Google Drive or an API cloud provider
 * chosen by RemoteProvider. Some branches also write back into the entry (ExpectedSha256,
 * VerifiedDuringDownload), so callers should read those fields after the call. On any failure the
 * partial download is removed before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;

namespace BackupClient.UI.Views.Pages
{
    public partial class RestorePage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Returns a path the restore can open directly. forSqlRestoreReadablePath picks a per-call
        /// folder under the SQL restore scratch root instead of the shared per-user RestoreTemp
        /// folder. Whenever a remote download finishes, the caller owns the returned file.
        /// </summary>
        private async Task<string> ResolveLocalBackupPathAsync(BackupEntry entry, bool forSqlRestoreReadablePath, CancellationToken cancellationToken)
        {
            // Local backups are never copied, so the caller must not delete this path as if it
            // were a temporary file.
            if (!entry.IsRemote)
            {
                return entry.SourceFullPath;
            }

            string tempRoot;
            // The plain restore folder is shared across calls, so uniqueness comes from the file
            // name prefix built below, not from the folder.
            if (!forSqlRestoreReadablePath)
            {
                tempRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Backup", "RestoreTemp");
            }
            else
            {
                string scratchRoot = Shared.Contracts.Models.AbClientPaths.SqlRestoreScratchRoot();
                // A fresh GUID folder per call lets the failure path delete the whole session
                // folder without touching other downloads.
                tempRoot = Path.Combine(scratchRoot, Guid.NewGuid().ToString("N"));
            }

            Directory.CreateDirectory(tempRoot);
            if (forSqlRestoreReadablePath)
            {
                // Both the scratch root and the session folder must exist before any bytes are
                // written, and the chosen folder is logged to the SQL diagnostics.
                BackupClient.Core.Restore.SqlRestoreArchiveHelper.EnsureScratchDirectoryExists(AppendSqlRestoreDiagLine);
                AppendSqlRestoreDiagLine("SQL restore download temp folder: " + tempRoot);
            }

            // Backslashes are turned into slashes so GetFileName keeps only the last segment on
            // every platform. For example "daily\\db.bak" becomes "db.bak", and a blank name
            // becomes "<guid>.bin".
            string fileName = string.IsNullOrWhiteSpace(entry.BackupName)
                ? $"{Guid.NewGuid():N}.bin"
                : Path.GetFileName(entry.BackupName.Replace('\\', '/'));
            // Rejects names that are empty after stripping directories or that hold characters
            // invalid in a file name, so the remote name can't steer where the file is written.
            if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidDataException("Uzak yedek dosya adı güvenli değil.");
            }

            // A GUID prefix keeps repeated downloads of the same backup from colliding in the
            // shared folder. For example "db.bak" becomes "3f2a…_db.bak".
            string localPath = Path.Combine(tempRoot, $"{Guid.NewGuid():N}_{fileName}");

            try
            {
                if (string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(entry.RemoteFileId))
                    {
                        throw new InvalidOperationException("Servis dosyası için fileId bilgisi eksik.");
                    }

                    // Several base URLs may be tried in turn; an empty list means there is nowhere
                    // to download from.
                    List<string> baseUrls = BuildServiceDownloadBaseUrls(entry);
                    if (baseUrls.Count == 0)
                    {
                        throw new InvalidOperationException("Servis dosyası için endpoint bilgisi eksik.");
                    }

                    // Only the error from the last URL tried is kept, and it is rethrown once
                    // every address has failed.
                    Exception lastError = null;
                    foreach (string baseUrl in baseUrls)
                    {
                        try
                        {
                            // Extra trailing slashes on the base URL are trimmed so the path joins
                            // with exactly one slash.
                            string downloadUrl = string.Concat(baseUrl.TrimEnd('/'), "/api/backup/restore-files/", entry.RemoteFileId, "/download");
                            using (HttpClient http = CreateServiceHttpClientForRequestUrl(downloadUrl, TimeSpan.FromMinutes(10.0)))
                            {
                                await using (Stream remoteStream = await http.GetStreamAsync(downloadUrl, cancellationToken))
                                {
                                    // File.Create truncates any partial file left by an earlier
                                    // failed URL, so each attempt starts from zero bytes.
                                    await using (FileStream localStream = File.Create(localPath))
                                    {
                                        await remoteStream.CopyToAsync(localStream, cancellationToken);
                                        return localPath;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            lastError = ex;
                        }
                    }

                    // The fallback exception is only reachable if no attempt recorded an error.
                    throw lastError ?? new InvalidOperationException("Servisten indirme tüm adreslerde başarısız oldu.");
                }

                if (string.Equals(entry.RemoteProvider, "FTP", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(entry.RemoteEndpoint) || string.IsNullOrWhiteSpace(entry.RemotePath))
                    {
                        throw new InvalidOperationException("FTP dosyası için endpoint/path bilgisi eksik.");
                    }

                    // The endpoint is split as "host:port". For example "ftp.example:2121" gives
                    // port 2121, while "ftp.example" or a non-numeric port falls back to 21.
                    string[] endpointParts = entry.RemoteEndpoint.Split(':', StringSplitOptions.RemoveEmptyEntries);
                    string host = endpointParts.FirstOrDefault() ?? throw new InvalidOperationException("FTP host yok.");
                    int port = endpointParts.Length > 1 && int.TryParse(endpointParts[1], out int parsedPort) ? parsedPort : 21;

                    await using (AsyncFtpClient ftp = FtpConnectionHelper.CreateClient(
                        host,
                        port,
                        entry.RemoteUsername ?? string.Empty,
                        entry.RemotePassword ?? string.Empty,
                        entry.RemoteUseSsl,
                        FtpConnectionHelper.NormalizeFtpMethod(entry.RemoteTransferMethod)))
                    {
                        await ftp.AutoConnect();
                        // Any status other than Success counts as failure. Resume has nothing to
                        // resume here because localPath is always a new name.
                        if (await ftp.DownloadFile(localPath, entry.RemotePath, FtpLocalExists.Resume, FtpVerify.None, null, cancellationToken) != FtpStatus.Success)
                        {
                            throw new IOException("FTP geri yükleme dosyası indirilemedi.");
                        }

                        // The checkbox belongs to the UI, so it is read through the Dispatcher in
                        // case this code runs off the UI thread.
                        bool verifyRequested = await Dispatcher.InvokeAsync(() => ChkVerifyIntegrity.IsChecked == true);
                        // Zip backups skip the sidecar hash file; every other FTP backup needs a
                        // ".sha256" file beside it when verification is requested.
                        if (verifyRequested && !entry.RemotePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            string hashPath = localPath + ".sha256";
                            try
                            {
                                if (await ftp.DownloadFile(hashPath, entry.RemotePath + ".sha256", FtpLocalExists.Resume, FtpVerify.None, null, cancellationToken) != FtpStatus.Success)
                                {
                                    throw new InvalidDataException("FTP yedeğinin doğrulama özeti yok; eski yedek için doğrulama seçimini kaldırabilirsiniz.");
                                }

                                string hashText = await File.ReadAllTextAsync(hashPath);
                                // The trimmed sidecar text becomes the expected hash that later
                                // verification compares against.
                                entry.ExpectedSha256 = hashText.Trim();
                            }
                            finally
                            {
                                // The hash file is temporary whether or not it downloaded, so it
                                // is removed on success and on failure.
                                if (File.Exists(hashPath))
                                {
                                    File.Delete(hashPath);
                                }
                            }
                        }

                        return localPath;
                    }
                }

                if (string.Equals(entry.RemoteProvider, "GoogleDrive", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(entry.RemoteFileId) || string.IsNullOrWhiteSpace(entry.RemoteEndpoint))
                    {
                        throw new InvalidOperationException("Google Drive dosyası için sunucu adı veya dosya kimliği eksik.");
                    }

                    // RemoteEndpoint names the configured server and RemoteFileId the Drive file;
                    // both must be present.
                    await DownloadGoogleDriveFileToPathAsync(entry.RemoteEndpoint, entry.RemoteFileId, localPath, cancellationToken);
                    return localPath;
                }

                if (IsApiCloudProvider(entry.RemoteProvider))
                {
                    // The server is matched by name, ignoring case, against the client config. A
                    // missing config, server list or match all end in the exception below.
                    Shared.Contracts.Models.ServerConnection server = LoadClientConfig()?.Servers?
                        .FirstOrDefault(s => string.Equals(s.Name, entry.RemoteEndpoint, StringComparison.OrdinalIgnoreCase));
                    if (server == null)
                    {
                        throw new InvalidOperationException("Bulut sunucusu yapılandırması bulunamadı.");
                    }

                    // The cloud download needs the catalog's file id and size, so an entry without
                    // them must be refreshed from the listing first.
                    if (string.IsNullOrWhiteSpace(entry.RemoteFileId) || !entry.ExpectedFileSize.HasValue)
                    {
                        throw new InvalidDataException("Bulut dosyası katalog bilgisi eksik; listeyi yenileyin.");
                    }

                    using (var cloudClient = new BackupClient.BackupEngine.Providers.CloudRestoreClient(server, null))
                    {
                        var cloudFile = new BackupClient.BackupEngine.Providers.CloudRestoreFile(
                            entry.RemoteFileId,
                            entry.BackupName,
                            entry.ExpectedFileSize.Value,
                            entry.BackupDateTime.ToUniversalTime(),
                            entry.RemoteHash,
                            entry.RemoteHashKind);
                        // The download result shows whether the file was verified in transit and
                        // is stored on the entry for the later integrity step.
                        entry.VerifiedDuringDownload = await cloudClient.DownloadAsync(cloudFile, localPath, CancellationToken.None);
                        // Credentials refreshed during the download are saved after it succeeds.
                        PersistRefreshedCloudCredentials(server);
                        return localPath;
                    }
                }

                throw new InvalidOperationException("Desteklenmeyen uzak kaynak türü.");
            }
            catch
            {
                // The caller never receives the path on failure, so the partial file is removed
                // here; a SQL restore download removes its per-call scratch session folder.
                if (forSqlRestoreReadablePath)
                {
                    BackupClient.Core.Restore.SqlRestoreArchiveHelper.TryDeleteSqlRestoreStagingFolder(localPath, AppendSqlRestoreDiagLine);
                }
                else
                {
                    try
                    {
                        // File.Delete does nothing for a missing file, and lock or permission
                        // errors are ignored so the original exception is the one rethrown.
                        File.Delete(localPath);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Yields Drive files that match query q lazily, one page of up to 1000 per request,
        /// following nextPageToken until none is returned. The token is cancelled through ct or
        /// through WithCancellation.
        /// </summary>
        private static async IAsyncEnumerable<RestorePage.GoogleDriveFileItem> EnumerateGoogleDriveFilesAsync(string q, string accessToken, [EnumeratorCancellation] CancellationToken ct)
        {
            string pageToken = null;
            do
            {
                // Only the fields the restore list uses are requested, which keeps each page's
                // response small.
                string url = string.Concat(
                    "https://www.googleapis.com/drive/v3/files?",
                    $"q={Uri.EscapeDataString(q)}&fields={Uri.EscapeDataString("nextPageToken, files(id, name, mimeType, modifiedTime, size)")}&pageSize=1000");
                if (!string.IsNullOrEmpty(pageToken))
                {
                    url = string.Concat(url, "&pageToken=", Uri.EscapeDataString(pageToken));
                }

                // A new client is created for each page with a two-minute timeout and the bearer
                // token attached.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2.0) })
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    using (HttpResponseMessage response = await http.GetAsync(url, ct))
                    {
                        // The body is read before the status check so a failed response can
                        // include a shortened copy of its text in the error.
                        string text = await response.Content.ReadAsStringAsync(ct);
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw new InvalidOperationException("Google Drive oturumu süresi doldu (401).");
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new InvalidOperationException($"Google Drive liste hatası: HTTP {(int)response.StatusCode} {RestorePage.TruncateForStatus(text, 180)}");
                        }

                        RestorePage.GoogleDriveFilesListResponse page = JsonSerializer.Deserialize<RestorePage.GoogleDriveFilesListResponse>(text);
                        // A response without a files array ends enumeration at once, even if a
                        // page token was present.
                        if (page?.Files == null)
                        {
                            yield break;
                        }

                        foreach (RestorePage.GoogleDriveFileItem item in page.Files)
                        {
                            // Items without an id can't be downloaded, so they are skipped rather
                            // than yielded.
                            if (string.IsNullOrWhiteSpace(item.Id))
                            {
                                continue;
                            }
                            yield return item;
                        }

                        // An empty or missing token ends the do-while loop after this page.
                        pageToken = page.NextPageToken;
                    }
                }
            }
            while (!string.IsNullOrEmpty(pageToken));
        }
    }
}
