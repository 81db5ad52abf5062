/*
 * Stages local source files into a backup session folder and, after an FTP upload, moves the
 * original source files into a "sent" subfolder of their source root. CopyDirectory walks a source
 * tree, applies the name and extension filters, and can reuse an unchanged copy from a previous
 * backup instead of the source. It records each staging path against its original in an optional
 * map. After upload, TryMoveOriginalSourceToSentSubfolderAfterFtpAsync finds the original either
 * from that map or from the Files/<set name>/... layout, and then hands it to
 * MoveOriginalFileIntoSentSubfolderAsync. That method shares a per-source-root context cache, a
 * created-directory cache and a move counter across calls. The Task-returning methods do all their
 * work synchronously and return an already completed task.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Contracts.Models;
using Shared.Contracts.Enums;
using BackupClient.UI.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    /// <summary>
    /// Sent alt klasör adı: yalnızca güvenli bir klasör adı ("..", path traversal ve Windows geçersiz karakterleri engellenir).
    /// </summary>
    private static string NormalizeSentSubfolderSegment(string? name)
    {
        // A null or blank name becomes "sent"; anything else is trimmed first, so "  archive "
        // becomes "archive".
        var s = string.IsNullOrWhiteSpace(name) ? "sent" : name.Trim();
        // The invalid file-name characters include the platform's directory separator, so "a/b"
        // becomes "a_b" and the result stays a single path segment.
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        // Dots are valid file-name characters, so "." and ".." survive the replacement and are
        // mapped back to "sent" here, as is a name that ends up blank.
        return string.IsNullOrWhiteSpace(s) || s == "." || s == ".." ? "sent" : s;
    }

    /// <summary>
    /// A null source gives false. This match is case-sensitive, unlike the "Ftp" test in
    /// EstimateFileBackupSourceFileCount.
    /// </summary>
    private static bool SourceSupportsPostFtpSentMove(Shared.Contracts.Models.BackupSourceConfig? s) =>
        s?.SourceType is "LocalDisk" or "NetworkLocation";

    private static void RegisterStagingOriginalPath(Dictionary<string, string>? map, string stagingPath, string originalPath)
    {
        // With no map, staging still works and the post-FTP step later falls back to rebuilding
        // the original path from the staging layout.
        if (map == null) return;
        try
        {
            // Both sides are stored as full paths because
            // TryMoveOriginalSourceToSentSubfolderAfterFtpAsync looks the key up with
            // Path.GetFullPath of the uploaded file. A repeated staging path overwrites the
            // earlier entry.
            map[Path.GetFullPath(stagingPath)] = Path.GetFullPath(originalPath);
        }
        catch { /* yol okunamaz */ }
    }

    /// <summary>
    /// Gives the expected number of staged files for progress reporting, using the same filters as
    /// CopyDirectory so that the count and the onFileStaged calls line up. FTP sources are not
    /// counted. A path that is neither a directory nor a file adds nothing.
    /// </summary>
    private static int EstimateFileBackupSourceFileCount(
        IReadOnlyList<BackupSourceConfig> sources,
        List<string> excludePatterns,
        List<string> includeOnlyExtensions,
        string? skipChildDirectoryNameEqualTo = null)
    {
        var n = 0;
        foreach (var src in sources)
        {
            // If counting a source throws part way through its tree, the addition never happens,
            // so that whole source contributes zero rather than a partial count.
            try
            {
                if (string.Equals(src.SourceType, "Ftp", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (Directory.Exists(src.Path))
                    n += CountFilesInDirectoryTree(src.Path, excludePatterns, includeOnlyExtensions, skipChildDirectoryNameEqualTo);
                else if (File.Exists(src.Path))
                {
                    var file = Path.GetFileName(src.Path);
                    var ext = Path.GetExtension(src.Path);
                    // A single-file source is counted only if it passes the same extension filter
                    // that the copy would apply.
                    if (PassesFileBackupExtensionFilters(file, ext, excludePatterns, includeOnlyExtensions))
                        n++;
                }
            }
            catch
            {
                /* tam saymak zorunda değiliz; ilerleme yüzdesini etkiler */
            }
        }

        return n;
    }

    /// <summary>
    /// <paramref name="skipChildDirectoryNameEqualTo"/> verilirse yalnızca alt dizin adı bu değere eşit olanlar atlanır (ör. "sent").
    /// </summary>
    private static int CountFilesInDirectoryTree(
        string rootDir,
        List<string> excludePatterns,
        List<string> includeOnlyExtensions,
        string? skipChildDirectoryNameEqualTo)
    {
        var n = 0;
        // Only files directly in this folder are counted here; deeper levels are reached through
        // the recursion below.
        foreach (var file in Directory.EnumerateFiles(rootDir))
        {
            var fileName = Path.GetFileName(file);
            var ext = Path.GetExtension(file);
            if (PassesFileBackupExtensionFilters(fileName, ext, excludePatterns, includeOnlyExtensions))
                n++;
        }

        foreach (var subDir in Directory.EnumerateDirectories(rootDir))
        {
            var dirName = Path.GetFileName(subDir);
            // Exclusion is a case-insensitive substring test on the folder name, so the pattern
            // "tmp" also skips "MyTmpData". CopyDirectory applies the same rule.
            if (excludePatterns.Any(pattern => dirName.Contains(pattern, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The skip name is compared exactly at every depth, not just under the root, so any
            // folder named "sent" anywhere in the tree is left out.
            if (!string.IsNullOrWhiteSpace(skipChildDirectoryNameEqualTo) &&
                dirName.Equals(skipChildDirectoryNameEqualTo, StringComparison.OrdinalIgnoreCase))
                continue;
            // Exceptions from deeper levels are not caught here; they reach
            // EstimateFileBackupSourceFileCount, which drops the whole source.
            n += CountFilesInDirectoryTree(subDir, excludePatterns, includeOnlyExtensions, skipChildDirectoryNameEqualTo);
        }

        return n;
    }

    private static int CountStagedSessionFiles(string filesBackupRoot)
    {
        try
        {
            if (!Directory.Exists(filesBackupRoot)) return 0;
            // Counts every file under the staging root at any depth, without filters. A missing
            // root or any enumeration error gives 0.
            return Directory.EnumerateFiles(filesBackupRoot, "*", SearchOption.AllDirectories).Count();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// FTP sonrası: staging → orijinal eşlemesi bilinen dosyayı, <c>Files</c> altındaki ilk klasör adına göre bulunan yedek setinin sent alt klasörüne taşır.
    /// </summary>
    private Task TryMoveKnownOriginalToSentSubfolderAfterFtpAsync(
        string uploadedStagingNorm,
        string filesRoot,
        string originalFullPath,
        Action<string>? logAction)
    {
        try
        {
            // Trailing separators are trimmed so that the prefix test below adds exactly one
            // separator. For example, "C:\S\Files\" becomes "C:\S\Files".
            var root = filesRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Only files strictly inside the Files root qualify. "C:\S\Files\Daily\a.txt" passes,
            // while "C:\S\FilesOld\a.txt" does not.
            if (!uploadedStagingNorm.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !uploadedStagingNorm.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return Task.CompletedTask;
            // For the example above, the parts are ["Daily", "a.txt"], and the first part names
            // the backup set.
            var rel = Path.GetRelativePath(root, uploadedStagingNorm)
                .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            if (rel.Count < 1) return Task.CompletedTask;
            var setName = rel[0];
            // Set names are compared case-insensitively. If two sets share a name, the first one
            // in the configuration wins.
            var backupSet = _config.BackupSets.FirstOrDefault(b =>
                string.Equals(b.Name, setName, StringComparison.OrdinalIgnoreCase));
            // Moving to the sent folder is opt-in per set; without the flag, the original stays
            // where it is.
            if (backupSet == null || !backupSet.MoveSuccessfulSourcesToSentSubfolderAfterFtp) return Task.CompletedTask;
            return MoveOriginalFileIntoSentSubfolderAsync(backupSet, originalFullPath, logAction);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so a problem moving one file never fails the upload that
            // triggered it.
            _logger?.Warning(ex, "FTP sonrası kaynak taşıma (eşleme) atlandı");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Sent root: orijinal dosyayı içeren yerel / ağ kaynak kökü; içinde her zaman <see cref="BackupSetConfig.SentSubfolderName"/> ile adlandırılmış bir alt klasör (tek dosyada da).
    /// </summary>
    private PostFtpSentMoveContext? ResolvePostFtpSentMoveContext(BackupSetConfig backupSet, string originalFullPath)
    {
        var sentName = NormalizeSentSubfolderSegment(backupSet.SentSubfolderName);
        // The structured Sources list is preferred. Otherwise the plain SourcePaths are converted:
        // a "\\" prefix makes a NetworkLocation, anything else is LocalDisk, and IsDirectory
        // reflects whether the folder exists at this moment.
        var sources = (backupSet.Sources is { Count: > 0 })
            ? backupSet.Sources
            : (backupSet.SourcePaths ?? new List<string>())
                .Select(p => new BackupSourceConfig
                {
                    SourceType = p.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase) ? "NetworkLocation" : "LocalDisk",
                    Path = p,
                    IsDirectory = Directory.Exists(p)
                })
                .ToList();

        string? sourceRoot = null;
        var originalFull = Path.GetFullPath(originalFullPath);
        // Sources are tried in configuration order, and the first one containing the file decides
        // the root.
        foreach (var s in sources.Where(SourceSupportsPostFtpSentMove))
        {
            try
            {
                if (s.IsDirectory)
                {
                    var dirRoot = Path.GetFullPath(s.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    // The separator is part of the prefix, so "D:\Data2\x.txt" does not match the
                    // source "D:\Data". An exact match with the root itself is also accepted.
                    if (originalFull.StartsWith(dirRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        originalFull.StartsWith(dirRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(originalFull, dirRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        sourceRoot = dirRoot;
                        break;
                    }
                }
                else if (File.Exists(s.Path) &&
                         string.Equals(Path.GetFullPath(s.Path), originalFull, StringComparison.OrdinalIgnoreCase))
                {
                    // For a single-file source, the root is the folder holding that file. The loop
                    // stops even if no folder can be taken, which leaves the root null.
                    var dir = Path.GetDirectoryName(Path.GetFullPath(s.Path));
                    if (!string.IsNullOrWhiteSpace(dir))
                        sourceRoot = Path.GetFullPath(dir);
                    break;
                }
            }
            catch { /* geçersiz giriş / yol */ }
        }

        // No matching source means there is nowhere to place a sent folder, and the caller stops.
        if (string.IsNullOrWhiteSpace(sourceRoot)) return null;
        // Contexts are cached by source root, so every later file under the same root reuses the
        // first context and its sent name. The cache field must be initialised before this runs.
        if (_postFtpSentMoveBySourceRoot!.TryGetValue(sourceRoot, out var existing))
            return existing;
        // For example, "D:\Data" with the name "sent" gives "D:\Data\sent".
        var sentRoot = Path.GetFullPath(Path.Combine(sourceRoot, sentName));
        var created = new PostFtpSentMoveContext { SourceRoot = sourceRoot, SentRoot = sentRoot, SentName = sentName };
        _postFtpSentMoveBySourceRoot[sourceRoot] = created;
        return created;
    }

    private Task MoveOriginalFileIntoSentSubfolderAsync(
        BackupSetConfig backupSet,
        string originalFullPath,
        Action<string>? logAction)
    {
        try
        {
            // The original may already have been moved or deleted, for instance by an earlier
            // upload of the same staged file.
            if (!File.Exists(originalFullPath)) return Task.CompletedTask;
            var ctx = ResolvePostFtpSentMoveContext(backupSet, originalFullPath);
            if (ctx == null) return Task.CompletedTask;
            var originalFull = Path.GetFullPath(originalFullPath);
            var relative = Path.GetRelativePath(ctx.SourceRoot, originalFull);
            // A relative path containing ".." points outside the source root, so the file is left
            // alone.
            if (string.IsNullOrWhiteSpace(relative) || relative.Contains("..", StringComparison.Ordinal))
                return Task.CompletedTask;
            // A file that already sits inside a folder with the sent name is not moved again,
            // which keeps sent\x.txt from turning into sent\sent\x.txt.
            if (relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(
                    p => p.Equals(ctx.SentName, StringComparison.OrdinalIgnoreCase)))
                return Task.CompletedTask;
            // The layout under the source root is mirrored, so "D:\Data\sub\a.txt" goes to
            // "D:\Data\sent\sub\a.txt".
            var dest = Path.GetFullPath(Path.Combine(ctx.SentRoot, relative));
            // This repeats the containment check on the resolved destination before anything is
            // created or moved.
            if (!DestFullIsUnderSentRoot(ctx.SentRoot, dest)) return Task.CompletedTask;
            // The created-directory set avoids calling CreateDirectory again for folders already
            // made during this run; it must be initialised beforehand.
            if (!_postFtpSentCreatedDirs!.Contains(ctx.SentRoot))
            {
                Directory.CreateDirectory(ctx.SentRoot);
                _postFtpSentCreatedDirs.Add(ctx.SentRoot);
            }

            // Skip leaves an existing sent file and the original in place; DateCheck deletes an
            // original that is not newer; any other case falls through to a move with overwrite.
            var conflictMode = backupSet.SentSubfolderConflictMode;
            var destDir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrWhiteSpace(destDir) && !_postFtpSentCreatedDirs.Contains(destDir))
            {
                Directory.CreateDirectory(destDir);
                _postFtpSentCreatedDirs.Add(destDir);
            }

            if (File.Exists(dest))
            {
                // DateCheck example: if the sent copy was written at 10:00 and the original at
                // 09:59, the original is deleted. If the original was written at 10:01, the break
                // leads to the overwriting move below.
                switch (conflictMode)
                {
                    case SentSubfolderConflictMode.Skip:
                        logAction?.Invoke("    ⚠ Sent taşıma atlandı (hedef zaten var): " + dest);
                        return Task.CompletedTask;
                    case SentSubfolderConflictMode.DateCheck:
                        var sentTime = File.GetLastWriteTimeUtc(dest);
                        var origTime = File.GetLastWriteTimeUtc(originalFull);
                        if (sentTime >= origTime)
                        {
                            File.Delete(originalFull);
                            if (_backupRunFtpSentMoveCounter != null)
                                Interlocked.Increment(ref _backupRunFtpSentMoveCounter[0]);
                            return Task.CompletedTask;
                        }
                        break;
                }
            }

            // Each file that reaches this line increments the counter exactly once.
            File.Move(originalFull, dest, overwrite: true);
            if (_backupRunFtpSentMoveCounter != null)
                Interlocked.Increment(ref _backupRunFtpSentMoveCounter[0]);
        }
        catch (IOException ioEx)
        {
            // IOException is caught before the general handler, so locked or in-use files are
            // reported in the user-facing log. Other errors go only to the logger.
            logAction?.Invoke("    ⚠ Kaynak taşınamadı (dosya kullanımda olabilir): " + ioEx.Message);
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "FTP sonrası sent taşıma");
        }

        return Task.CompletedTask;
    }

    private static bool DestFullIsUnderSentRoot(string sentRoot, string destFull)
    {
        // Because the separator is part of the prefix, "D:\Data\sent2\a.txt" does not count as
        // lying under "D:\Data\sent".
        if (destFull.StartsWith(sentRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            destFull.StartsWith(sentRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(destFull, sentRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Staging eşlemesi varsa onu kullanır; yoksa <c>Files</c>-göreli şablonla FTP sonrası kaynak dosyayı bulup sent alt dizinine taşır.
    /// </summary>
    private Task TryMoveOriginalSourceToSentSubfolderAfterFtpAsync(
        string uploadedStagingFile,
        string sessionTargetDirectory,
        Dictionary<string, string>? stagingToOriginalMap,
        Action<string>? logAction)
    {
        try
        {
            // Staged files live under <session target>\Files\<set name>\..., and the fallback path
            // below relies on that layout.
            var root = Path.GetFullPath(Path.Combine(sessionTargetDirectory, "Files"));
            string uploaded;
            try
            {
                uploaded = Path.GetFullPath(uploadedStagingFile);
            }
            catch
            {
                // An uploaded path that cannot be resolved is ignored.
                return Task.CompletedTask;
            }

            // The map entry is used only while the mapped original still exists. Otherwise the
            // code falls through to rebuilding the original path from the staging layout.
            if (stagingToOriginalMap != null && stagingToOriginalMap.TryGetValue(uploaded, out var mapped) && File.Exists(mapped))
                return TryMoveKnownOriginalToSentSubfolderAfterFtpAsync(uploaded, root, mapped, logAction);

            var rootNorm = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!uploaded.StartsWith(rootNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !uploaded.StartsWith(rootNorm + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uploaded, rootNorm, StringComparison.OrdinalIgnoreCase))
                return Task.CompletedTask;

            var relative = Path.GetRelativePath(rootNorm, uploaded);
            // "." would be the Files root itself and a leading ".." lies outside it; neither names
            // a staged file.
            if (string.IsNullOrWhiteSpace(relative) || relative == "." || relative.StartsWith("..", StringComparison.Ordinal))
                return Task.CompletedTask;

            var relParts = relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // At least a set name and one more part are needed, for example ["Daily",
            // "report.xlsx"].
            if (relParts.Count < 2) return Task.CompletedTask;
            var setName = relParts[0];
            var backupSet = _config.BackupSets.FirstOrDefault(b =>
                string.Equals(b.Name, setName, StringComparison.OrdinalIgnoreCase));
            if (backupSet == null || !backupSet.MoveSuccessfulSourcesToSentSubfolderAfterFtp)
                return Task.CompletedTask;

            var sentName = NormalizeSentSubfolderSegment(backupSet.SentSubfolderName);
            var afterSet = relParts.Skip(1).ToList();
            // A staged file that came from inside a sent folder is not traced back to an original.
            if (afterSet.Any(p => p.Equals(sentName, StringComparison.OrdinalIgnoreCase)))
                return Task.CompletedTask;

            // This uses the same legacy SourcePaths conversion as ResolvePostFtpSentMoveContext.
            var sources = (backupSet.Sources is { Count: > 0 })
                ? backupSet.Sources
                : (backupSet.SourcePaths ?? new List<string>())
                    .Select(p => new BackupSourceConfig
                    {
                        SourceType = p.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase) ? "NetworkLocation" : "LocalDisk",
                        Path = p,
                        IsDirectory = Directory.Exists(p)
                    })
                    .ToList();

            string? originalFullPath = null;
            Shared.Contracts.Models.BackupSourceConfig? matched = null;

            // A single part after the set name means the file was staged from a single-file
            // source. "Files\Daily\report.xlsx" matches the source "C:\x\report.xlsx" by file
            // name, and the first match wins.
            if (afterSet.Count == 1)
            {
                var targetName = afterSet[0];
                foreach (var s in sources)
                {
                    if (!SourceSupportsPostFtpSentMove(s) || s.IsDirectory) continue;
                    var p = s.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (!string.Equals(Path.GetFileName(p), targetName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    originalFullPath = s.Path;
                    matched = s;
                    break;
                }
            }
            else if (afterSet.Count > 1)
            {
                // With several parts, the first is the source folder's own name and the rest is
                // the path inside it. "Files\Daily\Docs\sub\a.txt" with the source "D:\Docs" gives
                // "D:\Docs\sub\a.txt".
                var rootFolder = afterSet[0];
                var rest = afterSet.Skip(1).ToArray();
                var relOriginal = rest.Length == 0 ? string.Empty : Path.Combine(rest);
                foreach (var s in sources)
                {
                    if (!SourceSupportsPostFtpSentMove(s) || !s.IsDirectory) continue;
                    var baseName = new DirectoryInfo(s.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Name;
                    if (!string.Equals(baseName, rootFolder, StringComparison.OrdinalIgnoreCase)) continue;
                    originalFullPath = string.IsNullOrEmpty(relOriginal)
                        ? s.Path
                        : Path.Combine(s.Path, relOriginal);
                    matched = s;
                    break;
                }
            }

            // Nothing is moved unless the rebuilt path names an existing file.
            if (originalFullPath == null || matched == null || !File.Exists(originalFullPath))
                return Task.CompletedTask;

            return MoveOriginalFileIntoSentSubfolderAsync(
                backupSet,
                originalFullPath,
                logAction);
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "FTP sonrası kaynak taşıma atlandı");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Kaynak ve önceki yedek aynı sayılır mı — seçilen değişiklik algılama yöntemine göre.
    /// </summary>
    private static bool FilesMatchForIncrementalBackup(
        string sourcePath,
        string baselinePath,
        ChangeDetectionMethod method)
        => BackupClient.Core.Services.BackupFileIntegrity.FilesMatch(sourcePath, baselinePath, method);

    private static bool TryCopyFromBaselineIfUnchanged(
        string sourcePath,
        string baselinePath,
        string destPath,
        ChangeDetectionMethod changeDetection,
        Action<string>? logAction)
    {
        // It returns false without touching destPath when there is no baseline, either file is
        // missing, or the files differ.
        if (string.IsNullOrWhiteSpace(baselinePath)) return false;
        if (!File.Exists(baselinePath) || !File.Exists(sourcePath)) return false;
        if (!FilesMatchForIncrementalBackup(sourcePath, baselinePath, changeDetection))
            return false;

        var parent = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);
        // The previous backup's copy is written, not the source, because the two were judged to
        // match.
        File.Copy(baselinePath, destPath, overwrite: true);
        logAction?.Invoke("    Önceki yedekten alındı (değişmemiş): " + Path.GetFileName(destPath));
        return true;
    }

    /// <summary>
    /// Yalnızca zaman+boyut yönteminde: FTP listesindeki kaydın boyutu ve değiştirilme zamanı (±3 sn) yerel dosyayla eşleşiyorsa true.
    /// </summary>
    private static bool FtpListingMatchesLocalFile(
        FluentFTP.FtpListItem entry,
        string localPath,
        ChangeDetectionMethod changeDetection)
    {
        // Only the size-and-timestamp method is answered from an FTP listing; every other method
        // gives false here.
        if (changeDetection != ChangeDetectionMethod.SizeAndTimestamp)
            return false;
        if (!File.Exists(localPath))
            return false;

        var local = new FileInfo(localPath);
        // A negative remote size skips the size check, and the result then rests on the timestamp
        // alone.
        if (entry.Size >= 0 && entry.Size != local.Length)
            return false;

        try
        {
            var localU = local.LastWriteTimeUtc;
            var m = entry.Modified;
            // ToUniversalTime treats both Local and Unspecified kinds as local time.
            var remoteU = m.Kind == DateTimeKind.Utc ? m : m.ToUniversalTime();
            // There is a three-second tolerance: a remote time 2 s off the local one matches,
            // while 4 s off does not.
            if (Math.Abs((remoteU - localU).TotalSeconds) > 3.0)
                return false;
        }
        catch
        {
            // A timestamp that cannot be compared counts as a mismatch.
            return false;
        }

        return true;
    }

    /// <summary>
    /// This overload copies without incremental reuse, extension filters, a skip name, a staging
    /// map or progress callbacks.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, List<string> excludePatterns, Action<string> logAction)
        => CopyDirectory(sourceDir, destDir, excludePatterns, logAction, false, null, ChangeDetectionMethod.SizeAndTimestamp, null);

    private static void CopyDirectory(
        string sourceDir,
        string destDir,
        List<string> excludePatterns,
        Action<string> logAction,
        bool incrementalEnabled,
        string? incrementalBaselineDir,
        ChangeDetectionMethod changeDetection,
        List<string>? includeOnlyExtensions = null,
        string? skipChildDirectoryNameEqualTo = null,
        Dictionary<string, string>? stagingToOriginalMap = null,
        Action? onFileStaged = null)
    {
        // Erken Directory.CreateDirectory; atlanan / hatalı kopyalar özetlenir
        try
        {
            // The destination is created even when nothing will be copied into it. A failure is
            // logged and rethrown, because none of the later steps could succeed.
            Directory.CreateDirectory(destDir);
        }
        catch (Exception ex)
        {
            logAction?.Invoke("    ✗ Klasör oluşturulamadı: " + destDir + " - " + ex.Message);
            throw;
        }

        var copiedFiles = 0;
        var skippedFiles = 0;
        var reusedFromBaseline = 0;
        var fileErrors = new List<Exception>();

        // Copy files in current directory
        var files = Directory.GetFiles(sourceDir);
        foreach (var file in files)
        {
            try
            {
                var fileName = Path.GetFileName(file);
                var ext = Path.GetExtension(file);
                // Filtered-out files are counted as skipped and are never registered in the
                // staging map.
                if (!PassesFileBackupExtensionFilters(fileName, ext, excludePatterns, includeOnlyExtensions))
                {
                    skippedFiles++;
                    continue;
                }

                var destFile = Path.Combine(destDir, fileName);
                bool copied = false;
                // rel is just the file name, since the file lies directly in sourceDir, so the
                // baseline file sits at the same name in the baseline folder.
                if (incrementalEnabled && !string.IsNullOrWhiteSpace(incrementalBaselineDir))
                {
                    var rel = Path.GetRelativePath(sourceDir, file);
                    var baselineF = Path.Combine(incrementalBaselineDir, rel);
                    if (File.Exists(baselineF) && FilesMatchForIncrementalBackup(file, baselineF, changeDetection))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                        // When the baseline matches, its copy is reused in place of reading the
                        // source.
                        File.Copy(baselineF, destFile, true);
                        copied = true;
                        reusedFromBaseline++;
                    }
                }

                if (!copied)
                {
                    File.Copy(file, destFile, true);
                    copiedFiles++;
                }

                // The map entry always points at the source file, even when the bytes came from
                // the baseline, so the post-FTP move still finds the original.
                RegisterStagingOriginalPath(stagingToOriginalMap, destFile, file);
                // The callback fires once per staged file, which pairs with the file count from
                // EstimateFileBackupSourceFileCount.
                onFileStaged?.Invoke();
            }
            catch (Exception ex)
            {
                logAction?.Invoke("    ✗ Dosya kopyalanamadı: " + Path.GetFileName(file) + " - " + ex.Message);
                // A failed file does not stop the loop; its error is kept so it can be thrown
                // together with the others at the end.
                fileErrors.Add(ex);
                skippedFiles++;
            }
        }

        // These totals cover only this folder's own files; each subfolder logs its own totals from
        // its recursive call.
        if (copiedFiles > 0)
            logAction?.Invoke($"    {copiedFiles} dosya kaynaktan kopyalandı");
        if (reusedFromBaseline > 0)
            logAction?.Invoke($"    {reusedFromBaseline} dosya önceki yedekten alındı (artımlı)");
        if (skippedFiles > 0)
            logAction?.Invoke($"    {skippedFiles} dosya atlandı (hariç / hata)");

        // Copy subdirectories
        var subDirs = Directory.GetDirectories(sourceDir);
        foreach (var subDir in subDirs)
        {
            try
            {
                var dirName = Path.GetFileName(subDir);

                // Check if directory should be excluded
                if (excludePatterns.Any(pattern => dirName.Contains(pattern, StringComparison.OrdinalIgnoreCase)))
                {
                    skippedFiles++;
                    continue;
                }

                // Folders with the skip name are left out at every depth, matching the counting
                // code.
                if (!string.IsNullOrWhiteSpace(skipChildDirectoryNameEqualTo) &&
                    dirName.Equals(skipChildDirectoryNameEqualTo, StringComparison.OrdinalIgnoreCase))
                {
                    skippedFiles++;
                    continue;
                }

                var destSubDir = Path.Combine(destDir, dirName);
                // A baseline subfolder is passed down only if it exists. Otherwise that subtree is
                // copied from the source even when incremental mode is on.
                string? baselineSub = incrementalBaselineDir == null
                    ? null
                    : Path.Combine(incrementalBaselineDir, dirName);
                if (baselineSub != null && !Directory.Exists(baselineSub)) baselineSub = null;
                // A subfolder that fails throws an AggregateException, which is caught below and
                // added to this level's list, so errors nest by depth.
                CopyDirectory(
                    subDir,
                    destSubDir,
                    excludePatterns,
                    logAction,
                    incrementalEnabled,
                    baselineSub,
                    changeDetection,
                    includeOnlyExtensions,
                    skipChildDirectoryNameEqualTo,
                    stagingToOriginalMap,
                    onFileStaged);
            }
            catch (Exception ex)
            {
                logAction?.Invoke("    ✗ Alt klasör kopyalanamadı: " + Path.GetFileName(subDir) + " - " + ex.Message);
                fileErrors.Add(ex);
            }
        }

        // All files and subfolders are attempted before throwing, so everything that could be
        // copied is already in place when the exception leaves.
        if (fileErrors.Count > 0)
            throw new AggregateException("Kaynak tam kopyalanamadı: " + sourceDir, fileErrors);
    }

    private static string FormatBytesHuman(long bytes)
    {
        // Negative sizes are shown as a dash.
        if (bytes < 0) return "—";
        if (bytes < 1024) return $"{bytes} B";
        // Units are powers of 1024 and decimals follow the current culture: 1536 bytes gives "1.5
        // KB" and 1048576 bytes gives "1.00 MB".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F2} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    private static string GetSqlBackupMethodLabel(SqlBackupConfig cfg)
    {
        // The flags are checked in a fixed order (script export, MDF, UNC share, agent, direct),
        // so when several are set, the first one decides the label.
        if (cfg.UseSqlScriptExport)
            return LocalizedMessageBox.L("SQL script dışa aktarma (.sql)");
        if (cfg.UseMdfBackup)
        {
            if (!cfg.MdfFileBackupIncludeLogFiles)
                return LocalizedMessageBox.L("MDF dosya yedeği (.ldf hariç; OFFLINE veya SQL servisi durdurulur; .mdf/.ndf kopyalanır)");
            return LocalizedMessageBox.L("MDF/LDF dosya yedeği (OFFLINE veya SQL servisi durdurulur; veri+günlük dosyaları kopyalanır)");
        }
        if (cfg.BackupToUncShare)
            return LocalizedMessageBox.L("BACKUP DATABASE → UNC paylaşım (.bak)");
        if (cfg.UseSqlClientAgent)
            return string.Format(LocalizedMessageBox.L("Uzaktan SQL Client Agent (port {0})"), cfg.SqlClientAgentPort);
        return LocalizedMessageBox.L("Doğrudan SQL bağlantısı — BACKUP DATABASE (.bak)");
    }
}
