using System.Text.Json;

namespace BackupClient.Core.Scheduling;

/// <summary>Zamanlayıcı listesi dosyası için client ve sunucu ile uyumlu JSON (örn. PropertyNameCaseInsensitive).</summary>
public static class SchedulerTasksJsonOptions
{
    /// <summary>
    /// One shared instance; callers must not change it, since System.Text.Json locks options after
    /// first use.
    /// </summary>
    public static JsonSerializerOptions ForFile { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
