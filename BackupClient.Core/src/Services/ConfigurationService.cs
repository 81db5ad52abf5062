using System.Text.Json;
using BackupClient.Core.Configuration;
using Serilog;
using Shared.Contracts.Models;

namespace BackupClient.Core.Services;

/// <summary>
/// İstemci yapılandırmasını (<c>client_config.json</c>) diske yazar; ProgramData yansısını da
/// günceller ki zamanlanmış görevler (SYSTEM) aynı ayarları görsün.
/// </summary>
public sealed class ConfigurationService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Writes the whole configuration to the primary path and then mirrors it. A failed primary
    /// write throws to the caller; a failed mirror is only logged.
    /// </summary>
    public void SaveConfiguration(ClientConfiguration config)
    {
        var path = AbClientPaths.ClientConfigPath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(path, json);
        if (!ClientPathsLayout.TryMirrorClientConfigJson(json))
            Log.Warning("client_config kaydedildi ancak ProgramData yansısı yazılamadı.");
    }
}
