/*
 * Prepares FTP connection settings, builds a configured FluentFTP async client, and turns
 * connection exceptions into Turkish messages for the user. Credentials and remote paths are
 * trimmed and normalized before use, and CreateClient applies the same trimming itself. The
 * exception helpers walk the whole InnerException chain. They mostly match type names and message
 * substrings rather than concrete exception types; SocketException, TimeoutException and
 * OperationCanceledException are the exceptions to this. FormatUserFacingError tests the
 * categories in a fixed order: authentication, then FTPS security, then timeout or unreachable
 * host, and finally the deepest non-blank message. CompletedFileEntry is a plain holder of a file
 * id, a completion time and a file name.
 */
using System.Net.Sockets;

namespace BackupClient.UI;

internal sealed class CompletedFileEntry
{
    public Guid FileId { get; set; }

    public DateTime CompletedAt { get; set; }

    /// <summary>
    /// Defaults to empty so the name is not null on a new instance.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
}

/// <summary>FTP credential alanlarını runtime'a ulaş: başta/sonda boşluk, yanlış pano yapıştırması.</summary>
public static class FtpConnectionHelper
{
    /// <summary>
    /// Only "Compatibility", in any casing, maps to "Compatibility". Null, empty and unknown values
    /// all become "Modern". The canonical casing lets callers compare with ==, as CreateClient
    /// does.
    /// </summary>
    public static string NormalizeFtpMethod(string? method) =>
        string.Equals(method, "Compatibility", StringComparison.OrdinalIgnoreCase) ? "Compatibility" : "Modern";

    /// <summary>
    /// Null becomes an empty string. Only leading and trailing whitespace is removed; inner spaces
    /// are kept.
    /// </summary>
    public static string NormalizeCredential(string? value) => (value ?? string.Empty).Trim();

    public static Dictionary<string, string> NormalizeFtpConnectionDictionary(IReadOnlyDictionary<string, string> connection)
    {
        // The copy is case-insensitive, so "host" and "Host" share one entry. If the input has
        // keys that differ only by case, the one enumerated later wins. The input dictionary is
        // not modified.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in connection)
            d[kv.Key] = kv.Value;
        if (d.ContainsKey("Host"))
            d["Host"] = NormalizeCredential(d["Host"]);
        if (d.ContainsKey("Username"))
            d["Username"] = NormalizeCredential(d["Username"]);
        if (d.ContainsKey("Password"))
            d["Password"] = NormalizeCredential(d["Password"]);
        // RemotePath is only trimmed here; slash handling is done by NormalizeRemotePath.
        if (d.ContainsKey("RemotePath"))
            d["RemotePath"] = NormalizeCredential(d["RemotePath"]);
        return d;
    }

    /// <summary>FTP uzak yolu: başta tek <c>/</c>, sondaki slash kaldırılır (ince istemci uyumu).</summary>
    public static string NormalizeRemotePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";
        // Example: " folder\sub/ " becomes "folder/sub/", then "/folder/sub/", and finally
        // "/folder/sub".
        var p = path.Trim().Replace('\\', '/');
        if (!p.StartsWith('/'))
            p = "/" + p;
        p = p.TrimEnd('/');
        // Input made only of slashes, such as "///", is empty after TrimEnd and falls back to the
        // root.
        return p.Length == 0 ? "/" : p;
    }

    /// <summary><c>/a/b/c</c> → <c>/a/b</c>; kökteki girdiler için <c>/</c>.</summary>
    public static string GetParentRemotePath(string? path)
    {
        // Example: "a/b/c/" normalizes to "/a/b/c", the last slash is at index 4, and the result
        // is "/a/b". For "/a" the last slash is at index 0, so the result is "/".
        var normalized = NormalizeRemotePath(path);
        if (normalized == "/")
            return "/";

        normalized = normalized.TrimEnd('/');
        var lastSlash = normalized.LastIndexOf('/');
        if (lastSlash <= 0)
            return "/";

        var parent = normalized[..lastSlash];
        return parent.Length == 0 ? "/" : parent;
    }

    public static FluentFTP.AsyncFtpClient CreateClient(
        string host,
        int port,
        string username,
        string password,
        bool useSsl,
        string transferMethod)
    {
        host = NormalizeCredential(host);
        username = NormalizeCredential(username);
        password = NormalizeCredential(password);

        var client = new FluentFTP.AsyncFtpClient(host, username, password, port, null, null);
        // useSsl selects explicit FTPS only; the port is not changed to match.
        client.Config.EncryptionMode = useSsl
            ? FluentFTP.FtpEncryptionMode.Explicit
            : FluentFTP.FtpEncryptionMode.None;

        if (NormalizeFtpMethod(transferMethod) == "Compatibility")
        {
            // PASVEX is passive mode that ignores the address the server reports and uses the
            // control connection's host. Together with IPv4 only, this is the Compatibility
            // setting.
            client.Config.DataConnectionType = FluentFTP.FtpDataConnectionType.PASVEX;
            client.Config.InternetProtocolVersions = FluentFTP.FtpIpVersion.IPv4;
        }
        else
        {
            client.Config.DataConnectionType = FluentFTP.FtpDataConnectionType.PASV;
        }

        // The client is returned without connecting; the caller connects and disposes it.
        return client;
    }

    /// <summary>FTP 530, login denied, invalid credentials vb.; kullanıcı dostu yanıt için.</summary>
    public static bool IsAuthenticationFailure(Exception ex)
    {
        // Each level is tested in turn, from the outermost exception inward, and a match at any
        // depth returns true.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e.GetType().Name.Contains("FtpAuthentication", StringComparison.Ordinal) ||
                (e.GetType().Name.Contains("Authentication", StringComparison.Ordinal) &&
                 e.GetType().Name.Contains("Ftp", StringComparison.Ordinal)))
                return true;

            // Authentication status codes are read from FtpCommand exceptions, with reflection,
            // rather than from their message text.
            if (e.GetType().Name.Contains("FtpCommand", StringComparison.Ordinal) &&
                IsAuthRelatedFtpStatus(TryReadFtpCompletionCode(e)))
                return true;

            // The type name is appended so the lowercase checks also see it. A bare "530" or "331"
            // anywhere in the text counts. Turkish phrases cover localized server replies.
            var m = (e.Message + " " + e.GetType().Name).ToLowerInvariant();
            if (m.Contains("530") || m.Contains("331") || m.Contains("login incorrect")
                || m.Contains("login authentication failed") || m.Contains("authentication failed")
                || m.Contains("not logged in") || m.Contains("invalid credentials")
                || m.Contains("bad username") || m.Contains("bad password") || m.Contains("wrong password")
                || m.Contains("user name or password") || m.Contains("kullanıcı adı")
                || m.Contains("şifre") || m.Contains("password incorrect") || m.Contains("auth failed")
                || m.Contains("credentials"))
                return true;
        }

        return false;
    }

    /// <summary>FluentFTP 5+: RFC hata kodu (530, 331, …) yalnız <c>FtpCommandException.CompletionCode</c> alanında.</summary>
    private static bool IsAuthRelatedFtpStatus(string? completionCode)
    {
        // Null or blank codes return false. The codes are matched as prefixes, for example "530".
        if (string.IsNullOrWhiteSpace(completionCode))
            return false;
        return completionCode.StartsWith("530", StringComparison.Ordinal)
               || completionCode.StartsWith("331", StringComparison.Ordinal)
               || completionCode.StartsWith("332", StringComparison.Ordinal)
               || completionCode.StartsWith("533", StringComparison.Ordinal);
    }

    private static string? TryReadFtpCompletionCode(Exception ex)
    {
        try
        {
            // Reads any public property named CompletionCode. The result is null if the property
            // is absent, is not a string, or its getter throws.
            return ex.GetType().GetProperty("CompletionCode")?.GetValue(ex) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Tercihen InnerException tabanı yerine iç spesifik, okunabilir metin.</summary>
    public static string FormatUserFacingError(Exception ex)
    {
        // Authentication is checked first, so an authentication cause wrapped inside a timeout
        // still produces the credentials message.
        if (IsAuthenticationFailure(ex))
            return
                "FTP sunucusu kullanıcı adı veya şifreyi kabul etmedi.\n\n" +
                "• Kullanıcı adı ve şifrenin doğru olduğundan emin olun\n" +
                "• Hesabın FTP erişimine açık olduğunu kontrol edin\n" +
                "• FTPS (SSL) seçeneğinin sunucu ayarıyla uyumlu olduğunu doğrulayın";

        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e.GetType().Name.Contains("FtpSecurity", StringComparison.Ordinal))
                return
                    "FTPS (SSL) bağlantısı kurulamadı.\n\n" +
                    "Sunucu düz FTP (21) veya FTPS (genelde 990/21+Explicit) kullanıyor olabilir; " +
                    "«SSL kullan» seçeneğini değiştirip tekrar deneyin.";
        }

        if (IsTimeoutOrUnreachable(ex))
            return
                "FTP sunucusuna ulaşılamadı (zaman aşımı veya bağlantı reddedildi).\n\n" +
                "• Host adresi ve port (21 / 990) doğru mu?\n" +
                "• Güvenlik duvarı ve yönlendirici FTP trafiğine izin veriyor mu?";

        var deepest = GetDeepestMessage(ex);
        if (string.IsNullOrWhiteSpace(deepest))
            return "FTP bağlantısı kurulamadı. Ayarları kontrol edip tekrar deneyin.";

        return "FTP bağlantısı başarısız.\n\nTeknik ayrıntı: " + deepest.Trim();
    }

    private static bool IsTimeoutOrUnreachable(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            // A cancellation is also reported as a timeout or unreachable host.
            if (e is TimeoutException or OperationCanceledException)
                return true;

            if (e is SocketException se)
            {
                if (se.SocketErrorCode == SocketError.TimedOut ||
                    se.SocketErrorCode == SocketError.ConnectionRefused ||
                    se.SocketErrorCode == SocketError.HostUnreachable ||
                    se.SocketErrorCode == SocketError.NetworkUnreachable)
                    return true;
            }

            var m = e.Message.ToLowerInvariant();
            if (m.Contains("timed out") || m.Contains("time-out") || m.Contains("connection refused")
                || m.Contains("no connection could be made") || m.Contains("unreachable"))
                return true;
        }

        return false;
    }

    private static string GetDeepestMessage(Exception ex)
    {
        // Starts with the outer message so something is returned even if every inner message is
        // blank. Each non-blank inner message overwrites it. Example: outer "Connect failed",
        // inner "", innermost "Connection reset" returns "Connection reset".
        var msg = ex.Message;
        for (var e = ex.InnerException; e != null; e = e.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(e.Message))
                msg = e.Message;
        }

        return msg;
    }
}
