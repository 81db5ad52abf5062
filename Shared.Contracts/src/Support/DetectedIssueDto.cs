/*
 * A serializable record of one detected support issue. Severity is written as the enum name rather
 * than a number, and FirstSeenUtc, LastSeenUtc and Count record when and how often the issue was
 * seen.
 */
using System.Text.Json.Serialization;

namespace Shared.Contracts.Support;

public sealed class DetectedIssueDto
{
    public string Code { get; set; } = string.Empty;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SupportPackageIssueSeverity Severity { get; set; }

    public string UserMessage { get; set; } = string.Empty;

    /// <summary>Internal hints (log paths, stack markers).</summary>
    public string TechnicalHint { get; set; } = string.Empty;

    public string SuggestedAction { get; set; } = string.Empty;

    public DateTime FirstSeenUtc { get; set; }

    public DateTime LastSeenUtc { get; set; }

    public int Count { get; set; }
}
