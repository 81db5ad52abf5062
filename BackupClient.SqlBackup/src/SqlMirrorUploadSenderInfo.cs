/*
 * Holds sender details for a mirror upload: optional target and database names, plus a fixed
 * client app label and this machine's name as defaults.
 */
using System.Runtime.Versioning;

namespace BackupClient.SqlBackup;

/// <summary>Mirror upload sonrası Control Center SenderInfo.</summary>
public sealed class SqlMirrorUploadSenderInfo
{
    public string? BackupTargetName { get; init; }
    public string? DatabaseName { get; init; }
    public string ClientApp { get; init; } = "JalriDex Control Center";
    public string ClientMachine { get; init; } = Environment.MachineName;
}
