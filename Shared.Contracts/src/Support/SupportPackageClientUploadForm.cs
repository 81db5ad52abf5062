namespace Shared.Contracts.Support;

/// <summary>
/// Form fields for a multipart support package upload.
/// </summary>
public sealed class SupportPackageClientUploadForm
{
    /// <summary>
    /// Required, and carries the masked key, never the full license key.
    /// </summary>
    public required string LicenseKeyMasked { get; init; }

    public string DealerId { get; init; } = "";

    public string CustomerName { get; init; } = "";

    public string MachineName { get; init; } = "";

    public string AppName { get; init; } = "";

    public string AppVersion { get; init; } = "";

    public required string SourceType { get; init; }

    /// <summary>Serialized issue list.</summary>
    public required string DetectedIssueSummaryJson { get; init; }
}
