using FluentFTP;
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// FTP/FTPS sunucusuna FluentFTP ile dosya yedekleme. Yükleme sonrası sunucudaki boyut yerel dosyayla
/// karşılaştırılır.
/// </summary>
public sealed class FtpBackupProvider : IBackupProvider
{
    private readonly ILogger _logger = Log.ForContext<FtpBackupProvider>();
    private string _host = string.Empty;
    private int _port = 21;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private bool _useSsl;
    private bool _compatibility;
    private string _remoteRoot = "/";

    public BackupDestinationType DestinationType => BackupDestinationType.Ftp;

    public Task InitializeAsync(Dictionary<string, string> configuration, CancellationToken ct = default)
    {
        // Stored FTP settings may carry "host" or "Host", so keys are read case-insensitively.
        var cfg = new Dictionary<string, string>(configuration, StringComparer.OrdinalIgnoreCase);
        _host = cfg.GetValueOrDefault("Host")?.Trim() is { Length: > 0 } host ? host : throw new ArgumentException("FTP Host gerekli");
        // A missing or non-numeric port falls back to 21; an unparsable UseSsl value means no SSL.
        _port = int.TryParse(cfg.GetValueOrDefault("Port"), out var port) ? port : 21;
        _username = cfg.GetValueOrDefault("Username")?.Trim() ?? string.Empty;
        _password = cfg.GetValueOrDefault("Password")?.Trim() ?? string.Empty;
        _useSsl = bool.TryParse(cfg.GetValueOrDefault("UseSsl"), out var ssl) && ssl;
        _compatibility = string.Equals(cfg.GetValueOrDefault("TransferMethod"), "Compatibility", StringComparison.OrdinalIgnoreCase);
        // " a\b\ " becomes "/a/b"; an empty path means the server root.
        var root = (cfg.GetValueOrDefault("RemotePath") ?? "/").Trim().Replace('\\', '/').Trim('/');
        _remoteRoot = "/" + root;
        return Task.CompletedTask;
    }

    /// <summary>
    /// remotePath is taken relative to the configured remote folder; missing folders are created and
    /// an existing file is overwritten. Returns false on any FTP or verification failure and
    /// rethrows only cancellation.
    /// </summary>
    public async Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var destPath = CombineRemotePath(string.IsNullOrWhiteSpace(remotePath) ? Path.GetFileName(localFilePath) : remotePath);
            await using var client = CreateClient();
            await client.Connect(ct);
            var status = await client.UploadFile(localFilePath, destPath, FtpRemoteExists.Overwrite, true, FtpVerify.None, null, ct);
            if (status != FtpStatus.Success)
            {
                _logger.Warning("FTP yükleme başarısız: {Path} {Status}", destPath, status);
                return false;
            }

            var length = new FileInfo(localFilePath).Length;
            var remoteSize = await client.GetFileSize(destPath, -1, ct);
            if (remoteSize != length)
                throw new InvalidDataException($"FTP sunucu kopyası boyut doğrulaması başarısız: {remoteSize} / {length}");

            progress?.Report(length);
            _logger.Information("FTP sunucusuna yüklendi: {Host}{Path}", _host, destPath);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "FTP yükleme hatası");
            return false;
        }
    }

    public async Task<bool> DownloadFileAsync(string remotePath, string localFilePath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var sourcePath = CombineRemotePath(remotePath);
            var dir = Path.GetDirectoryName(localFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            await using var client = CreateClient();
            await client.Connect(ct);
            var status = await client.DownloadFile(localFilePath, sourcePath, FtpLocalExists.Overwrite, FtpVerify.None, null, ct);
            if (status != FtpStatus.Success) return false;
            progress?.Report(new FileInfo(localFilePath).Length);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "FTP indirme hatası");
            return false;
        }
    }

    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            // A completed login is taken as a reachable server with valid credentials.
            await using var client = CreateClient();
            await client.Connect(ct);
            return client.IsAuthenticated;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.Error(ex, "FTP bağlantı testi başarısız");
            return false;
        }
    }

    private AsyncFtpClient CreateClient()
    {
        var client = new AsyncFtpClient(_host, _username, _password, _port);
        client.Config.EncryptionMode = _useSsl ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        // Compatibility mode uses PASVEX and IPv4 only, as the Control Center's own FTP client does.
        client.Config.DataConnectionType = _compatibility ? FtpDataConnectionType.PASVEX : FtpDataConnectionType.PASV;
        if (_compatibility) client.Config.InternetProtocolVersions = FtpIpVersion.IPv4;
        return client;
    }

    /// <summary>"/Backup" + "a\\b.zip" gives "/Backup/a/b.zip"; a root of "/" gives "/a/b.zip".</summary>
    private string CombineRemotePath(string relative) =>
        $"{_remoteRoot.TrimEnd('/')}/{relative.Replace('\\', '/').TrimStart('/')}";

    public Task DisposeAsync() => Task.CompletedTask;
}
