/*
 * Result codes for ensuring a firewall rule, separating platform, privilege and path precondition
 * failures.
 */
namespace BackupClient.Core.Services;

public enum FirewallEnsureResult
{
    Success,
    Failed,
    NotWindows,
    NotAdministrator,
    ProgramPathMissing,
}
