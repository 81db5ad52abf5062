using System.Security.Cryptography;
using Shared.Contracts.Interfaces;

namespace Shared.Security.Integrity;

/// <summary>HMAC-SHA256 for payloads and SHA-256 (lower-case hex) for files.</summary>
public sealed class HmacIntegrityService : IIntegrityService
{
    public byte[] ComputeHmac(byte[] data, byte[] key) => HMACSHA256.HashData(key, data);

    public bool VerifyHmac(byte[] data, byte[] key, byte[] expectedHmac) =>
        CryptographicOperations.FixedTimeEquals(ComputeHmac(data, key), expectedHmac);

    public string ComputeFileHash(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public async Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
