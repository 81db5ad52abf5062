/*
 * Runs a real HttpListener on a loopback port so network tests can exchange HTTP with canned JSON.
 * A background loop serves one request at a time: it records the path and body, asks the supplied
 * function for a status and JSON, and writes that back. Dispose closes the listener, which ends
 * the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Contracts.Models;

namespace BackupClient.Tests.Network;

/// <summary>A small HTTP server on 127.0.0.1 that answers each request through the given function.</summary>
internal sealed class LoopbackApi : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, string, (int Status, string Json)> _respond;

    public List<(string Path, string Body)> Requests { get; } = [];
    public int Port { get; }

    public LoopbackApi(Func<string, string, (int Status, string Json)> respond)
    {
        _respond = respond;
        // Binding a TcpListener to port 0 lets the OS pick a free port, which is read and released
        // before HttpListener claims it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public ServerConnection Server => new() { Name = "test", Host = "127.0.0.1", Port = Port, UseTls = false };

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and catching that is how the
            // loop stops.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var path = context.Request.Url!.AbsolutePath;
            // The loop runs on a pool thread while tests read Requests, so each addition takes a
            // lock on the list.
            lock (Requests) Requests.Add((path, body));
            var (status, json) = _respond(path, body);
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
