namespace Shared.Contracts.Storage;

/// <summary>
/// Sunucu yedeği dosyalarının kökten itibaren yerleşim biçimi.
/// </summary>
public enum BackupStorageLayoutKind
{
    /// <summary>
    /// Eski düz şablon, toplu taşınmamış cihazlar.
    /// </summary>
    Legacy = 0,

    /// <summary>
    /// Hiyerarşik yerleşim, dosya seti yedekleri.
    /// </summary>
    HierarchicalV2Dosya = 1,

    /// <summary>SQL Server tabanlı yedekler için hiyerarşik yerleşim.</summary>
    HierarchicalV2Sql = 2,

    /// <summary>ZIP arşivi yedeği.</summary>
    HierarchicalV2Zip = 3
}
