namespace BackupClient.Core.Restore;

/// <summary>Outcome of a remote fallback UNC path test.</summary>
public enum SqlUncFallbackPathTestStatus
{
    /// <summary>
    /// PartialSuccess lies between the two; IsSuccess is true only for Success and IsPartial only
    /// for PartialSuccess.
    /// </summary>
    Success,
    PartialSuccess,
    Failed,
}

/// <summary>
/// Result of a UNC test file write plus optional SQL visibility check.
/// </summary>
/// <param name="Status">Success / PartialSuccess / Failed.</param>
/// <param name="ReasonCode">Short machine-style reason.</param>
/// <param name="Detail">Human-readable summary.</param>
/// <param name="CleanupFailed">True when the test file could not be removed.</param>
/// <param name="SqlVisibilityChecked">True when the SQL side was attempted.</param>
/// <param name="SqlVisible">True when SQL confirmed it could see the test file.</param>
/// <param name="SqlVisibilityUnknown">True when SQL visibility could not be determined.</param>
/// <param name="TestFilePath">UNC path that was written for the test, if any.</param>
public sealed record SqlUncFallbackPathTestResult(
    SqlUncFallbackPathTestStatus Status,
    string ReasonCode,
    string Detail,
    bool CleanupFailed,
    bool SqlVisibilityChecked,
    bool SqlVisible,
    bool SqlVisibilityUnknown,
    string TestFilePath)
{
    /// <summary>
    /// Failed is the one status with neither convenience flag set; check Status directly to tell it
    /// apart.
    /// </summary>
    public bool IsSuccess => Status == SqlUncFallbackPathTestStatus.Success;
    public bool IsPartial => Status == SqlUncFallbackPathTestStatus.PartialSuccess;
}
