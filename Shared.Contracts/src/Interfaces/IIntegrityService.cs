/*
 * Computes and verifies keyed HMACs over byte arrays, and hashes files to strings either
 * synchronously or asynchronously.
 */
namespace Shared.Contracts.Interfaces;

public interface IIntegrityService
{
    byte[] ComputeHmac(byte[] data, byte[] key);
    bool VerifyHmac(byte[] data, byte[] key, byte[] expectedHmac);
    string ComputeFileHash(string filePath);
    Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct = default);
}
