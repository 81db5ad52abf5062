/*
 * Tests the installer bootstrapper's pure decisions without any network or installer running.
 * These are: which license-resolve URLs to try and in what order, which replies count as a license
 * reply, which base URLs to provision, which URLs to probe for connectivity, which launch mode
 * fits the installed version, and offline activation from a signed package. The offline tests make
 * a fresh Ed25519 key pair with BouncyCastle, sign the JSON of a payload, and hand the PEM public
 * key to TryVerify. Every signature is therefore checked against a key created inside the test.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalriDex.Setup.BootstrapperUi;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Shared.Contracts.DTOs;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace BackupClient.Tests.SetupBootstrapper;

public class OnlineActivationUrlTests
{
    [Fact]
    public void Resolve_license_candidates_start_at_the_entered_root_then_the_channel_ports()
    {
        // Phase one starts at the entered root as given, then tries the same host on https 6443
        // and on http 6442.
        var urls = InstallerOnlineLicenseActivation.BuildPhaseOneUrls(new Uri("http://merkez.example:8080/"));

        Assert.Equal(
            [
                "http://merkez.example:8080/api/public/resolve-license",
                "https://merkez.example:6443/api/public/resolve-license",
                "http://merkez.example:6442/api/public/resolve-license",
            ],
            urls);
        // Phase two adds a separate https candidate without a port, which means the default 443.
        Assert.Equal("https://merkez.example/api/public/resolve-license",
            InstallerOnlineLicenseActivation.BuildPhaseTwoImplicit443Url("merkez.example", urls));
    }

    [Fact]
    public void An_https_root_on_6443_is_tried_once_and_gets_no_plain_http_candidate()
    {
        var urls = InstallerOnlineLicenseActivation.BuildPhaseOneUrls(new Uri("https://merkez.example:6443/"));

        // The entered root already equals the https 6443 candidate, so it appears once, and no
        // http 6442 candidate follows.
        Assert.Equal(["https://merkez.example:6443/api/public/resolve-license"], urls);
    }

    /// <summary>
    /// Accepted replies have isValid with errorCode, or brandingPackageId. Refused replies are JSON
    /// with other field names, even isValid alongside unrelated data, and HTML such as a proxy
    /// page.
    /// </summary>
    [Theory]
    [InlineData("{\"isValid\":false,\"errorCode\":\"LICENSE_NOT_FOUND\"}", true)]
    [InlineData("{\"brandingPackageId\":\"acme\"}", true)]
    [InlineData("{\"error_code\":404,\"message\":\"not found\"}", false)]
    [InlineData("{\"isValid\":true,\"data\":{\"encrypt_type\":[\"aes\"]}}", false)]
    [InlineData("<html>proxy</html>", false)]
    public void Only_a_JalriDex_resolve_reply_is_taken_as_one(string body, bool expected)
    {
        Assert.Equal(expected, InstallerOnlineLicenseActivation.LooksLikeBackupPlatformLicenseResolveJson(body));
    }

    [Fact]
    public void Identity_needs_a_branding_id_and_a_real_identity_field()
    {
        // A masked key alone is not an identity, and a branding id with an empty DealerId is not
        // enough either; a branding id with a non-empty DealerId is.
        Assert.False(InstallerOnlineLicenseActivation.HasInstallerIdentitySignals(
            new LicenseResolveDto { LicenseKeyMasked = "ABCD-****" }));
        Assert.False(InstallerOnlineLicenseActivation.HasInstallerIdentitySignals(
            new LicenseResolveDto { BrandingPackageId = "acme", Dealer = new BrandingDto { DealerId = Guid.Empty } }));
        Assert.True(InstallerOnlineLicenseActivation.HasInstallerIdentitySignals(
            new LicenseResolveDto { BrandingPackageId = "acme", Dealer = new BrandingDto { DealerId = Guid.NewGuid() } }));
    }
}

public class ProvisioningUrlTests
{
    [Fact]
    public void Public_base_from_the_reply_wins_and_feeds_the_update_base_when_none_is_given()
    {
        // The reply's PublicBaseUrl wins over the answering URL and loses its trailing slash; with
        // no UpdateBaseUrl, the update base copies it.
        var ok = InstallerProvisioningUrls.TryResolveProvisioningBaseUrls(
            new LicenseResolveDto { PublicBaseUrl = "https://merkez.example:6443/" },
            "https://other.example:6443/api/public/resolve-license",
            out var pub, out var upd, out var source, out var blocking);

        Assert.True(ok);
        Assert.Null(blocking);
        Assert.Equal("https://merkez.example:6443", pub);
        Assert.Equal(pub, upd);
        Assert.Equal("ResolveLicenseResponse", source);
    }

    [Fact]
    public void A_loopback_public_base_falls_back_to_the_answering_server_and_a_loopback_update_base_is_replaced()
    {
        // Loopback bases from the reply are not used. The public base becomes the scheme, host and
        // port of the URL that answered, with the path dropped, and the update base follows it.
        var ok = InstallerProvisioningUrls.TryResolveProvisioningBaseUrls(
            new LicenseResolveDto { PublicBaseUrl = "https://localhost:6443", UpdateBaseUrl = "http://127.0.0.1:9000" },
            "https://merkez.example:6443/api/public/resolve-license",
            out var pub, out var upd, out var source, out _);

        Assert.True(ok);
        Assert.Equal("https://merkez.example:6443", pub);
        Assert.Equal(pub, upd);
        Assert.Equal("SuccessfulAttemptUrl", source);
    }
}

public class ConnectivityProbeTests
{
    [Fact]
    public void Probe_list_is_api_root_update_status_update_root_then_the_public_check()
    {
        // The order is the API root, its update status path, the update root, and finally the
        // fixed public check.
        var uris = InternetConnectivity.BuildProbeUris("https://merkez.example:6443", "https://guncelleme.example/");

        Assert.Equal(
            [
                "https://merkez.example:6443/",
                "https://merkez.example:6443/api/update/status",
                "https://guncelleme.example/",
                "https://www.microsoft.com/connecttest.txt",
            ],
            uris.Select(u => u.AbsoluteUri));
    }

    [Fact]
    public void Roots_without_a_scheme_are_skipped_and_a_repeated_root_is_listed_once()
    {
        // The scheme-less API root is skipped together with its status path, leaving the update
        // root and the public check.
        var uris = InternetConnectivity.BuildProbeUris("merkez.example:6443", "https://merkez.example:6443/");

        Assert.Equal(["https://merkez.example:6443/", "https://www.microsoft.com/connecttest.txt"], uris.Select(u => u.AbsoluteUri));
    }
}

public class LaunchModeTests
{
    [Theory]
    [InlineData(LaunchAction.Install, false, "1.2.0.0", null, BootstrapperLaunchMode.FreshInstall)]
    [InlineData(LaunchAction.Install, true, "1.2.1.0", "1.2.0.5", BootstrapperLaunchMode.Upgrade)]
    [InlineData(LaunchAction.Install, true, "1.2.0.0", "1.10.0.0", BootstrapperLaunchMode.DowngradeBlocked)]
    [InlineData(LaunchAction.Install, true, "1.2.0.0", "1.2.0.0", BootstrapperLaunchMode.Repair)]
    [InlineData(LaunchAction.Uninstall, true, "1.2.0.0", "1.10.0.0", BootstrapperLaunchMode.Uninstall)]
    internal void Mode_follows_the_bundle_version_against_the_installed_one(
        LaunchAction action, bool installed, string running, string? installedVersion, BootstrapperLaunchMode expected)
    {
        var mode = ExistingInstallationProbe.SelectLaunchMode(
            action, installed, Version.Parse(running), installedVersion is null ? null : Version.Parse(installedVersion));

        Assert.Equal(expected, mode);
    }

    [Fact]
    public void An_installed_product_whose_version_cannot_be_read_is_not_compared()
    {
        // With null as the third argument the result is null, so no mode is chosen.
        Assert.Null(ExistingInstallationProbe.SelectLaunchMode(LaunchAction.Install, true, null, new Version(1, 0, 0, 0)));
    }
}

public class OfflineActivationTests
{
    private const string Key = "JALRIDEX-TEST-0001";

    private static (string Pem, Ed25519PrivateKeyParameters Private) NewKeyPair()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded();
        // The public key is the DER encoding of its SubjectPublicKeyInfo, inside a PEM block
        // labelled PUBLIC KEY.
        return (new string(PemEncoding.Write("PUBLIC KEY", der)), (Ed25519PrivateKeyParameters)pair.Private);
    }

    private static string Wire(Ed25519PrivateKeyParameters key, OfflineActivationPayload fields)
    {
        // The signature covers the System.Text.Json serialization of the fields with default
        // options; the wire package carries those same fields beside the Base64 signature.
        var message = JsonSerializer.SerializeToUtf8Bytes(fields);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return JsonSerializer.Serialize(new OfflineActivationWirePackage { Fields = fields, SignatureBase64 = Convert.ToBase64String(signer.GenerateSignature()) });
    }

    private static OfflineActivationPayload Fields(DateTime expires) => new()
    {
        LicenseKeyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Key))),
        ExpiresAtUtc = expires,
        DealerId = Guid.NewGuid().ToString("D"),
        PackageCode = "PRO",
        BrandingPackageId = "acme",
        ClientLimit = 5,
    };

    [Fact]
    public void A_signed_package_for_this_key_is_accepted()
    {
        var (pem, priv) = NewKeyPair();
        var wire = Wire(priv, Fields(DateTime.UtcNow.AddDays(30)));

        // Checked at the current time, 30 days before expiry.
        var ok = InstallerOfflineLicenseActivation.TryVerify(Key, wire, pem, DateTime.UtcNow, out var payload, out var error);

        Assert.True(ok, error);
        Assert.Equal("acme", payload!.BrandingPackageId);
    }

    [Fact]
    public void Changed_fields_another_key_an_expired_package_or_no_public_key_are_refused()
    {
        var (pem, priv) = NewKeyPair();
        var wire = Wire(priv, Fields(DateTime.UtcNow.AddDays(30)));
        // Editing the limit in the wire text leaves the signature unchanged, so verification over
        // the edited fields has to fail.
        var raised = wire.Replace("\"ClientLimit\":5", "\"ClientLimit\":500");
        var expired = Wire(priv, Fields(DateTime.UtcNow.AddDays(-1)));

        Assert.False(InstallerOfflineLicenseActivation.TryVerify(Key, raised, pem, DateTime.UtcNow, out _, out _));
        // A different key hashes to a value other than LicenseKeyHash.
        Assert.False(InstallerOfflineLicenseActivation.TryVerify("JALRIDEX-TEST-0002", wire, pem, DateTime.UtcNow, out _, out _));
        Assert.False(InstallerOfflineLicenseActivation.TryVerify(Key, expired, pem, DateTime.UtcNow, out _, out _));
        // The PEM of a freshly made key pair cannot verify a signature made with the first private
        // key.
        Assert.False(InstallerOfflineLicenseActivation.TryVerify(Key, wire, NewKeyPair().Pem, DateTime.UtcNow, out _, out _));
        Assert.False(InstallerOfflineLicenseActivation.TryVerify(Key, wire, null, DateTime.UtcNow, out _, out var error));
        // With no PEM given, the error names the environment variable.
        Assert.Contains("JALRIDEX_OFFLINE_PEM", error);
        // No key ships with the source, and none is taken from the environment.
        Environment.SetEnvironmentVariable("JALRIDEX_OFFLINE_PEM", pem);
        Assert.Null(InstallerOfflineLicenseActivation.ReadPublicKeyPem());
        Environment.SetEnvironmentVariable("JALRIDEX_OFFLINE_PEM", null);
    }
}
