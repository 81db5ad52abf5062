/*
 * Talks to a remote agent over one TLS-wrapped TCP connection, writing one JSON envelope per line
 * (version, command, correlation id, data, shared secret) and reading exactly one reply line per
 * request. EnsureConnectedAsync opens or reuses the connection, and SendRequestAsync performs each
 * exchange and rejects any reply whose id differs from the request. Higher-level methods build
 * payloads for ping and info probes, SQL checks, backup jobs downloaded in hash-verified chunks,
 * mirror uploads and restores, and configuration pushes. The connection lives in shared fields,
 * and backup, restore and the two hand-built-envelope methods close it when they finish, so the
 * next call reconnects. Requests on one instance must run one after another because every call
 * shares the same reader and writer.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Contracts.Models;
using Shared.Logging;

namespace BackupClient.SqlBackup;

/// <summary>
/// İstemci tarafında TCP <c>SQLClient</c> / <c>SqlClientAgent</c> bağlantısı (NDJSON, satır başına tek JSON).<br/>
/// Kontrol Merkezi ile aynı protokol; yeni bağlantı tek <see cref="StreamWriter"/> / <see cref="StreamReader"/>.
/// </summary>
public sealed class SqlClientAgentClient : IDisposable
{
    /// <summary>Ajan tarafı <see cref="FileStream.ReadAsync"/> ile <c>ChunkSize</c> eşleşmesi (önerilen ~128KB).</summary>
    private const int DefaultChunkSize = 128 * 1024;

    /// <summary>
    /// Limits only the TCP connect in EnsureConnectedAsync; the TLS handshake has its own separate
    /// 30-second limit.
    /// </summary>
    private const int ConnectTimeoutMs = 30_000;

    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Trimmed secret sent as the auth field of every envelope; the constructor rejects anything
    /// shorter than 32 characters, so it is never null once construction succeeds.
    /// </summary>
    private readonly string? _sharedSecret;
    /// <summary>
    /// Pinned thumbprint handed to certificate validation during the TLS handshake; it may be null
    /// when neither the argument nor the environment variable supplies one.
    /// </summary>
    private readonly string? _tlsThumbprint;

    /// <summary>
    /// Connection state shared by every request: EnsureConnectedAsync sets all three,
    /// DisposeConnection clears all three, and the reuse check needs every one of them present.
    /// </summary>
    private TcpClient? _tcp;
    private StreamWriter? _writer;
    private StreamReader? _reader;

    public SqlClientAgentClient(string host, int port, string sharedSecret, string? tlsThumbprint = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _port = port;
        // Empty or whitespace-only secrets become null so the length check below rejects them;
        // otherwise surrounding whitespace is dropped first, so a leading space plus 32 characters
        // passes as 32.
        _sharedSecret = string.IsNullOrWhiteSpace(sharedSecret) ? null : sharedSecret.Trim();
        // A blank thumbprint argument falls back to the JALRIDEX_AGENT_TLS_THUMBPRINT environment
        // variable, which itself may be unset.
        _tlsThumbprint = string.IsNullOrWhiteSpace(tlsThumbprint)
            ? Environment.GetEnvironmentVariable("JALRIDEX_AGENT_TLS_THUMBPRINT")
            : tlsThumbprint;
        // The 32-character minimum applies to the trimmed value, and throwing here means no
        // instance can exist without a secret.
        if (string.IsNullOrEmpty(_sharedSecret) || _sharedSecret.Length < 32)
        {
            throw new InvalidOperationException(
                "Agent cihazına özgü en az 32 karakterlik eşleştirme anahtarı gerekli; eski ortak anahtar kullanılamaz.");
        }
    }

    /// <summary>Uzak ajan TCP portuna bağlanır (gerekirse) ve tek istek gönderir — <b>yanıt gövdesi</b> (<c>data</c>) ile.</summary>
    public async Task<(bool ok, string? error, JsonElement data)> RequestAsync(
        string command,
        Dictionary<string, object?>? data,
        CancellationToken ct)
    {
        // Connects if needed and uses a fresh 32-hex-digit correlation id; the connection stays
        // open afterward for further requests.
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        return await SendRequestAsync(command, Guid.NewGuid().ToString("N"), data, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only drops the connection; a later request on the same instance would go through
    /// EnsureConnectedAsync and reconnect.
    /// </summary>
    public void Dispose() => DisposeConnection();

    /// <summary>Dağıtım sihirbazı: ajanın çalıştığını doğrular (<c>ping</c>).</summary>
    public async Task<(bool ok, string? error, string? machine, string? os, string? utcTimestamp)> PingAgentAsync(CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        // Ping sends an empty data object rather than null.
        var (ok, err, data) = await SendRequestAsync("ping", corr, new Dictionary<string, object?>(), ct).ConfigureAwait(false);
        if (!ok)
        {
            return (false, err, null, null, null);
        }

        // A success reply without data still counts as a live agent; only the detail fields stay
        // null.
        if (data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return (true, null, null, null, null);
        }

        var machine = data.TryGetProperty("machine", out var mEl) ? mEl.GetString() : null;
        var os = data.TryGetProperty("os", out var oEl) ? oEl.GetString() : null;
        string? utc = null;
        if (data.TryGetProperty("utc", out var uEl))
        {
            // A non-string utc value, such as a number, is kept as its raw JSON text instead of
            // failing.
            utc = uEl.ValueKind == JsonValueKind.String ? uEl.GetString() : uEl.ToString();
        }

        return (true, null, machine, os, utc);
    }

    /// <summary>Ajan tarafındaki ControlCenter.SqlBackup sürümü (CC ile eşleşme kontrolü).</summary>
    public async Task<(bool ok, string? error, string? version, string? framework, int? mirrorProtocol)> InfoAgentAsync(CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        var (ok, err, data) = await SendRequestAsync("info", corr, new Dictionary<string, object?>(), ct).ConfigureAwait(false);
        if (!ok)
        {
            return (false, err, null, null, null);
        }

        if (data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return (true, null, null, null, null);
        }

        var version = data.TryGetProperty("version", out var vEl) ? vEl.GetString() : null;
        var framework = data.TryGetProperty("framework", out var fEl) ? fEl.GetString() : null;
        int? mirrorProtocol = null;
        // mirrorProtocol is kept only when it is a JSON number that fits in Int32; a string "2" or
        // the number 2.5 leaves it null.
        if (data.TryGetProperty("mirrorProtocol", out var mpEl) && mpEl.ValueKind == JsonValueKind.Number &&
            mpEl.TryGetInt32(out var mp))
        {
            mirrorProtocol = mp;
        }

        return (true, null, version, framework, mirrorProtocol);
    }

    /// <summary>
    /// Yerel yedek yolu gerekmez: ajan yalnızca kendi tampon özetine ve <c>totalSize</c> eşleşmesine bakar.
    /// </summary>
    public async Task<string?> TryGetMirrorCachedFullPathAsync(
        string? databaseName,
        string backupFileName,
        long expectedLengthBytes,
        CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        // A null database name goes out as an empty string, and totalSize carries the expected
        // byte length for the agent to compare.
        var dict = new Dictionary<string, object?>
        {
            ["databaseName"] = databaseName ?? string.Empty,
            ["fileName"] = backupFileName,
            ["totalSize"] = expectedLengthBytes
        };
        var (ok, err, data) = await SendRequestAsync("mirror_cache_probe", corr, dict, ct).ConfigureAwait(false);
        if (!ok)
        {
            // Any agent-side error is logged and reported as a cache miss (null) rather than
            // thrown.
            SqlMirrorDiagnosticFileLog.Write(null, "SqlClientAgent.CacheProbe",
                "tamYedek_önbellek yok (ajan yanıtı): " + (err ?? "?"));
            return null;
        }

        // Only an object reply with a non-null, non-blank cachedFullPath counts as a hit; every
        // other reply shape returns null.
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("cachedFullPath", out var pEl) ||
            pEl.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }

        var s = pEl.GetString();
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        SqlMirrorDiagnosticFileLog.Write(null, "SqlClientAgent.CacheProbe",
            $"tamYedek_önbellekHit bayt={expectedLengthBytes} dosya={backupFileName} yol={s}");
        return s;
    }

    /// <summary>
    /// Mirror ajanına bağlanınca bir kez çağrılır; önbellek/Mirror ekranı hangi protokol neden boş diye
    /// bakmak için sürüm ve imza anlık görüntüsü tutar.
    /// </summary>
    public async Task ProbeAgentMirrorCapabilitiesAsync(CancellationToken ct)
    {
        // Reuses InfoAgentAsync, so it also connects if needed; on failure nothing is stored and
        // the fields keep any values from an earlier probe.
        var (okInfo, errInfo, ver, fw, matchProto) = await InfoAgentAsync(ct).ConfigureAwait(false);
        if (!okInfo)
        {
            SqlMirrorDiagnosticFileLog.Write(
                null,
                "SqlClientAgent.Probe",
                "info FAIL " + (errInfo ?? "?"));
            return;
        }

        // These snapshots feed the detail SendMirrorRestoreRequestAsync builds when a reply lacks
        // mirrorExecution; without an earlier successful probe on this instance that detail shows
        // ? and (yok).
        _lastAgentAssemblyVersion = ver;
        _lastAgentMirrorProtocol = matchProto;

        // Logs this assembly's version next to the agent's, with the literal 2 as the expected
        // mirror protocol, so a mismatch is visible in the diagnostic log.
        var cc = typeof(SqlClientAgentClient).Assembly.GetName().Version?.ToString() ?? "?";
        SqlMirrorDiagnosticFileLog.Write(
            null,
            "SqlClientAgent.Probe",
            $"agentVersion={ver} agentFramework={fw} agentMirrorProtocol={matchProto?.ToString() ?? "(yok)"} " +
            $"expectedMirrorProtocol={2} controlSqlBackupAssembly={cc}");
    }

    /// <summary>
    /// Written only by ProbeAgentMirrorCapabilitiesAsync and null until a probe succeeds on this
    /// instance.
    /// </summary>
    private string? _lastAgentAssemblyVersion;
    private int? _lastAgentMirrorProtocol;

    /// <summary>
    /// Builds the local half of the version diagnostics appended to failed mirror results: this
    /// assembly's version, or ? when unavailable, plus the literal expected protocol 2.
    /// </summary>
    private static string BuildCcAgentVersionMismatchDetail()
    {
        var cc = typeof(SqlClientAgentClient).Assembly.GetName().Version?.ToString() ?? "?";
        return $"ControlCenter.SqlBackup={cc} expectedMirrorProtocol={2}";
    }

    /// <summary>
    /// Uzak ajandaki yedek veritabanının <b>gerçek</b> SQL kimliğine TLS ile bağlanmaya çalışır (yazma gerektirmez).
    /// Yalnız <c>localhost</c> istemcisi TLS deneyemediğinde kullanılır; Backup Service ayakta olmasa ve disk yolu
    /// görünür olmasa bile oturum kurar.
    /// </summary>
    public async Task<(bool ok, string? error)> TestSqlWriteProbeAsync(string connectionString, CancellationToken ct)
    {
        // A blank connection string is rejected before any network work, as an error tuple rather
        // than an exception.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return (false, "SQL bağlantı dizesi boş.");
        }

        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        var dict = new Dictionary<string, object?> { ["connectionString"] = connectionString };
        // Only success and error text matter here; any data in the reply is discarded.
        var (ok, err, _) = await SendRequestAsync("test_sql_write_probe", corr, dict, ct).ConfigureAwait(false);
        return (ok, err);
    }

    /// <summary>User Mode başlangıcı: ajan makinesindaki gerçek <c>SERVERPROPERTY</c> sürüm kimliği.</summary>
    public async Task<(bool ok, SqlBackupService.SqlInstanceVersionSnapshot? snap, string? error)> TryGetSqlInstanceVersionViaAgentAsync(
        string connectionString,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return (false, null, "SQL bağlantı dizesi boş.");
        }

        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        var dict = new Dictionary<string, object?> { ["connectionString"] = connectionString };
        var (ok, err, data) = await SendRequestAsync("sql_instance_version", corr, dict, ct).ConfigureAwait(false);
        if (!ok)
        {
            return (false, null, err);
        }

        // Unlike ping and info, a success reply without data counts as a failure because the
        // version numbers are required.
        if (data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return (false, null, "Ajan yanıtında sürüm verisi yok.");
        }

        try
        {
            // major, minor and build are mandatory: GetProperty throws when one is missing and
            // GetInt32 throws on non-integers, and the catch below turns either case into the
            // returned error message.
            var maj = data.GetProperty("major").GetInt32();
            var min = data.GetProperty("minor").GetInt32();
            var build = data.GetProperty("build").GetInt32();
            // The optional text fields are kept only when they are JSON strings; anything else
            // becomes null.
            var pl = data.TryGetProperty("productLevel", out var plEl) && plEl.ValueKind == JsonValueKind.String
                ? plEl.GetString()
                : null;
            var fl = data.TryGetProperty("versionFirstLine", out var flEl) && flEl.ValueKind == JsonValueKind.String
                ? flEl.GetString()
                : null;
            return (true, new SqlBackupService.SqlInstanceVersionSnapshot(maj, min, build, pl, fl), null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Asks the agent to back up into its own staging area, then either accepts the agent's direct
    /// upload or pulls the file into outputDirectory in chunks. The staging job is cleaned up and
    /// the connection closed in every case; a skipped download returns an empty path with true.
    /// </summary>
    public async Task<(string localFullPath, bool directUploadSucceeded)> RunBackupToFileAsync(
        string sqlConnectionString,
        string databaseName,
        string? backupType,
        bool useCompression,
        bool useCopyOnly,
        bool useChecksum,
        string outputDirectory,
        bool allowAgentDirectUpload,
        bool skipDownloadIfDirectOk,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sqlConnectionString))
        {
            throw new ArgumentException("SQL bağlantı dizesi gerekli.", nameof(sqlConnectionString));
        }

        // The output directory is created before connecting, so a bad local path fails before the
        // agent starts any backup.
        Directory.CreateDirectory(outputDirectory);

        // Holds the agent job that still needs cleanup; the finally block reads it, and it is
        // cleared once cleanup has already been sent.
        string? stagingJobId = null;
        try
        {
            await EnsureConnectedAsync(ct).ConfigureAwait(false);

            var corr = Guid.NewGuid().ToString("N");
            var dict = new Dictionary<string, object?>
            {
                ["connectionString"] = sqlConnectionString,
                ["databaseName"] = databaseName,
                ["backupType"] = backupType,
                ["useCompression"] = useCompression,
                ["useCopyOnly"] = useCopyOnly,
                ["useChecksum"] = useChecksum,
                ["allowDirectUpload"] = allowAgentDirectUpload
            };
            var (ok, err, data) = await SendRequestAsync("backup_database", corr, dict, ct).ConfigureAwait(false);
            if (!ok)
            {
                throw new InvalidOperationException(err ?? "backup_database başarısız.");
            }

            // jobId, fileName, sizeBytes and sha256 are all read before the direct-upload branch,
            // so a reply missing any of them throws even when the download will be skipped.
            stagingJobId = data.GetProperty("jobId").GetString() ?? throw new InvalidOperationException("Ajan yanıtında jobId yok.");
            var remoteFileName = data.GetProperty("fileName").GetString() ?? throw new InvalidOperationException("Ajan yanıtında fileName yok.");
            var size = data.GetProperty("sizeBytes").GetInt64();
            var expectedSha = data.GetProperty("sha256").GetString()
                              ?? throw new InvalidDataException("Agent dosya özeti eksik.");

            // The shortcut needs both the agent's true flag and the caller's consent; otherwise
            // the file is downloaded even after a successful direct upload.
            if (data.TryGetProperty("directUploadSucceeded", out var duEl) &&
                duEl.ValueKind == JsonValueKind.True && skipDownloadIfDirectOk)
            {
                try
                {
                    await SendCleanupAsync(stagingJobId, ct).ConfigureAwait(false);
                }
                catch
                {
                    // Server filesystem verification is authoritative; ignore cleanup failure on the success path.
                }

                // Clearing the id stops the finally block from sending a second cleanup_job for a
                // job already cleaned up just above.
                stagingJobId = null;
                return (string.Empty, true);
            }

            // Rejects names with any directory part or invalid character, e.g. "..\x.bak", where
            // GetFileName yields "x.bak" and the comparison fails, so the destination is a plain
            // file name joined to outputDirectory.
            if (remoteFileName != Path.GetFileName(remoteFileName) ||
                remoteFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidDataException("Agent geçersiz dosya adı döndürdü.");
            }

            var destPath = Path.Combine(outputDirectory, remoteFileName);

            // Downloads with the default 131072-byte chunk, checking size and SHA-256 before the
            // file appears at destPath.
            await DownloadJobToFileAsync(stagingJobId, size, expectedSha, destPath, DefaultChunkSize, ct).ConfigureAwait(false);

            return (destPath, false);
        }
        finally
        {
            try
            {
                // Cleanup runs on success and failure alike; its errors are swallowed so they
                // never replace the method's own result or exception.
                if (!string.IsNullOrEmpty(stagingJobId))
                {
                    await SendCleanupAsync(stagingJobId, ct).ConfigureAwait(false);
                }
            }
            catch
            {
                // ignore
            }

            // Every backup run ends disconnected; the next call on this instance opens a new
            // connection.
            DisposeConnection();
        }
    }

    public async Task<string> RunMdfBackupToFileAsync(
        string sqlConnectionString,
        string databaseName,
        string sqlServiceName,
        string outputDirectory,
        bool includeLogFiles,
        CancellationToken ct)
    {
        // Same staging, verified download and cleanup sequence as RunBackupToFileAsync, but for
        // backup_mdf and without a direct-upload shortcut.
        if (string.IsNullOrWhiteSpace(sqlConnectionString))
        {
            throw new ArgumentException("SQL bağlantı dizesi gerekli.", nameof(sqlConnectionString));
        }

        Directory.CreateDirectory(outputDirectory);
        string? stagingJobId = null;

        try
        {
            await EnsureConnectedAsync(ct).ConfigureAwait(false);

            var corr = Guid.NewGuid().ToString("N");
            // A blank service name falls back to MSSQL$SQLEXPRESS; any other name is trimmed
            // before sending.
            var dict = new Dictionary<string, object?>
            {
                ["connectionString"] = sqlConnectionString,
                ["databaseName"] = databaseName,
                ["serviceName"] = string.IsNullOrWhiteSpace(sqlServiceName) ? "MSSQL$SQLEXPRESS" : sqlServiceName.Trim(),
                ["includeLogFiles"] = includeLogFiles
            };

            var (ok, err, data) = await SendRequestAsync("backup_mdf", corr, dict, ct).ConfigureAwait(false);
            if (!ok)
            {
                throw new InvalidOperationException(err ?? "backup_mdf başarısız.");
            }

            stagingJobId = data.GetProperty("jobId").GetString() ?? throw new InvalidOperationException("Ajan yanıtında jobId yok.");
            var remoteFileName = data.GetProperty("fileName").GetString() ?? throw new InvalidOperationException("Ajan yanıtında fileName yok.");
            var size = data.GetProperty("sizeBytes").GetInt64();
            var expectedSha = data.GetProperty("sha256").GetString()
                              ?? throw new InvalidDataException("Agent dosya özeti eksik.");

            // The same plain-file-name check as in RunBackupToFileAsync keeps the download inside
            // outputDirectory.
            if (remoteFileName != Path.GetFileName(remoteFileName) ||
                remoteFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidDataException("Agent geçersiz dosya adı döndürdü.");
            }

            var destPath = Path.Combine(outputDirectory, remoteFileName);

            await DownloadJobToFileAsync(stagingJobId, size, expectedSha, destPath, DefaultChunkSize, ct).ConfigureAwait(false);

            return destPath;
        }
        finally
        {
            try
            {
                if (!string.IsNullOrEmpty(stagingJobId))
                {
                    await SendCleanupAsync(stagingJobId, ct).ConfigureAwait(false);
                }
            }
            catch
            {
                // ignore
            }

            DisposeConnection();
        }
    }

    /// <summary>Ajan ortam değişkeni (<c>*_DIRECT_*</c>) veya boş alan varsayılanı için yapılandırma iletişimi.</summary>
    public async Task<(bool ok, string? error)> PushDirectUploadConfigAsync(SqlClientDirectUploadConfig config, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        // The config object is serialized to a node and placed in a hand-built envelope instead of
        // going through SendRequestAsync.
        var dataElement = JsonSerializer.SerializeToNode(config);
        var envelope = new JsonObject
        {
            ["v"] = 1,
            ["cmd"] = "push_direct_upload_config",
            ["id"] = corr,
            ["data"] = dataElement
        };
        if (!string.IsNullOrEmpty(_sharedSecret))
        {
            envelope["auth"] = _sharedSecret;
        }

        var json = envelope.ToJsonString(
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        await _writer!.WriteLineAsync(json.AsMemory(), ct).ConfigureAwait(false);
        // The reply is read with the same 4194304 limit that SendRequestAsync passes to
        // BoundedLineReader.
        var line = await Shared.Contracts.Security.BoundedLineReader.ReadAsync(
            _reader!, 4194304, ct).ConfigureAwait(false);
        // The connection is closed before the reply is parsed, so this call always leaves the
        // client disconnected, even when parsing throws below.
        DisposeConnection();

        // An empty reply becomes an error tuple here, whereas SendRequestAsync throws for the same
        // case.
        if (string.IsNullOrEmpty(line))
        {
            return (false, "Ajan boş yanıt döndü.");
        }

        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        // A reply with a missing or different id throws rather than being taken as this push's
        // result.
        if (!root.TryGetProperty("id", out var idEl) || idEl.GetString() != corr)
        {
            throw new InvalidDataException("Agent yanıt kimliği uyuşmuyor.");
        }
        // ok must be present and a JSON boolean to mean success; when a failure carries no error
        // text, "push başarısız" is returned instead.
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
        var err = root.TryGetProperty("error", out var e) ? e.GetString() : null;
        return ok ? (true, null) : (false, err ?? "push başarısız");
    }

    /// <summary>Ajan yalnızca sunucu tarafındaki kayıtlı Backup Server yapılandırmasını test eder.</summary>
    public async Task<(bool ok, string? error, bool ftpOk, string? ftpError, bool apiOk, string? apiError)> TestDirectConnectivityAsync(CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        // Sends an empty data object in a hand-built envelope, like PushDirectUploadConfigAsync,
        // and likewise disconnects right after reading the single reply.
        var envelope = new JsonObject
        {
            ["v"] = 1,
            ["cmd"] = "test_direct_connectivity",
            ["id"] = corr,
            ["data"] = new JsonObject()
        };
        if (!string.IsNullOrEmpty(_sharedSecret))
        {
            envelope["auth"] = _sharedSecret;
        }

        var json = envelope.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        await _writer!.WriteLineAsync(json.AsMemory(), ct).ConfigureAwait(false);
        var line = await Shared.Contracts.Security.BoundedLineReader.ReadAsync(
            _reader!, 4194304, ct).ConfigureAwait(false);
        DisposeConnection();
        if (string.IsNullOrEmpty(line))
        {
            return (false, "Ajan boş yanıt döndü.", false, null, false, null);
        }

        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        if (!root.TryGetProperty("id", out var idEl) || idEl.GetString() != corr)
        {
            throw new InvalidDataException("Agent yanıt kimliği uyuşmuyor.");
        }

        var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
        var err = root.TryGetProperty("error", out var errEl) ? errEl.GetString() : null;
        if (!ok)
        {
            return (false, err ?? "test başarısız", false, null, false, null);
        }

        // A success reply without data is reported as a failure because the per-channel results
        // are missing.
        if (!root.TryGetProperty("data", out var data))
        {
            return (false, "Agent bağlantı testinin sonuçları eksik.", false, null, false, null);
        }

        // Each channel flag defaults to false when absent, and error texts are kept only when they
        // are JSON strings.
        var ftpOk = data.TryGetProperty("ftpOk", out var ftpOkEl) && ftpOkEl.GetBoolean();
        var ftpError = data.TryGetProperty("ftpError", out var ftpErrEl) && ftpErrEl.ValueKind == JsonValueKind.String
            ? ftpErrEl.GetString() : null;
        var apiOk = data.TryGetProperty("apiOk", out var apiOkEl) && apiOkEl.GetBoolean();
        var apiError = data.TryGetProperty("apiError", out var apiErrEl) && apiErrEl.ValueKind == JsonValueKind.String
        ? apiErrEl.GetString() : null;

        return (true, null, ftpOk, ftpError, apiOk, apiError);
    }

    public async Task<Shared.Contracts.Models.MirrorExecutionResult> SendMirrorRestoreRequestAsync(
        string mirrorMasterConnectionString,
        string databaseName,
        string fullBackupPathOnAgent,
        string? differentialBackupPathOnAgent,
        CancellationToken ct,
        MirrorSourceCatalogSnapshot? sourceCatalog = null,
        MirrorDataFreshnessSpec? dataFreshness = null)
    {
        // Sends restore_mirror over the current connection without connecting first, so
        // EnsureConnectedAsync must already have run, as RunMirrorRestoreAsync does; agent-side
        // failures come back as Failed results, while transport errors from SendRequestAsync still
        // throw.
        if (string.IsNullOrWhiteSpace(mirrorMasterConnectionString))
        {
            throw new ArgumentException("Mirror SQL bağlantı dizesi gerekli.", nameof(mirrorMasterConnectionString));
        }

        // The job id and start time are created locally, sent to the agent, and reused in any
        // locally built failure result; the time uses round-trip O format.
        var jobId = Guid.NewGuid();
        var startedAtUtc = DateTime.UtcNow;
        var corr = Guid.NewGuid().ToString("N");
        // A blank differential path is sent as an empty string; the same blankness picks Full
        // versus Differential in the failure results below.
        var payload = new Dictionary<string, object?>
        {
            ["mirrorConnectionString"] = mirrorMasterConnectionString,
            ["databaseName"] = databaseName,
            ["fullBackupPath"] = fullBackupPathOnAgent,
            ["differentialBackupPath"] = string.IsNullOrWhiteSpace(differentialBackupPathOnAgent)
                ? string.Empty
                : differentialBackupPathOnAgent,
            ["jobId"] = jobId.ToString("D"),
            ["startedAtUtc"] = startedAtUtc.ToString("O")
        };
        // Optional sections are added only when supplied; dataFreshness is also left out when its
        // IsConfigured is false.
        if (sourceCatalog is not null)
        {
            payload["sourceCatalog"] = JsonSerializer.SerializeToElement(sourceCatalog);
        }

        if (dataFreshness is not null && dataFreshness.IsConfigured)
        {
            payload["dataFreshness"] = JsonSerializer.SerializeToElement(dataFreshness);
        }

        var (ok, err, data) = await SendRequestAsync("restore_mirror", corr, payload, ct).ConfigureAwait(false);
        if (!ok)
        {
            // An agent error becomes a Failed result carrying the agent's text as technical detail
            // instead of an exception.
            return new MirrorExecutionResult
            {
                JobId = jobId,
                DatabaseName = databaseName,
                Mode = "Agent",
                BackupType = string.IsNullOrWhiteSpace(differentialBackupPathOnAgent) ? "Full" : "Differential",
                StartedAtUtc = startedAtUtc,
                CompletedAtUtc = DateTime.UtcNow,
                RestoreCommandSucceeded = false,
                TechnicalDetail = err ?? "restore_mirror başarısız.",
                UserMessage = "Ajan restore_mirror hata döndü.",
                Status = "Failed"
            };
        }

        // A success reply lacking an object-valued mirrorExecution is treated as a version
        // mismatch, and the detail joins the last probed agent version and protocol with this
        // side's.
        if (data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            || !data.TryGetProperty("mirrorExecution", out var exEl)
            || exEl.ValueKind != JsonValueKind.Object)
        {
            var ver = _lastAgentAssemblyVersion ?? "?";
            var proto = _lastAgentMirrorProtocol?.ToString() ?? "(yok)";
            var detail = $"missing mirrorExecution | agentVersion={ver} agentMirrorProtocol={proto} | {BuildCcAgentVersionMismatchDetail()}";
            return new MirrorExecutionResult
            {
                JobId = jobId,
                DatabaseName = databaseName,
                Mode = "Agent",
                BackupType = string.IsNullOrWhiteSpace(differentialBackupPathOnAgent) ? "Full" : "Differential",
                StartedAtUtc = startedAtUtc,
                CompletedAtUtc = DateTime.UtcNow,
                RestoreCommandSucceeded = false,
                Status = "Failed",
                UserMessage = "Remote Agent sürümü eski veya uyumsuz.",
                TechnicalDetail = detail,
                Suggestion = "Ajan ve Control Center sürümlerini eşleştirin; mirrorProtocol alanı eksikse ajan güncel değildir."
            };
        }

        try
        {
            // The agent's mirrorExecution object becomes the returned result as-is, with property
            // names matched case-insensitively through MirrorJsonOptions.
            var result = JsonSerializer.Deserialize<Shared.Contracts.Models.MirrorExecutionResult>(
                exEl.GetRawText(),
                MirrorJsonOptions);
            result ??= new Shared.Contracts.Models.MirrorExecutionResult
            {
                JobId = jobId,
                DatabaseName = databaseName,
                Mode = "Agent",
                BackupType = string.IsNullOrWhiteSpace(differentialBackupPathOnAgent) ? "Full" : "Differential",
                StartedAtUtc = startedAtUtc,
                CompletedAtUtc = DateTime.UtcNow,
                RestoreCommandSucceeded = false,
                Status = "Failed",
                UserMessage = "Remote Agent sürümü eski veya uyumsuz.",
                TechnicalDetail = "mirrorExecution deserialize null | " + BuildCcAgentVersionMismatchDetail()
            };

            return result;
        }
        catch (Exception ex)
        {
            // Deserialization errors are folded into a Failed result with the exception message
            // rather than thrown.
            return new MirrorExecutionResult
            {
                JobId = jobId,
                DatabaseName = databaseName,
                Mode = "Agent",
                BackupType = string.IsNullOrWhiteSpace(differentialBackupPathOnAgent) ? "Full" : "Differential",
                StartedAtUtc = startedAtUtc,
                CompletedAtUtc = DateTime.UtcNow,
                RestoreCommandSucceeded = false,
                Status = "Failed",
                TechnicalDetail = ex.Message + " | " + BuildCcAgentVersionMismatchDetail(),
                UserMessage = "Remote Agent sürümü eski veya uyumsuz."
            };
        }
    }

    /// <summary>Kontrol Merkezi makinesindeki yedeği ajan <c>upload_stage</c> altına indirir; tam yol döner (bkz. XML <c>mirrorRestoreFileStrategy</c>).</summary>
    /// <param name="sender">Ajan incomplete klasöründe atıf (<see cref="SqlMirrorUploadSenderInfo"/>).</param>
    public async Task<string> UploadMirrorFileForRestoreAsync(
        string localFilePath,
        CancellationToken ct,
        SqlMirrorUploadSenderInfo? sender = null)
    {
        // A blank or missing path fails before anything is sent to the agent.
        if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
        {
            throw new FileNotFoundException("Mirror yüklemesi için yerel yedek bulunamadı.", localFilePath);
        }

        var fileName = Path.GetFileName(localFilePath);
        // Name and length are taken up front; totalSize tells the agent how many bytes to expect,
        // while chunks are sent until a read returns 0.
        var totalSize = new FileInfo(localFilePath).Length;
        string? jobId = null;
        sender ??= new SqlMirrorUploadSenderInfo();

        try
        {
            SqlMirrorDiagnosticFileLog.Write(
                null,
                "SqlClientAgent.Upload",
                $"yerelBakBayt={totalSize} dosya={fileName} hedefAjan={_host}:{_port} gönderen={sender.ClientApp}@{sender.ClientMachine}");

            var corrId = Guid.NewGuid().ToString("N");
            var beginData = new Dictionary<string, object?>
            {
                ["fileName"] = fileName,
                ["totalSize"] = totalSize,
                ["clientApp"] = sender.ClientApp,
                ["clientMachine"] = sender.ClientMachine
            };
            if (!string.IsNullOrWhiteSpace(sender.BackupTargetName))
            {
                beginData["backupTargetName"] = sender.BackupTargetName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(sender.DatabaseName))
            {
                beginData["databaseName"] = sender.DatabaseName.Trim();
            }

            // The first network call; nothing in this method connects, so an earlier
            // EnsureConnectedAsync must have opened the connection, and it is left open afterward.
            var (okBegin, errBegin, beginEl) = await SendRequestAsync(
                    "begin_mirror_upload",
                    corrId,
                    beginData,
                    ct)
                .ConfigureAwait(false);
            if (!okBegin)
            {
                throw new InvalidOperationException(errBegin ?? "begin_mirror_upload başarısız.");
            }

            // Once jobId is set, any later exception triggers the abort request in the catch
            // below.
            jobId = beginEl.GetProperty("jobId").GetString();
            if (string.IsNullOrWhiteSpace(jobId))
            {
                throw new InvalidOperationException("Ajan jobId döndürmedi.");
            }

            // Free space and upload root are optional and only logged; a missing or mistyped value
            // shows as ? in the log.
            long? agentFreeBeforeUpload = null;
            if (beginEl.TryGetProperty("freeBytesBefore", out var fbEl) &&
                fbEl.ValueKind == JsonValueKind.Number &&
                fbEl.TryGetInt64(out var fbv))
            {
                agentFreeBeforeUpload = fbv;
            }

            var agentUploadRoot = beginEl.TryGetProperty("uploadRoot", out var urEl) && urEl.ValueKind == JsonValueKind.String
                ? urEl.GetString()
                : null;
            SqlMirrorDiagnosticFileLog.Write(
                null,
                "SqlClientAgent.Upload",
                $"begin_mirror_upload ok jobId={jobId} agentUploadKökü={agentUploadRoot ?? "?"} diskBoşBayt={agentFreeBeforeUpload?.ToString() ?? "?"}");
            await using var fs = new FileStream(
                localFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 65536,
                useAsync: true);
            // Each full 65536-byte read becomes 87384 base64 characters; the last read may be
            // shorter, and an empty file sends no chunks and goes straight to finalize.
            var buffer = new byte[65536];
            int read;
            while ((read = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
            {
                var read1 = read;
                var chunkB64 = Convert.ToBase64String(buffer, 0, read1);
                // Every chunk gets its own correlation id, so each reply is matched to its own
                // request.
                corrId = Guid.NewGuid().ToString("N");
                var (okC, errC, _) =
                    await SendRequestAsync(
                            "mirror_upload_chunk",
                            corrId,
                            new Dictionary<string, object?> { ["jobId"] = jobId, ["chunkBase64"] = chunkB64 },
                            ct)
                        .ConfigureAwait(false);
                if (!okC)
                {
                    throw new InvalidOperationException(errC ?? "mirror_upload_chunk başarısız.");
                }
            }

            corrId = Guid.NewGuid().ToString("N");
            var (okF, errF, finEl) = await SendRequestAsync(
                    "mirror_upload_finalize",
                    corrId,
                    new Dictionary<string, object?> { ["jobId"] = jobId },
                    ct)
                .ConfigureAwait(false);
            if (!okF)
            {
                throw new InvalidOperationException(errF ?? "mirror_upload_finalize başarısız.");
            }

            // fullPath is a path on the agent machine, the kind SendMirrorRestoreRequestAsync
            // takes as fullBackupPathOnAgent.
            var fullPath = finEl.GetProperty("fullPath").GetString();
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                throw new InvalidOperationException("Ajan tam yol döndürmedi.");
            }

            return fullPath;
        }
        catch when (!string.IsNullOrWhiteSpace(jobId))
        {
            try
            {
                // The abort runs on its own 15-second token, reconnecting if the operation was
                // cancelled; its failure is ignored so the original exception is rethrown
                // unchanged.
                await SendIndependentCleanupAsync("mirror_upload_abort", jobId, ct).ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }

            throw;
        }
    }

    /// <summary>Dedicated Backup Server için sunucu TLS sertifika SHA1 kabul bilgisi (sunucu profilinde yoksa push).</summary>
    public async Task<(bool ok, string? error)> PushBackupServerTlsTrustAsync(
        IReadOnlyList<string> hostAliases,
        int tlsPort,
        string thumbprintSha1Normalized,
        CancellationToken ct)
    {
        // Argument checks return error tuples without connecting; any port from 0 through 65535 is
        // accepted.
        if (hostAliases == null || hostAliases.Count == 0)
        {
            return (false, "hosts gerekli");
        }

        if (tlsPort is < 0 or > 65535)
        {
            return (false, "tlsPort geçersiz");
        }

        if (string.IsNullOrWhiteSpace(thumbprintSha1Normalized))
        {
            return (false, "thumbprint gerekli");
        }

        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        // Hosts are trimmed, blanks dropped and duplicates removed ignoring case, e.g. [" srv ",
        // "SRV", ""] becomes ["srv"]; this filtering happens after connecting.
        var hosts = hostAliases.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (hosts.Length == 0)
        {
            return (false, "hosts boş");
        }

        // The thumbprint is trimmed, spaces removed and upper-cased, so "ab cd ef" is sent as
        // "ABCDEF".
        var dict = new Dictionary<string, object?>
        {
            ["hosts"] = hosts,
            ["tlsPort"] = tlsPort,
            ["thumbprint"] = thumbprintSha1Normalized.Trim().Replace(" ", string.Empty).ToUpperInvariant()
        };
        var (ok, err, _) = await SendRequestAsync("push_backup_server_tls_trust", corr, dict, ct).ConfigureAwait(false);
        return (ok, err);
    }

    public async Task<Shared.Contracts.Models.MirrorExecutionResult> RunMirrorRestoreAsync(
        string mirrorMasterConnectionString,
        string databaseName,
        string fullBackupPath,
        string? differentialBackupPath,
        CancellationToken ct,
        MirrorSourceCatalogSnapshot? sourceCatalog = null,
        MirrorDataFreshnessSpec? dataFreshness = null)
    {
        try
        {
            // Supplies the connect that SendMirrorRestoreRequestAsync needs and always closes the
            // connection afterward, so a restore leaves the client disconnected.
            await EnsureConnectedAsync(ct).ConfigureAwait(false);
            return await SendMirrorRestoreRequestAsync(
                    mirrorMasterConnectionString,
                    databaseName,
                    fullBackupPath,
                    differentialBackupPath,
                    ct,
                    sourceCatalog,
                    dataFreshness)
                .ConfigureAwait(false);
        }
        finally
        {
            DisposeConnection();
        }
    }

    /// <summary>
    /// Asks the agent to delete a staging job's files; a refusal from the agent surfaces as
    /// IOException.
    /// </summary>
    private Task SendCleanupAsync(string jobId, CancellationToken operationToken)
        => SendIndependentCleanupAsync("cleanup_job", jobId, operationToken);

    private async Task SendIndependentCleanupAsync(string command, string jobId, CancellationToken operationToken)
    {
        // Cleanup gets its own 15-second budget instead of the operation token, so it still runs
        // after the caller cancels.
        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // A cancelled operation may have stopped mid-exchange, leaving an unread reply or partial
        // line on the stream; dropping the connection forces a fresh one for the cleanup request.
        if (operationToken.IsCancellationRequested)
        {
            DisposeConnection();
        }

        await EnsureConnectedAsync(cleanup.Token).ConfigureAwait(false);
        var corr = Guid.NewGuid().ToString("N");
        var (ok, err, _) = await SendRequestAsync(
                command,
                corr,
                new Dictionary<string, object?> { ["jobId"] = jobId },
                cleanup.Token)
            .ConfigureAwait(false);
        if (!ok)
        {
            throw new IOException(err ?? "Agent geçici dosyası temizlenemedi.");
        }
    }

    /// <summary>Ajan yolunu bilmeden dosyayı çek; önbellek adı dosya adı olmalı (ajan yalnızca yeterli diskte önbelleğe alır).</summary>
    private async Task DownloadJobToFileAsync(
        string jobId,
        long expectedSize,
        string expectedHash,
        string destinationFilePath,
        int chunkSize,
        CancellationToken ct)
    {
        // The size must be non-negative and the hash exactly 64 hex digits, the length of a
        // SHA-256 digest written in hex.
        if (expectedSize < 0 || expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Agent dosya boyutu veya SHA256 özeti geçersiz.");
        }
        // An existing destination is never replaced; this check plus the no-overwrite move keeps
        // an earlier file intact.
        if (File.Exists(destinationFilePath))
        {
            throw new IOException("Hedef yedek dosyası zaten var; üzerine yazılmadı.");
        }
        // Chunk size is held between 4096 and 196608 bytes; the default 131072 passes unchanged,
        // and its base64 form (174764 characters) stays well under the 4194304 reply limit.
        chunkSize = Math.Clamp(chunkSize, 4096, 192 * 1024);
        // Data goes to a uniquely named .partial file first, so the destination appears only after
        // the hash matches.
        var temp = destinationFilePath + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // The digest is fed as chunks are written, so the file never has to be read back for
            // verification.
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            await using (var fs = new FileStream(
                             temp,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 65536,
                             useAsync: true))
            {
                long offset = 0;
                // Requests continue until expectedSize bytes arrive; a zero-byte job sends no
                // requests and checks against the SHA-256 of empty input.
                while (offset < expectedSize)
                {
                    var reqCorr = Guid.NewGuid().ToString("N");
                    var chunkData = new Dictionary<string, object?>
                    {
                        ["jobId"] = jobId,
                        ["offset"] = offset,
                        ["chunkSize"] = chunkSize
                    };
                    var (okC, errC, dataC) = await SendRequestAsync(
                            "download_job_chunk",
                            reqCorr,
                            chunkData,
                            ct)
                        .ConfigureAwait(false);
                    if (!okC)
                    {
                        throw new InvalidOperationException(errC ?? "Parça indirilemedi.");
                    }

                    var count = dataC.GetProperty("bytesRead").GetInt32();
                    // Each reply must carry 1 to chunkSize bytes, stay inside expectedSize and
                    // repeat the same totalSize; e.g. for 300000 bytes at 131072 the offsets are
                    // 0, 131072 and 262144, and the last reply holds 37856 bytes.
                    if (count <= 0 || count > chunkSize || offset + count > expectedSize ||
                        dataC.GetProperty("totalSize").GetInt64() != expectedSize)
                    {
                        throw new InvalidDataException("Agent dosya parçası boyutu tutarsız.");
                    }

                    // The decoded length must equal the bytesRead the agent claimed for this
                    // chunk.
                    var raw = Convert.FromBase64String(dataC.GetProperty("chunkBase64").GetString() ?? "");
                    if (raw.Length != count)
                    {
                        throw new InvalidDataException("Agent parça boyutu uyuşmuyor.");
                    }

                    await fs.WriteAsync(raw, ct).ConfigureAwait(false);
                    digest.AppendData(raw);
                    offset += count;
                }

                // The async flush empties the stream buffer, then Flush(true) asks the OS to write
                // to disk before the hash check and rename.
                await fs.FlushAsync(ct).ConfigureAwait(false);
                fs.Flush(flushToDisk: true);
            }

            // ToHexString yields upper-case hex, so the comparison ignores case for hashes sent in
            // lower case.
            var actualHash = Convert.ToHexString(digest.GetHashAndReset());
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Agent yedeğinin SHA256 özeti uyuşmuyor; dosya yayımlanmadı.");
            }

            // Cancellation is checked once more so a cancelled run does not publish the file.
            ct.ThrowIfCancellationRequested();
            File.Move(temp, destinationFilePath, overwrite: false);
        }
        finally
        {
            // The temp file is removed on every failure path; after a successful move it no longer
            // exists and nothing is deleted.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public async Task EnsureConnectedAsync(CancellationToken ct)
    {
        // Reuses the connection only when the socket reports connected and both reader and writer
        // exist; otherwise it drops leftovers and builds TCP, then TLS, then the text reader and
        // writer.
        if (_tcp is { Connected: true } && _writer is not null && _reader is not null)
        {
            return;
        }

        DisposeConnection();
        var tcp = new TcpClient();
        // Cancelling ct disposes the socket, which ends a pending ConnectAsync.
        using var registration = ct.Register(() =>
        {
            try
            {
                tcp.Dispose();
            }
            catch
            {
                // ignore
            }
        });
        var connect = tcp.ConnectAsync(_host, _port);
        var timeout = Task.Delay(ConnectTimeoutMs, ct);
        // If the delay finishes first, after 30000 ms or because ct cancelled it, the socket is
        // disposed and a TimeoutException is thrown.
        if (await Task.WhenAny(connect, timeout).ConfigureAwait(false) != connect)
        {
            try
            {
                tcp.Dispose();
            }
            catch
            {
                // timeout durumunda ölü bağlantıyı temizleriz
            }

            throw new TimeoutException($"SQLClient ajanına bağlanılamadı: {_host}:{_port}");
        }

        // Rethrows any connect error, such as a refused connection.
        await connect.ConfigureAwait(false);
        // Unhooked before TLS so cancellation no longer disposes the socket; the handshake uses
        // its own linked token instead.
        registration.Dispose();

        // The callback passes the presented certificate, the platform's validation errors and the
        // pinned thumbprint to TransportSecurity.ValidateCertificate, whose answer decides the
        // handshake; leaveInnerStreamOpen false ties the network stream to the SslStream.
        var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false, (_, cert, _, errors) =>
        {
            using var presented = cert is null ? null : new X509Certificate2(cert);
            return Shared.Contracts.Security.TransportSecurity.ValidateCertificate(
                presented,
                errors,
                _tlsThumbprint);
        });
        try
        {
            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The handshake stops after 30 seconds or when ct is cancelled, whichever comes first,
            // and only TLS 1.2 and 1.3 are offered.
            handshakeCts.CancelAfter(TimeSpan.FromSeconds(30));
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = _host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            }, handshakeCts.Token).ConfigureAwait(false);
        }
        catch
        {
            // On failure the half-built connection is disposed while the fields stay null from the
            // earlier DisposeConnection, so a retry starts fresh.
            ssl.Dispose();
            tcp.Dispose();
            throw;
        }

        // UTF-8 without BOM and a bare \n fit the one-JSON-object-per-line protocol; AutoFlush
        // sends each line immediately, since the reply is awaited right after writing.
        _writer = new StreamWriter(ssl, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            NewLine = "\n",
            AutoFlush = true
        };
        // The reader leaves the SslStream open; disposing the writer is what closes it and the
        // network stream beneath.
        _reader = new StreamReader(ssl, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 65536, leaveOpen: true);
        // _tcp is set last, after reader and writer, so the reuse check sees only a complete
        // connection.
        _tcp = tcp;
    }

    private void DisposeConnection()
    {
        // Each dispose is guarded on its own so one failure does not leave the others open;
        // nulling the fields makes the next EnsureConnectedAsync reconnect.
        try { _writer?.Dispose(); } catch { /* ignore */ }
        try { _reader?.Dispose(); } catch { /* ignore */ }
        try { _tcp?.Dispose(); } catch { /* ignore */ }
        _writer = null;
        _reader = null;
        _tcp = null;
    }

    private async Task<(bool ok, string? error, JsonElement data)> SendRequestAsync(
        string cmd,
        string correlationId,
        Dictionary<string, object?>? data,
        CancellationToken ct)
    {
        // Never connects by itself; every caller must have run EnsureConnectedAsync first.
        if (_writer is null || _reader is null)
        {
            throw new InvalidOperationException("TCP bağlantısı yok.");
        }

        // The envelope is v=1, cmd, id and data, plus auth carrying the shared secret; null data
        // serializes as JSON null.
        var envelope = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["cmd"] = cmd,
            ["id"] = correlationId,
            ["data"] = data
        };
        if (!string.IsNullOrEmpty(_sharedSecret))
        {
            envelope["auth"] = _sharedSecret;
        }

        // Default serializer escaping applies here, unlike the relaxed encoder used by the two
        // hand-built envelope methods.
        var line = JsonSerializer.Serialize(envelope);
        await _writer.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
        // Exactly one line is read per request, with 4194304 as the limit passed to
        // BoundedLineReader.
        var reply = await Shared.Contracts.Security.BoundedLineReader.ReadAsync(
            _reader, 4194304, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(reply))
        {
            throw new InvalidOperationException("Ajan boş yanıt döndü.");
        }

        using var doc = JsonDocument.Parse(reply);
        var root = doc.RootElement;
        // An ordinal id match ties the reply to this request; a reply left over from an
        // interrupted exchange fails here instead of being taken as this request's result.
        if (!root.TryGetProperty("id", out var idEl) || !string.Equals(idEl.GetString(), correlationId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Agent yanıtının işlem kimliği eşleşmiyor.");
        }

        // ok must be present and a JSON boolean to count as success; a failure without error text
        // becomes "bilinmeyen hata".
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
        var err = root.TryGetProperty("error", out var errEl) ? errEl.GetString() : null;
        // default JsonElement has ValueKind Undefined, which the callers test for.
        JsonElement dataEl = root.TryGetProperty("data", out var dEl) ? dEl : default;

        if (!ok)
        {
            return (false, err ?? "bilinmeyen hata", default);
        }

        if (dataEl.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return (true, null, default);
        }

        // Clone copies the element out of the JsonDocument that is disposed when this method
        // returns, so callers can keep reading it.
        return (true, null, dataEl.Clone());
    }

    /// <summary>
    /// Case-insensitive matching lets the agent's property casing bind to MirrorExecutionResult
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions MirrorJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
