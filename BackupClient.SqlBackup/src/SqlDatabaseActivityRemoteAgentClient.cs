/*
 * Sends one database-activity analysis request to the Remote Agent over a plain TCP connection and
 * returns its result. The request is a single newline-terminated JSON line carrying a version, the
 * operation name, an optional trimmed auth value, the request id and the request DTO. The reply is
 * read as one line and must contain ok=true and a data object. Error texts and the technical
 * detail pass through SqlSensitiveLogMask before they leave this method. Failures surface as
 * InvalidOperationException or as the underlying socket, JSON or cancellation exception.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

public static class SqlDatabaseActivityRemoteAgentClient
{
    /// <summary>
    /// Names and enums are written in camelCase, enums as strings, and property names are read
    /// ignoring case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static async Task<SqlDatabaseActivityAnalyzeResponseDto> SendAnalyzeAsync(
        string agentHost,
        int agentPort,
        string? agentAuth,
        SqlDatabaseActivityAnalyzeRequestDto request,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(agentHost))
        {
            throw new InvalidOperationException("Remote Agent bilgisayar adı veya adresi boş.");
        }

        // The connect deadline is TimeoutSeconds×1000+30000 ms, clamped between 60 s and 600 s. A
        // 20 s timeout gives 50000, which is raised to 60000; 300 s gives 330000.
        var connectTimeoutMs = Math.Clamp(request.TimeoutSeconds * 1000 + 30_000, 60_000, 600_000);
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectCts.CancelAfter(connectTimeoutMs);

        using var client = new TcpClient();
        await client.ConnectAsync(agentHost.Trim(), agentPort, connectCts.Token).ConfigureAwait(false);
        await using var stream = client.GetStream();
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            NewLine = "\n",
            AutoFlush = true
        };
        // The 1 MB buffer suits a single, possibly long reply line. The reader leaves the stream
        // open on disposal, because the writer and the stream's own using already close it.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024 * 1024, leaveOpen: true);

        // A whitespace-only auth value is sent as JSON null rather than as an empty string.
        var auth = string.IsNullOrWhiteSpace(agentAuth) ? null : agentAuth.Trim();
        var reqLine = JsonSerializer.Serialize(
            new
            {
                v = 1,
                op = "sql_activity_analyze",
                auth,
                requestId = request.RequestId,
                data = request
            },
            JsonOpts);

        await writer.WriteLineAsync(reqLine).ConfigureAwait(false);

        // Linked to the caller's token only, so the reply wait has its own deadline and is not
        // cut short by the connect deadline.
        var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The reply deadline is TimeoutSeconds+120 s, clamped between 120 s and 7200 s; a 60 s
        // timeout gives 180 s.
        waitCts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(request.TimeoutSeconds + 120, 120, 7200)));
        var line = await reader.ReadLineAsync(waitCts.Token).ConfigureAwait(false);
        // A connection the agent closed reads as null and lands here too.
        if (string.IsNullOrWhiteSpace(line))
        {
            throw new InvalidOperationException("Remote Agent boş yanıt döndü (bağlantı kapandı veya zaman aşımı).");
        }

        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        // Only a literal JSON true counts as success; a missing "ok" or any other value is treated
        // as failure.
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        var err = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
            ? errEl.GetString()
            : null;
        if (!ok)
        {
            throw new InvalidOperationException(SqlSensitiveLogMask.Mask(err ?? "Remote Agent hata yanıtı."));
        }

        if (!root.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Remote Agent yanıtında data nesnesi yok.");
        }

        // The data object is deserialized again from its raw text into the response DTO using the
        // same options as the request.
        var dto = JsonSerializer.Deserialize<SqlDatabaseActivityAnalyzeResponseDto>(dataEl.GetRawText(), JsonOpts);
        if (dto is null)
        {
            throw new InvalidOperationException("Remote Agent analiz yanıtı çözümlenemedi.");
        }

        // The technical detail is masked before it is returned, since callers may show or log it.
        if (!string.IsNullOrEmpty(dto.TechnicalDetail))
        {
            dto.TechnicalDetail = SqlSensitiveLogMask.Mask(dto.TechnicalDetail);
        }

        return dto;
    }
}
