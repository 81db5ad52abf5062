namespace BackupClient.SqlBackup;

/// <summary>
/// Text for the case where the SQL login may not read <c>sys.dm_db_file_space_usage</c>, which the
/// differential interval check needs.
/// </summary>
public static class SqlDifferentialPermissionHints
{
    /// <summary>Part of the failure message that callers match to show <see cref="OperatorHintLines"/>.</summary>
    public const string ElevationDeniedMessageFragment = "fark yedeği değişiklik analizi için SQL izni reddedildi";

    public static IReadOnlyList<string> OperatorHintLines { get; } =
    [
        "SQL Server yedek kullanıcısına sunucu durumu okuma izni verin: GRANT VIEW SERVER STATE TO [kullanıcı];",
        "SQL Server 2022 ve sonrasında bunun yerine şu yeterlidir: GRANT VIEW SERVER PERFORMANCE STATE TO [kullanıcı];",
        "İzin verilemiyorsa profilde «Tam + Fark» seçeneğini kapatın; her çalıştırmada tam yedek alınır."
    ];
}
