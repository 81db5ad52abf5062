/*
 * Metadata saved beside an uploaded support package: its id, tracking code and receipt time, the
 * sender fields from the upload form, a severity and first-issue summary, and the folder and zip
 * name that locate the stored file.
 */
namespace Shared.Contracts.Support;

/// <summary>Metadata stored alongside an uploaded support package.</summary>
public sealed class SupportPackageStoredMetadataDto
{
    public Guid SupportPackageId { get; set; }

    public string TrackingCode { get; set; } = string.Empty;

    public DateTime ReceivedAtUtc { get; set; }

    public string LicenseKeyMasked { get; set; } = string.Empty;

    public string DealerId { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public string MachineName { get; set; } = string.Empty;

    public string AppName { get; set; } = string.Empty;

    public string AppVersion { get; set; } = string.Empty;

    public string SourceType { get; set; } = string.Empty;

    public string HighestSeverity { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other strings, these two have no initializer, so they are null until set.
    /// </summary>
    public string FirstIssueCode { get; set; }

    public string FirstIssueUserMessage { get; set; }

    public string FolderPath { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to support-package.zip unless another name is set.
    /// </summary>
    public string ZipFileName { get; set; } = "support-package.zip";
}
