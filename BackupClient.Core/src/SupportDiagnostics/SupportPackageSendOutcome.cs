/*
 * Result of a support package send, with init-only fields for server reply, local zip path and
 * size trimming.
 */
namespace BackupClient.Core.SupportDiagnostics;

public sealed class SupportPackageSendOutcome
{
    public bool Success { get; init; }
    public string? TrackingCode { get; init; }
    public string? ServerMessage { get; init; }
    public string? LocalPendingZipPath { get; init; }
    public bool TrimmedForSize { get; init; }
    public string? TrimNote { get; init; }
}
