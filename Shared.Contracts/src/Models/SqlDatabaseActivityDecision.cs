using System.Text.Json.Serialization;

namespace Shared.Contracts.Models;

/// <summary>
/// Per-DB yedek öncesi aktivite sınıflandırma kararı. JSON'da string olarak yazılır.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SqlDatabaseActivityDecision
{
    /// <summary>
    /// Written to JSON as names, so renaming a member changes the stored value.
    /// </summary>
    ActiveChanged = 0,
    NoChange = 1,
    NeverBackedUp = 2,
    FullDue = 3,
    Error = 4
}
