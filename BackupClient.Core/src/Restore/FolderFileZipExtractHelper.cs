/*
 * Extracts every entry of a ZIP archive under one root folder and reports the outcome as a
 * RestoreExtractResult instead of throwing, except when cancelled. ExtractZipAllAsync walks the
 * archive entries in order, and each entry either keeps the archive's folder layout or is
 * flattened to its bare file name, with AllocateFlattenName adding numeric suffixes to repeated
 * names. Each target must pass IsSafeRelativePath on the relative text and IsUnderRoot on the
 * resolved full path before anything is written. Rejected entries are collected by name and do not
 * stop the run. After the loop, VerifyDiskOutput compares the counts with what the disk now holds.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace BackupClient.Core.Restore;

/// <summary>
/// Outcome of one extraction run. FailedEntries holds the normalized archive names of skipped
/// entries, and the counts cover only entries that were actually written.
/// </summary>
public sealed class RestoreExtractResult
{
    public bool Success { get; init; }

    /// <summary>
    /// Full path of the extraction root, set on every return path, failures included.
    /// </summary>
    public string ExtractRoot { get; init; } = string.Empty;

    public int ExtractedFileCount { get; init; }

    public int ExtractedDirectoryCount { get; init; }

    /// <summary>
    /// Sum of the on-disk lengths of the written files, read back after each copy, not the sizes
    /// the archive declares.
    /// </summary>
    public long ExtractedBytes { get; init; }

    public IReadOnlyList<string> FailedEntries { get; init; } = Array.Empty<string>();

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Set to true only on the success path; every failure result leaves it false.
    /// </summary>
    public bool DiskVerificationPassed { get; init; }
}

public static class FolderFileZipExtractHelper
{
    /// <summary>
    /// Returns a failed result when the ZIP is missing or on any exception other than cancellation;
    /// an OperationCanceledException is logged and rethrown. An existing file is replaced only when
    /// overwriteExisting is true; otherwise its entry is recorded as failed. Progress reports the
    /// running file count and byte total after each written file.
    /// </summary>
    public static async Task<RestoreExtractResult> ExtractZipAllAsync(
        string zipPath,
        string extractRootDirectory,
        bool overwriteExisting,
        bool preserveZipFolderStructure,
        Action<string>? log,
        IProgress<(int extractedFiles, long extractedBytes)>? progress,
        CancellationToken cancellationToken)
    {
        log?.Invoke("extracting all entries started");

        var failed = new List<string>();
        var rootFull = Path.GetFullPath(extractRootDirectory);
        // The root is created before the ZIP is checked, so it exists even when the method returns
        // because the ZIP is missing.
        Directory.CreateDirectory(rootFull);

        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
        {
            log?.Invoke("validation failed: zip missing");
            return Fail(rootFull, failed, "ZIP dosyası bulunamadı.");
        }

        var fileCount = 0;
        var dirCount = 0;
        long bytes = 0;
        // Counts written files only, to pace the Task.Yield calls below.
        var yieldCounter = 0;

        try
        {
            using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            // With leaveOpen false, disposing the archive also closes the file stream.
            using var archive = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);

            // Düzleştirilmiş modda aynı dosya adı tekrar gelirse _2, _3 … son eki verilir.
            var usedFlattenNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in archive.Entries)
            {
                // Checked once per entry; within an entry, the token also stops the copy through
                // CopyToAsync.
                cancellationToken.ThrowIfCancellationRequested();

                // Backslashes become forward slashes so that Windows-style names are split and
                // checked the same way as others, e.g. "a\b\c.txt" becomes "a/b/c.txt".
                var raw = (entry.FullName ?? string.Empty).Replace('\\', '/').Trim();
                if (string.IsNullOrEmpty(raw))
                    continue;

                // An entry counts as a folder whenever its normalized name ends with '/'.
                var isDirectoryEntry = raw.EndsWith('/') || (string.IsNullOrEmpty(entry.Name) && raw.EndsWith('/'));
                if (isDirectoryEntry)
                {
                    var rel = raw.TrimEnd('/');
                    if (string.IsNullOrEmpty(rel))
                        continue;

                    // In flattened mode, folder entries create nothing and are not counted,
                    // because files land directly in the root.
                    if (preserveZipFolderStructure)
                    {
                        if (!IsSafeRelativePath(rel))
                        {
                            failed.Add(raw);
                            continue;
                        }

                        var dir = Path.GetFullPath(Path.Combine(rootFull, rel.Replace('/', Path.DirectorySeparatorChar)));
                        if (!IsUnderRoot(rootFull, dir))
                        {
                            failed.Add(raw);
                            continue;
                        }

                        Directory.CreateDirectory(dir);
                        dirCount++;
                    }

                    continue;
                }

                string relativePath;
                if (preserveZipFolderStructure)
                {
                    relativePath = raw;
                }
                else
                {
                    // Flattening keeps only the last path segment. When entry.Name yields nothing,
                    // the segment is taken from the normalized full name instead.
                    var flatName = Path.GetFileName(entry.Name);
                    if (string.IsNullOrEmpty(flatName))
                        flatName = Path.GetFileName(raw);
                    if (string.IsNullOrEmpty(flatName))
                    {
                        failed.Add(raw);
                        continue;
                    }

                    // The name is reserved before the path checks below, so it stays counted even
                    // if this entry is then rejected.
                    relativePath = AllocateFlattenName(flatName, usedFlattenNames);
                }

                // Two checks run in turn: the text check rejects colons, a leading slash and '..'
                // segments, and the resolved-path check confirms that the combined full path still
                // lies under the root.
                if (!IsSafeRelativePath(relativePath))
                {
                    failed.Add(raw);
                    continue;
                }

                var destPath = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (!IsUnderRoot(rootFull, destPath))
                {
                    failed.Add(raw);
                    continue;
                }

                // In preserved mode, parent folders are created on demand even when the archive
                // has no separate folder entry for them; these are not added to dirCount.
                var parent = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(parent))
                    Directory.CreateDirectory(parent);

                // Without overwrite, an existing file makes the entry fail. FileMode.CreateNew
                // below also throws if the file appears in between, and that ends the whole run
                // through the general catch.
                if (File.Exists(destPath) && !overwriteExisting)
                {
                    failed.Add(raw);
                    continue;
                }

                await using (var src = entry.Open())
                {
                    await using var dst = new FileStream(
                        destPath,
                        overwriteExisting ? FileMode.Create : FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        64 * 1024,
                        FileOptions.Asynchronous);
                    await src.CopyToAsync(dst, cancellationToken).ConfigureAwait(false);
                }

                // For an entry that declares a nonzero length, an empty file on disk after the
                // copy counts as a failed write. The entry is recorded and the empty file removed,
                // and errors from the delete are ignored.
                if (entry.Length > 0)
                {
                    var fi = new FileInfo(destPath);
                    if (fi.Exists && fi.Length <= 0)
                    {
                        failed.Add(raw);
                        try { File.Delete(destPath); } catch { /* ignore */ }
                        continue;
                    }
                }

                fileCount++;
                // Bytes come from the written file's length, so the total reflects what reached
                // the disk.
                bytes += new FileInfo(destPath).Length;
                yieldCounter++;
                // Control is yielded once every eight written files, e.g. after files 8, 16 and
                // 24.
                if (yieldCounter % 8 == 0)
                    await Task.Yield();

                progress?.Report((fileCount, bytes));
            }

            log?.Invoke($"extracted files={fileCount} directories={dirCount} bytes={bytes} failedEntryCount={failed.Count}");

            // Verification counts everything under the root, including files that were already
            // there. It therefore confirms that at least as many files exist as were written, not
            // that these exact files exist.
            if (!VerifyDiskOutput(rootFull, fileCount, dirCount, log))
            {
                log?.Invoke("validation failed: disk output mismatch or nothing on disk");
                return new RestoreExtractResult
                {
                    Success = false,
                    ExtractedFileCount = fileCount,
                    ExtractedDirectoryCount = dirCount,
                    ExtractedBytes = bytes,
                    FailedEntries = failed,
                    ErrorMessage = "ZIP çıktısı doğrulanamadı veya hedefte beklenen içerik bulunamadı.",
                    DiskVerificationPassed = false,
                    ExtractRoot = rootFull
                };
            }

            if (fileCount == 0 && dirCount == 0)
            {
                log?.Invoke("validation failed: no files extracted");
                return new RestoreExtractResult
                {
                    Success = false,
                    ExtractedFileCount = 0,
                    ExtractedDirectoryCount = 0,
                    ExtractedBytes = 0,
                    FailedEntries = failed,
                    ErrorMessage = "ZIP içinden çıkarılan dosya veya klasör yok.",
                    DiskVerificationPassed = false,
                    ExtractRoot = rootFull
                };
            }

            if (failed.Count > 0 && fileCount == 0 && dirCount == 0)
            {
                log?.Invoke("validation failed: only failed entries");
                return new RestoreExtractResult
                {
                    Success = false,
                    ErrorMessage = "ZIP girişleri çıkarılamadı.",
                    ExtractedFileCount = 0,
                    ExtractedDirectoryCount = 0,
                    ExtractedBytes = 0,
                    FailedEntries = failed,
                    DiskVerificationPassed = false,
                    ExtractRoot = rootFull
                };
            }

            log?.Invoke("completed");
            // Success is returned even when some entries failed, as long as verification passed,
            // which needs at least one written file or folder. Callers must read FailedEntries to
            // see partial results.
            return new RestoreExtractResult
            {
                Success = true,
                ExtractedFileCount = fileCount,
                ExtractedDirectoryCount = dirCount,
                ExtractedBytes = bytes,
                FailedEntries = failed,
                DiskVerificationPassed = true,
                ExtractRoot = rootFull
            };
        }
        catch (OperationCanceledException)
        {
            log?.Invoke("cancelled");
            // Cancellation arrives as an exception rather than a result. Files already written
            // stay on disk.
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke("error: " + ex.Message);
            // Any other exception, including an I/O error on a single entry, ends the run. This
            // result carries the failed-entry list but not the counts gathered so far.
            return Fail(rootFull, failed, ex.Message);
        }
    }

    /// <summary>
    /// Builds a failure result with zero counts and only the root, the failed list and the message
    /// set.
    /// </summary>
    private static RestoreExtractResult Fail(string root, List<string> failed, string message) =>
        new()
        {
            Success = false,
            ExtractRoot = root,
            FailedEntries = failed,
            ErrorMessage = message,
            DiskVerificationPassed = false
        };

    /// <summary>
    /// The first use of a name, compared ignoring case, returns it unchanged. Each repeat bumps the
    /// stored count and inserts it before the extension. For example, report.txt, Report.txt and
    /// report.txt yield report.txt, Report_2.txt and report_3.txt.
    /// </summary>
    private static string AllocateFlattenName(string flatName, Dictionary<string, int> used)
    {
        if (!used.TryGetValue(flatName, out _))
        {
            used[flatName] = 1;
            return flatName;
        }

        used[flatName]++;
        var index = used[flatName];
        var nameWithoutExt = Path.GetFileNameWithoutExtension(flatName);
        var ext = Path.GetExtension(flatName);
        return $"{nameWithoutExt}_{index}{ext}";
    }

    /// <summary>
    /// Works on '/'-separated text only, which is why callers normalize separators first. A colon
    /// anywhere, a leading slash or any '..' segment causes rejection, while empty segments from
    /// doubled slashes are ignored.
    /// </summary>
    private static bool IsSafeRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        if (relativePath.Contains(':') || relativePath.StartsWith('/'))
            return false;

        foreach (var part in relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..")
                return false;
        }

        return true;
    }

    /// <summary>
    /// Compares ignoring case after trimming trailing separators. It requires a separator right
    /// after the root, so C:\dataX is not treated as inside C:\data, while the root itself counts
    /// as inside.
    /// </summary>
    private static bool IsUnderRoot(string rootFull, string candidateFull)
    {
        var r = rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var c = candidateFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(c, r, StringComparison.OrdinalIgnoreCase))
            return true;
        return c.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Enumerates the whole tree under the root on each call. Returns false when nothing was
    /// written. When files were written, the disk must hold at least that many files; when only
    /// folders were written, at least one folder must exist; in the end something must be on disk.
    /// </summary>
    private static bool VerifyDiskOutput(string rootFull, int expectedFiles, int expectedDirs, Action<string>? log)
    {
        if (!Directory.Exists(rootFull))
            return false;

        var diskFiles = Directory.GetFiles(rootFull, "*", SearchOption.AllDirectories).Length;
        var diskDirs = Directory.GetDirectories(rootFull, "*", SearchOption.AllDirectories).Length;

        if (expectedFiles == 0 && expectedDirs == 0)
            return false;

        if (expectedFiles > 0 && diskFiles < expectedFiles)
        {
            log?.Invoke("validation failed: file count on disk lower than extracted count");
            return false;
        }

        if (expectedFiles == 0 && expectedDirs > 0 && diskDirs == 0)
        {
            log?.Invoke("validation failed: expected directories on disk");
            return false;
        }

        return diskFiles > 0 || diskDirs > 0;
    }
}
