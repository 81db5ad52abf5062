using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Shared.Contracts.DTOs;

namespace BackupClient.Network;

/// <summary>What the server accepted for one chunk; the manifest hash is built from these.</summary>
public sealed record TransferChunkReceipt(string FileRelativePath, int ChunkIndex, long ChunkSize, string ChunkHash);

/// <summary>
/// Integrity values sent with a server backup: each chunk's HMAC is keyed with the session token of
/// the authorization, and the manifest hash covers every chunk receipt of the job.
/// </summary>
public static class BackupTransferIntegrity
{
    /// <summary>Forward slashes, no leading slash: "Outlook\mailbox.pst" becomes "Outlook/mailbox.pst".</summary>
    public static string NormalizePath(string path) => (path ?? string.Empty).Trim().Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// HMAC-SHA256 (upper-case hex) over job id, path, chunk index, chunk count, size and chunk hash,
    /// one per line, keyed with the session token.
    /// </summary>
    public static string ChunkHmac(ChunkUploadRequest metadata)
    {
        var canonical = string.Join("\n",
            metadata.BackupJobId,
            metadata.FileRelativePath,
            metadata.ChunkIndex.ToString(CultureInfo.InvariantCulture),
            metadata.TotalChunks.ToString(CultureInfo.InvariantCulture),
            metadata.ChunkSize.ToString(CultureInfo.InvariantCulture),
            metadata.ChunkHash);
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(metadata.SessionToken), Encoding.UTF8.GetBytes(canonical)));
    }

    public static TransferChunkReceipt Receipt(ChunkUploadRequest metadata) =>
        new(metadata.FileRelativePath, metadata.ChunkIndex, metadata.ChunkSize, metadata.ChunkHash);

    /// <summary>
    /// SHA-256 (upper-case hex) over "path|index|size|hash" lines sorted by path (ordinal) and index,
    /// so the order in which chunks were uploaded does not matter.
    /// </summary>
    public static string ManifestHash(IEnumerable<TransferChunkReceipt> receipts)
    {
        var sb = new StringBuilder();
        foreach (var r in receipts.OrderBy(r => r.FileRelativePath, StringComparer.Ordinal).ThenBy(r => r.ChunkIndex))
        {
            sb.Append(r.FileRelativePath).Append('|')
              .Append(r.ChunkIndex.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(r.ChunkSize.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(r.ChunkHash).Append('\n');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
