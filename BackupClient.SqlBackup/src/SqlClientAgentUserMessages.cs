/*
 * Turns error text returned by the Backup Remote Agent into Turkish messages for the user. Two
 * detectors test the raw text with case-insensitive substring checks: one finds a rejected shared
 * key ("yetkisiz"), the other finds low disk space on the agent. The disk-shortage expander pulls
 * optional required and free GB figures and a path out of the text with regexes, then builds a
 * one-line summary and numbered steps. The general expander returns any other error trimmed and
 * turns only the unauthorized case into a step-by-step guide that includes the agent settings file
 * path.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Shared.Contracts;

namespace BackupClient.SqlBackup;

public static class SqlClientAgentUserMessages
{
    /// <summary>Ajan hizmet anahtarı uyumsuzluğu («yetkisiz» ajan yanıtı).</summary>
    public static bool LooksLikeUnauthorized(string? agentError) =>
        !string.IsNullOrWhiteSpace(agentError) &&
        agentError.Contains("yetkisiz", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ajan upload alanı / ağ paylaşımında yetersiz boş alan (USER_FRIENDLY_AGENT_ERROR üst satırı veya teknik IOException mesajı).</summary>
    public static bool LooksLikeAgentDiskShortage(string? agentError)
    {
        if (string.IsNullOrWhiteSpace(agentError))
        {
            return false;
        }

        var t = agentError;
        // Any one match is enough: two Turkish agent phrasings, a Turkish and two English OS
        // disk-full phrasings, or the error code itself.
        return t.Contains("Mirror Agent upload alanında yeterli disk", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Ajan makinesinde disk alanı yetersiz", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Diskte yeterli yer yok", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("not enough space on the disk", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("There is not enough space", StringComparison.OrdinalIgnoreCase) ||
            t.Contains(AgentDiskShortageErrorCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Because the detector above also matches this code as a substring, an error that carries only
    /// this code still counts as a disk shortage.
    /// </summary>
    public const string AgentDiskShortageErrorCode = "AGENT_DISK_SHORTAGE";

    /// <summary>
    /// Ajanın aldığı kısa teknik tümcesi var sa ayrı okunur özet + numaralı çözen adımlar.
    /// <paramref name="backupTargetName"/> = Control Center'daki hedef sunucu kaydı adı (route), her zaman transfer birimi DEĞİL.
    /// </summary>
    public static (string UserFriendlySummary, string ResolutionSteps) ExpandAgentDiskShortageForUser(
        string? agentError,
        string? agentHost,
        string? backupTargetName,
        string? databaseName)
    {
        // Each optional input falls back either to a generic machine label or to an empty string.
        // A missing value therefore shortens the text instead of leaving empty quotes behind.
        var ah = string.IsNullOrWhiteSpace(agentHost) ? "Backup Remote Agent makinesi" : agentHost.Trim();
        var db = string.IsNullOrWhiteSpace(databaseName) ? string.Empty : $" («{databaseName.Trim()}» veritabanı)";
        var tgt = string.IsNullOrWhiteSpace(backupTargetName)
            ? string.Empty
            : $" Hedef sunucu kaydı: «{backupTargetName.Trim()}».";

        var (reqGb, availGb, ppath) = TryParseDiskShortageDetails(agentError);
        // Figures appear only when both numbers parsed. Invariant "F2" formatting turns 12.5 into
        // "12.50" whatever the current culture is.
        var metrik = reqGb.HasValue && availGb.HasValue
            ? $" Gerekli yaklaşık {reqGb.Value.ToString("F2", CultureInfo.InvariantCulture)} GB, ajan diskinde boş {availGb.Value.ToString("F2", CultureInfo.InvariantCulture)} GB."
            : string.Empty;

        var yol = string.IsNullOrWhiteSpace(ppath) ? string.Empty : $" Yol: {ppath.Trim()}.";

        var summary =
            $"SQL Mirror yedeklemesi tamamlanamadı: ajan makinesinde ({ah}) yeterli disk alanı yok.{db}{metrik} JalriDex Control Center yedek dosyasını ajana gönderirken işlem durdu.";
        // The target record and the path are appended after step 4, not to the summary, so they
        // appear at the end of the steps text.
        var steps =
            "Ne yapmalısınız?" + "\n" +
            "1) Backup Remote Agent'ın kurulu olduğu Windows PC'de disk alanı açın (özellikle ProgramData veya mirror_upload klasörünün bulunduğu sürücü)." + "\n" +
            "2) Ajan makinesinde eski SQL Mirror yükleme oturumlarını temizleyin (ProgramData\\JalriDex\\SQLClient\\mirror_upload altındaki eski GUID klasörleri)." + "\n" +
            "3) Gerekli alanı açtıktan sonra JalriDex Control Center'dan yedeklemeyi yeniden çalıştırın." + "\n" +
            "4) Sorun sürerse ajan makinesinde Windows Disk Temizleme veya sunucu yöneticinize başvurun." + tgt + yol;

        return (summary.Trim(), steps.Trim());
    }

    /// <summary>
    /// Each of the three parts is found on its own; any part that is absent or does not parse stays
    /// null. A text with only "Yol:" still yields a path.
    /// </summary>
    private static (double? gerek, double? bos, string? fileLabel) TryParseDiskShortageDetails(string? agentError)
    {
        if (string.IsNullOrWhiteSpace(agentError))
        {
            return (null, null, null);
        }

        double? gerek = null;
        double? bos = null;
        string? label = null;

        // Only a dot decimal separator is accepted, and numbers are parsed with the invariant
        // culture. "Gerekli: 12.5 GB" gives 12.5, while "Gerekli: 12,5 GB" does not match and
        // leaves the value null.
        var mGerek = Regex.Match(agentError, @"Gerekli:\s*([0-9]+(?:\.[0-9]+)?)\s*GB", RegexOptions.IgnoreCase);
        if (mGerek.Success && double.TryParse(
                mGerek.Groups[1].Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var g))
        {
            gerek = g;
        }

        var mBos = Regex.Match(agentError, @"Boş:\s*([0-9]+(?:\.[0-9]+)?)\s*GB", RegexOptions.IgnoreCase);
        if (mBos.Success && double.TryParse(
                mBos.Groups[1].Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var bb))
        {
            bos = bb;
        }

        var mPath = Regex.Match(agentError, @"Yol:\s*(.+?)(?:\s*\||\s*$)", RegexOptions.IgnoreCase);
        if (mPath.Success)
        {
            label = mPath.Groups[1].Value.Trim();
        }

        return (gerek, bos, label);
    }

    /// <summary>
    /// Ajan hatasını kullanıcıya gösterilecek metne çevirir; <c>«yetkisiz»</c> yanıtında açıklama ve çözüm adımlarını döndürür.
    /// </summary>
    public static string ExpandAgentErrorForUser(string? agentError)
    {
        if (string.IsNullOrWhiteSpace(agentError))
        {
            return "Backup Remote Agent yanıt vermedi veya hata mesajı boş.";
        }

        // Disk-shortage text is not expanded here; like every other error that is not
        // unauthorized, it is returned trimmed.
        if (!LooksLikeUnauthorized(agentError))
        {
            return agentError.Trim();
        }

        // The guide names the settings file path as the single place to check the key on the agent
        // machine.
        var settingsHint = JalriDexEnvironment.SqlClientSettingsPath();
        return
            "Backup Remote Agent isteğinizi reddetti: kimlik doğrulama başarısız (ajan yanıtı: «yetkisiz»)." + "\n" + "\n" +
            "Ne anlama gelir?" + "\n" +
            "• TCP ile ajan adresine ve porta ulaşılmıştır; bağlantı kurulmuştur." + "\n" +
            "• Control Center’daki «Paylaşımlı anahtar» (Servis anahtarı), ajan makinesindeki gizli anahtarla birebir aynı değildir — çoğu kurulumda sebep budur (yanlış kopyala-yapıştır, eski anahtar, başında/sonunda boşluk, tırnak işareti karışması)." + "\n" + "\n" +
            "Ne yapmalısınız?" + "\n" +
            "1) Ajanın kurulu olduğu Windows’ta Backup Remote Agent yapılandırmasını açın." + "\n" +
            "2) Oradaki paylaşılan gizli anahtarı (SharedSecret) tam olarak kopyalayın." + "\n" +
            "3) Control Center’da bu hedef için «Paylaşımlı anahtar» alanına aynı değeri yapıştırın; kaydedin." + "\n" +
            "4) Anahtarı ajan tarafında değiştirdiyseniz Backup Remote Agent Windows hizmetini yeniden başlatın." + "\n" +
            "5) Anahtarı kasıtlı olarak yenilediyseniz, bu sunucuya bağlanan tüm istemcilerde anahtarı güncellemeniz gerekir." + "\n" + "\n" +
            $"Ayar dosyası (ajan makinesi, tek konum):\n{settingsHint}" + "\n" +
            "\n" +
            "Not: Bu adım yalnızca ajan kimliğini doğrular. SQL kullanıcı adı/şifre (ör. «sa») ping aşamasında kullanılmaz; SQL bilgileri yalnızca bağlantı onaylandıktan sonraki SQL yazma testinde devreye girer." + "\n" +
            "\n" +
            "JSON’da SharedSecret çift tırnak içinde düz metin olmalı; dosyayı elle düzenliyorsanız sözdizimini kontrol edin.";
    }
}
