/*
 * JSON shape of a language list; absent properties leave the default language "en" and an empty
 * supported list.
 */
using System.Text.Json.Serialization;

namespace BackupClient.UI.Services;

internal sealed class LanguageListResponse
{
    [JsonPropertyName("defaultLanguage")]
    public string DefaultLanguage { get; set; } = "en";

    [JsonPropertyName("supportedLanguages")]
    public List<string> SupportedLanguages { get; set; } = new();
}
