namespace BackupClient.UI.Views.Pages;

/// <summary>Dosya / SQL sekmesi satır türü.</summary>
internal enum UnifiedBackupKind
{
    /// <summary>
    /// Row kinds in the unified log tab. Outlook rows sit alongside file and SQL rows.
    /// </summary>
    File,
    Sql,
    Outlook
}
