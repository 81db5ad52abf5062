/*
 * Builds the exact bytes that a manifest signature covers: a fixed prefix line, then the trimmed
 * version, the trimmed download URL and the normalized SHA-256 hex. Each part is ended by
 * AppendLine and the text is encoded as UTF-8.
 */
using System.Text;

namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>İmza için birleştirilmiş UTF-8; alanlar trim edilir.</summary>
public static class RemoteAgentUpdateManifestCanon
{
    public const string VersionPrefix = "BP-RA-MANIFEST-V1";

    public static byte[] BuildUtf8(string latestVersion, string downloadUrl, string sha256Hex64)
    {
        // Null inputs become empty lines, so the prefix and line count stay fixed for the signer
        // and the verifier.
        var v = (latestVersion ?? string.Empty).Trim();
        var u = (downloadUrl ?? string.Empty).Trim();
        var h = RemoteAgentUpdateDownloadIntegrity.NormalizeSha256Hex(sha256Hex64);
        var sb = new StringBuilder(256);
        sb.AppendLine(VersionPrefix);
        sb.AppendLine(v);
        sb.AppendLine(u);
        sb.AppendLine(h);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
