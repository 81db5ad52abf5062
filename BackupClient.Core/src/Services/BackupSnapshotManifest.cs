/*
 * Hashes every file under a session folder, then writes them, with size and last-write time, into
 * a JSON manifest in the same folder.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BackupClient.Core.Services;

/// <summary>
/// Writes <c>backup-manifest.json</c> into a backup session folder: every file below it with its
/// relative path, size, last-write time and SHA-256, so the copy can be checked after transfer.
/// </summary>
public static class BackupSnapshotManifest
{
    public const string FileName = "backup-manifest.json";

    public static async Task WriteAsync(string sessionDirectory, CancellationToken ct = default)
    {
        var manifestPath = Path.Combine(sessionDirectory, FileName);
        var entries = new List<BackupSnapshotManifestEntry>();
        // Sorting full paths case-insensitively keeps the entry order the same from run to run.
        foreach (var file in Directory.EnumerateFiles(sessionDirectory, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            // A manifest left by an earlier run is skipped, so it never appears in the one that
            // replaces it.
            if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(manifestPath), StringComparison.OrdinalIgnoreCase))
                continue;

            var info = new FileInfo(file);
            await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            entries.Add(new BackupSnapshotManifestEntry(
                Path.GetRelativePath(sessionDirectory, file).Replace('\\', '/'),
                info.Length,
                info.LastWriteTimeUtc,
                Convert.ToHexString(hash)));
        }

        var manifest = new BackupSnapshotManifestDocument(DateTime.UtcNow, Environment.MachineName, entries);
        // Entries are gathered before this point, so a cancellation or read error while hashing
        // leaves any earlier manifest unchanged; File.Create then truncates it.
        await using var output = File.Create(manifestPath);
        await JsonSerializer.SerializeAsync(output, manifest, new JsonSerializerOptions { WriteIndented = true }, ct).ConfigureAwait(false);
    }

    private sealed record BackupSnapshotManifestDocument(DateTime CreatedAtUtc, string MachineName, List<BackupSnapshotManifestEntry> Files);

    private sealed record BackupSnapshotManifestEntry(string RelativePath, long Size, DateTime LastWriteUtc, string Sha256);
}
