/*
 * Runs a TCP listener that takes newline-delimited JSON from sub-agents and records their
 * registrations and backup results in the linked-agents store. EnsureStarted opens the listener
 * only when a ClientId is configured. An accept loop then hands each connection to its own task,
 * which reads bounded lines, parses them and passes each JSON root to ProcessCoordinatorLine. A
 * message is applied only if its parentClientId equals this ClientId, its cmd is register or
 * backup_status, and its envelope passes verification with a key taken from the matching SQL
 * backup profiles. StopListening, also reached through Dispose, cancels the shared token and stops
 * the listener under the same lock used for starting.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BackupClient.Core.Services;
using BackupClient.SqlBackup;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Models;
using Shared.Contracts.Security;

namespace BackupClient.UI.Services;

/// <summary>
/// Control Center paylaşımlı istemci konfigürasyonunda <see cref="ClientConfiguration.ClientId"/> ile alt ajan
/// koordinasyon mesajlarını TCP 26163 portundan alır.
/// </summary>
public sealed class ControlCenterCoordinatorInboundService : IDisposable
{
    private static readonly ILogger Log = Serilog.Log.ForContext<ControlCenterCoordinatorInboundService>();
    private readonly ClientConfiguration _config;
    private readonly LinkedBackupAgentsStore _store;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set to 1 only after the listener has started; it is read and written only while _lifecycle
    /// is held, and that lock also guards _listener and _cts.
    /// </summary>
    private int _started;
    private readonly object _lifecycle = new();

    public ControlCenterCoordinatorInboundService(ClientConfiguration config, LinkedBackupAgentsStore store)
    {
        _config = config;
        _store = store;
    }

    /// <summary>Tek seferlik başlatma; zaten dinleniyorsa dokunmaz.</summary>
    public void EnsureStarted()
    {
        lock (_lifecycle)
        {
            // Repeated calls do nothing while running; after a failed start or a stop the flag is
            // 0 again, so a later call can retry.
            if (_started != 0)
                return;
            var id = (_config.ClientId ?? string.Empty).Trim();
            // While ClientId is empty, ProcessCoordinatorLine would drop every message, so no port
            // is opened.
            if (string.IsNullOrEmpty(id))
            {
                Log.Information("[ControlCenter] ClientId boş — koordinasyon dinleyicisi başlatılmadı.");
                return;
            }

            const int port = JalriDexEnvironment.ControlCenterCoordinatorListenPort;
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                _cts = new CancellationTokenSource();
                _started = 1;
                var ct = _cts.Token;
                // The token is copied before the task starts, so the loop still sees cancellation
                // after StopListening disposes and clears _cts.
                _ = Task.Run(() => AcceptLoopAsync(ct), ct);
                Log.Information("[ControlCenter] Koordinasyon TCP: 0.0.0.0:{Port} (ClientId eşleşmesi)", port);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ControlCenter] Koordinasyon dinleyicisi başlatılamadı (port meşgul veya izin).");
                // _started stays 0, so the half-built listener is dropped and a later call may try
                // again.
                TryCleanupListener();
            }
        }
    }

    public void StopListening()
    {
        lock (_lifecycle)
        {
            if (_started == 0)
                return;
            // Clearing the flag first lets a later EnsureStarted open a fresh listener; cancelling
            // then ends the accept loop and every connection handler sharing this token, and
            // stopping the listener releases the port.
            _started = 0;
            try
            {
                _cts?.Cancel();
            }
            catch
            {
                /* ignore */
            }

            TryCleanupListener();
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void TryCleanupListener()
    {
        try
        {
            _listener?.Stop();
        }
        catch
        {
            /* ignore */
        }

        try
        {
            _listener = null;
        }
        catch
        {
            /* ignore */
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        TcpListener? listener;
        // The listener is read under the lock because StopListening may clear it at any time; null
        // means the service was stopped before the loop began.
        lock (_lifecycle)
            listener = _listener;
        if (listener == null)
            return;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // Stopping the listener can surface as ObjectDisposedException instead of
                    // cancellation; either one ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[ControlCenter] AcceptTcpClient hatası.");
                    // Other accept failures are retried after 500 ms; if cancellation arrives
                    // during the pause, the delay throws and the outer handler logs that the loop
                    // has ended.
                    await Task.Delay(500, ct).ConfigureAwait(false);
                    continue;
                }

                // Each connection runs on its own task so a slow sender does not block new
                // accepts; the handler still observes the shared token.
                _ = Task.Run(() => HandleClientAsync(client, ct), CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ControlCenter] Koordinasyon accept döngüsü sonlandı.");
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            // leaveOpen keeps the reader from closing the stream; the await using disposes it
            // instead when the session ends.
            await using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: -1, leaveOpen: true);
            while (!ct.IsCancellationRequested && client.Connected)
            {
                string? line;
                bool tooLong;
                try
                {
                    (line, tooLong) = await ReadBoundedLineAsync(reader, 65536, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    break;
                }

                if (line == null)
                    break;
                // An oversized line was already discarded while reading, so it is skipped and the
                // connection stays open for the next line.
                if (tooLong)
                    continue;
                // The reader does not detect byte-order marks, so a leading BOM and blanks are
                // trimmed; an empty result, such as the empty line after the CR of a CRLF pair, is
                // skipped.
                line = line.TrimStart('\uFEFF', ' ', '\t');
                if (line.Length == 0)
                    continue;
                if (line.Length > 65536)
                    continue;

                try
                {
                    // Malformed JSON drops only that line; any other exception reaches the outer
                    // catch and ends the session.
                    using var doc = JsonDocument.Parse(line);
                    ProcessCoordinatorLine(doc.RootElement);
                }
                catch (JsonException ex)
                {
                    Log.Debug(ex, "[ControlCenter] Geçersiz koordinasyon JSON.");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[ControlCenter] İstemci oturumu hatası.");
        }
        finally
        {
            try
            {
                client.Dispose();
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Reads one character at a time so the buffer never grows past maxLength, and either CR or LF
    /// ends a line. Once the limit is hit, the buffer is cleared and the rest of the line is
    /// consumed and discarded. With maxLength 3, "abcd\n" returns an empty line flagged as too
    /// long. At end of stream it returns null when nothing is pending, otherwise the unterminated
    /// text.
    /// </summary>
    private static async Task<(string? Line, bool TooLong)> ReadBoundedLineAsync(StreamReader reader, int maxLength, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var tooLong = false;
        var buf = new char[1];
        while (true)
        {
            var n = await reader.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false);
            if (n == 0)
                return sb.Length == 0 && !tooLong ? (null, false) : (sb.ToString(), tooLong);
            var c = buf[0];
            if (c == '\n' || c == '\r')
                return (sb.ToString(), tooLong);
            if (tooLong)
                continue;
            if (sb.Length >= maxLength)
            {
                tooLong = true;
                sb.Clear();
                continue;
            }

            sb.Append(c);
        }
    }

    private void ProcessCoordinatorLine(JsonElement root)
    {
        // ClientId is read again for each message rather than captured when listening starts.
        var desiredParent = (_config.ClientId ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(desiredParent))
            return;

        if (!root.TryGetProperty("parentClientId", out var p) || p.ValueKind != JsonValueKind.String)
            return;
        var msgParent = (p.GetString() ?? string.Empty).Trim();
        if (!string.Equals(msgParent, desiredParent, StringComparison.OrdinalIgnoreCase))
            return;

        if (!root.TryGetProperty("cmd", out var cmdEl) || cmdEl.ValueKind != JsonValueKind.String)
            return;
        var cmd = cmdEl.GetString() ?? string.Empty;
        var isRegister = string.Equals(cmd, "register", StringComparison.OrdinalIgnoreCase);
        var isStatus = string.Equals(cmd, "backup_status", StringComparison.OrdinalIgnoreCase);
        if (!isRegister && !isStatus)
            return;

        var messageMachine = string.Empty;
        if (root.TryGetProperty("machine", out var mEl) && mEl.ValueKind == JsonValueKind.String)
            messageMachine = (mEl.GetString() ?? string.Empty).Trim();
        var messageHost = ReadOptionalString(root, "hostOrIp", "host");

        var coordSec = _config.CoordinatorSecurity ?? new ClientCoordinatorSecuritySettings();
        var requireSigned = coordSec.RequireSignedCoordinatorMessages;
        var maxSkew = coordSec.CoordinatorMessageMaxSkewSeconds;
        // The machine and host named in the message select which profile key is used; whether a
        // null key is acceptable is left to the envelope validator together with the signing
        // requirement.
        var sharedSecret = ResolveCoordinatorSharedSecret(messageMachine, messageHost);
        if (!CoordinatorInboundMessageVerification.TryValidateEnvelope(
                root,
                requireSigned,
                maxSkew,
                sharedSecret,
                out var envelopeReject))
        {
            Log.Information("[Coordinator] rejected: {Reason}", envelopeReject ?? "rejected");
            return;
        }

        if (isRegister)
        {
            if (!root.TryGetProperty("machine", out var mainEl) || mainEl.ValueKind != JsonValueKind.String)
                return;
            var machine = (mainEl.GetString() ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(machine))
                return;

            var host = ReadOptionalString(root, "hostOrIp", "host");
            var ver = ReadOptionalString(root, "agentVersion", "version");
            // The optional utc field supplies the time; without it, the time of receipt is used.
            var at = ReadUtc(root) ?? DateTimeOffset.UtcNow;
            Log.Information(
                "[Coordinator] message accepted for agent {Machine} (cmd=register)",
                machine);
            _store.UpsertFromCoordinatorRegister(msgParent, machine, host, ver, at);
        }
        else if (isStatus)
        {
            if (!root.TryGetProperty("machine", out var mEl2) || mEl2.ValueKind != JsonValueKind.String)
                return;
            var machine = (mEl2.GetString() ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(machine))
                return;

            var host = ReadOptionalString(root, "hostOrIp", "host");
            var success = false;
            if (root.TryGetProperty("success", out var s) && s.ValueKind is JsonValueKind.True or JsonValueKind.False)
                success = s.GetBoolean();
            var err = ReadOptionalString(root, "error", "message");
            var mode = ParseMode(ReadOptionalString(root, "mode", "backupMode"));
            var at = ReadUtc(root) ?? DateTimeOffset.UtcNow;
            Log.Information(
                "[Coordinator] message accepted for agent {Machine} (cmd=backup_status)",
                machine);
            // The same report is also passed to the register upsert with a null version, so a
            // status message also counts as a registration under the same parent, machine and
            // time.
            _store.UpsertFromCoordinatorBackupStatus(msgParent, machine, host, null, success, err, mode, at);
            _store.UpsertFromCoordinatorRegister(msgParent, machine, host, null, at);
        }
    }

    /// <summary>Envelope imzası varsa Control Center'daki SQL profillerindeki ajan anahtarı ile doğrular.</summary>
    private string? ResolveCoordinatorSharedSecret(string? machine, string? messageHostOrIp)
    {
        // Returns a key only when every matching profile that has one agrees on it. For example,
        // profiles with servers "SRV1,1433" and "srv1" both match machine "srv1": equal keys
        // return that key, and different keys return null. The result is also null when no keyed
        // profile matches or when the message names neither machine nor host.
        var m = (machine ?? string.Empty).Trim();
        var h = (messageHostOrIp ?? string.Empty).Trim();
        if (m.Length == 0 && h.Length == 0)
            return null;

        string? single = null;
        foreach (var cfg in _config.SqlBackups)
        {
            var secret = (cfg.RemoteAgentAuth ?? string.Empty).Trim();
            if (secret.Length == 0)
                continue;
            if (!CoordinatorMachineMatchesSqlProfile(m, h, cfg))
                continue;
            if (single == null)
                single = secret;
            else if (!string.Equals(single, secret, StringComparison.Ordinal))
                return null;
        }

        return single;
    }

    private static bool CoordinatorMachineMatchesSqlProfile(string msgMachine, string msgHostOrIp, SqlBackupConfig cfg)
    {
        static bool Eq(string? a, string? b)
            => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
               && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        // A profile matches on its resolved agent host or on its server name with any ",port"
        // suffix removed, so "DBHOST,1433" compares as "DBHOST"; a comma at position 0 leaves the
        // name whole. The message host is tried only when the machine name did not match, and
        // blank values never match.
        var agent = SqlClientAgentHost.Resolve(cfg.ServerName).Trim();
        var serverHost = (cfg.ServerName ?? string.Empty).Trim();
        var comma = serverHost.IndexOf(',');
        if (comma > 0)
            serverHost = serverHost[..comma].Trim();

        if (Eq(msgMachine, agent) || Eq(msgMachine, serverHost))
            return true;
        if (msgHostOrIp.Length == 0)
            return false;
        return Eq(msgHostOrIp, agent) || Eq(msgHostOrIp, serverHost);
    }

    private static string? ReadOptionalString(JsonElement root, string a, string b)
    {
        // The first key wins; the second is used only when the first is missing, not a string, or
        // blank.
        if (root.TryGetProperty(a, out var e) && e.ValueKind == JsonValueKind.String)
        {
            var v = e.GetString();
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        if (root.TryGetProperty(b, out var e2) && e2.ValueKind == JsonValueKind.String)
        {
            var v = e2.GetString();
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return null;
    }

    private static DateTimeOffset? ReadUtc(JsonElement root)
    {
        if (!root.TryGetProperty("utc", out var u))
            return null;
        // Text without an offset is taken as UTC, and any offset is converted to UTC; a missing,
        // non-string or unparsable value gives null, so the caller falls back to the current time.
        if (u.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(u.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var dt))
            return dt;
        return null;
    }

    private static AgentBackupPathMode ParseMode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return AgentBackupPathMode.Unknown;
        // Names match regardless of case; blank or unparsable text becomes Unknown.
        return Enum.TryParse<AgentBackupPathMode>(raw.Trim(), ignoreCase: true, out var v) ? v : AgentBackupPathMode.Unknown;
    }

    /// <summary>
    /// After the first stop, further calls return at once because _started is already 0.
    /// </summary>
    public void Dispose() => StopListening();
}
