/*
 * Builds the short message shown to the user when compressed output can't be copied to the
 * destination folder, preferring the innermost exception's message.
 */
namespace BackupClient.Core.Diagnostics;

/// <summary>
/// Hedef klasöre sıkıştırılmış çıktı kopyalanamadığında kullanıcı kutusu + günlük metni için.
/// </summary>
public static class DestinationPublishErrorText
{
    public static string UserBrief(Exception ex)
    {
        var root = ex.GetBaseException();
        if (!string.IsNullOrWhiteSpace(root.Message))
            return root.Message.Trim();

        // This is reached only when the base exception's message is blank. It walks from the outer
        // exception inward and takes the first non-blank message.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(cur.Message))
                return cur.Message.Trim();
        }

        // As a last resort it uses ToString, which includes the type name and stack. A fixed
        // Turkish text is used if even that is blank.
        var fullTypeTail = ex.ToString();
        return string.IsNullOrWhiteSpace(fullTypeTail)
            ? "Bilinmeyen gönderim hatası. Detay log dosyasına bakın."
            : fullTypeTail.Trim();
    }
}
