/*
 * Uploads and downloads single files to one folder on Yandex Disk through its REST API, sending
 * the OAuth token with every API call. InitializeAsync must run first to set the token and
 * normalize the target folder. An upload then creates the folder chain, requests an upload link,
 * PUTs the file bytes to it and confirms the server copy by comparing its reported size and
 * SHA-256 with the local file. Failures are logged and reported as false, while cancellation is
 * rethrown.
 */
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// Yandex Disk REST API ile dosya yedekleme. Sunucu kopyası yalnız PUT işleminin kendi yanıtına değil
/// PUT sonrası boyut/hash doğrulamasına dayanır.
/// </summary>
public sealed class YandexDiskBackupProvider : IBackupProvider
{
    private readonly ILogger _logger = Log.ForContext<YandexDiskBackupProvider>();
    /// <summary>
    /// Stays empty until InitializeAsync sets it, so requests made before that send an empty OAuth
    /// credential.
    /// </summary>
    private string _token = string.Empty;
    private string _remoteFolder = "disk:/JalriDex";

    /// <summary>
    /// One static client is shared by all instances, and its 10-minute timeout covers each whole
    /// request, including the file body. A timeout surfaces as TaskCanceledException, which is an
    /// OperationCanceledException, so the catch blocks rethrow it instead of returning false.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    public BackupDestinationType DestinationType => BackupDestinationType.YandexDisk;

    public Task InitializeAsync(Dictionary<string, string> configuration, CancellationToken ct = default)
    {
        // A missing AccessToken key throws ArgumentException, and because this happens outside any
        // catch, the caller sees it.
        _token = configuration.GetValueOrDefault("AccessToken") ?? throw new ArgumentException("Yandex Disk AccessToken gerekli");
        var folder = configuration.GetValueOrDefault("Folder")?.Trim() ?? "JalriDex";
        folder = folder.Replace('\\', '/').Trim('/');
        // For example, Folder "\Backups\Daily\" becomes Backups/Daily and then
        // disk:/Backups/Daily. A value that already starts with disk: is kept as it is after the
        // slash trim.
        _remoteFolder = folder.StartsWith("disk:", StringComparison.OrdinalIgnoreCase) ? folder : $"disk:/{folder}";
        return Task.CompletedTask;
    }

    public async Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            // Only the file name is kept, so any directories in remotePath are dropped and every
            // upload lands directly in the configured folder. The overwrite=true parameter
            // replaces any file with the same name.
            var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(remotePath) ? localFilePath : remotePath);
            var destPath = CombineDiskPath(_remoteFolder, fileName);
            // This runs before every upload, costing one request per folder segment each time.
            await EnsureFolderExistsAsync(ct);

            var uploadLinkUrl = $"https://cloud-api.yandex.net/v1/disk/resources/upload?overwrite=true&path={Uri.EscapeDataString(destPath)}";
            using var getReq = new HttpRequestMessage(HttpMethod.Get, uploadLinkUrl);
            getReq.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _token);
            using var getRes = await Http.SendAsync(getReq, ct);
            if (!getRes.IsSuccessStatusCode)
            {
                _logger.Warning("Yandex upload URL alınamadı: {Status}", (int)getRes.StatusCode);
                return false;
            }

            var payload = await getRes.Content.ReadFromJsonAsync<YandexUploadLinkResponse>(ct);
            if (string.IsNullOrWhiteSpace(payload?.Href)) return false;

            await using var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var putContent = new StreamContent(fs);
            // The upload link is used exactly as returned, and the request carries no OAuth
            // header.
            using var putReq = new HttpRequestMessage(HttpMethod.Put, payload.Href) { Content = putContent };
            using var putRes = await Http.SendAsync(putReq, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!putRes.IsSuccessStatusCode)
            {
                _logger.Warning("Yandex PUT başarısız: {Status}", (int)putRes.StatusCode);
                return false;
            }

            // StreamContent read fs to its end during the PUT, so the stream is rewound to hash
            // the same local bytes that were sent.
            fs.Position = 0;
            // ToHexString yields uppercase hex, which is why the comparison with the server value
            // below ignores case.
            var expectedHash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));
            using var verifyRequest = new HttpRequestMessage(HttpMethod.Get,
                $"https://cloud-api.yandex.net/v1/disk/resources?path={Uri.EscapeDataString(destPath)}&fields=size,sha256");
            verifyRequest.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _token);
            using var verifyResponse = await Http.SendAsync(verifyRequest, ct);
            verifyResponse.EnsureSuccessStatusCode();
            var metadata = await verifyResponse.Content.ReadFromJsonAsync<YandexMetadata>(ct);
            // A missing metadata body, a size mismatch or a hash mismatch throws here. The generic
            // catch turns this, like a failed EnsureSuccessStatusCode, into a logged false.
            if (metadata is null || metadata.Size != fs.Length || !string.Equals(metadata.Sha256, expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Yandex Disk sunucu kopyası boyut/hash doğrulaması başarısız.");

            // Progress is reported once, with the full length, and only after verification
            // succeeds.
            progress?.Report(fs.Length);
            _logger.Information("Yandex Disk'e yüklendi: {Path}", destPath);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "Yandex Disk yükleme hatası");
            return false;
        }
    }

    public async Task<bool> DownloadFileAsync(string remotePath, string localFilePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            // As with uploads, only the file name of remotePath is looked up, inside the
            // configured folder.
            var fileName = Path.GetFileName(remotePath);
            var fullPath = CombineDiskPath(_remoteFolder, fileName);
            var dlLink = $"https://cloud-api.yandex.net/v1/disk/resources/download?path={Uri.EscapeDataString(fullPath)}";

            using var getReq = new HttpRequestMessage(HttpMethod.Get, dlLink);
            getReq.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _token);
            using var getRes = await Http.SendAsync(getReq, ct);
            if (!getRes.IsSuccessStatusCode) return false;

            var payload = await getRes.Content.ReadFromJsonAsync<YandexHrefResponse>(ct);
            if (string.IsNullOrWhiteSpace(payload?.Href)) return false;

            using var fileReq = new HttpRequestMessage(HttpMethod.Get, payload.Href);
            using var fileRes = await Http.SendAsync(fileReq, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!fileRes.IsSuccessStatusCode) return false;

            await using var stream = await fileRes.Content.ReadAsStreamAsync(ct);
            var dir = Path.GetDirectoryName(localFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // FileMode.Create truncates an existing file. The parent directory is created first
            // when the path has one.
            await using var outFs = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            await stream.CopyToAsync(outFs, ct);
            // Reports the total bytes written, once, at the end.
            progress?.Report(outFs.Length);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "Yandex Disk indirme hatası");
            return false;
        }
    }

    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            // Any successful response from the disk resource counts as connected. A non-success
            // status or any exception other than cancellation gives false.
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://cloud-api.yandex.net/v1/disk/");
            req.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _token);
            using var res = await Http.SendAsync(req, ct);
            return res.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "Yandex Disk bağlantı testi başarısız");
            return false;
        }
    }

    private async Task EnsureFolderExistsAsync(CancellationToken ct)
    {
        var nested = _remoteFolder;
        if (!nested.StartsWith("disk:", StringComparison.OrdinalIgnoreCase))
            nested = $"disk:/{nested.TrimStart('/')}";

        var rootPart = "disk:";
        // For example, disk:/Backups/Daily leaves /Backups/Daily, which is split into Backups and
        // Daily.
        var remainder = nested[rootPart.Length..];
        var segments = remainder.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var current = rootPart;
        foreach (var seg in segments)
        {
            // Each ancestor folder is created before its child, for example disk:/Backups and then
            // disk:/Backups/Daily.
            current = $"{current}/{seg}";
            var url = $"https://cloud-api.yandex.net/v1/disk/resources?path={Uri.EscapeDataString(current)}";
            using var req = new HttpRequestMessage(HttpMethod.Put, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _token);
            using var res = await Http.SendAsync(req, ct);
            // A 409 Conflict is accepted so that a folder which already exists does not fail the
            // upload. Any other error status throws.
            if (res.StatusCode != System.Net.HttpStatusCode.Conflict)
                res.EnsureSuccessStatusCode();
        }
    }

    private static string CombineDiskPath(string folder, string fileName)
    {
        folder = folder.TrimEnd('/');
        // For example, disk:/Backups/ with a.zip gives disk:/Backups/a.zip. A root of disk:/ trims
        // to disk: and gives disk:/a.zip, and the Replace collapses any doubled slashes.
        return $"{folder}/{fileName}".Replace("//", "/");
    }

    /// <summary>
    /// There is nothing to release here, and the shared static HttpClient stays open.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Maps only the size and sha256 fields that the verification call requests.
    /// </summary>
    private sealed class YandexMetadata
    {
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    }
    private sealed class YandexUploadLinkResponse
    {
        [JsonPropertyName("href")] public string? Href { get; set; }
    }
    private sealed class YandexHrefResponse
    {
        [JsonPropertyName("href")] public string? Href { get; set; }
    }
}
