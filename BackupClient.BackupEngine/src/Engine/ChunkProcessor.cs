/*
 * Splits a file into fixed-size chunks and passes each one to an async callback in order, together
 * with its zero-based index and the total count. The total is computed up front with the same
 * ceiling division that CalculateChunkCount uses.
 */
using Serilog;

namespace BackupClient.BackupEngine.Engine;

/// <summary>
/// Büyük dosyaları chunk'lara böler.
/// Her chunk bağımsız hash ile doğrulanabilir.
/// </summary>
public sealed class ChunkProcessor
{
    private readonly int _chunkSizeBytes;
    private readonly ILogger _logger = Log.ForContext<ChunkProcessor>();

    public ChunkProcessor(int chunkSizeKb = 1024)
    {
        // The size is given in kilobytes, so the default of 1024 gives 1,048,576-byte chunks.
        _chunkSizeBytes = chunkSizeKb * 1024;
    }

    /// <summary>
    /// Dosyayı chunk'lara böler ve callback fonksiyonuna gönderir.
    /// </summary>
    public async Task ProcessFileChunksAsync(
        string filePath,
        Func<byte[], int, int, Task> chunkCallback,
        CancellationToken ct = default)
    {
        var fileInfo = new FileInfo(filePath);
        // For example, a 2,621,440-byte file with 1 MiB chunks gives ceiling(2.5) = 3 chunks. An
        // empty file gives 0, and the callback is never called.
        var totalChunks = (int)Math.Ceiling((double)fileInfo.Length / _chunkSizeBytes);

        _logger.Debug("Dosya chunk'lanıyor: {File}, {TotalChunks} parça", filePath, totalChunks);

        await using var stream = File.OpenRead(filePath);
        var buffer = new byte[_chunkSizeBytes];
        var chunkIndex = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var bytesRead = await stream.ReadAsync(buffer, ct);
            if (bytesRead == 0) break;

            // A full read passes the shared buffer itself, and the next read overwrites it, so a
            // callback must finish with or copy the bytes before its task completes. A short read
            // is copied into a new array of exactly bytesRead bytes.
            var chunkData = bytesRead == buffer.Length ? buffer : buffer[..bytesRead];
            await chunkCallback(chunkData, chunkIndex, totalChunks);
            chunkIndex++;
        }
    }

    /// <summary>
    /// Bir dosyanın kaç chunk'a ayrılacağını hesaplar.
    /// </summary>
    public int CalculateChunkCount(long fileSize)
    {
        return (int)Math.Ceiling((double)fileSize / _chunkSizeBytes);
    }
}
