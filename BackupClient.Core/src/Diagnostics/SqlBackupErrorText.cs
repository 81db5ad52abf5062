/*
 * Turns SQL backup exceptions into Turkish user text. All messages in the exception chain are
 * joined into one string, and that string is matched against English SQL client phrases in a fixed
 * order: instance not found, login failed, network unreachable, timeout, permission denied.
 * UserBrief returns a category summary prefixed with the database name. UserHint walks the same
 * order to give a separate advice line, or null. TechnicalDetail returns the raw root message for
 * logs. UserBrief and UserHint test the categories in the same sequence, so the brief and the hint
 * for one exception always describe the same category.
 */
using System;
using System.Text;

namespace BackupClient.Core.Diagnostics;

/// <summary>
/// SQL yedekleme hatalarını, istisna zincirindeki mesajlara göre kararlı Türkçe kullanıcı özetlerine ve önerilere çevirir.
/// </summary>
public static class SqlBackupErrorText
{
    /// <summary>
    /// Where a service message's technical body starts; the on-screen line keeps only the text
    /// before it, the log file keeps the whole message.
    /// </summary>
    public const string TechnicalDetailMarker = "(Teknik)";

    /// <summary>
    /// A blank database name becomes "Veritabanı". The order of checks decides overlaps: a message
    /// that holds both "error: 26" and "network-related" is reported as instance not found, because
    /// that test runs first.
    /// </summary>
    public static string UserBrief(Exception ex, string? databaseName = null)
    {
        var msg = FlattenMessage(ex);
        var db = string.IsNullOrWhiteSpace(databaseName) ? "Veritabanı" : databaseName.Trim();

        if (IsInstanceNotFound(msg))
            return $"«{db}»: SQL Server bulunamadı veya örnek (instance) adı hatalı. Sunucu kapalı olabilir, IP/adres yanlış yazılmış olabilir veya uzaktan bağlantı kapalıdır.";

        if (IsLoginFailed(msg))
            return $"«{db}»: SQL Server girişi reddedildi. Kullanıcı adı/şifre hatalı olabilir veya bu hesabın yedek alma yetkisi olmayabilir.";

        if (IsNetworkUnreachable(msg))
            return $"«{db}»: SQL Server'a ağ üzerinden ulaşılamıyor. IP, port, güvenlik duvarı veya SQL Server servis durumunu kontrol edin.";

        if (IsTimeout(msg))
            return $"«{db}»: SQL Server yanıt vermedi (zaman aşımı). Sunucu yoğun, kapalı veya ağ yavaş olabilir.";

        if (IsPermissionDenied(msg))
            return $"«{db}»: Yedek alma izni yok. SQL hesabına «db_backupoperator» veya «sysadmin» yetkisi verilmeli.";

        // This is reached when no category matches. It shows the base exception's own message,
        // shortened to 240 characters.
        var root = ex.GetBaseException().Message?.Trim();
        if (!string.IsNullOrWhiteSpace(root))
        {
            var one = Shorten(root, 240);
            return $"«{db}»: {one}";
        }

        // This is used only when the base exception's message is null or blank.
        return $"«{db}»: SQL yedekleme başarısız. Ayrıntılar log dosyasında.";
    }

    /// <summary>
    /// UI için ek yönlendirme (opsiyonel, mesaj tekrarlamasın diye ayrı).
    /// </summary>
    public static string? UserHint(Exception ex)
    {
        var msg = FlattenMessage(ex);
        if (IsInstanceNotFound(msg))
            return "Sunucu / SQL Mirror ayarlarında SQL adresini kontrol edin (ör. 192.168.x.x veya BILGISAYAR\\SQLEXPRESS). SQL Server Configuration Manager'da TCP/IP etkin olmalı; güvenlik duvarında SQL portu (varsayılan 1433) açık olmalı.";

        if (IsLoginFailed(msg))
            return "SQL Auth kullanıyorsanız kullanıcı adı ve şifreyi doğrulayın. Windows Auth kullanıyorsanız yedeklemeyi çalıştıran Windows hesabının SQL'de oturum açma izni olmalı. Zamanlanmış görev / servis ile çalışıyorsa SYSTEM yerine yetkili bir SQL hesabı tercih edin.";

        if (IsNetworkUnreachable(msg))
            return "Hedef SQL makinesine bu bilgisayardan ping veya «Bağlantıyı test et» ile erişimi doğrulayın. VPN kapalıysa açın; SQL servisinin çalıştığından emin olun.";

        if (IsTimeout(msg))
            return "SQL sunucusu yanıt vermiyor; sunucu yükü, disk veya ağ gecikmesini kontrol edin.";

        if (IsPermissionDenied(msg))
            return "SQL Server Management Studio'da ilgili kullanıcıya yedekleme rolü verin veya «sysadmin» yetkili bir hesap kullanın.";

        return null;
    }

    /// <summary>
    /// Günlükte / debug'da gösterilecek gerçek kök mesaj.
    /// </summary>
    public static string? TechnicalDetail(Exception ex)
    {
        // If the base message is null, it falls back to the full ToString of the outer exception.
        return ex.GetBaseException().Message?.Trim() ?? ex.ToString();
    }

    /// <summary>
    /// Joins the trimmed, non-blank messages from outer to inner with single spaces. A phrase from
    /// any inner exception therefore triggers a category. The result is an empty string when no
    /// message has text.
    /// </summary>
    private static string FlattenMessage(Exception ex)
    {
        var sb = new StringBuilder();
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(cur.Message))
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(cur.Message.Trim());
            }
        }
        return sb.ToString();
    }

    private static bool IsInstanceNotFound(string msg)
        => Contains(msg, "error: 26") || Contains(msg, "Error Locating Server/Instance") || Contains(msg, "Locating Server/Instance Specified");

    /// <summary>
    /// "Cannot open database" counts as a login failure only when "login" also appears somewhere in
    /// the chain.
    /// </summary>
    private static bool IsLoginFailed(string msg)
        => Contains(msg, "Login failed") || (Contains(msg, "Cannot open database") && Contains(msg, "login"));

    private static bool IsNetworkUnreachable(string msg)
        => Contains(msg, "network-related") || Contains(msg, "server was not found") || Contains(msg, "was not accessible") || Contains(msg, "actively refused") || Contains(msg, "No connection could be made");

    private static bool IsTimeout(string msg)
        => Contains(msg, "timeout") || Contains(msg, "timed out") || Contains(msg, "Timeout expired");

    private static bool IsPermissionDenied(string msg)
        => Contains(msg, "BACKUP DATABASE permission") || Contains(msg, "permission denied") || Contains(msg, "EXECUTE permission");

    private static bool Contains(string haystack, string needle)
        => haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Line breaks become spaces. Longer text keeps maxLen − 1 characters plus "…", so the total is
    /// exactly maxLen; for example, 300 characters with 240 gives 239 characters plus the ellipsis.
    /// </summary>
    private static string Shorten(string text, int maxLen)
    {
        var t = text.Replace("\r\n", " ").Replace('\n', ' ').Trim();
        return t.Length <= maxLen ? t : t[..(maxLen - 1)] + "…";
    }
}
