/*
 * Possible outcomes of a UNC fallback path test, including partial success.
 */
namespace BackupClient.Core.Restore;

public enum SqlUncFallbackPathTestStatus
{
    Success,
    PartialSuccess,
    Failed,
}
