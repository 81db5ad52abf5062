/*
 * Runs the FTP backup provider against a real FTP server process. LocalFtpServer picks a free
 * loopback port, starts the server on it serving a temporary root, and returns only once the
 * server accepts TCP connections. xUnit builds that fixture once and shares it across the tests of
 * FtpBackupProviderTests, while each test instance gets its own local temporary folder. Each test
 * configures a provider through ProviderAsync, then checks the uploaded bytes by reading the
 * server's root folder straight from disk.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BackupClient.BackupEngine.Providers;
using Xunit;

namespace BackupClient.Tests.BackupEngine;

/// <summary>
/// A real FTP server on 127.0.0.1 and a free port: Debian's python3-pyftpdlib (installed by
/// .ci/run), serving a temporary folder to one user with write access.
/// </summary>
public sealed class LocalFtpServer : IDisposable
{
    public const string User = "yedek";
    public const string Password = "Gizli-123";
    public string Root { get; } = Directory.CreateTempSubdirectory("h002-ftp-").FullName;
    public int Port { get; }
    private readonly Process _server;

    public LocalFtpServer()
    {
        // Binding port 0 makes the OS choose a free port, which is read back from LocalEndpoint;
        // the probe is stopped at once so the server process can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // Debian's interpreter is named in full: the module is installed for it, not for another
        // python3 that may come first on PATH.
        var psi = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-w", "-d", Root, "-u", User, "-P", Password })
            psi.ArgumentList.Add(arg);
        _server = Process.Start(psi)!;
        // Reading both redirected streams asynchronously keeps their pipes drained, so the server
        // cannot stall on a full output buffer.
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();

        // Polls every 100 ms until a TCP connect succeeds; the exception filter stops catching
        // once 15 seconds have passed or the server has exited, and the SocketException then fails
        // the fixture.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_server.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        // Waiting for the killed process to exit comes before the recursive delete of Root, so the
        // server no longer holds anything open inside it.
        _server.Kill();
        _server.WaitForExit();
        _server.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Both tests share one server through the class fixture; Dispose here removes only this instance's
/// local folder.
/// </summary>
public sealed class FtpBackupProviderTests : IClassFixture<LocalFtpServer>, IDisposable
{
    private readonly LocalFtpServer _server;
    private readonly string _local = Directory.CreateTempSubdirectory("h002-ftp-local-").FullName;

    public FtpBackupProviderTests(LocalFtpServer server) => _server = server;

    public void Dispose() => Directory.Delete(_local, true);

    /// <summary>The keys the Control Center's server settings write into FtpConfig.</summary>
    private async Task<FtpBackupProvider> ProviderAsync(string password)
    {
        // RemotePath is a two-level folder that does not exist in the fresh root; the upload test
        // finds the file under Root/yedekler/gunluk/sql, so the provider creates the missing
        // folders on the server.
        var provider = new FtpBackupProvider();
        await provider.InitializeAsync(new Dictionary<string, string>
        {
            ["Host"] = "127.0.0.1",
            ["Port"] = _server.Port.ToString(),
            ["Username"] = LocalFtpServer.User,
            ["Password"] = password,
            ["UseSsl"] = "false",
            ["RemotePath"] = "/yedekler/gunluk",
            ["TransferMethod"] = "Modern",
        });
        return provider;
    }

    [Fact]
    public async Task Uploads_downloads_and_tests_the_connection()
    {
        var provider = await ProviderAsync(LocalFtpServer.Password);
        // Seed 3 gives 300,000 random but repeatable bytes, so a failed comparison can be
        // reproduced.
        var data = new byte[300_000];
        new Random(3).NextBytes(data);
        var source = Path.Combine(_local, "arsiv.zip");
        await File.WriteAllBytesAsync(source, data);
        long reported = 0;

        Assert.True(await provider.TestConnectionAsync());
        // SyncProgress calls the lambda inline, unlike Progress<T>, so reported already holds the
        // last value when the upload returns; it must equal 300000, the full byte count.
        Assert.True(await provider.UploadFileAsync(source, "sql/arsiv.zip", new SyncProgress(v => reported = v)));
        Assert.Equal(data, await File.ReadAllBytesAsync(Path.Combine(_server.Root, "yedekler", "gunluk", "sql", "arsiv.zip")));
        Assert.Equal(data.Length, reported);

        var target = Path.Combine(_local, "geri", "arsiv.zip");
        Assert.True(await provider.DownloadFileAsync("sql/arsiv.zip", target));
        Assert.Equal(data, await File.ReadAllBytesAsync(target));
        // A remote file that does not exist makes the download return false instead of throwing.
        Assert.False(await provider.DownloadFileAsync("sql/yok.zip", Path.Combine(_local, "yok.zip")));
    }

    [Fact]
    public async Task Wrong_password_fails_the_test_and_the_upload()
    {
        var provider = await ProviderAsync("yanlis");
        var source = Path.Combine(_local, "a.txt");
        await File.WriteAllTextAsync(source, "x");

        Assert.False(await provider.TestConnectionAsync());
        Assert.False(await provider.UploadFileAsync(source, "a.txt"));
        // A refused login must leave no file, not even a partial one, under the remote folder.
        Assert.False(File.Exists(Path.Combine(_server.Root, "yedekler", "gunluk", "a.txt")));
    }

    /// <summary>
    /// Reports progress on the calling thread so that the test sees each value as soon as it is
    /// sent.
    /// </summary>
    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
