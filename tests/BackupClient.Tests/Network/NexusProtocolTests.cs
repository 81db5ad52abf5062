/*
 * Checks how NexusProtocol handles signed configurations and signed requests, using two RSA keys.
 * One key stands for the configuration authority, whose public key sits in Trust; the other stands
 * for this device, whose DeviceId the configuration is bound to. Tokens are built here as
 * base64url header.payload.signature with an RS256 signature. Each test can then change the
 * payload, the signer or the clock and read the refusal code from the thrown
 * NexusControlException. A fixed Unix time keeps the validity windows exact.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BackupClient.Network.Nexus;
using Xunit;

namespace BackupClient.Tests.Network;

public class NexusProtocolTests
{
    /// <summary>
    /// Unix seconds; the payload's time windows are built around this value so tests can step past
    /// them.
    /// </summary>
    private const long Now = 1_800_000_000;
    /// <summary>
    /// Static keys are generated once for the class and shared by every test, so 2048-bit key
    /// generation is paid only once.
    /// </summary>
    private static readonly RSA Authority = RSA.Create(2048);
    private static readonly RSA Device = RSA.Create(2048);
    private static readonly NexusTrust Trust = new()
    {
        Issuer = "https://nexus.example.test",
        TenantSlug = "acme",
        KeyId = "k1",
        PublicKey = Convert.ToBase64String(Authority.ExportSubjectPublicKeyInfo())
    };

    /// <summary>
    /// The payload is valid from 60 seconds before Now to an hour after, and names one storage
    /// target that is the primary node. primaryRole lets a test give that target another role.
    /// </summary>
    private static Dictionary<string, object?> Payload(string? primaryRole = "primary") => new()
    {
        ["issuer"] = "https://nexus.example.test", ["audience"] = "jalridex-control-v1", ["deviceId"] = NexusProtocol.DeviceId(Device),
        ["projectCode"] = "jalridex", ["schemaVersion"] = 1, ["licenseId"] = "L-1", ["tenantId"] = "t", ["customerId"] = "c",
        ["configVersion"] = 5, ["issuedAt"] = Now - 60, ["notBefore"] = Now - 60, ["expiresAt"] = Now + 3600,
        ["licenseExpiresAt"] = Now + 86400, ["offlineAllowed"] = true, ["offlineUntil"] = Now + 1800, ["deviceLimit"] = 3,
        ["quotaBytes"] = "2500000000", ["allowedModules"] = new[] { "backup" }, ["primaryNodeId"] = "2f0e8a0e-1b7c-4a43-9a55-0d8c3c1f7a10",
        ["storageTargets"] = new[]
        {
            new { nodeId = "2f0e8a0e-1b7c-4a43-9a55-0d8c3c1f7a10", name = "Ana", endpoint = "https://node.example.test", role = primaryRole, status = "active", canUpload = true, canRead = true, accessToken = "tok" }
        }
    };

    private static string Token(Dictionary<string, object?> payload, RSA signer)
    {
        var header = NexusProtocol.Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "jalridex-config+jwt", kid = "k1" }));
        var body = NexusProtocol.Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
        // The signature covers the ASCII bytes of header + '.' + body, the JWS signing input,
        // using SHA-256 with PKCS#1 v1.5 padding.
        var signature = signer.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + body + "." + NexusProtocol.Base64Url(signature);
    }

    private static string Refusal(Action verify) => Assert.Throws<NexusControlException>(verify).Code;

    [Fact]
    public void Configuration_signed_by_the_trusted_key_is_accepted_and_a_tampered_one_is_not()
    {
        var token = Token(Payload(), Authority);
        var config = NexusProtocol.VerifyConfiguration(token, Trust, NexusProtocol.DeviceId(Device), Now);
        // A valid token yields the payload's licence id, version and device limit, with exactly
        // one target able to upload.
        Assert.Equal(("L-1", 5, 3), (config.LicenseId, config.ConfigVersion, config.DeviceLimit));
        Assert.Single(config.StorageTargets, t => t.CanUpload);

        var parts = token.Split('.');
        var raised = Payload();
        raised["deviceLimit"] = 500;
        // Keeps the original header and signature around a payload with a raised device limit, so
        // only the signature check can catch the change.
        var tampered = parts[0] + "." + NexusProtocol.Base64Url(JsonSerializer.SerializeToUtf8Bytes(raised)) + "." + parts[2];
        Assert.Equal("INVALID_SIGNATURE", Refusal(() => NexusProtocol.VerifyConfiguration(tampered, Trust, NexusProtocol.DeviceId(Device), Now)));

        using var stranger = RSA.Create(2048);
        // A well-formed token signed by an unknown key gets the same code.
        Assert.Equal("INVALID_SIGNATURE", Refusal(() => NexusProtocol.VerifyConfiguration(Token(Payload(), stranger), Trust, NexusProtocol.DeviceId(Device), Now)));
    }

    [Fact]
    public void Configuration_for_another_device_an_older_version_or_a_bad_assignment_is_refused()
    {
        var token = Token(Payload(), Authority);
        using var other = RSA.Create(2048);
        // A valid signature is not enough: the token must name this device and, when one is given,
        // the expected licence id.
        Assert.Equal("CONFIGURATION_BINDING_MISMATCH", Refusal(() => NexusProtocol.VerifyConfiguration(token, Trust, NexusProtocol.DeviceId(other), Now)));
        Assert.Equal("CONFIGURATION_BINDING_MISMATCH", Refusal(() => NexusProtocol.VerifyConfiguration(token, Trust, NexusProtocol.DeviceId(Device), Now, expectedLicenseId: "L-2")));
        // Version 5 is below a minimum of 6, and Now + 7200 is past expiresAt at Now + 3600. Both
        // count as expired or rolled back.
        Assert.Equal("CONFIGURATION_EXPIRED_OR_ROLLED_BACK", Refusal(() => NexusProtocol.VerifyConfiguration(token, Trust, NexusProtocol.DeviceId(Device), Now, minimumVersion: 6)));
        Assert.Equal("CONFIGURATION_EXPIRED_OR_ROLLED_BACK", Refusal(() => NexusProtocol.VerifyConfiguration(token, Trust, NexusProtocol.DeviceId(Device), Now + 7200)));
        // Only an active primary may take uploads.
        Assert.Equal("INVALID_CONFIGURATION", Refusal(() => NexusProtocol.VerifyConfiguration(Token(Payload("historical"), Authority), Trust, NexusProtocol.DeviceId(Device), Now)));
    }

    [Fact]
    public void Enrollment_request_is_signed_with_the_device_key_over_path_time_nonce_and_body()
    {
        // CreateRequest builds a POST under the issuer's /api/jalridex/v1/ path and signs it with
        // the device key.
        using var request = NexusProtocol.CreateRequest(Trust, Device, "enroll", "{\"a\":1}", Now);

        Assert.Equal("https://nexus.example.test/api/jalridex/v1/enroll", request.RequestUri!.ToString());
        string Header(string name) => request.Headers.GetValues(name).Single();
        // The canonical text is newline-joined: a fixed prefix, the method, the path, the time and
        // nonce headers, and the lowercase hex SHA-256 of the body. The test rebuilds it from the
        // sent headers so it can verify the signature independently.
        var canonical = string.Join("\n", "JALRIDEX1", "POST", "/api/jalridex/v1/enroll", Header("x-jalridex-time"), Header("x-jalridex-nonce"),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("{\"a\":1}"))).ToLowerInvariant());
        var signature = Header("x-jalridex-signature").Replace('-', '+').Replace('_', '/');
        // Base64url drops padding, so it is restored here. A 256-byte signature is 343 characters
        // unpadded; 343 % 4 = 3, so (4 − 3) % 4 = 1 '=' is appended.
        signature += new string('=', (4 - signature.Length % 4) % 4);
        Assert.True(Device.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.Equal(NexusProtocol.DeviceId(Device), Header("x-jalridex-device"));

        // A plain-http issuer is refused before any request is built.
        Assert.Equal("HTTPS_ORIGIN_REQUIRED", Refusal(() => NexusProtocol.CreateRequest(Trust with { Issuer = "http://nexus.example.test" }, Device, "sync", "{}", Now)));
    }
}
