/*
 * Drives RestBackupApiClient against a LoopbackApi whose handler maps each request's path and body
 * to a status and a reply text, while LoopbackApi records every request as a path/body pair for
 * the asserts. Each test builds a client on api.Server and checks two things: what the client
 * sent, and how it turned the reply into a result object. Handlers read captured locals, so a test
 * can change the next reply by assigning them between calls. The upload test relies on state the
 * client keeps across calls: receipts of accepted chunks for each job. Completion needs these
 * receipts, and the manifest hash it sends depends on them.
 */
using System.Security.Cryptography;
using System.Text;
using BackupClient.Network;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;
using Shared.Contracts.Support;
using Xunit;

namespace BackupClient.Tests.Network;

public class RestBackupApiClientTests
{
    [Fact]
    public async Task Authenticate_posts_the_login_and_returns_the_servers_refusal()
    {
        // The handler ignores path and body, so any request gets this refusal with HTTP 200; the
        // client must take the refusal from the JSON, not from the status.
        using var api = new LoopbackApi((_, _) => (200, """{"isAuthenticated":false,"errorMessage":"Hatalı şifre"}"""));
        using var client = new RestBackupApiClient(api.Server);

        var result = await client.AuthenticateAsync(new AuthenticationRequest { Username = "ahmet", Password = "x", ClientId = Guid.NewGuid().ToString() });

        Assert.False(result.IsAuthenticated);
        Assert.Equal("Hatalı şifre", result.ErrorMessage);
        // Assert.Single also proves the login was posted exactly once, with the username
        // serialized in camelCase.
        var (path, body) = Assert.Single(api.Requests);
        Assert.Equal("/api/auth/login", path);
        Assert.Contains("\"username\":\"ahmet\"", body);

        // Plain http to a host that is not loopback is refused before anything is sent.
        using var insecure = new RestBackupApiClient(new ServerConnection { Name = "uzak", Host = "backup.example.test", Port = 6442, UseTls = false });
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            insecure.AuthenticateAsync(new AuthenticationRequest { Username = "ahmet", Password = "x", ClientId = "c" }));
    }

    [Fact]
    public async Task Chunk_metadata_is_rebuilt_from_the_bytes_and_completion_needs_accepted_chunks()
    {
        // The order of the switch arms matters: the body test for the rejected job must come
        // before the plain path arm, or that job would get the success reply too.
        using var api = new LoopbackApi((path, body) => path switch
        {
            "/api/backup/upload-chunk" when body.Contains("\"backupJobId\":\"rejected\"") => (200, """{"isSuccess":false,"errorMessage":"red"}"""),
            "/api/backup/upload-chunk" => (200, """{"isSuccess":true,"chunkIndex":0}"""),
            _ => (200, """{"isSuccess":true}""")
        });
        using var client = new RestBackupApiClient(api.Server);
        var data = Encoding.UTF8.GetBytes("hello");
        // The caller fills size, hash and signature with wrong values; the asserts below show the
        // client replaces them with values built from the bytes it is given.
        ChunkUploadRequest Chunk(string job) => new()
        {
            SessionToken = "session", BackupJobId = job, FileRelativePath = "\\Docs\\a.txt",
            ChunkIndex = 0, TotalChunks = 1, ChunkSize = 999, ChunkHash = "caller", HmacSignature = "caller"
        };
        BackupCompleteRequest Complete(string job) => new() { SessionToken = "session", BackupJobId = job, TotalFiles = 1, ManifestHash = "caller" };

        // Nothing uploaded for the job in this session: completion is refused locally.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CompleteBackupAsync(Complete("job-1")));
        // No request was recorded, so the refusal happens before any network call.
        Assert.Empty(api.Requests);

        Assert.True((await client.UploadChunkAsync(Chunk("job-1"), data)).IsSuccess);
        // [^1] takes the last recorded request, which is the chunk just sent.
        var sent = api.Requests[^1].Body;
        // The backslash path is turned into forward slashes and its leading separator is dropped.
        Assert.Contains("\"fileRelativePath\":\"Docs/a.txt\"", sent);
        // "hello" is 5 UTF-8 bytes, so the caller's 999 is replaced by 5.
        Assert.Contains("\"chunkSize\":5", sent);
        // The hash is uppercase hex of SHA-256 over the chunk bytes, the form Convert.ToHexString
        // produces.
        Assert.Contains($"\"chunkHash\":\"{Convert.ToHexString(SHA256.HashData(data))}\"", sent);
        Assert.DoesNotContain("\"hmacSignature\":\"caller\"", sent);

        await client.CompleteBackupAsync(Complete("job-1"));
        var firstManifest = ManifestOf(api.Requests[^1].Body);
        // The caller's manifest value is not forwarded; the client sends its own.
        Assert.NotEqual("caller", firstManifest);

        // The same chunk sent again replaces its receipt, so the manifest does not change.
        await client.UploadChunkAsync(Chunk("job-1"), data);
        await client.CompleteBackupAsync(Complete("job-1"));
        // Same job, same chunk index and same bytes: the receipt is overwritten rather than added,
        // so the manifest is identical.
        Assert.Equal(firstManifest, ManifestOf(api.Requests[^1].Body));

        // A chunk the server refused leaves no receipt behind.
        Assert.False((await client.UploadChunkAsync(Chunk("rejected"), data)).IsSuccess);
        // The handler refused only this job's chunk, so no receipt exists for it and completion
        // throws locally.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CompleteBackupAsync(Complete("rejected")));
    }

    [Fact]
    public async Task Support_ticket_is_created_and_a_missing_ticket_module_is_reported()
    {
        // Only the ticket-creation path succeeds; any other path, such as the ticket list, gets
        // 404 with an empty body.
        using var api = new LoopbackApi((path, _) => path == "/api/support-tickets"
            ? (200, """{"isSuccess":true,"ticket":{"subject":"Yedek hatası","status":0}}""")
            : (404, ""));
        // With fan-out forbidden, the client posts only to the configured server, which the single
        // recorded request below confirms.
        using var client = new RestBackupApiClient(api.Server, forbidLocalHostEndpointFanout: true);

        var created = await client.CreateSupportTicketAsync(new CreateSupportTicketRequest { ClientId = "c1", Subject = "Yedek hatası", Message = "Yedek alınamadı" });

        Assert.True(created.IsSuccess);
        Assert.Equal("Yedek hatası", created.Ticket!.Subject);
        // The message is compared after JSON parsing, so however the raw body escapes the
        // non-ASCII letters does not matter.
        Assert.Equal("Yedek alınamadı", System.Text.Json.JsonDocument.Parse(api.Requests.Single().Body).RootElement.GetProperty("message").GetString());

        // With fan-out on, the relative address and the loopback names of the same server are one
        // target, so the ticket is posted there once.
        using var fanout = new RestBackupApiClient(api.Server);
        Assert.True((await fanout.CreateSupportTicketAsync(new CreateSupportTicketRequest { ClientId = "c1", Subject = "Yedek hatası", Message = "Yedek alınamadı" })).IsSuccess);
        // There are two requests on this path in total: one from the first client and one from the
        // fan-out client, so fan-out collapsed to a single target.
        Assert.Equal(2, api.Requests.Count(r => r.Path == "/api/support-tickets"));

        // The list call hits the 404 arm; the result carries the status code in ErrorMessage and
        // an empty, non-null ticket list.
        var list = await client.GetSupportTicketsAsync("c1");
        Assert.False(list.IsSuccess);
        Assert.Contains("404", list.ErrorMessage);
        Assert.Empty(list.Tickets);
    }

    [Fact]
    public async Task Concurrency_reserve_passes_a_limit_answer_through_and_maps_other_errors()
    {
        // The handler captures status and body, so reassigning them changes the next reply.
        var status = 409;
        var body = """{"allowed":false,"errorCode":"LicenseConcurrencyLimitReached","userMessage":"En fazla 2 iş"}""";
        using var api = new LoopbackApi((_, _) => (status, body));
        using var client = new RestBackupApiClient(api.Server);
        var request = new ClientConcurrencyReserveRequest { LicenseKey = "K", ClientAgentId = "a", JobId = Guid.NewGuid(), JobType = "backup" };

        // A 409 whose body carries the limit fields is passed through as the server's answer,
        // error code and user message included.
        var limited = await client.ReserveLicenseConcurrencyAsync(request);
        Assert.Equal("LicenseConcurrencyLimitReached", limited.ErrorCode);
        Assert.Equal("En fazla 2 iş", limited.UserMessage);

        (status, body) = (500, "sunucu hatası");
        var failed = await client.ReserveLicenseConcurrencyAsync(request);
        Assert.False(failed.Allowed);
        Assert.Equal("LicenseConcurrencyUnavailable", failed.ErrorCode);
        // The raw body of the failed reply becomes TechnicalDetail.
        Assert.Equal("sunucu hatası", failed.TechnicalDetail);
        // Two calls produced two requests, so neither the 409 nor the 500 was retried.
        Assert.Equal(2, api.Requests.Count);
    }

    [Fact]
    public async Task A_server_error_is_retried_and_only_valid_licence_answers_are_reused()
    {
        var activations = 0;
        var valid = true;
        using var api = new LoopbackApi((path, _) => path switch
        {
            "/api/license/activate" => ++activations == 1 ? (503, "") : (200, """{"isSuccess":true}"""),
            _ => (200, valid ? """{"isValid":true}""" : """{"isValid":false}""")
        });
        using var client = new RestBackupApiClient(api.Server, requestCoordinator: new ClientEndpointRequestCoordinator());

        Assert.True((await client.ActivateLicenseAsync(new LicenseActivationRequest { LicenseKey = "K", ClientId = "c" })).IsSuccess);
        // One call produced two activation requests: the 503 was retried once, and the retry
        // succeeded.
        Assert.Equal(2, activations);

        var check = new LicenseValidationRequest { LicenseKey = "K", ClientId = "c" };
        await client.ValidateLicenseAsync(check);
        await client.ValidateLicenseAsync(check);
        // The second valid answer came from the client reusing the first, not from the server.
        Assert.Equal(1, api.Requests.Count(r => r.Path == "/api/license/validate"));

        valid = false;
        // forceRefresh bypasses the reused answer and asks the server, which now says invalid.
        Assert.True((await client.ValidateLicenseAsync(check, forceRefresh: true)).IsValid is false);
        await client.ValidateLicenseAsync(check);
        // Three requests: the call after the invalid answer went to the server again, so an
        // invalid answer is not reused.
        Assert.Equal(3, api.Requests.Count(r => r.Path == "/api/license/validate"));
    }

    [Fact]
    public async Task Support_package_is_sent_as_an_application_zip_part()
    {
        using var api = new LoopbackApi((_, _) => (200, """{"success":true,"trackingCode":"SP-1"}"""));
        using var client = new RestBackupApiClient(api.Server);
        var zip = Path.GetTempFileName();
        await File.WriteAllBytesAsync(zip, [0x50, 0x4B, 0x05, 0x06]);
        var form = new SupportPackageClientUploadForm { LicenseKeyMasked = "K***", SourceType = "Manual", DetectedIssueSummaryJson = "[]" };

        var result = await client.UploadSupportPackageAsync(zip, form, null);
        File.Delete(zip);

        Assert.True(result.Success);
        Assert.Equal("SP-1", result.TrackingCode);
        var (path, body) = Assert.Single(api.Requests);
        Assert.Equal("/api/support/packages/upload", path);
        // The recorded body is the raw multipart text, so the part header can be matched as plain
        // text.
        Assert.Contains("Content-Type: application/zip", body);
    }

    /// <summary>
    /// Reads manifestHash from a recorded completion body; the null-forgiving operator assumes the
    /// property is present.
    /// </summary>
    private static string ManifestOf(string completeBody) =>
        System.Text.Json.JsonDocument.Parse(completeBody).RootElement.GetProperty("manifestHash").GetString()!;
}
