/*
 * Compresses and decompresses whole byte arrays in memory, or files asynchronously from a source
 * path to a destination path.
 */
namespace Shared.Contracts.Interfaces;

public interface ICompressionService
{
    byte[] Compress(byte[] data);
    byte[] Decompress(byte[] data);
    Task CompressFileAsync(string sourcePath, string destPath, CancellationToken ct = default);
    Task DecompressFileAsync(string sourcePath, string destPath, CancellationToken ct = default);
}
