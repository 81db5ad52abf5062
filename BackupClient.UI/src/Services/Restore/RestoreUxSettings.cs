using System.IO;
using System.Text.Json;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

/// <summary>
/// The restore screen's own preference: whether the restored folder opens in Explorer when a
/// restore ends. Kept in restore_ux.json under the client data root; opening is the default.
/// </summary>
public sealed class RestoreUxSettings
{
    private static string SettingsPath => Path.Combine(AbClientPaths.AppDataAbRoot(), "restore_ux.json");

    public bool GetPreference()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return true;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            return !doc.RootElement.TryGetProperty("OpenFolderAfterRestore", out var value) || value.ValueKind != JsonValueKind.False;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return true;
        }
    }

    public bool ShouldOpenFolderInExplorer(bool preference) => preference;
}
