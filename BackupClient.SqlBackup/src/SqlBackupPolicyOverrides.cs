namespace BackupClient.SqlBackup;

/// <summary>
/// One-run exceptions to the profile's full/differential policy (smart plan, mirror recovery).
/// </summary>
public sealed class SqlBackupPolicyOverrides
{
    /// <summary>Takes a full backup whatever the policy would choose.</summary>
    public bool ForceFullBackup { get; init; }

    /// <summary>Takes the differential even inside the profile's minimum differential interval.</summary>
    public bool BypassDifferentialMinimumInterval { get; init; }
}
