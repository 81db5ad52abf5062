/*
 * Holds the outcome of building a support package: the zip path, the detected issues and the
 * size-trimming details.
 */
using System.Collections.Generic;
using Shared.Contracts.Support;

namespace BackupClient.Core.SupportDiagnostics;

/// <summary>F28.3 — risultato build pacchetto supporto Control Center.</summary>
public sealed class SupportPackageBuildResult
{
    public required string ZipPath { get; init; }

    /// <summary>
    /// Defaults to an empty array when an initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<DetectedIssueDto> Issues { get; init; } = System.Array.Empty<DetectedIssueDto>();

    public bool TrimmedForSize { get; init; }

    public string? TrimNote { get; init; }
}
