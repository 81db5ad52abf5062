/*
 * Wraps GZip compression at the Optimal level, both for whole byte arrays held in memory and for
 * streaming one file into another. Decompress and DecompressFileAsync read the format that
 * Compress and CompressFileAsync write.
 */
using Serilog;
using Shared.Contracts.Interfaces;
using System.IO.Compression;

namespace BackupClient.BackupEngine.Engine;

/// <summary>
/// GZip sıkıştırma servisi.
/// </summary>
public sealed class GZipCompressionService : ICompressionService
{
    private readonly ILogger _logger = Log.ForContext<GZipCompressionService>();

    public byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        // The inner block disposes the GZipStream before ToArray runs, which flushes the last
        // compressed block and the GZip footer into output. Reading output any earlier would give
        // a truncated stream.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
        {
            gzip.Write(data, 0, data.Length);
        }
        return output.ToArray();
    }

    public byte[] Decompress(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        // The whole decompressed result is held in memory, so memory use grows with the size of
        // the unpacked data.
        gzip.CopyTo(output);
        return output.ToArray();
    }

    public async Task CompressFileAsync(string sourcePath, string destPath, CancellationToken ct = default)
    {
        await using var sourceStream = File.OpenRead(sourcePath);
        await using var destStream = File.Create(destPath);
        // Disposal runs in reverse order of declaration, so the GZipStream is flushed and closed
        // before destStream, and its footer reaches the file.
        await using var gzipStream = new GZipStream(destStream, CompressionLevel.Optimal);
        await sourceStream.CopyToAsync(gzipStream, ct);
        _logger.Debug("Dosya sıkıştırıldı: {Source} → {Dest}", sourcePath, destPath);
    }

    public async Task DecompressFileAsync(string sourcePath, string destPath, CancellationToken ct = default)
    {
        await using var sourceStream = File.OpenRead(sourcePath);
        await using var gzipStream = new GZipStream(sourceStream, CompressionMode.Decompress);
        await using var destStream = File.Create(destPath);
        await gzipStream.CopyToAsync(destStream, ct);
        _logger.Debug("Dosya açıldı: {Source} → {Dest}", sourcePath, destPath);
    }
}
