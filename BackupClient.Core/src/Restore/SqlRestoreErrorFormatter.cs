/*
 * Builds the Turkish multi-line messages used as exception text when SQL cannot verify or read a
 * .bak. Both methods show "—" when the diagnostics record is missing or its service account or
 * staging path is blank, and both end with fixed advice about permissions and paths.
 */
namespace BackupClient.Core.Restore;

/// <summary>
/// Read-only admin hint for SQL .bak restore failures (includes hints; exception text unchanged).
/// </summary>
public static class SqlRestoreErrorFormatter
{
    public static string FormatVerifyOnlyFailed(SqlRestoreBakDiagnostics? d, string backupPath, string sqlError)
    {
        // The d! is sound because a non-blank value implies that d is not null.
        var svc = string.IsNullOrWhiteSpace(d?.SqlEngineServiceAccount) ? "—" : d!.SqlEngineServiceAccount;
        var scratch = string.IsNullOrWhiteSpace(d?.ScratchOrStagingPath) ? "—" : d!.ScratchOrStagingPath;
        return
            "RESTORE VERIFYONLY başarısız; geri yükleme başlatılmadı.\n\n" +
            $"Yedek dosyası: {backupPath}\n" +
            $"SQL hata özeti: {sqlError}\n\n" +
            $"SQL veritabanı motoru hizmet hesabı (biliniyorsa): {svc}\n" +
            $"İlgili klasör (scratch / staging): {scratch}\n\n" +
            "Öneri: .bak dosyasının bütünlüğünü doğrulayın; aynı sunucuda oluşturulmuş bir yedek kullanın. " +
            "SQL hizmet hesabının dosyayı ve üst klasörleri okuyabildiğinden emin olun; gerekirse Control Center'ı " +
            "yönetici olarak çalıştırıp scratch klasörüne ACL verin.";
    }

    public static string FormatFileListOrCopyFailed(
        SqlRestoreBakDiagnostics? d,
        string primaryPath,
        string? primaryError,
        string? copyPath,
        string? copyError)
    {
        var svc = string.IsNullOrWhiteSpace(d?.SqlEngineServiceAccount) ? "—" : d!.SqlEngineServiceAccount;
        var scratch = string.IsNullOrWhiteSpace(d?.ScratchOrStagingPath) ? "—" : d!.ScratchOrStagingPath;
        // The copy path and copy error lines are added only when copyPath is non-blank, so a
        // copyError given without a path is dropped.
        return
            "SQL sunucusu yedek dosyasına erişemedi (FILELISTONLY veya yerel kopya sonrası doğrulama başarısız).\n\n" +
            $"Birincil yol: {primaryPath}\n" +
            $"Birincil hata: {primaryError ?? "—"}\n\n" +
            (!string.IsNullOrWhiteSpace(copyPath)
                ? $"Kopya yolu: {copyPath}\nKopya hatası: {copyError ?? "—"}\n\n"
                : string.Empty) +
            $"SQL veritabanı motoru hizmet hesabı (biliniyorsa): {svc}\n" +
            $"Scratch / staging kökü: {scratch}\n\n" +
            "Öneri: SQL Server ile Control Center aynı Windows oturumunda aynı makinedeyse yolların yerel diskte olduğundan emin olun. " +
            "Uzak SQL kullanıyorsanız .bak için UNC paylaşımı gerekir. Hizmet hesabına ilgili klasörlerde okuma izni verin.";
    }
}
