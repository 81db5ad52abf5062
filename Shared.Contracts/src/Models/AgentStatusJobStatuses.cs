namespace Shared.Contracts.Models;

/// <summary>
/// <see cref="JobDto.LastJobStatus"/> için kullanılan sınırlı anahtar kümesi; UI ve activity projeksiyonları aynı string'leri kullanır.
/// </summary>
public static class AgentStatusJobStatuses
{
    /// <summary>
    /// These strings are compared by value across components, so renaming one breaks matching in
    /// the UI and activity projections.
    /// </summary>
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string Running = "Running";
    public const string Skipped = "Skipped";
}
