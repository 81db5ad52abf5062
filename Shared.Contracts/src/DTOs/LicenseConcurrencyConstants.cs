namespace Shared.Contracts.DTOs;

/// <summary>
/// Limit values above this magnitude are treated as effectively unlimited for concurrency reservation UX.
/// </summary>
public static class LicenseConcurrencyConstants
{
    /// <summary>
    /// Example: a limit of 60000 is shown as unlimited, while 50000 is still treated as a real
    /// limit.
    /// </summary>
    public const int UnlimitedConcurrentJobsThreshold = 50_000;
}

public static class LicenseConcurrencyClientErrorCodes
{
    /// <summary>
    /// Client-facing codes that may be returned in ClientConcurrencyReserveResponse.ErrorCode.
    /// </summary>
    public const string LimitReached = "LicenseConcurrencyLimitReached";
    public const string Unavailable = "LicenseConcurrencyUnavailable";
    public const string Denied = "LicenseConcurrencyDenied";
    public const string ServerError = "LicenseConcurrencyServerError";
}
