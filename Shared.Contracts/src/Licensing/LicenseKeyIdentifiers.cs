using System.Security.Cryptography;
using System.Text;

namespace Shared.Contracts.Licensing;

/// <summary>Non-secret identifiers derived from a licence key, safe to store beside the key's masked form.</summary>
public static class LicenseKeyIdentifiers
{
    /// <summary>First 16 lowercase hex characters of SHA-256 over the key's UTF-8 bytes.</summary>
    public static string HashPrefix16(string licenseKey) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey)))[..16];
}
