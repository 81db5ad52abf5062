/*
 * Severity strings for mirror alerts, kept as constants so that compared values match exactly.
 */
namespace Shared.Contracts.Models;

public static class MirrorAlertSeverities
{
    public const string Info = "Info";
    public const string Warning = "Warning";
    public const string Critical = "Critical";
}
