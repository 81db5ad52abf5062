/*
 * String constants for mirror execution outcomes. Because they are const, their values are
 * compiled into referencing assemblies, so changing one requires rebuilding those assemblies.
 */
namespace Shared.Contracts.Models;

public static class MirrorExecutionStatuses
{
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string ValidationFailed = "ValidationFailed";
    public const string CompletedButStale = "CompletedButStale";
    public const string Unknown = "Unknown";
}
