using Shared.Contracts.Enums;

namespace Shared.Contracts.Models;

/// <summary>
/// One file (or directory entry) inside a backup manifest.
/// </summary>
public sealed class FileManifestEntry
{
    /// <summary>Path of the entry within the backup.</summary>
    public required string RelativePath { get; set; }

    /// <summary>File size in bytes.</summary>
    public long FileSize { get; set; }

    /// <summary>Last write time in UTC at the time of the backup.</summary>
    public DateTime LastWriteTimeUtc { get; set; }

    /// <summary>SHA-256 hash of the whole file.</summary>
    public string? FileHash { get; set; }

    /// <summary>Number of chunks this file was split into.</summary>
    public int ChunkCount { get; set; }

    /// <summary>Whether this entry represents a directory itself (no data).</summary>
    public bool IsDirectory { get; set; }
}

/// <summary>
/// Describes all files selected for a single backup job.
/// </summary>
public sealed class BackupManifest
{
    /// <summary>Unique ID of this manifest run.</summary>
    public string ManifestId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Set from the clock when constructed; deserialization overwrites it when the field is
    /// present.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public string ClientId { get; set; } = string.Empty;
    public string BackupSetName { get; set; } = string.Empty;

    public List<FileManifestEntry> Files { get; set; } = [];

    /// <summary>Total bytes across all entries.</summary>
    public long TotalSize { get; set; }

    /// <summary>Total file count (directories excluded).</summary>
    public int TotalFileCount { get; set; }

    /// <summary>Hash of the manifest.</summary>
    public string? ManifestHash { get; set; }
}
