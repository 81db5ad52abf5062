/*
 * Checks EmailNotificationService against SmtpSink, an in-process SMTP listener on a loopback port
 * the OS chooses. The first test starts ServeOneAsync before sending, so an accept is already
 * pending when the client connects. It then inspects the client lines the sink recorded. The
 * second test sends with no recipients and checks that the listener never accepted a connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BackupClient.Core.Notifications;
using Shared.Contracts.Models;
using Xunit;

namespace BackupClient.Tests.Core;

public class EmailNotificationServiceTests
{
    /// <summary>A minimal SMTP listener on 127.0.0.1 that accepts one message and records the dialogue.</summary>
    private sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public readonly StringBuilder Transcript = new();
        /// <summary>
        /// Incremented only after an accept completes, so it stays 0 when no client ever connects.
        /// </summary>
        public int Connections;

        public SmtpSink() => _listener.Start();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public async Task ServeOneAsync()
        {
            using var client = await _listener.AcceptTcpClientAsync();
            Connections++;
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 localhost test");
            // Every command gets a fixed reply, and MAIL, RCPT and any unknown command get 250.
            // The lines after DATA, up to the lone "." terminator, are recorded as well, which
            // puts headers such as Subject in the transcript.
            while (await reader.ReadLineAsync() is { } line)
            {
                Transcript.AppendLine(line);
                var cmd = line.Split(' ')[0].ToUpperInvariant();
                if (cmd is "EHLO" or "HELO")
                    await writer.WriteLineAsync("250 localhost");
                else if (cmd == "DATA")
                {
                    await writer.WriteLineAsync("354 go ahead");
                    while (await reader.ReadLineAsync() is { } data && data != ".")
                        Transcript.AppendLine(data);
                    await writer.WriteLineAsync("250 queued");
                }
                else if (cmd == "QUIT")
                {
                    await writer.WriteLineAsync("221 bye");
                    return;
                }
                else
                    await writer.WriteLineAsync("250 ok");
            }
        }

        public void Dispose() => _listener.Stop();
    }

    private static SmtpSettings Settings(int port, params string[] to) => new()
    {
        Host = "127.0.0.1",
        Port = port,
        UseSsl = false,
        FromAddress = "yedek@example.test",
        ToAddresses = to.ToList()
    };

    [Fact]
    public async Task Completed_backup_mail_reaches_the_smtp_server()
    {
        using var sink = new SmtpSink();
        var serve = sink.ServeOneAsync();

        await new EmailNotificationService(Settings(sink.Port, "ops@example.test")).SendBackupCompletedAsync("GunlukSet", 1536, 3);
        // The wait is bounded: if the session never reaches QUIT, the test fails with a
        // TimeoutException after 20 seconds.
        await serve.WaitAsync(TimeSpan.FromSeconds(20));

        var transcript = sink.Transcript.ToString();
        Assert.Contains("MAIL FROM:<yedek@example.test>", transcript);
        Assert.Contains("RCPT TO:<ops@example.test>", transcript);
        Assert.Contains("Subject:", transcript);
    }

    [Fact]
    public async Task No_recipients_means_no_connection()
    {
        using var sink = new SmtpSink();

        await new EmailNotificationService(Settings(sink.Port)).SendBackupFailedAsync("GunlukSet", "disk dolu");

        // SendBackupFailedAsync has already returned at this point, so any connection attempt it
        // made would have been accepted by now.
        Assert.Equal(0, sink.Connections);
    }
}
