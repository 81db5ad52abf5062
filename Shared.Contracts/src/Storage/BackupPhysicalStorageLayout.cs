/*
 * Builds on-disk backup paths and checks that they stay under a storage root.
 * BuildFinalStoragePath is the main entry: it normalizes the root, sanitizes the dealer and user
 * into folder names, and picks a run folder (a new timestamp+GUID name, or a sanitized stable
 * mirror name). It then adds a content subfolder chosen by backup type and a client relative path.
 * That relative path is first reshaped by NormalizeClientRelativePath for the layout, then cleaned
 * segment by segment by SanitizeRelativePathForDiskCombine, and the result goes through
 * EnsurePathInsideRoot. The only shared state is two read-only compiled regexes, which both the
 * layout classifier and the mirror-name check use.
 */
using Shared.Contracts.DTOs;
using System.Text.RegularExpressions;
using System.Text;

namespace Shared.Contracts.Storage;

/// <summary>
/// Every generated path has the form root\JalriDex\[dealer\]user\run\[sql|dosya\]relative, and it
/// must resolve inside the root.
/// </summary>
public static class BackupPhysicalStorageLayout
{
    /// <summary>
    /// WasLengthTruncated is set whenever the maxLen cut happened, even if the fallback later
    /// replaced the cut value.
    /// </summary>
    public readonly record struct SanitizedPathSegmentResult(string Value, bool WasLengthTruncated);

    /// <summary>
    /// SanitizedDealer reports "JalriDex" when no dealer was given, although the path then has no
    /// dealer level. ContentSubfolder is null for zip backups and whenever a stable run folder name
    /// is used.
    /// </summary>
    public readonly record struct FinalStoragePathBuildResult(
        string NormalizedStorageRoot,
        string SanitizedDealer,
        string SanitizedUser,
        bool DealerTruncated,
        bool UserTruncated,
        string RunFolderName,
        string? ContentSubfolder,
        string FullPath,
        string? SanitizedRelativeSuffix,
        BackupStorageLayoutKind LayoutKind);

    public const int SegmentMaxDealer = 50;
    public const int SegmentMaxUser = 50;
    public const int MaxRelativePathSegmentLength = 100;
    /// <summary>
    /// Returned when a relative path is empty or every segment sanitizes away.
    /// </summary>
    public const string DefaultSanitizedRelativeFallback = "yedek.bin";

    /// <summary>
    /// The default limit is the dealer limit, so callers sanitizing other segments must pass their
    /// own maxLen.
    /// </summary>
    public static string SanitizePathSegment(string? raw, string fallback, int maxLen = SegmentMaxDealer)
        => SanitizePathSegmentDetailed(raw, fallback, maxLen).Value;

    /// <summary>
    /// Example: "  Ali...Veli//x " is trimmed, then each '/' becomes '_' to give "Ali...Veli__x".
    /// The dot run becomes "Ali_.Veli__x" and the underscore run collapses, giving "Ali_.Veli_x".
    /// The fallback itself is returned unsanitized, so an empty fallback can yield an empty result.
    /// </summary>
    public static SanitizedPathSegmentResult SanitizePathSegmentDetailed(string? raw, string fallback, int maxLen)
    {
        var input = string.IsNullOrWhiteSpace(raw) ? fallback : raw!.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(Math.Min(input.Length, maxLen + 8));
        foreach (var c in input)
        {
            // Control characters and the platform's invalid file-name characters become '_', so
            // the set of replaced characters depends on the operating system.
            if (c < 32 || invalid.Contains(c))
                sb.Append('_');
            else
                sb.Append(c);
        }

        // Leading and trailing spaces, dots and underscores are stripped, so a name like "..."
        // becomes empty here and falls back below.
        var s = sb.ToString().Trim(' ', '.', '_');
        while (s.Contains("..", StringComparison.Ordinal))
            s = s.Replace("..", "_", StringComparison.Ordinal);
        // The loop is needed because one Replace pass is not enough: "___" becomes "__" after the
        // first pass and "_" after the second.
        while (s.Contains("__", StringComparison.Ordinal))
            s = s.Replace("__", "_", StringComparison.Ordinal);

        if (string.IsNullOrWhiteSpace(s))
            s = fallback;

        var truncated = false;
        if (s.Length > maxLen)
        {
            // The cut can leave a trailing dot, space or underscore, which is trimmed, so the
            // result may end up shorter than maxLen.
            s = s[..maxLen].TrimEnd(' ', '.', '_');
            truncated = true;
        }

        if (string.IsNullOrWhiteSpace(s))
            s = fallback;

        var final = string.IsNullOrWhiteSpace(s) ? fallback : s;
        return new SanitizedPathSegmentResult(final, truncated);
    }

    /// <summary>
    /// Incremental and any other non-SQL, non-zip type land in "dosya"; zip content goes straight
    /// into the run folder.
    /// </summary>
    public static string? GetContentSubfolderName(BackupTypeDto backupType)
        => backupType switch
        {
            BackupTypeDto.SqlDatabase => "sql",
            BackupTypeDto.ZipArchive => null,
            _ => "dosya"
        };

    /// <summary>
    /// Only a log label; unlike GetContentSubfolderName, it distinguishes incremental backups.
    /// </summary>
    public static string DescribeBackupTypeForLog(BackupTypeDto backupType)
        => backupType switch
        {
            BackupTypeDto.ZipArchive => "zip",
            BackupTypeDto.SqlDatabase => "sql",
            BackupTypeDto.Incremental => "dosya(incremental)",
            _ => "dosya"
        };

    /// <summary>
    /// Mirrors GetContentSubfolderName: sql, zip (no subfolder) and dosya for everything else.
    /// </summary>
    public static BackupStorageLayoutKind LayoutKindFromBackupType(BackupTypeDto backupType)
        => backupType switch
        {
            BackupTypeDto.SqlDatabase => BackupStorageLayoutKind.HierarchicalV2Sql,
            BackupTypeDto.ZipArchive => BackupStorageLayoutKind.HierarchicalV2Zip,
            _ => BackupStorageLayoutKind.HierarchicalV2Dosya
        };

    /// <summary>
    /// Roots may be separated by '|' or ';'. Each root is resolved to a full path, and duplicates
    /// are compared case-insensitively with the first spelling kept. So "D:\a;d:\a" yields one
    /// entry.
    /// </summary>
    public static List<string> ParseStorageRoots(string? storagePathCsv)
    {
        if (string.IsNullOrWhiteSpace(storagePathCsv))
            return new List<string>();

        return storagePathCsv
            .Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(NormalizeStorageRoot)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string NormalizeStorageRoot(string path)
    {
        var p = path.Trim();
        if (string.IsNullOrWhiteSpace(p))
            return string.Empty;
        try
        {
            // A relative root is resolved against the process's current directory.
            return Path.GetFullPath(p);
        }
        catch
        {
            // An unresolvable root is returned as typed; EnsurePathInsideRoot resolves it again
            // and throws there.
            return p;
        }
    }

    public static string? GetFirstStorageRootFromCsv(string? storagePathCsv)
    {
        var roots = ParseStorageRoots(storagePathCsv);
        // Returns null when the list is empty or every entry normalizes to nothing.
        return roots.Count > 0 ? roots[0] : null;
    }

    /// <summary>
    /// İstemcinin ürettiği göreli yolu (ör. <c>Files/Klasor/x.dat</c>, <c>SQL/bank.bak</c>)
    /// sunucuda <see cref="BuildFinalStoragePath"/> ile eşleşecek hiyerarşik göreli yola çevirir (<c>Dosya</c> / <c>Klasor</c> / <c>SQL</c>).
    /// </summary>
    public static string MapClientUploadTreeRelativePath(string? originalRelativePath)
    {
        // Empty input still yields a usable placeholder under Dosya.
        if (string.IsNullOrWhiteSpace(originalRelativePath))
            return Path.Combine("Dosya", "empty");

        var normalized = originalRelativePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);
        var segments = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return Path.Combine("Dosya", "empty");

        if (segments[0].Equals("SQL", StringComparison.OrdinalIgnoreCase))
        {
            var rest = segments.Skip(1).ToArray();
            return rest.Length == 0
                ? Path.Combine("SQL", "unknown.bak")
                : Path.Combine(["SQL", .. rest]);
        }

        // The first two segments are skipped. So "Files/Klasor/x.dat" leaves ["x.dat"] and maps to
        // Dosya\x.dat, while "Files/A/B/x.dat" leaves ["B","x.dat"] and maps to Klasor\B\x.dat.
        if (segments[0].Equals("Files", StringComparison.OrdinalIgnoreCase))
        {
            var rest = segments.Skip(2).ToArray();
            var section = rest.Length <= 1 ? "Dosya" : "Klasor";
            return rest.Length == 0
                ? Path.Combine(section, "unknown.dat")
                : Path.Combine([section, .. rest]);
        }

        // Any other shape keeps only its file name, so "a/b/c.txt" becomes Dosya\c.txt.
        return Path.Combine("Dosya", Path.GetFileName(normalized));
    }

    /// <summary>
    /// Ayna kök adı zaman damgası biçimindeyse adın başına "Mirror_" eklenir.
    /// </summary>
    public static string SanitizeFolderMirrorRunFolderName(string mirrorNameFromBackupSet)
    {
        var raw = (mirrorNameFromBackupSet ?? string.Empty).Trim();
        // The fallback is used when the name is blank or sanitizes to nothing.
        var s = SanitizePathSegment(raw, "MirrorSync", MaxRelativePathSegmentLength);
        if (IsTimestampFolderSegment(s))
            s = SanitizePathSegment("Mirror_" + raw, "MirrorSync", MaxRelativePathSegmentLength);
        return s;
    }

    /// <summary>
    /// The 17 digits plus an underscore and a 32-hex GUID match TimestampFolder, so
    /// IsTimestampFolderSegment and ClassifyFromJobStoragePath recognize generated run folders.
    /// </summary>
    public static string BuildRunFolderName(DateTime date, string userRootForCollisionCheck)
    {
        // istemci adlarıyla aynı milisaniye tutarlılığı: `ddMMyyyyHHmmssfff_GUID` (ör. 15052026212454123_xxxx...)
        return date.ToString("ddMMyyyyHHmmssfff") + "_" + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Example: root "D:\depo", no dealer, user "Ali", SqlDatabase and relative path
    /// "SQL/bank.bak". The sql layout strips "SQL/", so the result is
    /// D:\depo\JalriDex\Ali\&lt;run&gt;\sql\bank.bak.
    /// </summary>
    public static FinalStoragePathBuildResult BuildFinalStoragePath(
        string storageRoot,
        string? dealerSegment,
        string? userSegment,
        DateTime now,
        BackupTypeDto backupType,
        string? relativePath = null,
        string? stableRunFolderName = null)
    {
        var root = NormalizeStorageRoot(storageRoot);
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("Geçersiz depolama kökü.", nameof(storageRoot));

        var jalridexRoot = System.IO.Path.Combine(root, "JalriDex");
        // An empty fallback means a missing or fully invalid dealer drops the dealer level instead
        // of inventing one.
        var dealerParsed = SanitizePathSegmentDetailed(dealerSegment, string.Empty, SegmentMaxDealer);
        var userParsed = SanitizePathSegmentDetailed(userSegment, "Kullanici", SegmentMaxUser);
        var dealer = dealerParsed.Value;
        var user = userParsed.Value;
        var contentSub = GetContentSubfolderName(backupType);
        var layoutKind = LayoutKindFromBackupType(backupType);

        var dealerUserPath = string.IsNullOrWhiteSpace(dealer)
            ? System.IO.Path.Combine(jalridexRoot, user)
            : System.IO.Path.Combine(jalridexRoot, dealer, user);
        // A stable name yields the same run folder on every call with that name; otherwise each
        // call gets a fresh time+GUID name.
        var runFolder = string.IsNullOrWhiteSpace(stableRunFolderName)
            ? BuildRunFolderName(now, dealerUserPath)
            : SanitizeFolderMirrorRunFolderName(stableRunFolderName);
        var runBase = System.IO.Path.Combine(dealerUserPath, runFolder);
        // With a stable run folder, content sits directly in the run folder, without sql or dosya.
        var contentFolder = string.IsNullOrWhiteSpace(stableRunFolderName) ? contentSub : null;
        var contentParent = string.IsNullOrEmpty(contentFolder)
            ? runBase
            : System.IO.Path.Combine(runBase, contentFolder);
        var combinedPath = contentParent;

        string? sanitizedSuffix = null;
        if (!string.IsNullOrWhiteSpace(relativePath))
        {
            // Layout normalization (prefix stripping, dropping "." and "..") runs before
            // per-segment character sanitizing and length limits.
            sanitizedSuffix = SanitizeRelativePathForDiskCombine(NormalizeClientRelativePath(relativePath, layoutKind));
            combinedPath = System.IO.Path.Combine(contentParent, sanitizedSuffix);
        }

        // Throws InvalidOperationException if the combined path resolves outside the root, so
        // nothing is returned for such input.
        EnsurePathInsideRoot(root, combinedPath);
        return new FinalStoragePathBuildResult(
            NormalizedStorageRoot: root,
            SanitizedDealer: string.IsNullOrWhiteSpace(dealer) ? "JalriDex" : dealer,
            SanitizedUser: user,
            DealerTruncated: dealerParsed.WasLengthTruncated,
            UserTruncated: userParsed.WasLengthTruncated,
            RunFolderName: runFolder,
            ContentSubfolder: contentFolder,
            FullPath: combinedPath,
            SanitizedRelativeSuffix: sanitizedSuffix,
            LayoutKind: layoutKind);
    }

    /// <summary>
    /// Leading and trailing whitespace is ignored before matching, unlike the direct regex checks
    /// in ClassifyFromJobStoragePath.
    /// </summary>
    public static bool IsTimestampFolderSegment(string name)
        => !string.IsNullOrWhiteSpace(name) && TimestampFolder.IsMatch(name.Trim());

    /// <summary>
    /// Görev depolama yolunun (birden fazla kök <c>|</c> / <c>;</c> ile) ilk kökünden yerleşim türünü çıkarır.
    /// Dosya: <c>.../dosya</c>, SQL: <c>.../sql</c>, Zip: son segment zaman damgası;
    /// üst klasör 7 haneli lisans sonekiyle bitiyorsa ya da hiçbiri değilse Klasik.
    /// </summary>
    public static BackupStorageLayoutKind ClassifyFromJobStoragePath(string? storagePathCsv)
    {
        // Only the first root is examined; any further roots do not affect the result.
        var first = GetFirstStorageRootFromCsv(storagePathCsv);
        if (string.IsNullOrWhiteSpace(first))
            return BackupStorageLayoutKind.Legacy;

        // Backslashes are unified and trailing separators removed, so "D:/x/sql/" and "D:\x\sql"
        // classify the same way.
        var t = first.Replace('/', '\\').TrimEnd('\\');
        if (t.EndsWith("\\dosya", StringComparison.OrdinalIgnoreCase) ||
            t.EndsWith(Path.DirectorySeparatorChar + "dosya", StringComparison.OrdinalIgnoreCase))
        {
            return BackupStorageLayoutKind.HierarchicalV2Dosya;
        }
        if (t.EndsWith("\\sql", StringComparison.OrdinalIgnoreCase) ||
            t.EndsWith(Path.DirectorySeparatorChar + "sql", StringComparison.OrdinalIgnoreCase))
        {
            return BackupStorageLayoutKind.HierarchicalV2Sql;
        }
        var last = Path.GetFileName(t);
        if (TimestampFolder.IsMatch(last))
        {
            // Example: "E:\yedek\Kok_1234567\12345678901234" has a parent ending in seven digits,
            // so it is Legacy rather than zip.
            var subGrand = Path.GetFileName(Path.GetDirectoryName(t));
            if (!string.IsNullOrEmpty(subGrand) && LegacyLicenseSuffix.IsMatch(subGrand))
                return BackupStorageLayoutKind.Legacy;
            return BackupStorageLayoutKind.HierarchicalV2Zip;
        }
        return BackupStorageLayoutKind.Legacy;
    }

    public static string NormalizeClientRelativePath(string? fileRelativePath, BackupStorageLayoutKind layout)
    {
        // Forward slashes are used so the layout prefixes, written with '/', match whichever
        // separator the client sent.
        var normalized = (fileRelativePath ?? string.Empty).Replace('\\', '/').Trim();
        if (string.IsNullOrEmpty(normalized))
            normalized = DefaultSanitizedRelativeFallback;

        switch (layout)
        {
            case BackupStorageLayoutKind.HierarchicalV2Dosya:
                // Prefixes are removed repeatedly in any order, so "Dosya/Klasor/a/b.txt" becomes
                // "a/b.txt".
                normalized = StripLeadingPrefixesCaseInsensitive(
                    normalized,
                    "Dosya/", "Klasor/", "dosya/", "klasor/",
                    "SQL/", "sql/");
                break;
            case BackupStorageLayoutKind.HierarchicalV2Sql:
                // For SQL, a leading Klasor folder is kept; only SQL and Dosya prefixes are
                // removed.
                normalized = StripLeadingPrefixesCaseInsensitive(
                    normalized,
                    "SQL/", "sql/", "Dosya/", "dosya/");
                break;
            case BackupStorageLayoutKind.HierarchicalV2Zip:
            {
                // Zip keeps only the file name. A path ending in a separator, such as "x/y/", has
                // none and becomes "yedek.zip".
                var fileOnly = Path.GetFileName(normalized.Replace('/', Path.DirectorySeparatorChar));
                normalized = string.IsNullOrWhiteSpace(fileOnly) ? "yedek.zip" : fileOnly;
                break;
            }
            case BackupStorageLayoutKind.Legacy:
                break;
        }

        // Leading separators are removed so Path.Combine does not treat the suffix as rooted and
        // discard the run folder before it.
        normalized = normalized.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        // "." and ".." are dropped, not resolved, so "a/../b" becomes a\b.
        normalized = CollapseRelativeDotSegments(normalized);
        if (string.IsNullOrWhiteSpace(normalized))
            normalized = DefaultSanitizedRelativeFallback;
        return normalized;
    }

    /// <summary>
    /// Yoldaki boş, <c>.</c> ve <c>..</c> segmentlerini atarak kalan segmentleri
    /// <see cref="Path.Combine(string[])"/> ile birleştirir.
    /// </summary>
    private static string CollapseRelativeDotSegments(string pathWithPlatformSeparators)
    {
        var parts = pathWithPlatformSeparators.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>();
        foreach (var p in parts)
        {
            if (p == ".") continue;
            if (p.Equals("..", StringComparison.Ordinal)) continue;
            kept.Add(p);
        }
        return kept.Count == 0 ? string.Empty : Path.Combine(kept.ToArray());
    }

    /// <summary>
    /// After each strip, the scan restarts from the first prefix; the loop ends only when no prefix
    /// matches. With the SQL list, "sql/Dosya/x" becomes "x".
    /// </summary>
    private static string StripLeadingPrefixesCaseInsensitive(string unixStylePath, params string[] prefixes)
    {
        var result = unixStylePath;
        var stripped = true;
        while (stripped)
        {
            stripped = false;
            foreach (var prefix in prefixes)
            {
                if (result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    result = result[prefix.Length..];
                    stripped = true;
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// İstemci aynı diskten üretilmiş tam yol gönderebilir (ör. <c>C:\Users\...\depo\...\dosya\a.txt</c>).
    /// Bu yolu doğrudan <see cref="Path.Combine(string[])"/> ile kök altına koymayız.
    /// Köklü yolda yalnızca son dosya adı kullanılır; uzun segment adları kırpılır.
    /// </summary>
    public static string SanitizeRelativePathForDiskCombine(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return DefaultSanitizedRelativeFallback;
        var rawNormalized = path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(rawNormalized))
        {
            try
            {
                // Trailing separators are trimmed first, so a folder-like path yields its last
                // folder name instead of an empty string.
                var leaf0 = Path.GetFileName(rawNormalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                rawNormalized = leaf0 ?? string.Empty;
            }
            catch
            {
                // If extracting the leaf throws, the fixed fallback name is used instead.
                rawNormalized = DefaultSanitizedRelativeFallback;
            }
            if (string.IsNullOrWhiteSpace(rawNormalized))
                return DefaultSanitizedRelativeFallback;
        }
        var candidateSegments = rawNormalized.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        var outSegments = new List<string>();
        foreach (var seg0 in candidateSegments)
        {
            var seg = seg0.Trim();
            if (seg.Length == 0) continue;
            if (seg == ".") continue;
            if (seg.Equals("..", StringComparison.Ordinal)) continue;
            seg = SanitizeSinglePathSegmentForCombine(seg);
            // Each segment is limited to 100 characters, and trailing dots, spaces and underscores
            // left by the cut are trimmed.
            if (seg.Length > MaxRelativePathSegmentLength)
                seg = seg[..MaxRelativePathSegmentLength].TrimEnd('.', ' ', '_');
            if (seg.Length == 0) continue;
            outSegments.Add(seg);
        }
        if (outSegments.Count == 0)
            return DefaultSanitizedRelativeFallback;
        return Path.Combine(outSegments.ToArray());
    }

    /// <summary>
    /// Unlike SanitizePathSegmentDetailed, this also checks invalid path characters, does not
    /// collapse dot or underscore runs, and returns "_" instead of a caller fallback.
    /// </summary>
    private static string SanitizeSinglePathSegmentForCombine(string segment)
    {
        // Geçersiz dosya adı ve yol karakterleri '_' ile değiştirilir.
        var invalid = Path.GetInvalidFileNameChars();
        var invalidPath = Path.GetInvalidPathChars();
        var sb = new StringBuilder(segment.Length);
        foreach (var c in segment)
        {
            if (c < 32 || invalid.Contains(c) || invalidPath.Contains(c))
                sb.Append('_');
            else
                sb.Append(c);
        }
        var s = sb.ToString().Trim('.', ' ', '_');
        return string.IsNullOrEmpty(s) ? "_" : s;
    }

    /// <summary>Tam yol depolama kökü altında kalmalıdır; aksi halde hata fırlatılır.</summary>
    public static void EnsurePathInsideRoot(string storageRoot, string fullPath)
    {
        // A blank root is rejected with ArgumentException before any resolution.
        if (string.IsNullOrWhiteSpace(storageRoot))
            throw new ArgumentException("Depolama kökü boş olamaz.", nameof(storageRoot));

        string rootFull, pathFull;
        try
        {
            // Trailing separators are trimmed after resolving, except on a bare root, so that a
            // root given as "D:\depo\" still equals the resolved "D:\depo" in the exact-match test.
            rootFull = Path.GetFullPath(storageRoot);
            if (rootFull.Length > (Path.GetPathRoot(rootFull)?.Length ?? 0))
                rootFull = rootFull.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            pathFull = Path.GetFullPath(fullPath);
        }
        catch (Exception ex)
        {
            // Any resolution failure, such as an invalid path, surfaces as
            // InvalidOperationException with the original as inner exception.
            throw new InvalidOperationException("Yol tam yola çözümlenemedi.", ex);
        }

        if (!IsSubPathOrEqual(rootFull, pathFull))
            throw new InvalidOperationException($"Üretilen yol depolama kökünün dışına taşıyor. Kök: {rootFull}, Yol: {pathFull}");
    }

    private static bool IsSubPathOrEqual(string rootFull, string pathFull)
    {
        // The comparison is case-insensitive on every platform, including file systems that treat
        // case as significant.
        if (string.Equals(rootFull, pathFull, StringComparison.OrdinalIgnoreCase))
            return true;
        var sep = Path.DirectorySeparatorChar;
        // The separator is appended so "D:\depo2\x" is not accepted as lying under "D:\depo".
        if (!rootFull.EndsWith(sep))
            rootFull += sep;
        return pathFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This matches generated run folder names as well as bare 14- or 17-digit names, each with an
    /// optional underscore-and-hex suffix.
    /// </summary>
    private static readonly Regex TimestampFolder =
        new(@"^\d{14}(\d{3})?(_[0-9a-fA-F]+)?$", RegexOptions.Compiled);

    /// <summary>Eski zip köklerinde <c>..._1234567</c> gibi biten 7 haneli lisans/sürüm soneki.</summary>
    private static readonly Regex LegacyLicenseSuffix = new(@"_\d{7}$", RegexOptions.Compiled);
}

/// <summary>
/// Depolama kökü yolu ve yük dengeleme ağırlığı.
/// </summary>
public sealed class BackupStorageResolvedRoot
{
    public required string Path { get; init; }

    /// <summary>
    /// Defaults to 1 when the initializer does not set it.
    /// </summary>
    public int Weight { get; init; } = 1;
}
