namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>SHA-256 hex helpers for downloaded agent setup files.</summary>
public static class RemoteAgentUpdateDownloadIntegrity
{
    /// <summary>Lower-case hex with spaces, dashes and colons removed; null becomes empty.</summary>
    public static string NormalizeSha256Hex(string? sha256Hex)
    {
        if (string.IsNullOrWhiteSpace(sha256Hex))
            return string.Empty;

        return new string(sha256Hex.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != ':').ToArray())
            .ToLowerInvariant();
    }
}
