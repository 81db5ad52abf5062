using System.Security.Cryptography;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.Core.Services;

/// <summary>
/// Where a backup source is kept inside its set folder, and whether a source file equals the copy
/// an earlier backup holds (incremental file backup).
/// </summary>
public static class BackupFileIntegrity
{
    /// <summary>
    /// A folder source is kept under its own folder name, a file source under the name of the
    /// folder holding it; characters not allowed in a file name become '_'. A root path ("/",
    /// "C:\") gives its drive letter or "".
    /// </summary>
    public static string SourceStorageName(BackupSourceConfig source)
    {
        var path = (source.Path ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/');
        var isFtp = string.Equals(source.SourceType, "Ftp", StringComparison.OrdinalIgnoreCase);
        var isDirectory = isFtp ? source.IsDirectory : !File.Exists(source.Path) && (source.IsDirectory || Directory.Exists(source.Path));
        if (!isDirectory)
        {
            var slash = path.LastIndexOf('/');
            path = slash >= 0 ? path[..slash] : string.Empty;
        }

        var name = path[(path.LastIndexOf('/') + 1)..];
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { ':', '/', '\\', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('_', ' ');
    }

    /// <summary>
    /// Same size and last-write time; with a hash method the SHA-256 of both files must also
    /// agree (Hash alone compares content only). A missing file never matches.
    /// </summary>
    public static bool FilesMatch(string sourcePath, string baselinePath, ChangeDetectionMethod method)
    {
        var source = new FileInfo(sourcePath);
        var baseline = new FileInfo(baselinePath);
        if (!source.Exists || !baseline.Exists || source.Length != baseline.Length)
            return false;

        if (method != ChangeDetectionMethod.Hash && source.LastWriteTimeUtc != baseline.LastWriteTimeUtc)
            return false;

        if (method == ChangeDetectionMethod.SizeAndTimestamp)
            return true;

        return HashFile(sourcePath).AsSpan().SequenceEqual(HashFile(baselinePath));
    }

    private static byte[] HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return SHA256.HashData(stream);
    }
}
