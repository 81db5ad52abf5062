using Shared.Contracts.Enums;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// Dropbox API v2 ile dosya yedekleme. Yükleme oturumu (upload session) kullanılır; sonrasında
/// Dropbox'ın bildirdiği boyut ve content_hash yerel dosyayla karşılaştırılır.
/// </summary>
public sealed class DropboxBackupProvider : OAuthBackupProvider
{
    /// <summary>Chunk size for upload_session/append_v2; Dropbox takes at most 150 MB per call.</summary>
    private const int ChunkSize = 8 * 1024 * 1024;

    protected override string Name => "Dropbox";
    public override BackupDestinationType DestinationType => BackupDestinationType.Dropbox;

    /// <summary>
    /// Only the file name of remotePath is kept, so every upload lands in the configured folder
    /// (Dropbox creates missing folders) and overwrites a same-named file. Returns false on failure
    /// and rethrows only cancellation.
    /// </summary>
    public override async Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default)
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

    protected override async Task<HttpResponseMessage?> SendDownloadAsync(string remotePath, CancellationToken ct)
    {
        var path = DropboxPath(Path.GetFileName(remotePath));
        return await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/download")
        {
            Headers = { { "Dropbox-API-Arg", JsonSerializer.Serialize(new { path }) } }
        }, ct, HttpCompletionOption.ResponseHeadersRead);
    }

    protected override HttpRequestMessage ConnectionTestRequest() => new(HttpMethod.Post, "https://api.dropboxapi.com/2/users/get_current_account");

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

    protected override (string TokenUri, Dictionary<string, string> Form)? TokenRequest()
    {
        var refresh = _config.GetValueOrDefault("RefreshToken");
        var appKey = _config.GetValueOrDefault("AppKey");
        if (string.IsNullOrWhiteSpace(refresh) || string.IsNullOrWhiteSpace(appKey)) return null;
        var values = new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh, ["client_id"] = appKey };
        // Apps signed in with PKCE have no secret.
        if (!string.IsNullOrWhiteSpace(_config.GetValueOrDefault("AppSecret"))) values["client_secret"] = _config["AppSecret"];
        return ("https://api.dropboxapi.com/oauth2/token", values);
    }

    // Only the access token is taken from the refresh answer; the stored refresh token stays.
    protected override bool KeepsNewRefreshToken => false;
}
