/*
 * Uploads one local file to the backup server in three phases: make sure a server session exists,
 * authorize a backup job, stream the file in 1 MiB chunks, and then close the job with a manifest
 * hash. Stored client credentials are looked up by the server root address and the client id. When
 * none are stored, the device is registered with the license key first. The authorize step is
 * retried once after registration if the server reports that the client is unknown. The session
 * token and job id from authorization go on every chunk and on the final complete request. Any
 * refused step throws InvalidOperationException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;

namespace BackupClient.Network;

/// <summary>
/// Tek dosyayı (ör. PST) sunucuya parça parça yükler: authorize → chunk → <c>complete</c>.
/// </summary>
public static class SingleFileBackupServerUploader
{
    /// <summary>
    /// One mebibyte; this is both the read buffer size and the divisor for the chunk count sent to
    /// the server.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;

    /// <summary>
    /// Chooses the backup type from the extension alone, ignoring case: ".bak" gives SqlDatabase,
    /// ".zip" gives ZipArchive, and anything else, including no extension, gives Full.
    /// </summary>
    private static BackupTypeDto InferSingleFileBackupType(string localFilePath)
    {
        var ext = Path.GetExtension(localFilePath);
        if (ext.Equals(".bak", StringComparison.OrdinalIgnoreCase))
            return BackupTypeDto.SqlDatabase;
        if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return BackupTypeDto.ZipArchive;

        return BackupTypeDto.Full;
    }

    /// <summary>
    /// Yerel dosyayı <paramref name="fileRelativePathForServer"/> altında sunucuya gönderir (ör. "Outlook/mailbox.pst").
    /// </summary>
    public static async Task UploadAsync(
        ServerConnection server,
        Guid clientId,
        string clientName,
        string? licenseKeyForAutoRegister,
        string backupSetName,
        string localFilePath,
        string fileRelativePathForServer,
        X509Certificate2 clientCertificate,
        CancellationToken ct)
    {
        // A blank path and a missing file both throw FileNotFoundException before any network call
        // is made.
        if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            throw new FileNotFoundException("Yüklenecek dosya bulunamadı.", localFilePath);

        using var apiClient = new RestBackupApiClient(server, clientCertificate, null, false);

        // The credential lookup key is built from the server's scheme, host and port with a
        // trailing slash, not from the API path.
        var tokenPathAbs = new Uri($"{(server.UseTls ? "https" : "http")}://{server.Host}:{server.Port}/");
        // A null result means no stored session for this server and client id, so the device must
        // be registered before it can authorize.
        var session = ClientApiCredentials.Load(tokenPathAbs, clientId.ToString());
        if (session is null)
        {
            // Without a license key, registration is impossible, so the upload stops here.
            if (string.IsNullOrWhiteSpace(licenseKeyForAutoRegister))
                throw new InvalidOperationException("Bu cihaz için sunucu oturumu yok; önce güvenli lisans kaydı veya giriş yapın.");

            var reg = await apiClient.RegisterClientAsync(new ClientRegistrationRequest
            {
                LicenseKey = licenseKeyForAutoRegister,
                ClientName = clientName,
                MachineId = clientId.ToString(),
                MachineName = clientName,
            }, ct).ConfigureAwait(false);
            if (!reg.IsSuccess || reg.ClientId is null)
                throw new InvalidOperationException(reg.ErrorMessage ?? "Cihaz kaydı başarısız.");
            // The server-assigned id replaces the caller's id for the rest of the upload. When a
            // stored session was found, the caller's id is kept.
            clientId = reg.ClientId.Value;
        }

        var fileInfo = new FileInfo(localFilePath);
        var estimatedSize = fileInfo.Length;
        // Size and type are taken once here and reused if the authorize step is retried below.
        var backupType = InferSingleFileBackupType(localFilePath);
        var auth = await apiClient.AuthorizeBackupAsync(new BackupAuthorizationRequest
        {
            ClientId = clientId.ToString(),
            ClientName = string.IsNullOrWhiteSpace(clientName) ? Environment.MachineName : clientName,
            BackupSetName = backupSetName,
            EstimatedSize = estimatedSize,
            FileCount = 1,
            BackupType = backupType,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Nonce = Guid.NewGuid().ToString("N"),
        }, ct).ConfigureAwait(false);

        // The retry happens only when all of these hold: the request was refused, the code is
        // "Unauthorized", the message contains the server's "Client bulunamadı" text, and a
        // license key is available. Any other refusal falls straight through to the check that
        // throws.
        if (!auth.IsAuthorized
            && string.Equals(auth.ErrorCode, "Unauthorized", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(auth.ErrorMessage)
            && auth.ErrorMessage.Contains("Client bulunamadı", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(licenseKeyForAutoRegister))
        {
            var reg = await apiClient.RegisterClientAsync(new ClientRegistrationRequest
            {
                LicenseKey = licenseKeyForAutoRegister,
                ClientName = string.IsNullOrWhiteSpace(clientName) ? Environment.MachineName : clientName,
                MachineId = Environment.MachineName,
                MachineName = Environment.MachineName,
            }, ct).ConfigureAwait(false);
            // If this registration fails, the old id is kept and authorization is still attempted
            // once more. The check after this block then decides.
            if (reg.IsSuccess && reg.ClientId is not null)
                clientId = reg.ClientId.Value;

            // A fresh timestamp and nonce are generated, so the retry is not sent with the first
            // request's values.
            auth = await apiClient.AuthorizeBackupAsync(new BackupAuthorizationRequest
            {
                ClientId = clientId.ToString(),
                ClientName = string.IsNullOrWhiteSpace(clientName) ? Environment.MachineName : clientName,
                BackupSetName = backupSetName,
                EstimatedSize = estimatedSize,
                FileCount = 1,
                BackupType = backupType,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Nonce = Guid.NewGuid().ToString("N"),
            }, ct).ConfigureAwait(false);
        }

        // Both the session token and the job id are needed for every chunk and for the complete
        // call, so a missing one is treated as a refusal.
        if (!auth.IsAuthorized || string.IsNullOrWhiteSpace(auth.SessionToken) || string.IsNullOrWhiteSpace(auth.BackupJobId))
            throw new InvalidOperationException(
                "Sunucu yetkilendirme reddedildi: " + auth.ErrorCode + " — " + auth.ErrorMessage);

        // For example, 2.5 MiB gives ceil(2.5) = 3 and exactly 2 MiB gives 2. An empty file gives
        // 0, which Math.Max raises to 1. The checked cast throws OverflowException if the count
        // exceeds int.MaxValue.
        var totalChunks = Math.Max(1, checked((int)Math.Ceiling(fileInfo.Length / (double)ChunkSize)));
        await using var fs = File.OpenRead(localFilePath);
        // The buffer is reused for every read. Each chunk is copied out at 177 so the hash and the
        // payload cover only the bytes actually read.
        var buffer = new byte[ChunkSize];
        var chunkIndex = 0;
        int bytesRead;
        do
        {
            ct.ThrowIfCancellationRequested();
            bytesRead = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
            // A zero-byte read after at least one chunk means end of file, so nothing more is
            // sent. For an empty file the first read is zero with index 0, so one empty chunk 0 of
            // 1 is still sent, and the loop then exits because bytesRead is 0.
            if (bytesRead <= 0 && chunkIndex > 0)
                break;

            var chunkData = new byte[bytesRead];
            Buffer.BlockCopy(buffer, 0, chunkData, 0, bytesRead);
            var req = new ChunkUploadRequest
            {
                SessionToken = auth.SessionToken,
                BackupJobId = auth.BackupJobId,
                FileRelativePath = fileRelativePathForServer.Replace('\\', '/'),
                ChunkIndex = chunkIndex,
                TotalChunks = totalChunks,
                ChunkSize = bytesRead,
                ChunkHash = ComputeSha256Hex(chunkData),
                HmacSignature = ComputeSha256Hex(chunkData),
            };
            var up = await apiClient.UploadChunkAsync(req, chunkData, ct).ConfigureAwait(false);
            if (!up.IsSuccess)
                throw new InvalidOperationException($"Chunk yükleme hatası ({fileRelativePathForServer}#{chunkIndex}): {up.ErrorMessage}");
            chunkIndex++;
        }
        while (bytesRead != 0);

        // A fresh FileInfo is read here, so the length and last-write time are those at
        // completion, not at authorization.
        var manifestHash = ComputeManifestHashSingle(localFilePath, fileRelativePathForServer);
        var completeReq = new BackupCompleteRequest
        {
            SessionToken = auth.SessionToken,
            BackupJobId = auth.BackupJobId,
            TotalFiles = 1,
            TotalSize = fileInfo.Length,
            ManifestHash = manifestHash,
        };
        // The complete call is given a three-minute window for its network recovery handling.
        var done = await apiClient.CompleteBackupWithNetworkRecoveryAsync(
            completeReq,
            TimeSpan.FromMinutes(3),
            ct).ConfigureAwait(false);
        if (!done.IsSuccess)
            throw new InvalidOperationException(done.ErrorMessage ?? "complete başarısız");
    }

    /// <summary>
    /// Hashes the metadata line "relative/path|length|lastWriteUtcTicks\n" in UTF-8, not the file
    /// contents. For example, a 1048576-byte file at "Outlook/mailbox.pst" hashes
    /// "Outlook/mailbox.pst|1048576|&lt;ticks&gt;\n".
    /// </summary>
    private static string ComputeManifestHashSingle(string filePath, string relativePath)
    {
        var fi = new FileInfo(filePath);
        var sb = new StringBuilder();
        sb.Append(relativePath.Replace('\\', '/')).Append('|').Append(fi.Length).Append('|')
          .Append(fi.LastWriteTimeUtc.Ticks).Append('\n');
        return ComputeSha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// Returns SHA-256 as 64 uppercase hexadecimal characters.
    /// </summary>
    private static string ComputeSha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}
