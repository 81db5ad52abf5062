/*
 * Scans a block of log text against a fixed table of regex rules and returns one detected-issue
 * record for each rule that matched. Analyze runs every rule over the whole sample and groups
 * match positions by rule code. It then builds one DTO per rule, holding the rule's texts and its
 * match count, and sorts the list by SeverityRank. The rule table is static and read-only, so no
 * state carries over between calls.
 */
using System.Text.RegularExpressions;
using Shared.Contracts.Support;

namespace BackupClient.Core.SupportDiagnostics;

public static class SupportPackageLogAnalyzer
{
    /// <summary>
    /// One detection rule. Code keys the grouping in Analyze, Pattern decides what counts as a hit,
    /// and the three text fields are copied unchanged into each result.
    /// </summary>
    private sealed record Rule(
        string Code,
        SupportPackageIssueSeverity Severity,
        Regex Pattern,
        string UserMessage,
        string TechnicalHint,
        string SuggestedAction);

    private static readonly Rule[] Rules =
    [
        new(
            "BP-NET-10060",
            SupportPackageIssueSeverity.Warning,
            new Regex(@"\b10060\b|actively refused|connection refused|timed out|HttpRequestException|No connection could be made|Bağlanılamadı|baglanilamadi", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
            "Sunucuya bağlantı kurulamadı.",
            "Ağ katmanı veya güvenlik duvarı engeli.",
            "İnternet bağlantısını, firewall ve sunucu portlarını kontrol edin."),
        new(
            "BP-SQL-18456",
            SupportPackageIssueSeverity.Error,
            new Regex(@"\b18456\b|Login failed for user|SQL kullanıcı|authentication failed", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
            "SQL kullanıcı adı veya şifresi hatalı.",
            "SQL Server hata 18456 veya eşdeğer login failure.",
            "SQL hesabı ve şifresini, SQL_Client_Settings veya Control Center SQL yapılandırmasını doğrulayın."),
        new(
            "BP-MIRROR-VALIDATION",
            SupportPackageIssueSeverity.Error,
            new Regex(@"mirror.*validation|doğrulama.*başarısız|validation.*failed|Mirror.*uyumsuz|checksum mismatch.*mirror", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
            "SQL Mirror doğrulaması başarısız. Hedef veritabanı kaynakla aynı görünmüyor.",
            "Mirror doğrulama veya eşleşme hatası logda geçti.",
            "Mirror hedefini ve son doğrulama raporunu kontrol edin."),
        new(
            "BP-UPD-LOCALHOST",
            SupportPackageIssueSeverity.Warning,
            new Regex(@"https?://localhost|https?://127\.0\.0\.1.*(update|feed|api|AutoUpdate|BaseUrl)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
            "Güncelleme sistemi localhost adresine yönlenmiş. Production yapılandırması hatalı olabilir.",
            "Güncelleme veya API tabanı localhost olarak çözümlenmiş.",
            "SQL_Client_Update.json veya lisans profilindeki güncelleme URL'lerini production adresleriyle güncelleyin."),
        new(
            "BP-LIC-LIMIT",
            SupportPackageIssueSeverity.Warning,
            new Regex(@"client limit|ClientLimit|kota|concurrency|eşzamanlı|license.*limit|işlem limiti", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
            "Lisans client işlem limiti dolu.",
            "Lisans veya eşzamanlı iş kotası ile ilgili kayıt.",
            "Lisans paketinizdeki istemci kotası ve eşzamanlı yedek sayısını gözden geçirin."),
        new(
            "BP-ICON-MISSING",
            SupportPackageIssueSeverity.Info,
            new Regex(@"icon.*(not found|missing|bulunamadı|yüklenemedi)|\.ico.*(missing|not found)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
            "Uygulama icon dosyası bulunamadı veya yüklenemedi.",
            "Shell / branding icon yolu hatası.",
            "Bayi markasındaki icon URL veya yerel yolunu kontrol edin."),
        new(
            "BP-BRANDING-STALE",
            SupportPackageIssueSeverity.Info,
            new Regex(@"branding.*cache|marka.*önbellek|stale branding|branding json.*(old|eski)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
            "Eski bayi branding cache'i kullanılmış olabilir.",
            "Branding önbelleği veya senkron uyarısı.",
            "Yardım sayfasından dil/marka sunucudan güncelle veya önbelleği temizleyin."),
    ];

    public static IReadOnlyList<DetectedIssueDto> Analyze(string combinedLogSample, DateTime utcNow)
    {
        // Null, empty or whitespace-only input gives an empty list rather than null.
        if (string.IsNullOrWhiteSpace(combinedLogSample))
            return Array.Empty<DetectedIssueDto>();

        var hits = new Dictionary<string, (Rule Rule, List<int> Idx)>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in Rules)
        {
            // Matches do not overlap, and every alternative of a rule counts toward it: 10060 once
            // plus timed out three times gives BP-NET-10060 four hits. One line can also match
            // several different rules.
            foreach (Match m in r.Pattern.Matches(combinedLogSample))
            {
                if (!m.Success) continue;
                if (!hits.TryGetValue(r.Code, out var bucket))
                {
                    bucket = (r, new List<int>());
                    hits[r.Code] = bucket;
                }
                bucket.Idx.Add(m.Index);
            }
        }

        var list = new List<DetectedIssueDto>();
        foreach (var kv in hits)
        {
            var (r, idx) = kv.Value;
            if (idx.Count == 0) continue;
            // Both timestamps take the caller-supplied utcNow, not times read from the log.
            list.Add(new DetectedIssueDto
            {
                Code = r.Code,
                Severity = r.Severity,
                UserMessage = r.UserMessage,
                TechnicalHint = r.TechnicalHint,
                SuggestedAction = r.SuggestedAction,
                FirstSeenUtc = utcNow,
                LastSeenUtc = utcNow,
                Count = idx.Count,
            });
        }

        // Sorts descending by rank, so Error comes before Warning and Info comes last. List.Sort
        // is not stable, so issues of equal severity have no guaranteed order.
        list.Sort((a, b) => SeverityRank(b.Severity).CompareTo(SeverityRank(a.Severity)));
        return list;
    }

    /// <summary>
    /// Any severity other than Critical, Error or Warning, Info included, ranks lowest at 1.
    /// </summary>
    private static int SeverityRank(SupportPackageIssueSeverity s) => s switch
    {
        SupportPackageIssueSeverity.Critical => 4,
        SupportPackageIssueSeverity.Error => 3,
        SupportPackageIssueSeverity.Warning => 2,
        _ => 1,
    };
}
