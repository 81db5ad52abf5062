/*
 * Sends a finished local backup to the server's configured destination. Destinations are the
 * backup REST service, FTP for single SQL files, OneDrive through a cloud client, or Google Drive
 * through its upload API. The service path checks the client id, registering it through the local
 * license key when it is missing or unknown to the server. It then gets a session token and job
 * id, streams every file as 1 MiB chunks, and closes the job with a hash over relative paths,
 * sizes and write times. The cloud paths zip the folder into a temporary archive that is deleted
 * in every case. `_config` (client id, serial number, timeouts, endpoint list) and
 * `server.CloudConfig` (OAuth tokens) are shared state, and both are written back through
 * `SaveConfiguration`.
 */
using BackupClient.BackupEngine;
using BackupClient.BackupEngine.Providers;
using BackupClient.Core;
using BackupClient.Core.Services;
using BackupClient.Network;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentFTP;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Logging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using BackupAuthorizationResponse = Shared.Contracts.DTOs.BackupAuthorizationResponse;
using BackupCompleteRequest = Shared.Contracts.DTOs.BackupCompleteRequest;
using BackupCompleteResponse = Shared.Contracts.DTOs.BackupCompleteResponse;
using BackupTypeDto = Shared.Contracts.DTOs.BackupTypeDto;
using ChunkUploadRequest = Shared.Contracts.DTOs.ChunkUploadRequest;
using ChunkUploadResponse = Shared.Contracts.DTOs.ChunkUploadResponse;
using ClientRegistrationRequest = Shared.Contracts.DTOs.ClientRegistrationRequest;
using ClientRegistrationResponse = Shared.Contracts.DTOs.ClientRegistrationResponse;
using static BackupClient.UI.Services.LocalizedMessageBox;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    /// <summary>
    /// Runs one full service upload: authorize, upload each file chunk by chunk in list order, then
    /// complete. Any rejection or failure becomes an `InvalidOperationException`.
    /// `preserveUploadRelativeTree` keeps each file's own relative path; otherwise the path goes
    /// through the shared layout mapping.
    /// </summary>
    private async Task UploadDirectoryToBackupServiceSingleAsync(
        ServerConnection server,
        string localBackupDirectory,
        List<string> allFiles,
        string backupSetName,
        Action<string>? logAction,
        CancellationToken ct,
        bool preserveUploadRelativeTree = false,
        bool forceUncompressed = false)
    {
        // Values of zero or less fall back to defaults: 45 s to authorize, 120 s per chunk and 180
        // s to complete. For example, `BackupApiChunkTimeoutSeconds = 0` gives 120 s.
        var authorizeTimeout = TimeSpan.FromSeconds(_config.BackupApiAuthorizeTimeoutSeconds > 0 ? _config.BackupApiAuthorizeTimeoutSeconds : 45);
        var chunkTimeout = TimeSpan.FromSeconds(_config.BackupApiChunkTimeoutSeconds > 0 ? _config.BackupApiChunkTimeoutSeconds : 120);
        var completeTimeout = TimeSpan.FromSeconds(_config.BackupApiCompleteTimeoutSeconds > 0 ? _config.BackupApiCompleteTimeoutSeconds : 180);
        // Sizes are read before anything is sent and passed to authorization as the expected size.
        // A file that has vanished makes `FileInfo.Length` throw here, before any request.
        var estimatedSize = allFiles.Sum(f => new FileInfo(f).Length);

        logAction?.Invoke(string.Format(L("    JalriDex Control Center sunucusu yetkilendirme: Set={0}, Dosya={1}"), backupSetName, allFiles.Count));

        // Created outside the try so that the finally block disposes it on every exit path,
        // including failures during registration or authorization.
        var apiClient = new RestBackupApiClient(server, null, null, LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _));
        try
        {
            // Only builds the scheme for the log line below; the client itself was built from
            // `server`.
            var baseUrl = server.UseTls ? "https" : "http";
            logAction?.Invoke(string.Format(L("    REST API hazır: {0}://{1}:{2}"), baseUrl, server.Host, server.Port));

            // A client id that does not parse as a Guid triggers one auto-registration.
            // Registration writes `_config.ClientId`, so the value is parsed again; a failed
            // registration or a still-invalid id aborts the upload.
            if (!Guid.TryParse(_config.ClientId, out var clientId))
            {
                logAction?.Invoke(L("    Geçerli ClientId bulunamadı, otomatik kayıt deneniyor..."));
                var registered = await TryAutoRegisterMissingClientAsync(apiClient, logAction, ct);
                if (!registered || !Guid.TryParse(_config.ClientId, out clientId))
                    throw new InvalidOperationException(L("Client kimliği geçersiz. Lütfen client yeniden kayıt/aktivasyon yapın."));
            }

            var backupTypeDto = InferBackupTypeForServerLayout(allFiles, backupSetName);
            BackupAuthorizationResponse auth = await RequestBackupAuthorizationWithRetryAsync(
                apiClient, clientId, server, estimatedSize, backupTypeDto, authorizeTimeout, ct, logAction);

            // A locally valid id can still be unknown to the server. Only this exact combination
            // leads to registration and a second authorization: not authorized, error code
            // "Unauthorized", and a message containing the client-not-found text. Any other
            // rejection goes straight to the check below.
            if (!auth.IsAuthorized &&
                string.Equals(auth.ErrorCode, "Unauthorized", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(auth.ErrorMessage) &&
                auth.ErrorMessage.Contains("Client bulunamadı", StringComparison.OrdinalIgnoreCase))
            {
                logAction?.Invoke(L("    Sunucu client kaydı bulamadı, otomatik kayıt yapılıyor..."));
                var registered = await TryAutoRegisterMissingClientAsync(apiClient, logAction, ct);
                // If registration fails, `auth` keeps the first rejected response, and the next
                // check turns it into an exception.
                if (registered && Guid.TryParse(_config.ClientId, out var retryClientId))
                {
                    clientId = retryClientId;
                    auth = await RequestBackupAuthorizationWithRetryAsync(
                        apiClient, clientId, server, estimatedSize, backupTypeDto, authorizeTimeout, ct, logAction);
                }
            }

            // Uploading needs all three: authorized, a session token and a job id. If any is
            // missing, the server's error code and message are thrown.
            if (!auth.IsAuthorized || string.IsNullOrWhiteSpace(auth.SessionToken) || string.IsNullOrWhiteSpace(auth.BackupJobId))
            {
                throw new InvalidOperationException(string.Format(L("Sunucu yetkilendirme reddedildi: {0} - {1}"), auth.ErrorCode, auth.ErrorMessage));
            }

            logAction?.Invoke(string.Format(
                L("    ✓ Sunucuya bağlanıldı; yedek oturumu yetkilendirildi (iş: {0})."),
                auth.BackupJobId));

            // The delay comes from the normalized performance profile and is applied only after
            // every fourth chunk in the loop below.
            var uploadYieldDelayMs = GetUploadYieldDelayMs(
                NormalizeBackupPerformanceProfile(_config.BackupPerformanceProfile));

            // Counts the bytes actually sent, which become `TotalSize` on completion. This can
            // differ from `estimatedSize` if files change during the upload.
            long totalUploadedBytes = 0;
            var fileCounter = 0;
            foreach (var filePath in allFiles)
            {
                ct.ThrowIfCancellationRequested();
                fileCounter++;
                // Relative to `localBackupDirectory`. In preserve mode, backslashes become forward
                // slashes before the path is sanitized for disk combining.
                var relativePath = System.IO.Path.GetRelativePath(localBackupDirectory, filePath);
                var uploadRelativePath = preserveUploadRelativeTree
                    ? Shared.Contracts.Storage.BackupPhysicalStorageLayout.SanitizeRelativePathForDiskCombine(
                        relativePath.Replace('\\', '/'))
                    : MapUploadRelativePath(relativePath);

                try
                {
                    var fileInfo = new FileInfo(filePath);
                    // `totalChunks` is the length divided by 1 MiB, rounded up, with a minimum of
                    // 1. For example, 2.5 MiB gives 3 chunks, exactly 1 MiB gives 1, and an empty
                    // file gives 1.
                    var totalChunks = (int)Math.Max(1, Math.Ceiling(fileInfo.Length / (1024d * 1024d)));
                    logAction?.Invoke(string.Format(
                        L("    [{0}/{1}] Yükleniyor: {2} ({3:F2} MB)"),
                        fileCounter,
                        allFiles.Count,
                        uploadRelativePath,
                        fileInfo.Length / 1024d / 1024d));

                    // Opened per file; `await using` releases it before the next file is opened.
                    await using var fileStream = System.IO.File.OpenRead(filePath);
                    // The read buffer is reused for every chunk. Each chunk is copied into its own
                    // exact-length payload so the hash and the request cover only the bytes read.
                    var buffer = new byte[1024 * 1024];
                    var chunkIndex = 0;
                    while (true)
                    {
                        var bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length, ct);

                        // Stops at end of stream, except on the first pass over an empty file.
                        // Trace for length 0: at chunkIndex 0 there is no break, so a zero-byte
                        // chunk 0 is sent; chunkIndex becomes 1, the next read returns 0, and the
                        // loop breaks.
                        if (bytesRead <= 0 && (fileInfo.Length != 0 || chunkIndex != 0))
                        {
                            break;
                        }

                        var payload = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, payload, 0, bytesRead);

                        // `ChunkHash` is the uppercase hex SHA-256 of exactly this payload.
                        var chunkRequest = new ChunkUploadRequest
                        {
                            SessionToken = auth.SessionToken,
                            BackupJobId = auth.BackupJobId,
                            FileRelativePath = uploadRelativePath,
                            ChunkIndex = chunkIndex,
                            TotalChunks = totalChunks,
                            ChunkSize = bytesRead,
                            ChunkHash = ComputeSha256Hex(payload),
                            HmacSignature = ComputeSha256Hex(payload),
                        };

                        // Each chunk goes through `ExecuteWithRetryAsync` with the per-chunk
                        // timeout and the caller's token. A response that arrives but reports
                        // failure is checked separately below.
                        ChunkUploadResponse chunkResponse = await ExecuteWithRetryAsync(
                            async token => await apiClient.UploadChunkAsync(
                                chunkRequest,
                                payload,
                                token),
                            ct,
                            chunkTimeout);

                        // A chunk the server rejects ends the whole upload, and the chunk index
                        // appears in the message.
                        if (!chunkResponse.IsSuccess)
                        {
                            throw new InvalidOperationException(string.Format(L("Chunk yükleme hatası ({0}#{1}): {2}"), uploadRelativePath, chunkIndex, chunkResponse.ErrorMessage));
                        }

                        totalUploadedBytes += bytesRead;
                        // Incremented only after the server accepts the chunk, so chunk indexes
                        // run 0, 1, 2… without gaps.
                        chunkIndex++;

                        // `(chunkIndex & 0x3) == 0` is true after chunks 4, 8, 12 and so on. With
                        // a delay configured, the upload therefore pauses roughly every 4 MiB.
                        if (uploadYieldDelayMs > 0 && (chunkIndex & 0x3) == 0)
                        {
                            await Task.Delay(uploadYieldDelayMs, ct);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Wraps every per-file failure with the upload path. This includes an
                    // `OperationCanceledException` from the read or the delay, which callers then
                    // see as an `InvalidOperationException`.
                    throw new InvalidOperationException(string.Format(L("Dosya sunucuya yüklenemedi: {0}. Hata: {1}"), uploadRelativePath, ex.Message), ex);
                }
            }

            // Computed after the upload from the files' current metadata, using the same base
            // directory as the relative paths.
            string localManifestHash = ComputeManifestHash(allFiles, localBackupDirectory);

            // `TotalSize` is the counted bytes sent, not the estimate; `TotalFiles` is the size of
            // the input list.
            BackupCompleteResponse completeResponse = await apiClient.CompleteBackupWithNetworkRecoveryAsync(
                new BackupCompleteRequest
                {
                    SessionToken = auth.SessionToken,
                    BackupJobId = auth.BackupJobId,
                    TotalFiles = allFiles.Count,
                    TotalSize = totalUploadedBytes,
                    ManifestHash = localManifestHash
                },
                completeTimeout,
                ct);

            if (!completeResponse.IsSuccess)
            {
                throw new InvalidOperationException(string.Format(L("Yedekleme tamamlama hatası: {0}"), completeResponse.ErrorMessage));
            }

            logAction?.Invoke(string.Format(L("    Sunucu yükleme tamamlandı. Toplam: {0} dosya, {1:F2} MB"), allFiles.Count, totalUploadedBytes / 1024d / 1024d));
        }
        finally
        {
            // Runs on success and on every exception path above.
            apiClient.Dispose();
        }
    }

    /// <summary>
    /// Wraps one SQL file in a list and routes it by destination. Server and FTP are handled; every
    /// other destination throws.
    /// </summary>
    private async Task UploadSingleSqlBackupToDestinationAsync(ServerConnection server, string localBackupDirectory, string sqlFilePath, Action<string>? logAction, CancellationToken ct)
    {
        var filesForUpload = new List<string> { sqlFilePath };

        if (server.BackupDestination == BackupDestinationType.Server)
        {
            // The "SQL-Pipeline" marker in the set name is what `InferBackupTypeForServerLayout`
            // maps to `SqlDatabase`.
            var backupSetName = $"Manual-{server.Name}-SQL-Pipeline";
            await UploadFilesToBackupServiceAsync(
                server, localBackupDirectory, filesForUpload, backupSetName, logAction, ct, preserveUploadRelativeTree: false, forceUncompressed: false);
            return;
        }

        if (server.BackupDestination == BackupDestinationType.Ftp)
        {
            await UploadFilesToFtpAsync(server, localBackupDirectory, filesForUpload, logAction, ct);
            return;
        }

        throw new InvalidOperationException("SQL pipeline yükleme sadece Servis ve FTP hedefleri için desteklenir.");
    }

    /// <summary>
    /// The first matching rule wins. A set name containing "SQL-Pipeline" gives `SqlDatabase` for
    /// any file list. A name containing "COMPRESSED" with one file gives `ZipArchive` whatever the
    /// extension. A single ".zip" gives `ZipArchive` and a single ".BAK" gives `SqlDatabase`. Two
    /// or more files, or an empty list, give `Full`.
    /// </summary>
    private static BackupTypeDto InferBackupTypeForServerLayout(List<string> allFiles, string backupSetName)
    {
        if (!string.IsNullOrWhiteSpace(backupSetName) &&
            backupSetName.Contains("SQL-Pipeline", StringComparison.OrdinalIgnoreCase))
        {
            return BackupTypeDto.SqlDatabase;
        }

        if (!string.IsNullOrWhiteSpace(backupSetName) &&
            backupSetName.Contains("COMPRESSED", StringComparison.OrdinalIgnoreCase) &&
            allFiles.Count == 1)
        {
            return BackupTypeDto.ZipArchive;
        }

        if (allFiles.Count == 1)
        {
            var ext = Path.GetExtension(allFiles[0]);
            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                return BackupTypeDto.ZipArchive;
            if (ext.Equals(".bak", StringComparison.OrdinalIgnoreCase))
                return BackupTypeDto.SqlDatabase;
        }

        return BackupTypeDto.Full;
    }

    /// <summary>
    /// Lists every file under the folder recursively, sorted case-insensitively. With
    /// `skipSqlFolder`, everything under the top-level SQL folder is dropped. For example,
    /// "SQL/db.bak" is removed, while "Data/SQL/x.bak" and "SQLite.db" are kept.
    /// </summary>
    private static List<string> CollectFilesForUpload(string localBackupDirectory, bool skipSqlFolder)
    {
        var allFiles = Directory.GetFiles(localBackupDirectory, "*", SearchOption.AllDirectories)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!skipSqlFolder)
            return allFiles;

        return allFiles
            .Where(path =>
            {
                // Backslashes are normalized so the "SQL/" prefix check works with Windows
                // separators.
                var relative = Path.GetRelativePath(localBackupDirectory, path).Replace('\\', '/');
                return !relative.StartsWith("SQL/", StringComparison.OrdinalIgnoreCase) 
                    && !relative.Equals("SQL", StringComparison.OrdinalIgnoreCase);
            })
            .ToList();
    }

    /// <summary>
    /// Returns a path to the SQL backup inside the session's SQL folder, or null. A blank input
    /// gives null. A file already under the folder is returned as its full path. Any other file is
    /// copied in by file name, overwriting an existing copy. Any exception is logged and also gives
    /// null, so callers must handle null.
    /// </summary>
    private static string? EnsureSqlBackupInSessionFolder(string? backupPath, string sqlBackupDir, Action<string>? logAction)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(backupPath))
                return null;

            var sourcePath = Path.GetFullPath(backupPath);
            var sessionSqlDir = Path.GetFullPath(sqlBackupDir);
            // The test is a case-insensitive string prefix on the two full paths.
            if (sourcePath.StartsWith(sessionSqlDir, StringComparison.OrdinalIgnoreCase))
                return sourcePath;

            Directory.CreateDirectory(sqlBackupDir);
            var targetPath = Path.Combine(sqlBackupDir, Path.GetFileName(sourcePath));
            File.Copy(sourcePath, targetPath, overwrite: true);
            logAction?.Invoke(string.Format(L("    SQL yedeği oturum klasörüne kopyalandı: {0}"), Path.GetFileName(targetPath)));
            return targetPath;
        }
        catch (Exception ex)
        {
            logAction?.Invoke(string.Format(L("    ⚠ SQL yedeği oturum klasörüne kopyalanamadı: {0}"), ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Used only when the upload does not preserve the original relative tree.
    /// </summary>
    private static string MapUploadRelativePath(string originalRelativePath)
    {
        return Shared.Contracts.Storage.BackupPhysicalStorageLayout.MapClientUploadTreeRelativePath(originalRelativePath);
    }

    /// <summary>
    /// Registers this machine on the service and stores the returned id. It needs `LicenseService`
    /// from the app's service provider and a non-blank local license key. The client name falls
    /// back to the machine name, which is also sent as both machine id and machine name. Every
    /// missing piece, rejection or exception, cancellation included, is logged and returns false
    /// rather than throwing.
    /// </summary>
    private async Task<bool> TryAutoRegisterMissingClientAsync(RestBackupApiClient apiClient, Action<string>? logAction, CancellationToken ct)
    {
        try
        {
            var licenseService = App.ServiceProvider.GetService<LicenseService>();
            if (licenseService == null)
            {
                logAction?.Invoke(L("    Otomatik kayıt atlandı: LicenseService bulunamadı."));
                return false;
            }

            var licenseKey = await licenseService.GetCurrentLicenseKeyAsync();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                logAction?.Invoke(L("    Otomatik kayıt atlandı: yerel lisans anahtarı bulunamadı."));
                return false;
            }

            var request = new ClientRegistrationRequest
            {
                LicenseKey = licenseKey,
                ClientName = string.IsNullOrWhiteSpace(_config.ClientName) ? Environment.MachineName : _config.ClientName,
                MachineId = Environment.MachineName,
                MachineName = Environment.MachineName
            };

            var response = await apiClient.RegisterClientAsync(request, ct);
            if (!response.IsSuccess || !response.ClientId.HasValue)
            {
                logAction?.Invoke(string.Format(L("    Otomatik kayıt başarısız: {0} - {1}"), response.ErrorCode, response.ErrorMessage));
                return false;
            }

            // Written to `_config` before saving, because the caller re-reads and re-parses
            // `_config.ClientId` after a true result.
            _config.ClientId = response.ClientId.Value.ToString();
            // The serial number changes only when the response carries a positive value; otherwise
            // the previous value stays.
            if (response.ClientSerialNo is > 0)
                _config.ClientSerialNumber = response.ClientSerialNo.Value;

            SaveConfiguration();
            logAction?.Invoke(string.Format(L("    Otomatik kayıt başarılı. Yeni ClientId: {0}"), _config.ClientId));
            return true;
        }
        catch (Exception ex)
        {
            logAction?.Invoke(string.Format(L("    Otomatik kayıt sırasında hata: {0}"), ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Builds an ordered list of service endpoints: the primary first, then each enabled extra
    /// endpoint that has a host. Every candidate is forced to the Server destination. It copies the
    /// primary's name and resume/retry settings and falls back to the primary's thumbprint when its
    /// own is blank. The network-heal wait defaults to 600 s when the primary's is not positive.
    /// </summary>
    private IEnumerable<ServerConnection> BuildBackupServiceCandidates(ServerConnection primary)
    {
        var list = new List<ServerConnection>();

        void TryAdd(string host, int port, bool useTls, string? thumbprint)
        {
            if (string.IsNullOrWhiteSpace(host))
                return;

            // Duplicates are matched on trimmed host (case-insensitive), port and TLS flag. For
            // example, "Api" on 443 with TLS and "api " on 443 with TLS give one candidate, while
            // "api" on 8443 adds a second.
            if (list.Any(x =>
                    string.Equals(x.Host, host.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    x.Port == port &&
                    x.UseTls == useTls))
                return;

            list.Add(new ServerConnection
            {
                Name = primary.Name,
                Host = host.Trim(),
                Port = port,
                BackupDestination = BackupDestinationType.Server,
                UseTls = useTls,
                TlsCertificateThumbprint = string.IsNullOrWhiteSpace(thumbprint) ? primary.TlsCertificateThumbprint : thumbprint,
                CompleteAfterNetworkHealWaitSeconds = primary.CompleteAfterNetworkHealWaitSeconds > 0
                    ? primary.CompleteAfterNetworkHealWaitSeconds
                    : 600,
                EnableResumableUpload = primary.EnableResumableUpload,
                UploadAlternatePathRetryCount = primary.UploadAlternatePathRetryCount,
                EnableBackupUploadResume = primary.EnableBackupUploadResume,
                BackupUploadAlternatePathRetryCount = primary.BackupUploadAlternatePathRetryCount,
            });
        }

        TryAdd(primary.Host, primary.Port, primary.UseTls, primary.TlsCertificateThumbprint);

        // A null endpoint list is treated as empty.
        var endpointServers = _config.ApiEndpointServers ?? [];
        foreach (var extra in endpointServers.Where(x => x.IsEnabled && !string.IsNullOrWhiteSpace(x.Host)))
        {
            TryAdd(extra.Host, extra.Port, extra.UseTls, extra.TlsCertificateThumbprint);
        }

        return list;
    }

    /// <summary>
    /// Sorts paths case-insensitively and writes one line per file as
    /// "relative|length|lastWriteUtcTicks". Paths use forward slashes, and the UTF-8 text is hashed
    /// with SHA-256. The input order never changes the result, but a rename, size change or new
    /// write time does. For example, "Data/a.txt|1024|…" is one line.
    /// </summary>
    private static string ComputeManifestHash(IEnumerable<string> filePaths, string baseDirectory)
    {
        var sb = new StringBuilder();
        foreach (var filePath in filePaths.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var fi = new FileInfo(filePath);
            var rel = Path.GetRelativePath(baseDirectory, filePath).Replace('\\', '/');
            sb.Append(rel).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks).Append('\n');
        }

        return ComputeSha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// Returns 64 uppercase hex characters from `Convert.ToHexString`.
    /// </summary>
    private static string ComputeSha256Hex(byte[] data)
    {
        var hash = SHA256.HashData(data);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Zips the folder into a temporary archive and uploads it through `CloudRestoreClient`.
    /// Success saves configuration and returns true. Cancellation is rethrown, while other
    /// exceptions are logged and return false. The archive is deleted in finally on every path.
    /// </summary>
    private async Task<bool> TryUploadToOneDriveApiAsync(ServerConnection server, string localBackupDirectory, Action<string>? logAction, CancellationToken ct)
    {
        var zipPath = CreateTempBackupZip(localBackupDirectory);
        try
        {
            using var cloudClient = new CloudRestoreClient(server, null);
            await cloudClient.UploadOneDriveArchiveAsync(zipPath, ct);
            SaveConfiguration();
            logAction?.Invoke("    OneDrive API yüklemesi doğrulandı: " + Path.GetFileName(zipPath));
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logAction?.Invoke("    OneDrive API yükleme hatası: " + ex.Message);
            return false;
        }
        finally
        {
            SafeDeleteFile(zipPath);
        }
    }

    /// <summary>
    /// Builds a Drive "multipart/related" request: a JSON metadata part with the name and optional
    /// parents, followed by the zip as a stream part. The caller owns the client and the returned
    /// response. The file stream is disposed only after `PostAsync` has completed.
    /// </summary>
    private static async Task<HttpResponseMessage> PostGoogleDriveMultipartUploadAsync(
        HttpClient client,
        string zipPath,
        string fileName,
        string? parentFolderId,
        CancellationToken ct)
    {
        var metadata = new Dictionary<string, object?>
        {
            ["name"] = fileName,
        };
        // Without a parent folder id, the metadata has no "parents" key and Drive places the file
        // in the root.
        if (!string.IsNullOrWhiteSpace(parentFolderId))
            metadata["parents"] = new[] { parentFolderId };

        await using var fs = File.OpenRead(zipPath);
        using var multipart = new MultipartContent("related");
        var metadataContent = new StringContent(
            JsonSerializer.Serialize(metadata),
            Encoding.UTF8);
        metadataContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        multipart.Add(metadataContent);

        var fileContent = new StreamContent(fs);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        multipart.Add(fileContent);

        return await client.PostAsync(
            "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart",
            multipart,
            ct);
    }

    /// <summary>İlk 500 karakter.</summary>
    private static string TrimGoogleApiErrorForLog(string? body, int maxLen = 500)
    {
        // Blank bodies give a placeholder, and CR/LF become spaces so the text stays on one log
        // line. For example, a 700-character body gives its first 500 characters plus an ellipsis.
        if (string.IsNullOrWhiteSpace(body))
            return "(gövde boş)";
        var t = body.Replace("\r", " ").Replace("\n", " ").Trim();
        return t.Length <= maxLen ? t : t[..maxLen] + "…";
    }

    /// <summary>
    /// Tries the Drive upload in stages and returns true on the first success. Without a stored
    /// access token it returns false before any zip is built. Every exception, cancellation
    /// included, is logged and returns false, and the temporary zip is always deleted.
    /// </summary>
    private async Task<bool> TryUploadToGoogleDriveApiAsync(ServerConnection server, string localBackupDirectory, Action<string>? logAction, CancellationToken ct)
    {
        var accessToken = server.CloudConfig?.GetValueOrDefault("AccessToken", string.Empty);
        if (string.IsNullOrWhiteSpace(accessToken))
            return false;

        var folderId = server.CloudConfig?.GetValueOrDefault("FolderId", string.Empty);
        var zipPath = CreateTempBackupZip(localBackupDirectory);
        try
        {
            var fileName = Path.GetFileName(zipPath);
            var parent = string.IsNullOrWhiteSpace(folderId) ? null : folderId;

            // Uses a new `HttpClient` per attempt with the given bearer token. It returns success,
            // status and body (empty on success); failures are written in full to the file log and
            // in trimmed form to the UI log.
            async Task<(bool Ok, HttpStatusCode Code, string Body)> TryDrive(string token, string? parentFolderId, string phase)
            {
                using var uploadClient = new HttpClient();
                uploadClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await PostGoogleDriveMultipartUploadAsync(uploadClient, zipPath, fileName, parentFolderId, ct);
                if (resp.IsSuccessStatusCode)
                {
                    logAction?.Invoke($"    Google Drive API upload ({phase}) başarılı: {fileName}");
                    return (true, resp.StatusCode, string.Empty);
                }

                var body = await resp.Content.ReadAsStringAsync(ct);
                AppFileLogger.Warning($"[GoogleDrive] Upload {phase} HTTP {(int)resp.StatusCode}: {body}");
                logAction?.Invoke($"    Google Drive API {phase} yanıt {(int)resp.StatusCode}: {TrimGoogleApiErrorForLog(body)}");
                return (false, resp.StatusCode, body);
            }

            // 1) Mevcut token ile dene
            var (ok, code1, body1) = await TryDrive(accessToken, parent, "ilk yükleme");
            // Reached only for the first attempt, made with the configured folder (or the root
            // when none is set).
            if (ok)
                return true;

            // Yanlış Project ID / Drive API kapalı: refresh ile aynı hata tekrarlanır.
            if (code1 == HttpStatusCode.Forbidden
                && GoogleDriveUploadHints.IsDriveApiDisabledInProject(body1))
            {
                GoogleDriveUploadHints.LogDriveApiDisabledAndOpenConsole(logAction, body1);
                return false;
            }

            // OAuth istemci hatası (401/403): «drive.file» ile elle açılmış klasör kimliğine yazma sık sık 403 verir.
            // Önce My Drive köküne (üst klasör yok) dene; sonra refresh.
            if (code1 == HttpStatusCode.Forbidden && !string.IsNullOrWhiteSpace(folderId))
            {
                logAction?.Invoke("    OAuth «drive.file» ile Google’da elle oluşturduğunuz klasör ID’sine yazma sık sık 403 döner. My Drive köküne (üst klasörsüz) yeniden deneniyor…");
                // A root upload still works when only writing into the chosen folder is refused.
                // If this retry fails for another reason, the flow continues to the token refresh
                // because `code1` is 403.
                var (ok0, _, body0) = await TryDrive(accessToken, null, "kök dizin (üst klasörsüz)");
                if (ok0)
                    return true;
                if (GoogleDriveUploadHints.IsDriveApiDisabledInProject(body0))
                {
                    GoogleDriveUploadHints.LogDriveApiDisabledAndOpenConsole(logAction, body0);
                    return false;
                }
            }

            // 401/403 bazen izin hatasıdır; yine de token yenileyip bir kez dene.
            if (code1 is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
            {
                logAction?.Invoke("    Google Drive API upload başarısız.");
                return false;
            }

            // Reached for a 401, or for a 403 that neither the disabled-API check nor the root
            // retry resolved.
            logAction?.Invoke("    Google token süresi dolmuş olabilir, yenileme deneniyor…");
            if (!await TryRefreshGoogleAccessTokenAsync(server, ct))
            {
                logAction?.Invoke("    Google token yenileme başarısız. Uzun süreli kullanım için Refresh Token + Client ID/Secret kaydedin.");
                logAction?.Invoke("    Google Drive API upload başarısız (yenileme yok).");
                return false;
            }

            // Re-read because a successful refresh writes the new token into `server.CloudConfig`.
            accessToken = server.CloudConfig?.GetValueOrDefault("AccessToken", string.Empty);
            if (string.IsNullOrWhiteSpace(accessToken))
                return false;

            // Tries the original target again, the configured folder when one is set.
            var (ok2, code2, body2) = await TryDrive(accessToken, parent, "yenileme sonrası");
            if (ok2)
                return true;

            if (code2 == HttpStatusCode.Forbidden
                && GoogleDriveUploadHints.IsDriveApiDisabledInProject(body2))
            {
                GoogleDriveUploadHints.LogDriveApiDisabledAndOpenConsole(logAction, body2);
                return false;
            }

            // The same root fallback as before, this time with the refreshed token. A second
            // refresh is never attempted.
            if (code2 == HttpStatusCode.Forbidden && !string.IsNullOrWhiteSpace(folderId))
            {
                var (ok3, _, body3) = await TryDrive(accessToken, null, "yenileme sonrası kök dizin");
                if (ok3)
                    return true;
                if (GoogleDriveUploadHints.IsDriveApiDisabledInProject(body3))
                {
                    GoogleDriveUploadHints.LogDriveApiDisabledAndOpenConsole(logAction, body3);
                    return false;
                }
            }

            logAction?.Invoke("    Google Drive API upload başarısız.");
            return false;
        }
        catch (Exception ex)
        {
            logAction?.Invoke("    Google Drive API upload hatası: " + ex.Message);
            return false;
        }
        finally
        {
            SafeDeleteFile(zipPath);
        }
    }

    /// <summary>
    /// Exchanges the stored refresh token for a new access token. It needs a refresh token, client
    /// id and client secret in `CloudConfig` and posts a refresh_token grant with a 30 s timeout.
    /// It returns false on missing input, a non-success status or an empty access token. Network,
    /// timeout and JSON exceptions are not caught here and reach the caller.
    /// </summary>
    private async Task<bool> TryRefreshGoogleAccessTokenAsync(ServerConnection server, CancellationToken ct)
    {
        if (server.CloudConfig is null)
            return false;

        var refreshToken = server.CloudConfig.GetValueOrDefault("RefreshToken", string.Empty);
        var clientId = server.CloudConfig.GetValueOrDefault("ClientId", string.Empty);
        var clientSecret = server.CloudConfig.GetValueOrDefault("ClientSecret", string.Empty);

        if (string.IsNullOrWhiteSpace(refreshToken) ||
            string.IsNullOrWhiteSpace(clientId) ||
            string.IsNullOrWhiteSpace(clientSecret))
        {
            return false;
        }

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["refresh_token"] = refreshToken,
            ["grant_type"] = "refresh_token"
        });

        var response = await client.PostAsync("https://oauth2.googleapis.com/token", form, ct);
        if (!response.IsSuccessStatusCode)
            return false;

        var payload = await response.Content.ReadFromJsonAsync<GoogleTokenResponse>(ct);
        if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken))
            return false;

        // `CloudConfig` is changed in place, which is how the caller sees the new token. The
        // refresh token is replaced only when the response includes a new one.
        server.CloudConfig["AccessToken"] = payload.AccessToken;
        if (!string.IsNullOrWhiteSpace(payload.RefreshToken))
            server.CloudConfig["RefreshToken"] = payload.RefreshToken;

        // Persists the updated tokens so later runs start from the refreshed access token.
        SaveConfiguration();
        return true;
    }
}
