using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// Google Drive REST API (v3) ile dosya yedekleme. Yükleme sonrası Drive'ın bildirdiği boyut ve MD5
/// yerel dosyayla karşılaştırılır.
/// </summary>
public sealed class GoogleDriveBackupProvider : IBackupProvider
{
    private const string FolderMimeType = "application/vnd.google-apps.folder";
    private readonly ILogger _logger = Log.ForContext<GoogleDriveBackupProvider>();
    private Dictionary<string, string> _config = new();
    private string _folder = "JalriDex";
    private string? _folderId;

    /// <summary>
    /// One HttpClient shared by every instance; the 30-minute timeout covers large archive uploads.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    public BackupDestinationType DestinationType => BackupDestinationType.GoogleDrive;

    public Task InitializeAsync(Dictionary<string, string> configuration, CancellationToken ct = default)
    {
        if (configuration.GetValueOrDefault("AccessToken") is null) throw new ArgumentException("Google Drive AccessToken gerekli");
        // The caller's dictionary is kept, so a refreshed token lands in the server's CloudConfig.
        _config = configuration;
        _folder = (configuration.GetValueOrDefault("Folder")?.Trim() ?? "JalriDex").Replace('\\', '/').Trim('/');
        // A configured FolderId wins over the folder name.
        _folderId = string.IsNullOrWhiteSpace(configuration.GetValueOrDefault("FolderId")) ? null : configuration["FolderId"].Trim();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the file name of remotePath is kept, as with Yandex Disk; a same-named file in the folder
    /// gets the new content instead of a duplicate. Returns false on failure and rethrows only
    /// cancellation.
    /// </summary>
    public async Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(remotePath) ? localFilePath : remotePath);
            var parentId = await EnsureFolderAsync(ct);
            var existingId = await FindChildIdAsync(parentId, fileName, folder: false, ct);

            // A resumable session is opened first; its Location header is the address the bytes go to.
            const string fields = "fields=id,size,md5Checksum";
            using var session = await SendAsync(() => existingId is null
                ? JsonRequest(HttpMethod.Post, $"https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&{fields}", new { name = fileName, parents = new[] { parentId } })
                : JsonRequest(HttpMethod.Patch, $"https://www.googleapis.com/upload/drive/v3/files/{Uri.EscapeDataString(existingId)}?uploadType=resumable&{fields}", new { }), ct);
            if (!session.IsSuccessStatusCode || session.Headers.Location is not { } uploadUri)
            {
                _logger.Warning("Google Drive yükleme oturumu açılamadı: {Status}", (int)session.StatusCode);
                return false;
            }

            await using var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var putReq = new HttpRequestMessage(HttpMethod.Put, uploadUri) { Content = new StreamContent(fs) };
            using var putRes = await Http.SendAsync(putReq, ct);
            if (!putRes.IsSuccessStatusCode)
            {
                _logger.Warning("Google Drive yükleme başarısız: {Status}", (int)putRes.StatusCode);
                return false;
            }

            // Drive reports size as a string and md5Checksum as lower-case hex.
            var item = await putRes.Content.ReadFromJsonAsync<JsonElement>(ct);
            fs.Position = 0;
            var expectedHash = Convert.ToHexString(await MD5.HashDataAsync(fs, ct));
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

    public async Task<bool> DownloadFileAsync(string remotePath, string localFilePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var parentId = await EnsureFolderAsync(ct);
            var fileId = await FindChildIdAsync(parentId, Path.GetFileName(remotePath), folder: false, ct);
            if (fileId is null) return false;

            using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(fileId)}?alt=media"), ct, HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode) return false;

            await using var stream = await res.Content.ReadAsStreamAsync(ct);
            var dir = Path.GetDirectoryName(localFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            await using var outFs = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            await stream.CopyToAsync(outFs, ct);
            progress?.Report(outFs.Length);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "Google Drive indirme hatası");
            return false;
        }
    }

    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/drive/v3/about?fields=user"), ct);
            return res.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "Google Drive bağlantı testi başarısız");
            return false;
        }
    }

    /// <summary>
    /// Returns the configured FolderId, or walks the folder path from My Drive's root, creating each
    /// missing level ("A/B" looks up A under root, then B under A).
    /// </summary>
    private async Task<string> EnsureFolderAsync(CancellationToken ct)
    {
        if (_folderId is not null) return _folderId;
        var current = "root";
        foreach (var segment in _folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var id = await FindChildIdAsync(current, segment, folder: true, ct);
            if (id is null)
            {
                using var res = await SendAsync(() => JsonRequest(HttpMethod.Post, "https://www.googleapis.com/drive/v3/files?fields=id", new { name = segment, mimeType = FolderMimeType, parents = new[] { current } }), ct);
                res.EnsureSuccessStatusCode();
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
        var q = $"name = {Quote(name)} and {Quote(parentId)} in parents and trashed = false and mimeType {(folder ? "=" : "!=")} '{FolderMimeType}'";
        using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, $"https://www.googleapis.com/drive/v3/files?q={Uri.EscapeDataString(q)}&fields=files(id)&pageSize=1"), ct);
        res.EnsureSuccessStatusCode();
        var files = (await res.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("files");
        return files.GetArrayLength() > 0 ? Text(files[0], "id") : null;
    }

    /// <summary>
    /// Sends with the current access token; a 401 triggers one token refresh and one retry. The
    /// request is built anew for the retry because a request message cannot be sent twice.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> create, CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        for (var attempt = 0; ; attempt++)
        {
            var request = create();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.GetValueOrDefault("AccessToken", string.Empty));
            var response = await Http.SendAsync(request, completion, ct);
            if (response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0 || !await RefreshAsync(ct)) return response;
            response.Dispose();
        }
    }

    private async Task<bool> RefreshAsync(CancellationToken ct)
    {
        var refresh = _config.GetValueOrDefault("RefreshToken");
        var clientId = _config.GetValueOrDefault("ClientId");
        var clientSecret = _config.GetValueOrDefault("ClientSecret");
        if (string.IsNullOrWhiteSpace(refresh) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret)) return false;
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["refresh_token"] = refresh,
            ["grant_type"] = "refresh_token"
        });
        using var res = await Http.PostAsync("https://oauth2.googleapis.com/token", form, ct);
        if (!res.IsSuccessStatusCode)
        {
            _logger.Warning("Google token yenileme başarısız: {Status}", (int)res.StatusCode);
            return false;
        }
        var token = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (string.IsNullOrWhiteSpace(Text(token, "access_token"))) return false;
        _config["AccessToken"] = Text(token, "access_token")!;
        // Google usually sends no new refresh token; the stored one is kept then.
        if (!string.IsNullOrWhiteSpace(Text(token, "refresh_token"))) _config["RefreshToken"] = Text(token, "refresh_token")!;
        return true;
    }

    private static HttpRequestMessage JsonRequest(HttpMethod method, string uri, object body) => new(method, uri) { Content = JsonContent.Create(body) };
    private static string? Text(JsonElement item, string name) => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public Task DisposeAsync() => Task.CompletedTask;
}
