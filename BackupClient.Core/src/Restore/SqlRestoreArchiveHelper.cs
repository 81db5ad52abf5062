/*
 * Prepares SQL Server .bak inputs for restore and removes the staging folders afterwards. Input
 * extensions are classified first. A .bak outside the scratch root is copied into a new GUID-named
 * session folder under that root. A ZIP is reduced to its largest non-empty .bak entry, extracted
 * into a directory the caller chooses and checked to stay inside it. Session folders are found
 * from the shape of the path (the first folder under the scratch root, or the folder after the
 * fallback marker segment), so one session can be deleted after a restore, and a sweep removes
 * expired sessions under both the scratch root and the fixed fallback location.
 */
using System.IO.Compression;
using System.Text.Json;
using Shared.Contracts.Models;

namespace BackupClient.Core.Restore;

/// <summary>
/// SQL .bak ZIP extraction and per-restore-operation staging session cleanup.
/// </summary>
public static class SqlRestoreArchiveHelper
{
    /// <summary>Path segment under the fallback staging root; also used by cleanup parsing.</summary>
    public const string SqlRestoreBackupDirFallbackMarker = "BackupPlatformSqlRestore";

    /// <summary>Uzantılar: .bak, .sql, .zip.</summary>
    public static bool IsSupportedSqlRestoreInputExtension(string extension)
    {
        // Null becomes empty and the value is trimmed, so " .BAK " matches while null or "bak"
        // without the dot does not; .zip is accepted here but not by
        // IsDatabaseRestoreCommandExtension, because a ZIP has to be extracted before SQL can use
        // it.
        var e = (extension ?? string.Empty).Trim();
        return e.Equals(".bak", StringComparison.OrdinalIgnoreCase) ||
               e.Equals(".sql", StringComparison.OrdinalIgnoreCase) ||
               e.Equals(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SQL ile çalıştırılabilir uzantılar (ZIP açılmış içerik dahil).</summary>
    public static bool IsDatabaseRestoreCommandExtension(string extension)
    {
        var e = (extension ?? string.Empty).Trim();
        return e.Equals(".bak", StringComparison.OrdinalIgnoreCase) ||
               e.Equals(".sql", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>All SQL restore work (downloads, extracted .bak, staging copies) lives here.</summary>
    public static string GetScratchRoot() => AbClientPaths.SqlRestoreScratchRoot();

    /// <summary>
    /// Directory.CreateDirectory does nothing when the root already exists, so repeated calls are
    /// harmless; the two log lines are still written on every call.
    /// </summary>
    public static void EnsureScratchDirectoryExists(Action<string>? log)
    {
        var root = GetScratchRoot();
        Directory.CreateDirectory(root);
        log?.Invoke($"SQL restore scratch root ready: {root}");
        log?.Invoke("SQL restore: SQL Server service account needs read (and list) permission on the scratch folder above.");
    }

    public static bool IsPathUnderScratch(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath)) return false;
        // Both paths are normalized and stripped of trailing separators, so the prefix test adds
        // exactly one separator: "<root>Other" does not match, while the root itself matches
        // through the equality test, case-insensitively.
        var scratch = Path.GetFullPath(GetScratchRoot()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var p = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return p.StartsWith(scratch + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || p.StartsWith(scratch + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || string.Equals(p, scratch, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ensures .bak used by RESTORE is under scratch (copy if needed).
    /// Returns path SQL should use (scratch copy or original).
    /// </summary>
    public static async Task<string> EnsureBakFileOnSqlScratchAsync(string sourcePath, Action<string>? log, CancellationToken ct = default)
    {
        // Only .bak is staged; a .sql path comes back unchanged and nothing is copied.
        if (!Path.GetExtension(sourcePath).Equals(".bak", StringComparison.OrdinalIgnoreCase))
            return sourcePath;

        EnsureScratchDirectoryExists(log);

        // A file already under scratch is used in place; cleanup later resolves its session as the
        // first folder below the root, or finds none if the file sits directly in the root.
        if (IsPathUnderScratch(sourcePath))
        {
            log?.Invoke($"SQL .bak already on scratch path (no copy): {sourcePath}");
            return sourcePath;
        }

        // A separate 32-hex-digit GUID folder for each copy keeps same-named files from colliding
        // and gives TryDeleteSqlRestoreStagingFolder exactly one folder to remove later.
        var session = Path.Combine(GetScratchRoot(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(session);
        var name = Path.GetFileName(sourcePath);
        if (string.IsNullOrWhiteSpace(name)) name = "restore.bak";
        var dest = Path.Combine(session, name);
        log?.Invoke($"SQL .bak staging copy (SQL Server readable path): {sourcePath} → {dest}");
        // The source is opened with FileShare.Read so other readers are not blocked; if ct cancels
        // the copy, the partial file and its session folder stay until the age-based sweep removes
        // them.
        await using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        return dest;
    }

    /// <summary>
    /// Ensures extracted path stays inside <paramref name="extractRoot" /> (no path traversal via ZIP entries).
    /// </summary>
    public static bool IsSafeExtractDestination(string extractRoot, string destinationFileFullPath)
    {
        if (string.IsNullOrWhiteSpace(extractRoot) || string.IsNullOrWhiteSpace(destinationFileFullPath))
            return false;
        try
        {
            // Only the root is trimmed before the separator is appended; any exception from
            // GetFullPath, such as one for invalid characters, yields false instead of
            // propagating.
            var rootFull = Path.GetFullPath(extractRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var destFull = Path.GetFullPath(destinationFileFullPath);
            return destFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   destFull.StartsWith(rootFull + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(destFull, rootFull, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Entries whose Name is empty fall back to the last segment of FullName after backslashes are
    /// turned into slashes and trailing slashes are cut, e.g. "dir/sub/" gives "sub".
    /// </summary>
    private static string ZipEntryLeafName(ZipArchiveEntry e)
    {
        if (!string.IsNullOrEmpty(e.Name))
            return e.Name;
        var normalized = e.FullName.Replace('\\', '/').TrimEnd('/');
        return Path.GetFileName(normalized);
    }

    /// <summary>
    /// If "db.bak" exists, the candidates "db_1.bak", "db_2.bak" … "db_9999.bak" are tried in turn,
    /// and after that a GUID suffix is used, so an existing file is not replaced.
    /// </summary>
    private static string EnsureUniqueFilePath(string destPath)
    {
        if (!File.Exists(destPath)) return destPath;
        var dir = Path.GetDirectoryName(destPath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(destPath);
        var ext = Path.GetExtension(destPath);
        for (var i = 1; i < 10000; i++)
        {
            var candidate = Path.Combine(dir, $"{stem}_{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{stem}_{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Extracts the largest .bak entry from <paramref name="zipPath"/> into <paramref name="destDirectory"/>.
    /// </summary>
    public static string ExtractLargestBakFromZipToDirectory(string zipPath, string destDirectory, Action<string>? log)
    {
        Directory.CreateDirectory(destDirectory);
        using var archive = ZipFile.OpenRead(zipPath);
        log?.Invoke($"ZIP extract started: {zipPath} → {destDirectory}");
        // Zero-length entries and anything under a "__MACOSX/" folder are skipped, and the .bak
        // test is made on the leaf name, case-insensitively.
        var bakEntries = archive.Entries
            .Where(e => e.Length > 0
                        && e.FullName.IndexOf("__MACOSX/", StringComparison.OrdinalIgnoreCase) < 0
                        && ZipEntryLeafName(e).EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (bakEntries.Count == 0)
            throw new InvalidOperationException("ZIP arşivinde .bak dosyası bulunamadı.");
        log?.Invoke($"{bakEntries.Count} .bak candidate(s) in ZIP; selecting largest uncompressed size.");
        // The pick is by uncompressed Length, and MaxBy keeps the first of equal sizes; the result
        // cannot be null because the list was shown to be non-empty.
        var bak = bakEntries.MaxBy(e => e.Length)!;
        var leaf = ZipEntryLeafName(bak);
        if (string.IsNullOrWhiteSpace(leaf))
            leaf = "backup.bak";
        // Only the leaf name is kept, so folders inside the ZIP are flattened; the containment
        // check that follows still rejects a leaf that would resolve outside destDirectory.
        var destPath = EnsureUniqueFilePath(Path.Combine(destDirectory, leaf));
        if (!IsSafeExtractDestination(destDirectory, destPath))
            throw new InvalidOperationException("ZIP çıkarma hedefi güvenlik doğrulamasından geçmedi (path traversal).");

        bak.ExtractToFile(destPath, overwrite: true);
        // The size reported is read back from the extracted file on disk.
        log?.Invoke($"ZIP extract finished; selected .bak: {bak.FullName} → {destPath} (bytes on disk: {new FileInfo(destPath).Length}).");
        return destPath;
    }

    /// <summary>
    /// Returns scratch session folder created by reservation-based restore staging (<c>{guid}</c> under scratch root).
    /// </summary>
    public static bool TryGetSqlRestoreStagingSessionFolder(
        string? bakFullPath,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? sessionFolder)
    {
        sessionFolder = null;
        if (string.IsNullOrWhiteSpace(bakFullPath)) return false;

        string bakFull;
        try
        {
            bakFull = Path.GetFullPath(bakFullPath);
        }
        catch
        {
            return false;
        }

        // Layout under the scratch root: the session is the first segment after the root, e.g.
        // "<scratch>\abc\x.bak" gives "<scratch>\abc".
        var scratch = Path.GetFullPath(GetScratchRoot()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (bakFull.StartsWith(scratch + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || bakFull.StartsWith(scratch + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // scratch.Length + 1 skips the separator the prefix test proved is there; a file
            // directly in the root has no further separator and returns false, so the scratch root
            // itself is never returned.
            var rest = bakFull.Substring(scratch.Length + 1);
            var sepIdx = rest.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            if (sepIdx > 0)
            {
                sessionFolder = Path.Combine(scratch, rest[..sepIdx]);
                return true;
            }
            return false;
        }

        // Fallback layout: the first occurrence of the marker text anywhere in the path (IndexOf
        // is not bound to whole segments) is followed by the session segment, e.g.
        // "D:\Bk\BackupPlatformSqlRestore\f00\db.bak" gives "D:\Bk\BackupPlatformSqlRestore\f00".
        const string marker = SqlRestoreBackupDirFallbackMarker;
        var idx = bakFull.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return false;

        var afterMarker = idx + marker.Length;
        var tail = bakFull[afterMarker..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var nextSep = tail.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        // A value of 0 or less means no segment follows the marker, e.g. a file sitting directly
        // in the marker folder, and then no session is reported.
        if (nextSep <= 0) return false;
        var sessionName = tail[..nextSep];
        var parent = bakFull[..afterMarker].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        sessionFolder = Path.Combine(parent, sessionName);
        return true;
    }

    /// <summary>
    /// Deletes the per-operation staging session folder when the restored .bak lives under scratch
    /// (or legacy fallback staging). No recursive deletion of the scratch parent.
    /// </summary>
    public static void TryDeleteSqlRestoreStagingFolder(string? bakFullPath, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(bakFullPath)) return;
        if (!TryGetSqlRestoreStagingSessionFolder(bakFullPath, out var stagingDir) || string.IsNullOrWhiteSpace(stagingDir))
            return;

        try
        {
            // The session folder is removed recursively together with the .bak, and any failure
            // such as a locked file is only logged, so cleanup never fails the caller.
            if (Directory.Exists(stagingDir))
            {
                Directory.Delete(stagingDir, recursive: true);
                log?.Invoke($"SQL restore staging folder deleted: {stagingDir}");
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"SQL restore staging folder delete failed ({stagingDir}): {ex.Message}");
        }
    }

    /// <summary>
    /// Removes session folders under scratch (and legacy fallback) older than <paramref name="retentionDays"/>.
    /// </summary>
    public static void CleanupRestoreStagingOlderThanDays(int retentionDays, Action<string>? log)
    {
        // A retentionDays of 0 or less counts as 1, so folders less than a day old are never
        // swept; retentionDays 7 sets the cutoff to now minus 7 days in UTC.
        var days = Math.Max(1, retentionDays);
        var cutoffUtc = DateTime.UtcNow.AddDays(-days);
        CleanupSessionChildrenOlderThan(GetScratchRoot(), cutoffUtc, log);
        // Besides scratch, only the fixed SafeRestore root is swept; sessions made under a
        // BackupDirectory-based fallback root are not visited here.
        CleanupSessionChildrenOlderThan(
            Path.Combine("C:\\BackupPlatform\\SafeRestore", SqlRestoreBackupDirFallbackMarker),
            cutoffUtc,
            log);
    }

    private static void CleanupSessionChildrenOlderThan(string parentDir, DateTime cutoffUtc, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(parentDir) || !Directory.Exists(parentDir))
            return;
        // Each immediate child counts as one session; deeper folders are judged only through their
        // top-level folder.
        foreach (var dir in Directory.EnumerateDirectories(parentDir))
        {
            try
            {
                var di = new DirectoryInfo(dir);
                // The later of write and creation time is used, so a folder is kept if either time
                // is on or after the cutoff.
                var newest = di.LastWriteTimeUtc >= di.CreationTimeUtc ? di.LastWriteTimeUtc : di.CreationTimeUtc;
                if (newest >= cutoffUtc) continue;
                // The try is per folder, so one folder that cannot be deleted is logged and the
                // sweep goes on with the rest.
                Directory.Delete(dir, recursive: true);
                log?.Invoke($"Removed expired SQL restore session folder: {dir}");
            }
            catch (Exception ex)
            {
                log?.Invoke($"Skip cleanup for '{dir}': {ex.Message}");
            }
        }
    }

}
