/*
 * Checks that an update manifest was signed with the private key matching a public PEM.
 * TryLoadPublicKeyPemFromDisk reads that PEM from a fixed file. Its text goes with the manifest's
 * version, URL, SHA-256 hex and Base64 signature to TryVerifyManifestSignature, which rebuilds the
 * signed bytes and runs an RSA-PSS SHA-256 check. Both methods report failure through a false
 * return and an error message instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Shared.Contracts.RemoteAgentUpdate
{
    /// <summary>
    /// <para>RUR-*</para>
    /// Manifest’teki dağıtıcı güncellemeleri için RSA-PSS/SHA256 doğrulaması; özel anahtar sunucuda, yalnız public key dağıtıma gider.
    /// </summary>
    public static class RemoteAgentUpdateSignatureVerifier
    {
        public static string DefaultPublicKeyPemPath()
            => Path.Combine(JalriDexEnvironment.SqlClientDataRoot(), "remote_agent_update_public.pem");

        /// <summary>RUR-* — Sabit yoldan PEM okur.</summary>
        public static bool TryLoadPublicKeyPemFromDisk(out string pem, out string? error)
        {
            pem = string.Empty;
            error = null;
            try
            {
                var path = DefaultPublicKeyPemPath();
                if (!File.Exists(path))
                {
                    error = "Public PEM yok: " + path;
                    return false;
                }

                // Trimmed before the length check, so a file holding only whitespace fails as too
                // short. The 32-character floor catches empty or nearly empty files.
                pem = File.ReadAllText(path).Trim();
                if (pem.Length < 32)
                {
                    error = "Public PEM çok kısa.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Read errors such as denied access end here, returning false with the exception
                // message.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>RUR-* — latestVersion + downloadUrl + sha256 kanonik UTF-8; Base64 RSA-PSS imza.</summary>
        public static bool TryVerifyManifestSignature(
            string latestVersion,
            string downloadUrl,
            string sha256Hex64,
            string signatureBase64,
            string publicKeyPem,
            out string? error)
        {
            error = null;
            // Blank inputs are rejected before any decoding or key import, each with its own
            // message.
            if (string.IsNullOrWhiteSpace(signatureBase64))
            {
                error = "İmza (sha256Signature) boş.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(publicKeyPem))
            {
                error = "Public key PEM boş.";
                return false;
            }

            byte[] sigRaw;
            try
            {
                // Invalid Base64 throws FormatException, which is turned into a false result here.
                sigRaw = Convert.FromBase64String(signatureBase64.Trim());
            }
            catch (Exception ex)
            {
                error = "İmza Base64 çözülemedi: " + ex.Message;
                return false;
            }

            // The signed bytes are rebuilt from the three manifest fields, so a change to any one
            // of them makes the check fail.
            var message = RemoteAgentUpdateManifestCanon.BuildUtf8(latestVersion, downloadUrl, sha256Hex64);

            try
            {
                using var rsa = RSA.Create();
                // ImportFromPem throws on malformed or non-RSA key text, and the outer catch
                // reports that.
                rsa.ImportFromPem(publicKeyPem);
                // VerifyData returns false for a signature that does not match rather than
                // throwing.
                if (!rsa.VerifyData(message, sigRaw, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                {
                    error = "RSA-PSS doğrulaması başarısız.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
