namespace Shared.Contracts.Localization;

/// <summary>
/// Disk cache (<c>%LocalAppData%\Yedik\lang\{code}.json</c>) okundu mu/parse hatası mı — UI'da
/// disk-only ayrımı yapmak için <c>LanguageManager.LastDiskCacheLoad</c> property'si bu enum'u dönüyor.
/// </summary>
public enum LanguageDiskCacheLoadKind
{
    /// <summary>Henüz hiç okuma yapılmadı.</summary>
    None = 0,
    /// <summary>TIER 1 sözlük okundu, key bulundu.</summary>
    StructuredHit = 1,
    /// <summary>TIER 2 flat sözlük okundu, key bulundu.</summary>
    LegacyFlatHit = 2,
    /// <summary>Disk cache dosyası var ama JSON parse başarısız (yarım yazılmış, encoding sorunu vb.).</summary>
    Corrupt = 3,
}
