using System.Security.Cryptography;
using System.Text;

namespace BackupClient.Core.Security;

/// <summary>
/// Lisans servis aynasının (<c>license_service_mirror.json</c>) şifreli gövdesi.
/// Control Center ve Windows Service farklı hesaplarla çalıştığından makine kapsamlı DPAPI kullanılır.
/// </summary>
internal static class LicensePayloadEncryption
{
    public static string EncryptForServiceMirror(string plainJson)
    {
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainJson), null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(cipher);
    }

    /// <summary>Throws on a blob that is not Base64 or was not written by this machine.</summary>
    public static string DecryptServiceMirrorBlob(string blob)
    {
        var cipher = Convert.FromBase64String((blob ?? string.Empty).Trim());
        var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plain);
    }
}
