/*
 * Uploads backups to Google Drive and downloads them again over the REST API, using the shared
 * bearer-token sending and refresh from the base class. Each upload and download first resolves
 * the target folder's id through EnsureFolderAsync, then looks the file up by name with
 * FindChildIdAsync. An upload opens a resumable session, either a new file or an update of the
 * file it found, and streams the whole file in one PUT. It then checks the size and MD5 that Drive
 * returns against the local file.
 */
using Shared.Contracts.Enums;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// Google Drive REST API (v3) ile dosya yedekleme. Yükleme sonrası Drive'ın bildirdiği boyut ve MD5
/// yerel dosyayla karşılaştırılır.
/// </summary>
public sealed class GoogleDriveBackupProvider : OAuthBackupProvider
{
    private const string FolderMimeType = "application/vnd.google-apps.folder";
    /// <summary>
    /// Set from the configured FolderId or by the first EnsureFolderAsync walk, so later calls skip
    /// the folder lookup entirely.
    /// </summary>
    private string? _folderId;

    protected override string Name => "Google Drive";
    protected override string TokenName => "Google";
    public override BackupDestinationType DestinationType => BackupDestinationType.GoogleDrive;

    public override Task InitializeAsync(Dictionary<string, string> configuration, CancellationToken ct = default)
    {
        // The base validates AccessToken and stores the dictionary and folder name; a missing
        // token throws here, before _folderId is set.
        var initialized = base.InitializeAsync(configuration, ct);
        // A configured FolderId wins over the folder name.
        _folderId = string.IsNullOrWhiteSpace(configuration.GetValueOrDefault("FolderId")) ? null : configuration["FolderId"].Trim();
        return initialized;
    }

    /// <summary>
    /// Only the file name of remotePath is kept, as with Yandex Disk; a same-named file in the folder
    /// gets the new content instead of a duplicate. Returns false on failure and rethrows only
    /// cancellation.
    /// </summary>
    public override async Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(remotePath) ? localFilePath : remotePath);
            var parentId = await EnsureFolderAsync(ct);
            // The lookup excludes folders, so a subfolder with the same name does not turn the
            // upload into an update.
            var existingId = await FindChildIdAsync(parentId, fileName, folder: false, ct);

            // A resumable session is opened first; its Location header is the address the bytes go to.
            const string fields = "fields=id,size,md5Checksum";
            // With no match, a POST creates the file with its name and parent; with a match, a
            // PATCH with empty metadata replaces only its content.
            using var session = await SendAsync(() => existingId is null
                ? JsonRequest(HttpMethod.Post, $"https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&{fields}", new { name = fileName, parents = new[] { parentId } })
                : JsonRequest(HttpMethod.Patch, $"https://www.googleapis.com/upload/drive/v3/files/{Uri.EscapeDataString(existingId)}?uploadType=resumable&{fields}", new { }), ct);
            // Without a Location header there is nowhere to send the bytes, so the upload fails
            // like a rejected session.
            if (!session.IsSuccessStatusCode || session.Headers.Location is not { } uploadUri)
            {
                _logger.Warning("Google Drive yükleme oturumu açılamadı: {Status}", (int)session.StatusCode);
                return false;
            }

            await using var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var putReq = new HttpRequestMessage(HttpMethod.Put, uploadUri) { Content = new StreamContent(fs) };
            // Sent through Http directly, not SendAsync, so this PUT carries no bearer header and
            // gets no 401 refresh and retry.
            using var putRes = await Http.SendAsync(putReq, ct);
            if (!putRes.IsSuccessStatusCode)
            {
                _logger.Warning("Google Drive yükleme başarısız: {Status}", (int)putRes.StatusCode);
                return false;
            }

            // Drive reports size as a string and md5Checksum as lower-case hex.
            var item = await putRes.Content.ReadFromJsonAsync<JsonElement>(ct);
            // StreamContent has read the stream to its end during the PUT, so it is rewound before
            // hashing.
            fs.Position = 0;
            var expectedHash = Convert.ToHexString(await MD5.HashDataAsync(fs, ct));
            // A missing or non-string size fails TryParse and counts as a mismatch; the exception
            // is caught below, logged and turned into false.
            if (!long.TryParse(Text(item, "size"), out var size) || size != fs.Length || !string.Equals(Text(item, "md5Checksum"), expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Google Drive sunucu kopyası boyut/hash doğrulaması başarısız.");

            progress?.Report(fs.Length);
            _logger.Information("Google Drive'a yüklendi: {Folder}/{Name}", _folder, fileName);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "Google Drive yükleme hatası");
            return false;
        }
    }

    protected override async Task<HttpResponseMessage?> SendDownloadAsync(string remotePath, CancellationToken ct)
    {
        var parentId = await EnsureFolderAsync(ct);
        var fileId = await FindChildIdAsync(parentId, Path.GetFileName(remotePath), folder: false, ct);
        // A null result makes the base DownloadFileAsync return false without sending a request.
        if (fileId is null) return null;
        return await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(fileId)}?alt=media"), ct, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>
    /// Asks only for the user field; any success status means the token works.
    /// </summary>
    protected override HttpRequestMessage ConnectionTestRequest() => new(HttpMethod.Get, "https://www.googleapis.com/drive/v3/about?fields=user");

    /// <summary>
    /// Returns the configured FolderId, or walks the folder path from My Drive's root, creating each
    /// missing level ("A/B" looks up A under root, then B under A).
    /// </summary>
    private async Task<string> EnsureFolderAsync(CancellationToken ct)
    {
        if (_folderId is not null) return _folderId;
        var current = "root";
        // An empty folder name yields no segments, so the id stays "root", the My Drive root.
        foreach (var segment in _folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var id = await FindChildIdAsync(current, segment, folder: true, ct);
            if (id is null)
            {
                using var res = await SendAsync(() => JsonRequest(HttpMethod.Post, "https://www.googleapis.com/drive/v3/files?fields=id", new { name = segment, mimeType = FolderMimeType, parents = new[] { current } }), ct);
                res.EnsureSuccessStatusCode();
                // A new folder with no id in the answer throws, and the upload catches this and
                // returns false.
                id = Text(await res.Content.ReadFromJsonAsync<JsonElement>(ct), "id") ?? throw new InvalidDataException("Google Drive klasör kimliği dönmedi.");
            }
            current = id;
        }
        _folderId = current;
        return current;
    }

    private async Task<string?> FindChildIdAsync(string parentId, string name, bool folder, CancellationToken ct)
    {
        // Single quotes and backslashes are escaped as the Drive query language requires.
        static string Quote(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        // For name O'Brien under folder X this builds "name = 'O\'Brien' and 'X' in parents and
        // trashed = false and mimeType != '...folder'".
        var q = $"name = {Quote(name)} and {Quote(parentId)} in parents and trashed = false and mimeType {(folder ? "=" : "!=")} '{FolderMimeType}'";
        using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, $"https://www.googleapis.com/drive/v3/files?q={Uri.EscapeDataString(q)}&fields=files(id)&pageSize=1"), ct);
        res.EnsureSuccessStatusCode();
        var files = (await res.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("files");
        // pageSize=1 means that among several same-named items only the first one Drive returns is
        // used.
        return files.GetArrayLength() > 0 ? Text(files[0], "id") : null;
    }

    protected override (string TokenUri, Dictionary<string, string> Form)? TokenRequest()
    {
        var refresh = _config.GetValueOrDefault("RefreshToken");
        var clientId = _config.GetValueOrDefault("ClientId");
        var clientSecret = _config.GetValueOrDefault("ClientSecret");
        // Unlike OneDrive and Dropbox, the secret is required here; a null result makes SendAsync
        // hand back the 401 unchanged.
        if (string.IsNullOrWhiteSpace(refresh) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret)) return null;
        return ("https://oauth2.googleapis.com/token", new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["refresh_token"] = refresh,
            ["grant_type"] = "refresh_token"
        });
    }

    /// <summary>
    /// JsonContent.Create serialises the anonymous object as an application/json body.
    /// </summary>
    private static HttpRequestMessage JsonRequest(HttpMethod method, string uri, object body) => new(method, uri) { Content = JsonContent.Create(body) };
}
