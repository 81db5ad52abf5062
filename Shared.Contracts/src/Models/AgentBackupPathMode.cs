using System.Text.Json.Serialization;

namespace Shared.Contracts.Models;

/// <summary>
/// <c>ClientServerBackupJobs.AgentBackupPathMode</c> — yetkilendirme sırasında yazılan rota.
///
/// <c>Unknown</c>:        JSON'dan gelmezse / eski ajan / henüz kaydedilmedi.
/// <c>ViaControlCenter</c>: ajan ara PC üzerinden yükledi (klasik akış).
/// <c>DirectToServer</c>:   ajan direkt hedefe yükledi.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentBackupPathMode
{
    /// <summary>
    /// Zero is the default when the field is missing from JSON. Serialized as a name, so renaming
    /// members breaks stored data.
    /// </summary>
    Unknown = 0,
    ViaControlCenter = 1,
    DirectToServer = 2
}
