/*
 * Runs an OAuth 2.0 authorization-code sign-in for Google Drive, OneDrive, Dropbox and Yandex
 * Disk. It opens the system browser and catches the redirect on a fixed loopback port. Each public
 * Authorize method trims and checks its credentials, builds the provider's authorize URL with a
 * random state, and hands it to WaitForAuthorizationCodeAsync. That method starts an HttpListener,
 * launches the browser and waits for one request or a five-minute timeout. The returned code is
 * posted with the client secret to the provider's token endpoint, and ParseTokenJson extracts the
 * access and refresh tokens. Input, listener, redirect and token-response problems come back as an
 * OAuthResult with Success false; exceptions from the browser launch and HTTP calls are not caught
 * here.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BackupClient.UI.Services;

/// <summary>
/// Sistem tarayıcısı + yerelde loopback dinleyicisi ile OAuth 2.0 (PKCE kullanılmaz; istemci gizliliği gerekir).
/// Google / OneDrive Personal / Dropbox / Yandex.
/// </summary>
public static class CloudOAuthBrowserLogin
{
    /// <summary>
    /// The redirect URI registered at each provider must contain this port. Only one listener can
    /// bind it at a time, so a second sign-in running in parallel fails at listener start.
    /// </summary>
    public const int LoopbackPort = 19876;

    public static string RedirectUri => $"http://127.0.0.1:{LoopbackPort}/";

    /// <summary>Sabit loopback adresi — Google Cloud, Azure ve Yandex'te aynı satırı kaydedin.</summary>
    public static string RedirectUriRegistrationHint =>
        "Geliştirici konsolunda «Yönlendirme / Redirect URI» olarak şunu ekleyin:\n" + RedirectUri.TrimEnd('/');

    /// <summary>
    /// Returns the internal Task without awaiting it, so any exception raised inside, such as Trim
    /// on a null argument, surfaces through the Task rather than at call time.
    /// </summary>
    public static Task<OAuthResult> AuthorizeGoogleAsync(
        string clientId,
        string clientSecret,
        CancellationToken ct = default) =>
        AuthorizeGoogleInternalAsync(clientId, clientSecret, ct);

    private static async Task<OAuthResult> AuthorizeGoogleInternalAsync(
        string clientId,
        string clientSecret,
        CancellationToken ct)
    {
        // Trimming before the check makes whitespace-only input count as missing, which returns a
        // failure result instead of opening the browser.
        clientId = clientId.Trim();
        clientSecret = clientSecret.Trim();
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return new OAuthResult(false, "Google Client ID ve Client Secret girin.", null);

        // 32 hex characters without hyphens, compared ordinally on the redirect to tie the
        // callback to this particular request.
        var state = Guid.NewGuid().ToString("N");
        const string scope = "https://www.googleapis.com/auth/drive.file";
        var redirect = Uri.EscapeDataString(RedirectUri.TrimEnd('/'));
        // access_type=offline together with prompt=consent asks Google to issue a refresh token
        // even when the user has already granted access before.
        var auth =
            $"https://accounts.google.com/o/oauth2/v2/auth?client_id={Uri.EscapeDataString(clientId)}" +
            $"&response_type=code&redirect_uri={redirect}" +
            $"&scope={Uri.EscapeDataString(scope)}&access_type=offline&prompt=consent&state={Uri.EscapeDataString(state)}";

        // The user has five minutes to finish in the browser, and the wait also ends early if ct
        // is cancelled.
        var code = await WaitForAuthorizationCodeAsync(auth, state, TimeSpan.FromMinutes(5), ct);
        if (!code.Ok) return new OAuthResult(false, code.ErrorMessage!, null);

        // A fresh client per sign-in, disposed when the method returns; the 45-second timeout
        // covers only the token exchange.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        // The redirect_uri here must equal the one in the authorize URL, or the provider rejects
        // the code.
        var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code.Code!,
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["redirect_uri"] = RedirectUri.TrimEnd('/'),
            ["grant_type"] = "authorization_code"
        });
        var tokenRes = await http.PostAsync("https://oauth2.googleapis.com/token", body, ct);
        var json = await tokenRes.Content.ReadAsStringAsync(ct);
        // The status code and raw response body go into the message so the provider's own error
        // text reaches the user.
        if (!tokenRes.IsSuccessStatusCode)
            return new OAuthResult(false, $"Token alınamadı: {(int)tokenRes.StatusCode} {json}", null);

        // A null tok covers both unparseable JSON and a reply without access_token, and both
        // produce the same message.
        var tok = ParseTokenJson(json);
        if (tok?.AccessToken == null)
            return new OAuthResult(false, "Yanıtta access_token yok.", null);

        // RefreshToken stays null when the provider issued none.
        return new OAuthResult(true, "Google ile giriş tamamlandı.",
            new CloudOAuthTokens(tok.AccessToken, tok.RefreshToken));
    }

    public static async Task<OAuthResult> AuthorizeMicrosoftOneDriveAsync(
        string clientId,
        string clientSecret,
        string tenant,
        CancellationToken ct = default)
    {
        clientId = clientId.Trim();
        clientSecret = clientSecret.Trim();
        // A blank tenant falls back to "common", so "  " becomes "common", while " contoso "
        // becomes "contoso".
        tenant = string.IsNullOrWhiteSpace(tenant) ? "common" : tenant.Trim();
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return new OAuthResult(false, "Microsoft (Azure) Client ID ve Client Secret girin.", null);

        var state = Guid.NewGuid().ToString("N");
        // offline_access is the scope that makes Microsoft return a refresh token alongside the
        // access token.
        const string scope = "offline_access Files.ReadWrite.All";
        var redirect = Uri.EscapeDataString(RedirectUri.TrimEnd('/'));
        // response_mode=query makes the code and state arrive in the redirect's query string,
        // which is the only part WaitForAuthorizationCodeAsync reads.
        var auth =
            $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/oauth2/v2.0/authorize" +
            $"?client_id={Uri.EscapeDataString(clientId)}" +
            "&response_type=code&redirect_uri=" + redirect +
            "&scope=" + Uri.EscapeDataString(scope) +
            "&response_mode=query&state=" + Uri.EscapeDataString(state);

        var code = await WaitForAuthorizationCodeAsync(auth, state, TimeSpan.FromMinutes(5), ct);
        if (!code.Ok) return new OAuthResult(false, code.ErrorMessage!, null);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["code"] = code.Code!,
            ["redirect_uri"] = RedirectUri.TrimEnd('/'),
            ["grant_type"] = "authorization_code"
        });
        var tokenRes = await http.PostAsync("https://login.microsoftonline.com/" + tenant + "/oauth2/v2.0/token", body, ct);
        var json = await tokenRes.Content.ReadAsStringAsync(ct);
        if (!tokenRes.IsSuccessStatusCode)
            return new OAuthResult(false, $"Token alınamadı: {(int)tokenRes.StatusCode} {json}", null);

        var tok = ParseTokenJson(json);
        if (tok?.AccessToken == null)
            return new OAuthResult(false, "Yanıtta access_token yok.", null);

        return new OAuthResult(true, "Microsoft ile giriş tamamlandı.",
            new CloudOAuthTokens(tok.AccessToken, tok.RefreshToken));
    }

    /// <summary>Dropbox App Console uygulaması ile giriş (offline erişim, yenileme belirteci).</summary>
    public static async Task<OAuthResult> AuthorizeDropboxAsync(
        string appKey,
        string appSecret,
        CancellationToken ct = default)
    {
        appKey = appKey.Trim();
        appSecret = appSecret.Trim();
        if (string.IsNullOrWhiteSpace(appKey) || string.IsNullOrWhiteSpace(appSecret))
            return new OAuthResult(false, "Dropbox App Key ve App Secret girin.", null);

        var state = Guid.NewGuid().ToString("N");
        var redirect = Uri.EscapeDataString(RedirectUri.TrimEnd('/'));
        // token_access_type=offline asks Dropbox for a refresh token; the credential parameters
        // are still named client_id and client_secret.
        var auth =
            $"https://www.dropbox.com/oauth2/authorize?client_id=" + Uri.EscapeDataString(appKey) +
            "&response_type=code&redirect_uri=" + redirect +
            "&token_access_type=offline" +
            "&state=" + Uri.EscapeDataString(state);

        var code = await WaitForAuthorizationCodeAsync(auth, state, TimeSpan.FromMinutes(5), ct);
        if (!code.Ok) return new OAuthResult(false, code.ErrorMessage!, null);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code.Code!,
            ["grant_type"] = "authorization_code",
            ["client_id"] = appKey,
            ["client_secret"] = appSecret,
            ["redirect_uri"] = RedirectUri.TrimEnd('/')
        });
        // The token endpoint is on a different host than the authorize page.
        var tokenRes = await http.PostAsync("https://api.dropbox.com/oauth2/token", body, ct);
        var json = await tokenRes.Content.ReadAsStringAsync(ct);
        if (!tokenRes.IsSuccessStatusCode)
            return new OAuthResult(false, $"Token alınamadı: {(int)tokenRes.StatusCode} {json}", null);

        var tok = ParseTokenJson(json);
        if (tok?.AccessToken == null)
            return new OAuthResult(false, "Yanıtta access_token yok.", null);

        return new OAuthResult(true, "Dropbox ile giriş tamamlandı.",
            new CloudOAuthTokens(tok.AccessToken, tok.RefreshToken));
    }

    /// <summary>Yandex OAuth (disk:read + disk:write).</summary>
    public static async Task<OAuthResult> AuthorizeYandexDiskAsync(
        string clientId,
        string clientSecret,
        CancellationToken ct = default)
    {
        clientId = clientId.Trim();
        clientSecret = clientSecret.Trim();
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return new OAuthResult(false, "Yandex Client ID ve Client Secret girin.", null);

        var state = Guid.NewGuid().ToString("N");
        // Space-separated scope list, escaped into the URL as "disk%3Aread%20disk%3Awrite".
        const string scope = "disk:read disk:write";
        var redirect = Uri.EscapeDataString(RedirectUri.TrimEnd('/'));
        var auth =
            $"https://oauth.yandex.com/authorize?response_type=code&client_id=" + Uri.EscapeDataString(clientId) +
            "&redirect_uri=" + redirect + "&scope=" + Uri.EscapeDataString(scope) +
            "&state=" + Uri.EscapeDataString(state);

        var code = await WaitForAuthorizationCodeAsync(auth, state, TimeSpan.FromMinutes(5), ct);
        if (!code.Ok) return new OAuthResult(false, code.ErrorMessage!, null);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code.Code!,
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["redirect_uri"] = RedirectUri.TrimEnd('/')
        });
        var tokenRes = await http.PostAsync("https://oauth.yandex.com/token", body, ct);
        var json = await tokenRes.Content.ReadAsStringAsync(ct);
        if (!tokenRes.IsSuccessStatusCode)
            return new OAuthResult(false, $"Token alınamadı: {(int)tokenRes.StatusCode} {json}", null);

        var tok = ParseTokenJson(json);
        if (tok?.AccessToken == null)
            return new OAuthResult(false, "Yanıtta access_token yok.", null);

        return new OAuthResult(true, "Yandex ile giriş tamamlandı.",
            new CloudOAuthTokens(tok.AccessToken, tok.RefreshToken));
    }

    /// <summary>
    /// Swallows every deserialization exception and returns null, and a JSON literal null also
    /// yields null, so callers need only a null check.
    /// </summary>
    private static TokenDto? ParseTokenJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<TokenDto>(json);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<CodeWaitResult> WaitForAuthorizationCodeAsync(
        string authUrl,
        string expectedState,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Guards the prefix format HttpListener requires in case RedirectUri ever loses its
        // trailing slash.
        var prefix = RedirectUri;
        if (!prefix.EndsWith('/'))
            prefix += "/";

        HttpListener? listener = null;
        try
        {
            // The listener starts before the browser opens, so the redirect cannot arrive before
            // anything is listening.
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
        }
        catch (Exception ex)
        {
            // Returns a failure result instead of throwing; the typical cause is another process
            // already holding the port.
            return new CodeWaitResult(false, null,
                $"Yerel dinleyici başlatılamadı (port {LoopbackPort}). Başka bir JalriDex Control Center penceresi veya uygulama bu portu kullanıyor olabilir.\n{ex.Message}");
        }

        try
        {
            // Stopping the listener on cancellation releases the pending GetContextAsync; errors
            // from an already closed listener are ignored.
            using var reg = ct.Register(() =>
            {
                try
                {
                    listener?.Stop();
                }
                catch
                {
                    /* ignore */
                }
            });

            // With UseShellExecute the URL is opened by the default browser rather than run as a
            // program.
            Process.Start(new ProcessStartInfo
            {
                FileName = authUrl,
                UseShellExecute = true
            });

            // Only one request is read, and whatever arrives first on the port is treated as the
            // provider's redirect.
            var listenTask = listener.GetContextAsync();
            var delay = Task.Delay(timeout, ct);
            // The delay task wins on timeout, and also when ct cancels it, so both cases return
            // the same message.
            var completed = await Task.WhenAny(listenTask, delay);
            if (completed != listenTask)
            {
                try
                {
                    listener?.Stop();
                }
                catch
                {
                    /* ignore */
                }

                return new CodeWaitResult(false, null, "Giriş zaman aşımına uğradı veya iptal edildi.");
            }

            var context = await listenTask;
            var q = context.Request.Url?.Query ?? string.Empty;
            var pq = ParseQueryString(q);

            const string html =
                "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Backup</title></head>\n" +
                "<body style=\"font-family:Segoe UI,sans-serif;padding:24px;\">\n" +
                "<h2>Giriş tamamlandı</h2>\n" +
                "<p>Bu sekmeyi kapatabilir ve JalriDex Control Center penceresine dönebilirsiniz.</p>\n" +
                "</body></html>";
            // The confirmation page is sent before the query is checked, so the browser shows it
            // even when the result below turns out to be an error.
            var buf = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = buf.Length;
            await context.Response.OutputStream.WriteAsync(buf, ct);
            context.Response.Close();

            // A provider error is reported before the state check; for example
            // "error=access_denied&error_description=User%20cancelled" becomes "access_denied:
            // User cancelled".
            if (pq.TryGetValue("error", out var err))
            {
                pq.TryGetValue("error_description", out var desc);
                return new CodeWaitResult(false, null, string.IsNullOrWhiteSpace(desc) ? err : err + ": " + desc);
            }

            // A missing state counts as a mismatch, and the comparison is exact and
            // case-sensitive.
            if (!pq.TryGetValue("state", out var st) || !string.Equals(st, expectedState, StringComparison.Ordinal))
                return new CodeWaitResult(false, null, "OAuth state eşleşmedi (güvenlik).");

            if (!pq.TryGetValue("code", out var cd) || string.IsNullOrWhiteSpace(cd))
                return new CodeWaitResult(false, null, "Yanıtta yetkilendirme kodu yok.");

            // ErrorMessage is empty rather than null on success, and callers read Code only when
            // Ok is true.
            return new CodeWaitResult(true, cd, string.Empty);
        }
        finally
        {
            try
            {
                // This runs on every path, including timeout and error returns, so the port is
                // freed for the next sign-in.
                listener?.Close();
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Keys are case-insensitive and a later duplicate overwrites an earlier one. Pairs without '='
    /// or with an empty key are skipped, and '+' is not turned into a space. For example,
    /// "?code=a%2Fb&amp;state=x&amp;flag" yields code "a/b" and state "x".
    /// </summary>
    private static Dictionary<string, string> ParseQueryString(string query)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query)) return d;
        query = query.TrimStart('?');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            if (i <= 0) continue;
            var k = Uri.UnescapeDataString(pair[..i]);
            var v = Uri.UnescapeDataString(pair[(i + 1)..]);
            d[k] = v;
        }

        return d;
    }

    /// <summary>
    /// Tokens is non-null only when Success is true; Message carries either a success text or the
    /// failure reason.
    /// </summary>
    public sealed record OAuthResult(bool Success, string Message, CloudOAuthTokens? Tokens);

    public sealed record CloudOAuthTokens(string AccessToken, string? RefreshToken);

    /// <summary>
    /// Only these two fields are mapped, and other token-response fields such as expiry are ignored
    /// by the deserializer.
    /// </summary>
    private sealed class TokenDto
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }
    }

    /// <summary>
    /// Internal result of the browser wait; Code is set only when Ok is true.
    /// </summary>
    private sealed record CodeWaitResult(bool Ok, string? Code, string ErrorMessage);
}
