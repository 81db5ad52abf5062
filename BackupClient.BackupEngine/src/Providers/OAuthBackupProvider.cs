using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// Shared part of the cloud providers that call a REST API with an OAuth bearer token (Google
/// Drive, OneDrive, Dropbox): configuration, the shared HttpClient, the token refresh on a 401,
/// download and connection test. Each provider keeps its endpoints, token request and upload.
/// Public only because the providers deriving from it are; nothing outside this assembly can derive.
/// </summary>
public abstract class OAuthBackupProvider : IBackupProvider
{
    protected readonly ILogger _logger;
    protected Dictionary<string, string> _config = new();
    protected string _folder = "JalriDex";

    /// <summary>
    /// One HttpClient shared by every instance; the 30-minute timeout covers one chunk, a whole
    /// archive upload or a download.
    /// </summary>
    protected static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    private protected OAuthBackupProvider() => _logger = Log.ForContext(GetType());

    /// <summary>The service's name at the start of log lines and messages, e.g. "Google Drive".</summary>
    protected abstract string Name { get; }

    /// <summary>The name in the token refresh warning; Google's token serves more than Drive.</summary>
    protected virtual string TokenName => Name;

    public abstract BackupDestinationType DestinationType { get; }

    public virtual Task InitializeAsync(Dictionary<string, string> configuration, CancellationToken ct = default)
    {
        if (configuration.GetValueOrDefault("AccessToken") is null) throw new ArgumentException($"{Name} AccessToken gerekli");
        // The caller's dictionary is kept, so a refreshed token lands in the server's CloudConfig.
        _config = configuration;
        _folder = (configuration.GetValueOrDefault("Folder")?.Trim() ?? "JalriDex").Replace('\\', '/').Trim('/');
        return Task.CompletedTask;
    }

    public abstract Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default);

    public async Task<bool> DownloadFileAsync(string remotePath, string localFilePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            using var res = await SendDownloadAsync(remotePath, ct);
            if (res is null || !res.IsSuccessStatusCode) return false;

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
            _logger.Error(ex, $"{Name} indirme hatası");
            return false;
        }
    }

    /// <summary>
    /// Requests the file named by remotePath with HttpCompletionOption.ResponseHeadersRead; null when
    /// the file is known to be missing.
    /// </summary>
    protected abstract Task<HttpResponseMessage?> SendDownloadAsync(string remotePath, CancellationToken ct);

    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            using var res = await SendAsync(ConnectionTestRequest, ct);
            return res.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, $"{Name} bağlantı testi başarısız");
            return false;
        }
    }

    /// <summary>An authorised call that succeeds only while the token is valid.</summary>
    protected abstract HttpRequestMessage ConnectionTestRequest();

    /// <summary>
    /// Sends with the current access token; a 401 triggers one token refresh and one retry. The
    /// request is built anew for the retry because a request message cannot be sent twice.
    /// </summary>
    protected async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> create, CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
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

    /// <summary>
    /// The token endpoint and refresh_token form built from the configuration; null when the
    /// configuration lacks what the refresh needs.
    /// </summary>
    protected abstract (string TokenUri, Dictionary<string, string> Form)? TokenRequest();

    /// <summary>Whether a refresh_token in the answer replaces the stored one.</summary>
    protected virtual bool KeepsNewRefreshToken => true;

    private async Task<bool> RefreshAsync(CancellationToken ct)
    {
        if (TokenRequest() is not var (tokenUri, values)) return false;
        using var form = new FormUrlEncodedContent(values);
        using var res = await Http.PostAsync(tokenUri, form, ct);
        if (!res.IsSuccessStatusCode)
        {
            _logger.Warning($"{TokenName} token yenileme başarısız: {{Status}}", (int)res.StatusCode);
            return false;
        }
        var token = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (string.IsNullOrWhiteSpace(Text(token, "access_token"))) return false;
        _config["AccessToken"] = Text(token, "access_token")!;
        // Most answers carry no new refresh token; the stored one is kept then.
        if (KeepsNewRefreshToken && !string.IsNullOrWhiteSpace(Text(token, "refresh_token"))) _config["RefreshToken"] = Text(token, "refresh_token")!;
        return true;
    }

    protected static string? Text(JsonElement item, string name) => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public Task DisposeAsync() => Task.CompletedTask;
}
