using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Shared.Contracts.DTOs;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Çevrimdışı aktivasyon: Ed25519 imzalı <see cref="OfflineActivationWirePackage"/> genel anahtarla doğrulanır,
/// lisans anahtarının SHA-256 özeti ve son geçerlilik tarihi denetlenir. Genel anahtar derlemeye gömülü PEM'dir;
/// yoksa çevrimdışı yol kapalıdır.
/// </summary>
internal static class InstallerOfflineLicenseActivation
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The verification key is the PEM embedded in this assembly by the release build
    /// (<c>offline-public.pem</c>); none ships with the source, so the offline path stays closed.
    /// It is deliberately not read from the environment or a file, so no setting can swap the key.
    /// </summary>
    internal static string? ReadPublicKeyPem()
    {
        var asm = typeof(InstallerOfflineLicenseActivation).Assembly;
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("offline-public.pem", StringComparison.OrdinalIgnoreCase));
        if (name is null)
            return null;
        using var stream = asm.GetManifestResourceStream(name);
        return stream is null ? null : new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Doğrulanan paketin alanlarını verir; <paramref name="error"/> kullanıcıya gösterilecek metindir.</summary>
    internal static bool TryVerify(
        string licenseKey,
        string wireText,
        string? publicKeyPem,
        DateTime utcNow,
        out OfflineActivationPayload? payload,
        out string error)
    {
        payload = null;
        error = "";
        var key = (licenseKey ?? "").Trim();
        var wire = (wireText ?? "").Trim();
        if (key.Length == 0 || wire.Length == 0)
        {
            error = InstallerLocalization.UiText("installer.bootstrapper.offlineNeedKeyAndWire");
            return false;
        }

        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            error = InstallerLocalization.UiText("installer.bootstrapper.offlinePublicKeyMissing");
            return false;
        }

        OfflineActivationWirePackage? package;
        byte[] signature;
        try
        {
            // The code is pasted either as the JSON package itself or as its Base64 form.
            var json = wire.StartsWith('{') ? wire : Encoding.UTF8.GetString(Convert.FromBase64String(wire));
            package = JsonSerializer.Deserialize<OfflineActivationWirePackage>(json, JsonOpts);
            signature = Convert.FromBase64String(package?.SignatureBase64 ?? "");
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            package = null;
            signature = [];
        }

        if (package?.Fields is null || signature.Length == 0)
        {
            error = Failed("wire");
            return false;
        }

        // The signature covers the payload serialized without its Signature key.
        package.Fields.Signature = null;
        var message = JsonSerializer.SerializeToUtf8Bytes(package.Fields);
        if (!VerifyEd25519(publicKeyPem, message, signature))
        {
            error = Failed("signature");
            return false;
        }

        var keyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        if (!string.Equals(keyHash, package.Fields.LicenseKeyHash.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            error = Failed("licenseKey");
            return false;
        }

        if (package.Fields.ExpiresAtUtc <= utcNow)
        {
            error = InstallerLocalization.UiText("installer.bootstrapper.licenseRejectedExpired");
            return false;
        }

        if (string.IsNullOrWhiteSpace(package.Fields.BrandingPackageId))
        {
            error = InstallerLocalization.UiText("installer.bootstrapper.offlineBrandingIdMissing");
            return false;
        }

        payload = package.Fields;
        return true;
    }

    private static bool VerifyEd25519(string publicKeyPem, byte[] message, byte[] signature)
    {
        try
        {
            var pem = PemEncoding.Find(publicKeyPem);
            var der = Convert.FromBase64String(publicKeyPem[pem.Base64Data]);
            if (PublicKeyFactory.CreateKey(der) is not Ed25519PublicKeyParameters pub)
                return false;
            var signer = new Ed25519Signer();
            signer.Init(false, pub);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
        catch
        {
            // An unreadable key or signature verifies nothing.
            return false;
        }
    }

    private static string Failed(string reason) =>
        string.Format(InstallerLocalization.UiText("installer.bootstrapper.offlineVerifyFailed"), reason);
}
