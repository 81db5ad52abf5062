/*
 * Pure helpers that turn restore-list data into display values: a content tag for an item, a
 * friendly backup name, an endpoint order, a key for spotting duplicate list rows, a path-category
 * test and a group name for SQL jobs. InferContentKindTag builds on PathIsInCategory and on
 * RestoreModeDecisionEngine.IsSqlBackupSetType, and the other helpers stand alone.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace BackupClient.Core.Restore;

/// <summary>
/// Restore ağacı ve hedefe göre basit sunum yardımcıları (sekme bağımsız geri yükleme UI).
/// </summary>
public static class RestoreBackupDisplayHelper
{
    private static readonly string[] SqlFileNameHints =
    {
        "sql bak", "sql mdf", "sql yedek", "sqlyedek", "mdf yedek", "sqlbackup", "sql_backup", "sql backup"
    };

    /// <summary>
    /// Checks run in a fixed order and the first match wins: SQL file extensions, then a SQL set
    /// type, then Outlook data files or "outlook" in the file name, then the Klasor and Dosya path
    /// categories. For example, a .pst file under a Klasor path is tagged outlook, and a .bak file
    /// with a file set type is tagged sql. Anything else is unknown.
    /// </summary>
    public static string InferContentKindTag(string? relativePath, string? fileName, string? extension, string? backupSetType)
    {
        var ext = (extension ?? string.Empty).Trim();
        if (ext.Equals(".bak", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".mdf", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ldf", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".trn", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".sql", StringComparison.OrdinalIgnoreCase))
        {
            return "sql";
        }

        if (RestoreModeDecisionEngine.IsSqlBackupSetType(backupSetType))
            return "sql";

        var fn = (fileName ?? string.Empty).ToLowerInvariant();
        if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase)
            && RestoreModeDecisionEngine.IsSqlBackupSetType(backupSetType))
        {
            return "sql";
        }

        if (ext.Equals(".pst", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ost", StringComparison.OrdinalIgnoreCase)
            || fn.Contains("outlook", StringComparison.OrdinalIgnoreCase))
        {
            return "outlook";
        }

        // A category matches as the first segment of the path, as any inner segment, or as the
        // whole path.
        if (PathIsInCategory(relativePath, "Klasor"))
            return "folder";
        if (PathIsInCategory(relativePath, "Dosya"))
            return "file";

        if (string.IsNullOrWhiteSpace(relativePath) && string.IsNullOrWhiteSpace(fileName))
            return "unknown";

        return "unknown";
    }

    public static string? TryGetFriendlyBackupName(string? backupSetName, string? fileName)
    {
        if (!string.IsNullOrWhiteSpace(backupSetName))
            return backupSetName.Trim();
        return TryParseFriendlyNameFromFileName(fileName);
    }

    /// <summary>
    /// Returns an empty string, not null, for blank input. Removes one trailing stamp: an
    /// underscore, eight digits, an underscore and six digits are tried first, then an underscore
    /// and eight digits alone. For example, Sales_ followed by eight digits gives Sales. Any
    /// trailing underscores, spaces or dashes left over are trimmed.
    /// </summary>
    public static string? TryParseFriendlyNameFromFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(fileName.Trim());
        if (string.IsNullOrWhiteSpace(baseName))
            return string.Empty;
        var m = Regex.Replace(baseName, @"_\d{8}_\d{6}$", string.Empty, RegexOptions.CultureInvariant);
        // A result shorter than the input means the suffix matched.
        if (m.Length < baseName.Length)
            return m.TrimEnd('_', ' ', '-');
        m = Regex.Replace(baseName, @"_\d{8}$", string.Empty, RegexOptions.CultureInvariant);
        if (m.Length < baseName.Length)
            return m.TrimEnd('_', ' ', '-');
        return baseName;
    }

    // Uç nokta önceliği: önce https, sonra http, diğerleri en sonda.
    public static int ServiceEndpointRank(string baseUrl)
    {
        // Lower ranks sort first: 0 for https, 1 for http, 5 for any other text and 99 for blank.
        if (string.IsNullOrWhiteSpace(baseUrl))
            return 99;
        var b = baseUrl.Trim();
        if (b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return 0;
        if (b.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return 1;
        return 5;
    }

    /// <summary>
    /// Blank entries are dropped, and the rest are trimmed and deduplicated ignoring case before
    /// sorting by rank and then alphabetically within a rank. The same set of inputs therefore
    /// always yields the same order.
    /// </summary>
    public static IReadOnlyList<string> OrderEndpointsPreferred(IEnumerable<string> endpoints) =>
        endpoints
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ServiceEndpointRank)
            .ThenBy(u => u, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static string BuildRestoreListDuplicateKey(
        string? backupFileName,
        DateTime backupDateTime,
        long? rawFileSizeBytes,
        string? backupType,
        string? remoteJobId,
        Guid? backupSetId,
        string? remoteFileId)
    {
        // A service file id, when present, alone identifies the row, so two rows with the same id
        // collapse whatever their other fields hold.
        if (!string.IsNullOrWhiteSpace(remoteFileId))
            return "svcfile:" + remoteFileId.Trim().ToLowerInvariant();

        var file = Path.GetFileName((backupFileName ?? string.Empty).Trim()).ToLowerInvariant();
        // Saniyeler atılarak dakika kovası — sunucu/istemci arasındaki küçük saniye sapması aynı yedeği ayırmasın
        var dtMin = new DateTime(
            backupDateTime.Year, backupDateTime.Month, backupDateTime.Day,
            backupDateTime.Hour, backupDateTime.Minute, 0, DateTimeKind.Local);
        // A missing size, type, job id or set id becomes an empty field, so the key keeps the same
        // number of '|'-separated parts. An empty Guid counts as missing.
        var size = rawFileSizeBytes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        var t = (backupType ?? string.Empty).Trim().ToLowerInvariant();
        var jobId = (remoteJobId ?? string.Empty).Trim().ToLowerInvariant();
        var setPart = backupSetId is { } g && g != Guid.Empty ? g.ToString("n") : string.Empty;
        // Two rows whose times differ only in seconds within the same minute give the same key.
        // Rows on either side of a minute boundary still differ.
        return $"{file}|{dtMin:yyyyMMddHHmm}|{size}|{t}|{jobId}|{setPart}";
    }

    /// <summary>
    /// Separators are normalized and outer slashes trimmed before matching, which ignores case. For
    /// example, Backups/Klasor/x.txt and Klasor/x.txt match Klasor, but KlasorEski/x.txt does not.
    /// </summary>
    public static bool PathIsInCategory(string? path, string? category)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(category))
            return false;
        var n = path.Replace('\\', '/').Trim('/');
        var c = category.Replace('\\', '/').Trim('/');
        if (n.StartsWith(c + "/", StringComparison.OrdinalIgnoreCase))
            return true;
        if (n.Contains("/" + c + "/", StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(n, c, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The name a SQL backup job's files are grouped and shown under: its display name, else its
    /// job name.
    /// </summary>
    public static string GetGroupingDisplayName(Shared.Contracts.Models.SqlBackupConfig config) =>
        (!string.IsNullOrWhiteSpace(config.Name) ? config.Name : config.JobName ?? string.Empty).Trim();
}
