using Shared.Contracts.Enums;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// OneDrive'a Microsoft Graph API ile dosya yedekleme. Yükleme sonrası Graph'ın döndürdüğü öğenin
/// boyutu ve (varsa) SHA-256/SHA-1 hash'i yerel dosyayla karşılaştırılır.
/// </summary>
public sealed class OneDriveBackupProvider : OAuthBackupProvider
{
    /// <summary>Files up to this size go in one PUT; larger ones through an upload session.</summary>
    private const int SimpleUploadLimit = 4 * 1024 * 1024;
    /// <summary>Session chunks must be a multiple of 320 KiB; 32 × 320 KiB = 10 MiB.</summary>
    private const int ChunkSize = 32 * 320 * 1024;

    protected override string Name => "OneDrive";
    public override BackupDestinationType DestinationType => BackupDestinationType.OneDrive;

    /// <summary>
    /// Only the file name of remotePath is kept, so every upload lands in the configured folder
    /// (Graph creates missing folders) and replaces a same-named file. Returns false on failure and
    /// rethrows only cancellation.
    /// </summary>
    public override async Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(remotePath) ? localFilePath : remotePath);
            var itemPath = ItemPath(fileName);
            await using var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            JsonElement item;
            if (fs.Length <= SimpleUploadLimit)
            {
                var bytes = await File.ReadAllBytesAsync(localFilePath, ct);
                using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Put, $"{itemPath}:/content") { Content = new ByteArrayContent(bytes) }, ct);
                if (!res.IsSuccessStatusCode)
                {
                    _logger.Warning("OneDrive yükleme başarısız: {Status}", (int)res.StatusCode);
                    return false;
                }
                item = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
            }
            else
            {
                using var session = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, $"{itemPath}:/createUploadSession")
                {
                    Content = JsonContent.Create(new Dictionary<string, object> { ["item"] = new Dictionary<string, string> { ["@microsoft.graph.conflictBehavior"] = "replace" } })
                }, ct);
                if (!session.IsSuccessStatusCode)
                {
                    _logger.Warning("OneDrive yükleme oturumu açılamadı: {Status}", (int)session.StatusCode);
                    return false;
                }
                var uploadUrl = (await session.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("uploadUrl").GetString()!;

                // The upload URL is pre-authorised, so the chunks carry no bearer token. Each chunk
                // but the last gets 202; the last one returns the finished item.
                var buffer = new byte[ChunkSize];
                long offset = 0;
                item = default;
                while (offset < fs.Length)
                {
                    var count = await fs.ReadAtLeastAsync(buffer, ChunkSize, throwOnEndOfStream: false, ct);
                    using var chunk = new ByteArrayContent(buffer, 0, count);
                    chunk.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + count - 1, fs.Length);
                    using var put = await Http.PutAsync(uploadUrl, chunk, ct);
                    if (!put.IsSuccessStatusCode)
                    {
                        _logger.Warning("OneDrive parça yüklemesi başarısız: {Status} Offset={Offset}", (int)put.StatusCode, offset);
                        return false;
                    }
                    offset += count;
                    if (offset >= fs.Length) item = await put.Content.ReadFromJsonAsync<JsonElement>(ct);
                }
            }

            fs.Position = 0;
            if (!await MatchesAsync(item, fs, ct))
                throw new InvalidDataException("OneDrive sunucu kopyası boyut/hash doğrulaması başarısız.");

            progress?.Report(fs.Length);
            _logger.Information("OneDrive'a yüklendi: {Folder}/{Name}", _folder, fileName);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "OneDrive yükleme hatası");
            return false;
        }
    }

    // Graph answers with a redirect to a pre-authorised download address, which HttpClient follows
    // without the bearer token.
    protected override async Task<HttpResponseMessage?> SendDownloadAsync(string remotePath, CancellationToken ct) =>
        await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, $"{ItemPath(Path.GetFileName(remotePath))}:/content"), ct, HttpCompletionOption.ResponseHeadersRead);

    // The token is valid for backups only if Graph returns the user's drive.
    protected override HttpRequestMessage ConnectionTestRequest() => new(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me/drive");

    /// <summary>"Backup/Daily" + "a b.zip" gives ".../me/drive/root:/Backup/Daily/a%20b.zip".</summary>
    private string ItemPath(string fileName)
    {
        var segments = _folder.Split('/', StringSplitOptions.RemoveEmptyEntries).Append(fileName).Select(Uri.EscapeDataString);
        return "https://graph.microsoft.com/v1.0/me/drive/root:/" + string.Join("/", segments);
    }

    /// <summary>
    /// Size must match; SHA-256 is compared when Graph reports it, else SHA-1. OneDrive for Business
    /// reports neither, and then the size alone decides.
    /// </summary>
    private static async Task<bool> MatchesAsync(JsonElement item, Stream local, CancellationToken ct)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("size", out var size) || size.GetInt64() != local.Length) return false;
        if (!item.TryGetProperty("file", out var file) || !file.TryGetProperty("hashes", out var hashes)) return true;
        if (hashes.TryGetProperty("sha256Hash", out var sha256) && !string.IsNullOrWhiteSpace(sha256.GetString()))
            return string.Equals(sha256.GetString(), Convert.ToHexString(await SHA256.HashDataAsync(local, ct)), StringComparison.OrdinalIgnoreCase);
        if (hashes.TryGetProperty("sha1Hash", out var sha1) && !string.IsNullOrWhiteSpace(sha1.GetString()))
            return string.Equals(sha1.GetString(), Convert.ToHexString(await SHA1.HashDataAsync(local, ct)), StringComparison.OrdinalIgnoreCase);
        return true;
    }

    protected override (string TokenUri, Dictionary<string, string> Form)? TokenRequest()
    {
        var refresh = _config.GetValueOrDefault("RefreshToken");
        var clientId = _config.GetValueOrDefault("ClientId");
        if (string.IsNullOrWhiteSpace(refresh) || string.IsNullOrWhiteSpace(clientId)) return null;
        var values = new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["refresh_token"] = refresh,
            ["grant_type"] = "refresh_token",
            ["scope"] = "offline_access files.readwrite.all"
        };
        // Public (desktop) app registrations have no secret.
        if (!string.IsNullOrWhiteSpace(_config.GetValueOrDefault("ClientSecret"))) values["client_secret"] = _config["ClientSecret"];
        // An empty tenant falls back to "common".
        var tenant = string.IsNullOrWhiteSpace(_config.GetValueOrDefault("Tenant")) ? "common" : _config["Tenant"].Trim();
        return ($"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/oauth2/v2.0/token", values);
    }
}
