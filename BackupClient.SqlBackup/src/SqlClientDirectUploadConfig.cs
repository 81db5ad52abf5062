namespace BackupClient.SqlBackup;

/// <summary>
/// Data of the agent's <c>push_direct_upload_config</c> command. No caller sets a field yet, so
/// the agent receives an empty object and keeps its own (<c>*_DIRECT_*</c>) defaults.
/// </summary>
public sealed class SqlClientDirectUploadConfig;
