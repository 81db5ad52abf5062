using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

/// <summary>Yedekleme kaynakları listesinde bir satır: kaydın adı ve türü (dosya, SQL, Outlook).</summary>
internal sealed class UnifiedBackupRow
{
    /// <summary>
    /// Rows are created only through the factories, which fix the kind. Name and kind never change
    /// after creation.
    /// </summary>
    private UnifiedBackupRow(string name, UnifiedBackupKind kind)
    {
        Name = name;
        Kind = kind;
    }

    public string Name { get; }
    public UnifiedBackupKind Kind { get; }

    public static UnifiedBackupRow FromFile(BackupSetConfig set) => new(set.Name, UnifiedBackupKind.File);

    public static UnifiedBackupRow FromSql(SqlBackupConfig sql) => new(sql.Name, UnifiedBackupKind.Sql);

    public static UnifiedBackupRow FromOutlook(OutlookBackupConfig outlook) => new(outlook.Name, UnifiedBackupKind.Outlook);
}
