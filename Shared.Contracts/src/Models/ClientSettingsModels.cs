/*
 * Holds the settings a client keeps for one backup set and for one of its sources. A set has a
 * name, plain source paths or per-source entries, include and exclude filters, a sent-subfolder
 * option and schedule fields. It links to target servers by name.
 */
using Shared.Contracts.Enums;

namespace Shared.Contracts.Models;

public sealed class BackupSetConfig
{
    private string _name = string.Empty;
    /// <summary>
    /// The setter trims the value and turns null into an empty string, so a set name never reads
    /// back as null or with surrounding whitespace.
    /// </summary>
    public required string Name
    {
        get => _name;
        set => _name = (value ?? string.Empty).Trim();
    }

    /// <summary>Legacy: plain path strings. Use Sources for per-source config.</summary>
    public List<string> SourcePaths { get; set; } = [];
    public BackupType Type { get; set; }
    public bool MoveSuccessfulSourcesToSentSubfolderAfterFtp { get; set; }
    public List<BackupSourceConfig> Sources { get; set; } = [];
    public List<string> ExcludePatterns { get; set; } = [];
    public List<string> IncludeOnlyExtensions { get; set; } = [];
    public string SentSubfolderName { get; set; } = "sent";
    public SentSubfolderConflictMode SentSubfolderConflictMode { get; set; } = SentSubfolderConflictMode.Overwrite;
    public ChangeDetectionMethod ChangeDetection { get; set; }
    public ScheduleFrequency Schedule { get; set; }
    public TimeOnly ScheduleTime { get; set; } = new TimeOnly(2, 0);
    public DayOfWeek? ScheduleDayOfWeek { get; set; }
    public int? ScheduleDayOfMonth { get; set; }
    /// <summary>
    /// Holds plain server names rather than server objects, so any match against configured servers
    /// is by string.
    /// </summary>
    public List<string> TargetServerNames { get; set; } = [];
    public bool IsEnabled { get; set; } = true;
}

public sealed class BackupSourceConfig
{
    public string SourceType { get; set; } = "LocalDisk"; // LocalDisk, Network, FTP, etc.
    public string Path { get; set; } = string.Empty;
    public bool IsDirectory { get; set; } = true;
    public Dictionary<string, string>? Connection { get; set; } // For network/FTP credentials
}
