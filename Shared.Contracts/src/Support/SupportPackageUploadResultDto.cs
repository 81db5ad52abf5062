/*
 * The result of a support package upload; each nullable field may be left unset alongside Success.
 */
namespace Shared.Contracts.Support;

public sealed class SupportPackageUploadResultDto
{
    public bool Success { get; set; }

    public Guid? SupportPackageId { get; set; }

    public string? TrackingCode { get; set; }

    public string? StoredPath { get; set; }

    public string? Message { get; set; }
}
