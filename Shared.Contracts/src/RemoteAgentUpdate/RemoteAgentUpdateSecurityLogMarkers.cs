/*
 * Each constant is a fixed Key=true or Key=false token, so a log reader can split on the equals
 * sign to get the flag and its outcome. The signature, resume and health markers have both
 * outcomes, while rollback has only a true form.
 */
namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>
/// Uzak yayın: denetlenebilir, makinece ayrıştırılabilir log marker'ları (sır içermez).
/// </summary>
public static class RemoteAgentUpdateSecurityLogMarkers
{
    public const string SignatureVerified = "SignatureVerified=true";
    public const string SignatureRejected = "SignatureVerified=false";
    public const string ResumeDownloadUsed = "ResumeDownloadUsed=true";
    public const string ResumeDownloadNotUsed = "ResumeDownloadUsed=false";
    public const string RollbackTriggered = "RollbackTriggered=true";
    public const string PostUpdateHealthOk = "PostUpdateHealthOk=true";
    public const string PostUpdateHealthFailed = "PostUpdateHealthOk=false";
}
