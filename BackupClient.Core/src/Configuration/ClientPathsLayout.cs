using System.Text.Json;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Models;

namespace BackupClient.Core.Configuration;

/// <summary>
/// <c>client_config.json</c> ve <c>scheduler_tasks.json</c> nereden okunur, nereye yansıtılır.
/// Birincil kök <see cref="AbClientPaths.AppDataAbRoot"/>; ProgramData kopyası SYSTEM / Windows Service
/// tarafının aynı listeyi görmesi içindir.
/// </summary>
public static class ClientPathsLayout
{
    private const string ClientConfigFileName = "client_config.json";
    private const string SchedulerTasksFileName = "scheduler_tasks.json";

    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Son başarılı <see cref="LoadClientConfigurationBestEffort"/> çağrısının okuduğu dosya; yoksa null.</summary>
    public static string? LastLoadedClientConfigurationPath { get; private set; }

    public static string ProgramDataAbRoot() => JalriDexEnvironment.ProgramDataRoot();

    public static string SchedulerTasksProgramDataPath() => Path.Combine(ProgramDataAbRoot(), SchedulerTasksFileName);

    private static string ClientConfigProgramDataPath() => Path.Combine(ProgramDataAbRoot(), ClientConfigFileName);

    /// <summary>The roaming folder of the running account, whatever AbClientPaths picks as primary.</summary>
    private static string ProcessRoamingRoot() => JalriDexEnvironment.AppDataRoamingRoot();

    /// <summary>Search order: primary root, ProgramData copy, then the process's roaming folder.</summary>
    public static IReadOnlyList<string> GetClientConfigurationCandidatePaths() =>
        Distinct(AbClientPaths.ClientConfigPath(), ClientConfigProgramDataPath(), Path.Combine(ProcessRoamingRoot(), ClientConfigFileName));

    /// <summary>
    /// The first candidate that exists and parses wins. With none, a new default configuration is
    /// returned and <see cref="LastLoadedClientConfigurationPath"/> becomes null.
    /// </summary>
    public static ClientConfiguration LoadClientConfigurationBestEffort()
    {
        foreach (var path in GetClientConfigurationCandidatePaths())
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                var config = JsonSerializer.Deserialize<ClientConfiguration>(File.ReadAllText(path), ReadOptions);
                if (config is null)
                    continue;
                LastLoadedClientConfigurationPath = path;
                Log.Information("client_config yüklendi: {Path}", path);
                return config;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "client_config okunamadı, sıradaki aday deneniyor: {Path}", path);
            }
        }

        LastLoadedClientConfigurationPath = null;
        Log.Information("client_config bulunamadı; varsayılan yapılandırma kullanılıyor.");
        return new ClientConfiguration();
    }

    /// <summary>Primary file if present, then the ProgramData copy, then roaming; the primary path when none exists.</summary>
    public static string ResolveSchedulerTasksPathForReading()
    {
        var candidates = Distinct(AbClientPaths.SchedulerTasksPath(), SchedulerTasksProgramDataPath(), Path.Combine(ProcessRoamingRoot(), SchedulerTasksFileName));
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    /// <summary>Writes the ProgramData copy when it differs from the primary file; false only when that write fails.</summary>
    public static bool TryMirrorClientConfigJson(string json) =>
        TryMirror(json, AbClientPaths.ClientConfigPath(), ClientConfigProgramDataPath());

    public static bool TryMirrorSchedulerTasksJson(string json) =>
        TryMirror(json, AbClientPaths.SchedulerTasksPath(), SchedulerTasksProgramDataPath());

    /// <summary>
    /// When the primary root is not the process's roaming folder (service, common data), files
    /// that exist only under roaming are copied to the primary root. Existing primary files are
    /// never overwritten. False only when a copy fails.
    /// </summary>
    public static bool TryMigrateProcessRoamingJsonToPrimaryRoot(out bool clientConfigCopied, out bool schedulerTasksCopied)
    {
        clientConfigCopied = false;
        schedulerTasksCopied = false;
        try
        {
            var roaming = ProcessRoamingRoot();
            var primary = AbClientPaths.AppDataAbRoot();
            if (SamePath(roaming, primary))
                return true;

            clientConfigCopied = CopyIfMissing(Path.Combine(roaming, ClientConfigFileName), AbClientPaths.ClientConfigPath());
            schedulerTasksCopied = CopyIfMissing(Path.Combine(roaming, SchedulerTasksFileName), AbClientPaths.SchedulerTasksPath());
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Roaming yapılandırma dosyaları birincil köke taşınamadı.");
            return false;
        }
    }

    private static bool CopyIfMissing(string source, string target)
    {
        if (!File.Exists(source) || File.Exists(target))
            return false;
        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.Copy(source, target, overwrite: false);
        return true;
    }

    private static bool TryMirror(string json, string primaryPath, string mirrorPath)
    {
        if (SamePath(primaryPath, mirrorPath))
            return true;
        try
        {
            var dir = Path.GetDirectoryName(mirrorPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(mirrorPath, json);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ProgramData yansısı yazılamadı: {Path}", mirrorPath);
            return false;
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string> Distinct(params string[] paths)
    {
        var list = new List<string>();
        foreach (var p in paths)
        {
            if (!list.Any(x => SamePath(x, p)))
                list.Add(p);
        }

        return list;
    }
}
