using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// Dropbox API v2 ile dosya yedekleme. Yükleme oturumu (upload session) kullanılır; sonrasında
/// Dropbox'ın bildirdiği boyut ve content_hash yerel dosyayla karşılaştırılır.
/// </summary>
public sealed class DropboxBackupProvider : IBackupProvider
{
    /// <summary>Chunk size for upload_session/append_v2; Dropbox takes at most 150 MB per call.</summary>
    private const int ChunkSize = 8 * 1024 * 1024;
    private readonly ILogger _logger = Log.ForContext<DropboxBackupProvider>();
    private Dictionary<string, string> _config = new();
    private string _folder = "JalriDex";

    /// <summary>
    /// One HttpClient shared by every instance; the 30-minute timeout covers one chunk or download.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    public BackupDestinationType DestinationType => BackupDestinationType.Dropbox;

    public Task InitializeAsync(Dictionary<string, string> configuration, CancellationToken ct = default)
    {
        if (configuration.GetValueOrDefault("AccessToken") is null) throw new ArgumentException("Dropbox AccessToken gerekli");
        // The caller's dictionary is kept, so a refreshed token lands in the server's CloudConfig.
        _config = configuration;
        _folder = (configuration.GetValueOrDefault("Folder")?.Trim() ?? "JalriDex").Replace('\\', '/').Trim('/');
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the file name of remotePath is kept, so every upload lands in the configured folder
    /// (Dropbox creates missing folders) and overwrites a same-named file. Returns false on failure
    /// and rethrows only cancellation.
    /// </summary>
    public async Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var path = DropboxPath(Path.GetFileName(string.IsNullOrWhiteSpace(remotePath) ? localFilePath : remotePath));
            await using var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // The session opens empty, takes the file chunk by chunk and is committed with an empty
            // finish call, so an empty file goes the same way as a large one.
            using var start = await SendAsync(() => ContentRequest("https://content.dropboxapi.com/2/files/upload_session/start", new { close = false }, []), ct);
            if (!start.IsSuccessStatusCode)
            {
                _logger.Warning("Dropbox yükleme oturumu açılamadı: {Status}", (int)start.StatusCode);
                return false;
            }
            var sessionId = (await start.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("session_id").GetString()!;

            var buffer = new byte[ChunkSize];
            long offset = 0;
            while (true)
            {
                var count = await fs.ReadAtLeastAsync(buffer, ChunkSize, throwOnEndOfStream: false, ct);
                if (count == 0) break;
                var chunk = buffer[..count];
                var at = offset;
                using var append = await SendAsync(() => ContentRequest("https://content.dropboxapi.com/2/files/upload_session/append_v2", new { cursor = new { session_id = sessionId, offset = at }, close = false }, chunk), ct);
                if (!append.IsSuccessStatusCode)
                {
                    _logger.Warning("Dropbox parça yüklemesi başarısız: {Status} Offset={Offset}", (int)append.StatusCode, offset);
                    return false;
                }
                offset += count;
            }

            var commit = new { path, mode = "overwrite", autorename = false, mute = true };
            using var finish = await SendAsync(() => ContentRequest("https://content.dropboxapi.com/2/files/upload_session/finish", new { cursor = new { session_id = sessionId, offset }, commit }, []), ct);
            if (!finish.IsSuccessStatusCode)
            {
                _logger.Warning("Dropbox yükleme tamamlanamadı: {Status} {Body}", (int)finish.StatusCode, await finish.Content.ReadAsStringAsync(ct));
                return false;
            }

            var metadata = await finish.Content.ReadFromJsonAsync<JsonElement>(ct);
            fs.Position = 0;
            var expectedHash = await CloudRestoreClient.DropboxHashAsync(fs, ct);
            if (metadata.GetProperty("size").GetInt64() != fs.Length
                || !string.Equals(metadata.TryGetProperty("content_hash", out var hash) ? hash.GetString() : null, expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Dropbox sunucu kopyası boyut/hash doğrulaması başarısız.");

            progress?.Report(fs.Length);
            _logger.Information("Dropbox'a yüklendi: {Path}", path);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "Dropbox yükleme hatası");
            return false;
        }
    }

    public async Task<bool> DownloadFileAsync(string remotePath, string localFilePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var path = DropboxPath(Path.GetFileName(remotePath));
            using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/download")
            {
                Headers = { { "Dropbox-API-Arg", JsonSerializer.Serialize(new { path }) } }
            }, ct, HttpCompletionOption.ResponseHeadersRead);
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
            _logger.Error(ex, "Dropbox indirme hatası");
            return false;
        }
    }

    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, "https://api.dropboxapi.com/2/users/get_current_account"), ct);
            return res.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "Dropbox bağlantı testi başarısız");
            return false;
        }
    }

    /// <summary>"Backup" + "a.zip" gives "/Backup/a.zip"; an empty folder means the Dropbox root.</summary>
    private string DropboxPath(string fileName) => string.IsNullOrEmpty(_folder) ? "/" + fileName : $"/{_folder}/{fileName}";

    /// <summary>
    /// Content endpoints take their arguments as JSON in the Dropbox-API-Arg header; the serializer
    /// escapes non-ASCII characters, which a header value may not carry.
    /// </summary>
    private static HttpRequestMessage ContentRequest(string uri, object arg, byte[] body)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return new HttpRequestMessage(HttpMethod.Post, uri) { Content = content, Headers = { { "Dropbox-API-Arg", JsonSerializer.Serialize(arg) } } };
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
        var appKey = _config.GetValueOrDefault("AppKey");
        if (string.IsNullOrWhiteSpace(refresh) || string.IsNullOrWhiteSpace(appKey)) return false;
        var values = new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh, ["client_id"] = appKey };
        // Apps signed in with PKCE have no secret.
        if (!string.IsNullOrWhiteSpace(_config.GetValueOrDefault("AppSecret"))) values["client_secret"] = _config["AppSecret"];
        using var form = new FormUrlEncodedContent(values);
        using var res = await Http.PostAsync("https://api.dropboxapi.com/oauth2/token", form, ct);
        if (!res.IsSuccessStatusCode)
        {
            _logger.Warning("Dropbox token yenileme başarısız: {Status}", (int)res.StatusCode);
            return false;
        }
        var token = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (!token.TryGetProperty("access_token", out var access) || string.IsNullOrWhiteSpace(access.GetString())) return false;
        _config["AccessToken"] = access.GetString()!;
        return true;
    }

    public Task DisposeAsync() => Task.CompletedTask;
}
