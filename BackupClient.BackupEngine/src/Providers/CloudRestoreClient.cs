/*
 * Lists and downloads backup archives stored in Dropbox, OneDrive or Yandex Disk, using the
 * provider held in the ServerConnection. ListAsync sends listing to one paging routine per
 * provider, and each routine builds CloudRestoreFile records with an id, checked name, size, UTC
 * modification time and optional hash. All cloud calls go through SendAsync, which adds the access
 * token and may refresh it once through RefreshAsync; refreshed tokens are written back into the
 * server's CloudConfig dictionary. DownloadAsync streams a listed file into a temporary partial
 * file, checks its size and any hash, and only then moves it onto the destination.
 */
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackupClient.BackupEngine.Providers;

/// <summary>Bulut hedeflerinden geri yüklenebilir gerçek arşiv dosyalarını listeler ve doğrular.</summary>
public sealed class CloudRestoreClient : IDisposable
{
    /// <summary>
    /// Source of the provider type and the CloudConfig dictionary; token refreshes change that
    /// dictionary in place.
    /// </summary>
    private readonly ServerConnection _server;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so Dispose never disposes a
    /// client supplied by the caller.
    /// </summary>
    private readonly bool _ownsHttp;

    /// <summary>
    /// Every settings lookup goes through this property, so a null CloudConfig surfaces as
    /// InvalidOperationException on first use rather than at construction.
    /// </summary>
    private Dictionary<string, string> Config => _server.CloudConfig ?? throw new InvalidOperationException("Bulut ayarları eksik.");

    public CloudRestoreClient(ServerConnection server, HttpClient? http = null)
    {
        _server = server;
        _ownsHttp = http == null;
        // The 30-minute timeout applies only to the client built here; an injected client keeps
        // its own timeout.
        _http = http ?? new() { Timeout = TimeSpan.FromMinutes(30) };
    }

    public async Task<List<CloudRestoreFile>> ListAsync(CancellationToken ct = default) => _server.BackupDestination switch
    {
        BackupDestinationType.Dropbox => await ListDropboxAsync(ct),
        BackupDestinationType.OneDrive => await ListOneDriveAsync(ct),
        BackupDestinationType.YandexDisk => await ListYandexAsync(ct),
        _ => throw new NotSupportedException("Bu bulut hedefi için katalog desteklenmiyor."),
    };

    /// <summary>
    /// Falls back to the default both when the key is missing and when its value is null, then
    /// normalises separators and trims slashes, e.g. "\Backups\Daily\" becomes "Backups/Daily"; an
    /// all-slash value yields an empty string, meaning the drive root.
    /// </summary>
    private string Folder => (Config.GetValueOrDefault("Folder", "JalriDex") ?? "JalriDex").Replace('\\', '/').Trim('/');

    private static string SafeName(string value)
    {
        // Rejects blank names, "." and "..", any OS-invalid file-name character and both slash
        // kinds, so a listed name cannot point outside the restore directory.
        if (string.IsNullOrWhiteSpace(value) || value is "." or ".." || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.Contains('/') || value.Contains('\\')) throw new InvalidDataException("Bulut dosya adı güvenli değil.");
        return value;
    }

    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> create, CancellationToken ct)
    {
        // At most two tries: the second runs only after a 401 on the first has been followed by a
        // successful token refresh.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // With no access token stored, a refresh is tried first; if that fails too, nothing is
            // sent.
            if (string.IsNullOrWhiteSpace(Config.GetValueOrDefault("AccessToken")) && !await RefreshAsync(ct))
                throw new InvalidOperationException("Bulut erişim anahtarı yok; sunucu ayarlarında yeniden giriş yapın.");
            // A fresh request is built from the factory each time because an HttpRequestMessage
            // cannot be sent twice.
            using var request = create();
            // Yandex Disk expects the "OAuth" scheme; Dropbox and Microsoft Graph take "Bearer".
            request.Headers.Authorization = new AuthenticationHeaderValue(_server.BackupDestination == BackupDestinationType.YandexDisk ? "OAuth" : "Bearer", Config["AccessToken"]);
            // Only headers are awaited, so the body can be streamed; on success the caller owns
            // and must dispose the returned response.
            var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                response.Dispose();
                if (await RefreshAsync(ct)) continue;
                throw new InvalidOperationException("Bulut oturumu yenilenemedi; sunucu ayarlarında yeniden giriş yapın.");
            }
            // Any other failure status throws here after disposing the response; a 401 on the
            // second try also ends here.
            try { response.EnsureSuccessStatusCode(); return response; }
            catch { response.Dispose(); throw; }
        }
        throw new InvalidOperationException();
    }

    private async Task<bool> RefreshAsync(CancellationToken ct)
    {
        // Yandex tokens are never refreshed here, and a missing refresh token also returns false,
        // which makes SendAsync fail with a re-login message.
        if (!Config.TryGetValue("RefreshToken", out var refresh) || string.IsNullOrWhiteSpace(refresh) || _server.BackupDestination == BackupDestinationType.YandexDisk) return false;
        var values = new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh };
        string endpoint;
        if (_server.BackupDestination == BackupDestinationType.Dropbox)
        {
            if (!Config.TryGetValue("AppKey", out var key) || string.IsNullOrWhiteSpace(key)) return false;
            values["client_id"] = key;
            // The secret is optional; without it only the client id is posted, as for a public
            // client.
            if (!string.IsNullOrWhiteSpace(Config.GetValueOrDefault("AppSecret"))) values["client_secret"] = Config["AppSecret"];
            endpoint = "https://api.dropboxapi.com/oauth2/token";
        }
        else
        {
            if (!Config.TryGetValue("ClientId", out var client) || string.IsNullOrWhiteSpace(client)) return false;
            values["client_id"] = client;
            if (!string.IsNullOrWhiteSpace(Config.GetValueOrDefault("ClientSecret"))) values["client_secret"] = Config["ClientSecret"];
            // Tenant defaults to "common" and is escaped because it is placed into the URL path.
            var tenant = Config.GetValueOrDefault("Tenant", "common");
            endpoint = $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/oauth2/v2.0/token";
        }
        using var content = new FormUrlEncodedContent(values);
        using var response = await _http.PostAsync(endpoint, content, ct);
        if (!response.IsSuccessStatusCode) return false;
        using var token = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!token.RootElement.TryGetProperty("access_token", out var access) || string.IsNullOrWhiteSpace(access.GetString())) return false;
        // Written into the shared CloudConfig, so later requests and the ServerConnection's owner
        // see the new token.
        Config["AccessToken"] = access.GetString()!;
        // The refresh token is replaced only when the provider returns a new non-empty one;
        // otherwise the old one is kept.
        if (token.RootElement.TryGetProperty("refresh_token", out var nextRefresh) && !string.IsNullOrWhiteSpace(nextRefresh.GetString())) Config["RefreshToken"] = nextRefresh.GetString()!;
        return true;
    }

    private static HttpRequestMessage JsonPost(string uri, object data) => new(HttpMethod.Post, uri) { Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json") };
    /// <summary>
    /// Missing or unparseable dates become DateTime.MinValue; parsed values are normalised to UTC.
    /// </summary>
    private static DateTime Modified(JsonElement item, string name) => item.TryGetProperty(name, out var value) && DateTime.TryParse(value.GetString(), null, DateTimeStyles.RoundtripKind, out var date) ? date.ToUniversalTime() : DateTime.MinValue;
    /// <summary>
    /// Returns null for a missing property and for any non-string value such as a number or null.
    /// </summary>
    private static string? Text(JsonElement item, string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private async Task<List<CloudRestoreFile>> ListDropboxAsync(CancellationToken ct)
    {
        var files = new List<CloudRestoreFile>();
        string? current = null;
        var seenCursors = new HashSet<string>();
        do
        {
            // The first call lists the folder (empty path for the root, otherwise a leading
            // slash); each later call sends only the cursor from the previous page.
            using var response = await SendAsync(() => current == null ? JsonPost("https://api.dropboxapi.com/2/files/list_folder", new { path = string.IsNullOrEmpty(Folder) ? "" : "/" + Folder, recursive = false, limit = 2000 }) : JsonPost("https://api.dropboxapi.com/2/files/list_folder/continue", new { cursor = current }), ct);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Folders and deleted entries are skipped by requiring the "file" tag; Dropbox files
            // carry the "dropbox" hash kind so DownloadAsync uses the block hash.
            foreach (var item in document.RootElement.GetProperty("entries").EnumerateArray())
                if (Text(item, ".tag") == "file") files.Add(new(item.GetProperty("id").GetString()!, SafeName(item.GetProperty("name").GetString()!), item.GetProperty("size").GetInt64(), Modified(item, "server_modified"), Text(item, "content_hash"), "dropbox"));
            current = document.RootElement.GetProperty("has_more").GetBoolean() ? document.RootElement.GetProperty("cursor").GetString() : null;
            // A cursor that comes back a second time would loop forever, so it throws instead.
            if (current != null && !seenCursors.Add(current)) throw new InvalidDataException("Dropbox katalog sayfalaması tekrarlandı.");
        } while (current != null);
        return files;
    }

    private async Task<List<CloudRestoreFile>> ListOneDriveAsync(CancellationToken ct)
    {
        // Each path segment is escaped separately so the slashes between segments survive.
        var escaped = string.Join("/", Folder.Split('/').Select(Uri.EscapeDataString));
        var initial = string.IsNullOrEmpty(escaped) ? "https://graph.microsoft.com/v1.0/me/drive/root/children?$top=200"
            : $"https://graph.microsoft.com/v1.0/me/drive/root:/{escaped}:/children?$top=200";
        var files = new List<CloudRestoreFile>();
        var seen = new HashSet<string>();
        string? next = initial;
        while (next != null)
        {
            // SendAsync attaches the access token, so a next-page link is followed only if it is
            // an absolute https URL on the Graph host and has not been visited before.
            if (!Uri.TryCreate(next, UriKind.Absolute, out var nextUri) || nextUri.Scheme != Uri.UriSchemeHttps || nextUri.Host != "graph.microsoft.com" || !seen.Add(next))
                throw new InvalidDataException("OneDrive katalog sayfa adresi geçersiz.");
            using var response = await SendAsync(() => new(HttpMethod.Get, next), ct);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            foreach (var item in document.RootElement.GetProperty("value").EnumerateArray())
            {
                // Items without a "file" facet, such as folders, are skipped.
                if (!item.TryGetProperty("file", out var file)) continue;
                string? hash = null;
                string? hashKind = null;
                if (file.TryGetProperty("hashes", out var hashes))
                {
                    hash = Text(hashes, "sha256Hash");
                    hashKind = "sha256";
                    // SHA-256 is used when present; otherwise SHA-1 is tried. If neither exists
                    // the hash stays null while the kind may be "sha1", and DownloadAsync then
                    // skips verification.
                    if (string.IsNullOrWhiteSpace(hash)) { hash = Text(hashes, "sha1Hash"); hashKind = "sha1"; }
                }
                files.Add(new(item.GetProperty("id").GetString()!, SafeName(item.GetProperty("name").GetString()!), item.GetProperty("size").GetInt64(), Modified(item, "lastModifiedDateTime"), hash, hashKind));
            }
            // A missing nextLink ends paging.
            next = Text(document.RootElement, "@odata.nextLink");
        }
        return files;
    }

    private async Task<List<CloudRestoreFile>> ListYandexAsync(CancellationToken ct)
    {
        // Paths already carrying the "disk:" prefix are used as given; otherwise e.g. "Backups"
        // becomes "disk:/Backups".
        var folder = Folder.StartsWith("disk:", StringComparison.OrdinalIgnoreCase) ? Folder : "disk:/" + Folder;
        var files = new List<CloudRestoreFile>();
        int offset = 0;
        while (true)
        {
            var url = $"https://cloud-api.yandex.net/v1/disk/resources?path={Uri.EscapeDataString(folder)}&limit=1000&offset={offset}";
            using var response = await SendAsync(() => new(HttpMethod.Get, url), ct);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var embedded = document.RootElement.GetProperty("_embedded");
            var items = embedded.GetProperty("items").EnumerateArray().ToList();
            foreach (var item in items)
                if (Text(item, "type") == "file") files.Add(new(item.GetProperty("path").GetString()!, SafeName(item.GetProperty("name").GetString()!), item.GetProperty("size").GetInt64(), Modified(item, "modified"), Text(item, "sha256"), "sha256"));
            offset += items.Count;
            // Stops on an empty page, or when offset reaches the reported total, e.g. total 2500
            // gives pages ending at 1000, 2000 and 2500; without a total, a page shorter than 1000
            // ends the loop.
            if (items.Count == 0 || (embedded.TryGetProperty("total", out var total) ? offset >= total.GetInt64() : items.Count < 1000)) break;
        }
        return files;
    }

    /// <summary>
    /// Returns true only when a hash was available and matched; false means the file was restored
    /// with only its size checked.
    /// </summary>
    public async Task<bool> DownloadAsync(CloudRestoreFile file, string destination, CancellationToken ct = default)
    {
        // Called for its exception only, so a name that bypassed listing is checked again before
        // any download.
        SafeName(file.Name);
        if (file.Size < 0) throw new InvalidDataException("Bulut dosya boyutu geçersiz.");
        HttpResponseMessage response;
        if (_server.BackupDestination == BackupDestinationType.Dropbox)
        {
            // The Dropbox download endpoint takes its argument as JSON in a header, not in the
            // body.
            response = await SendAsync(() => new(HttpMethod.Post, "https://content.dropboxapi.com/2/files/download") { Headers = { { "Dropbox-API-Arg", JsonSerializer.Serialize(new { path = file.Id }) } } }, ct);
        }
        else if (_server.BackupDestination == BackupDestinationType.OneDrive)
        {
            response = await SendAsync(() => new(HttpMethod.Get, $"https://graph.microsoft.com/v1.0/me/drive/items/{Uri.EscapeDataString(file.Id)}/content"), ct);
        }
        else
        {
            // Yandex needs two steps: an authorised call returns a download link, which is then
            // fetched without the access token through the plain client.
            HttpResponseMessage linkResponse = null!;
            try
            {
                linkResponse = await SendAsync(() => new(HttpMethod.Get, "https://cloud-api.yandex.net/v1/disk/resources/download?path=" + Uri.EscapeDataString(file.Id)), ct);
                var linkJson = await linkResponse.Content.ReadAsStringAsync(ct);
                using var link = JsonDocument.Parse(linkJson);
                var href = new Uri(link.RootElement.GetProperty("href").GetString()!);
                // The link must be https and its host must equal, or be a subdomain of, one of the
                // three listed domains; anything else aborts before any request is made.
                if (href.Scheme != Uri.UriSchemeHttps || !new[] { "yandex.ru", "yandex.net", "yandex.com" }.Any(domain => href.Host == domain || href.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Yandex indirme adresi güvenilir değil.");
                response = await _http.GetAsync(href, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
            }
            finally { linkResponse?.Dispose(); }
        }
        using (response)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(destination))!;
            Directory.CreateDirectory(directory);
            // A random suffix keeps concurrent restores to the same destination from sharing a
            // partial file, and CreateNew fails instead of overwriting one.
            var partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                await using (var input = await response.Content.ReadAsStreamAsync(ct))
                await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
                {
                    var buffer = new byte[128 * 1024];
                    long received = 0;
                    while (true)
                    {
                        var count = await input.ReadAsync(buffer, ct);
                        if (count == 0) break;
                        // Stops as soon as the stream would exceed the catalogue size, e.g. Size
                        // 100, received 90, count 20: 20 > 10 throws before writing.
                        if (count > file.Size - received) throw new InvalidDataException("Bulut indirmesi katalog boyutunu aştı.");
                        await output.WriteAsync(buffer.AsMemory(0, count), ct);
                        received += count;
                    }
                }
                // Catches downloads that end short of the catalogue size, which the loop above
                // cannot detect.
                if (new FileInfo(partial).Length != file.Size) throw new InvalidDataException("Bulut geri yükleme dosya boyutu eşleşmiyor.");
                var verified = !string.IsNullOrWhiteSpace(file.Hash);
                if (verified)
                {
                    await using var output = File.OpenRead(partial);
                    // Any kind other than "dropbox" or "sha1", including null, is checked with
                    // SHA-256.
                    var actualHash = file.HashKind == "dropbox" ? await DropboxHashAsync(output, ct)
                        : file.HashKind == "sha1" ? Convert.ToHexString(await SHA1.HashDataAsync(output, ct))
                        : Convert.ToHexString(await SHA256.HashDataAsync(output, ct));
                    // Case is ignored because Convert.ToHexString returns uppercase while
                    // providers may send lowercase hex.
                    if (!string.Equals(actualHash, file.Hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Bulut geri yükleme hash doğrulaması başarısız.");
                }
                // The destination is overwritten only after every check passes, so a failed
                // restore leaves the existing file unchanged.
                File.Move(partial, destination, true);
                return verified;
            }
            finally
            {
                // After a successful move the partial file is gone; on any exception it is removed
                // here.
                if (File.Exists(partial)) File.Delete(partial);
            }
        }
    }

    /// <summary>
    /// Hashes each 4 MiB block with SHA-256 and then hashes the joined block digests, which gives
    /// the same value as Dropbox's content_hash.
    /// </summary>
    public static async Task<string> DropboxHashAsync(Stream input, CancellationToken ct = default)
    {
        const int block = 4 * 1024 * 1024;
        using var blocks = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[block];
        while (true)
        {
            // ReadAtLeastAsync fills the whole block unless the stream ends, so block limits do
            // not depend on how the stream splits its reads; only the final block may be short.
            var count = await input.ReadAtLeastAsync(buffer, block, throwOnEndOfStream: false, ct);
            if (count == 0) break;
            blocks.AppendData(SHA256.HashData(buffer.AsSpan(0, count)));
        }
        return Convert.ToHexString(blocks.GetHashAndReset());
    }

    /// <summary>
    /// Uploads a local archive into the configured OneDrive folder and checks the stored copy. A token
    /// refreshed on the way is written into the server's CloudConfig, so the caller can save it.
    /// </summary>
    public async Task UploadOneDriveArchiveAsync(string archivePath, CancellationToken ct = default)
    {
        var provider = new OneDriveBackupProvider();
        // The provider receives the same Config dictionary instance, which is how its token
        // updates reach CloudConfig.
        await provider.InitializeAsync(Config, ct);
        // The local file name is reused as the remote name; a false result, covering upload or
        // verification failure, becomes an IOException.
        if (!await provider.UploadFileAsync(archivePath, Path.GetFileName(archivePath), null, ct))
            throw new IOException("OneDrive yüklemesi veya sunucu kopyası doğrulaması başarısız.");
    }

    public void Dispose() { if (_ownsHttp) _http.Dispose(); }
}
