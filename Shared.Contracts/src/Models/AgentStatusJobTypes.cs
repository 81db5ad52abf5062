namespace Shared.Contracts.Models;

/// <summary>
/// <see cref="JobDto.LastJobType"/> değerlerini sınırlar; ajan projeksiyonu, Control Center servisi ve tray UI aynı anahtar kümesini paylaşır.
/// </summary>
public static class AgentStatusJobTypes
{
    /// <summary>
    /// Shared key set for LastJobType. Any value added here must be known to every consumer.
    /// </summary>
    public const string Idle = "Idle";
    public const string Backup = "Backup";
    public const string Sync = "Sync";
}
