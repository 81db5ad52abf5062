namespace BackupClient.UI.Services;

/// <summary>
/// Approving several pending server certificate changes at once, as the settings page's approval
/// dialog does: each host goes through ApprovePendingServerCertificateChange.
/// </summary>
internal static partial class ClientSettingsSnapshotService
{
    /// <summary>Approves the pending change of each listed host; returns how many were approved.</summary>
    public static int ApprovePendingServerCertificateChangesForHosts(IEnumerable<string> hosts)
    {
        var approved = 0;
        foreach (var host in hosts.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (ApprovePendingServerCertificateChange(host, out _))
                approved++;
        }

        return approved;
    }

    /// <summary>Approves every pending change; returns how many hosts were approved.</summary>
    public static int ApproveAllPendingServerCertificateChanges() =>
        ApprovePendingServerCertificateChangesForHosts(GetPendingServerCertificateChanges().Select(c => c.Host).ToList());
}
