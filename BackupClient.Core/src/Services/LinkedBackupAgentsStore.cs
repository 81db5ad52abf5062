/*
 * Records the presence and last-backup results of each agent in one JSON file. Records are keyed
 * by parent Control Center id and machine name, both compared ignoring case. Every update loads
 * the whole file, finds or creates the matching record, applies a change and saves the file back
 * through a temporary copy, all inside one lock. Nothing is cached, so each query reads the disk
 * again. Static helpers judge whether a record is online or backed up today, against a time the
 * caller supplies.
 */
using System.Text.Json;
using Serilog;
using Shared.Contracts.Models;

namespace BackupClient.Core.Services;

/// <summary>
/// Bu Control Center'a bağlı yedek ajanlarının son görülme ve son yedek durumları
/// (<see cref="AbClientPaths.LinkedBackupAgentsStatePath"/>). Koordinasyon mesajları ve
/// Control Center üzerinden çalışan SQL ajan yedekleri buraya yazılır; bağlı yedekler sayfası okur.
/// </summary>
public sealed class LinkedBackupAgentsStore
{
    /// <summary>Son mesajı bu süre içinde gelen ajan çevrimiçi sayılır.</summary>
    public static readonly TimeSpan DefaultOnlineWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Case-insensitive reading accepts property names in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Guards each read-modify-write of the file, so two updates through this instance cannot
    /// interleave and drop one another.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _path;

    public LinkedBackupAgentsStore()
    {
        _path = AbClientPaths.LinkedBackupAgentsStatePath();
    }

    /// <summary>
    /// Example with a 15-minute window: an agent last seen 10 minutes ago is online and one seen 16
    /// minutes ago is not. MinValue means never seen, which is always offline.
    /// </summary>
    public static bool IsOnline(LinkedBackupAgentRecord agent, DateTimeOffset nowUtc, TimeSpan onlineWindow)
        => agent.LastSeenUtc > DateTimeOffset.MinValue && nowUtc - agent.LastSeenUtc <= onlineWindow;

    /// <summary>Son yedek, <paramref name="nowUtc"/> ile aynı UTC gününde mi.</summary>
    public static bool HasBackupTodayUtc(LinkedBackupAgentRecord agent, DateTimeOffset nowUtc)
        => agent.LastBackupUtc is { } last && last.UtcDateTime.Date == nowUtc.UtcDateTime.Date;

    /// <summary>
    /// Reads the file afresh on every call; the parent id match ignores case, and the result is
    /// ordered by machine name.
    /// </summary>
    public IReadOnlyList<LinkedBackupAgentRecord> GetAgentsForParent(string parentClientId)
    {
        var parent = (parentClientId ?? string.Empty).Trim();
        lock (_gate)
        {
            return Load().Agents
                .Where(a => string.Equals(a.ParentControlCenterClientId, parent, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.MachineName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// The online check runs against the given time and window, not the current clock.
    /// </summary>
    public int CountOnlineAgentsForParent(string parentClientId, DateTimeOffset nowUtc, TimeSpan onlineWindow)
        => GetAgentsForParent(parentClientId).Count(a => IsOnline(a, nowUtc, onlineWindow));

    /// <summary>
    /// A register message only refreshes the presence fields; the last backup details stay as they
    /// were.
    /// </summary>
    public void UpsertFromCoordinatorRegister(string parentClientId, string machineName, string? hostOrIp, string? agentVersion, DateTimeOffset atUtc)
    {
        Update(parentClientId, machineName, agent =>
        {
            ApplySeen(agent, hostOrIp, agentVersion, atUtc);
        });
    }

    public void UpsertFromCoordinatorBackupStatus(
        string parentClientId,
        string machineName,
        string? hostOrIp,
        string? agentVersion,
        bool success,
        string? error,
        AgentBackupPathMode mode,
        DateTimeOffset atUtc)
    {
        Update(parentClientId, machineName, agent =>
        {
            ApplySeen(agent, hostOrIp, agentVersion, atUtc);
            ApplyBackup(agent, success, error, mode, atUtc);
        });
    }

    /// <summary>Control Center'ın ajan adına çalıştırdığı yedeğin sonucunu kaydeder.</summary>
    public void RecordViaControlCenterActivity(
        string parentClientId,
        string machineName,
        string? hostOrIp,
        bool success,
        string? error,
        AgentBackupPathMode mode,
        string? displayName)
    {
        // One timestamp marks both presence and the backup, and the agent version is left
        // unchanged.
        var now = DateTimeOffset.UtcNow;
        Update(parentClientId, machineName, agent =>
        {
            ApplySeen(agent, hostOrIp, null, now);
            ApplyBackup(agent, success, error, mode, now);
            if (!string.IsNullOrWhiteSpace(displayName))
                agent.DisplayName = displayName.Trim();
        });
    }

    private static void ApplySeen(LinkedBackupAgentRecord agent, string? hostOrIp, string? agentVersion, DateTimeOffset atUtc)
    {
        // An older message never moves the last-seen time back.
        if (atUtc > agent.LastSeenUtc)
            agent.LastSeenUtc = atUtc;
        // Blank host or version values keep the previously stored ones.
        if (!string.IsNullOrWhiteSpace(hostOrIp))
            agent.HostOrIp = hostOrIp.Trim();
        if (!string.IsNullOrWhiteSpace(agentVersion))
            agent.AgentVersion = agentVersion.Trim();
    }

    private static void ApplyBackup(LinkedBackupAgentRecord agent, bool success, string? error, AgentBackupPathMode mode, DateTimeOffset atUtc)
    {
        // The backup fields take atUtc as given, so the latest call wins even if its time is
        // older.
        agent.LastBackupUtc = atUtc;
        agent.LastBackupStatus = success ? "Success" : "Failed";
        // A success clears any earlier error; a blank error on failure is stored as null.
        agent.LastError = success ? null : (string.IsNullOrWhiteSpace(error) ? null : error.Trim());
        agent.LastBackupMode = mode;
    }

    private void Update(string parentClientId, string machineName, Action<LinkedBackupAgentRecord> change)
    {
        var parent = (parentClientId ?? string.Empty).Trim();
        var machine = (machineName ?? string.Empty).Trim();
        // Blank parent or machine names are ignored without writing anything.
        if (parent.Length == 0 || machine.Length == 0)
            return;

        lock (_gate)
        {
            var doc = Load();
            var agent = doc.Agents.FirstOrDefault(a =>
                string.Equals(a.ParentControlCenterClientId, parent, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.MachineName, machine, StringComparison.OrdinalIgnoreCase));
            if (agent is null)
            {
                // A new agent gets a 32-character hex id and starts out named after its machine.
                // Its LastSeenUtc is set to MinValue, so the first ApplySeen always sets it.
                agent = new LinkedBackupAgentRecord
                {
                    AgentId = Guid.NewGuid().ToString("N"),
                    ParentControlCenterClientId = parent,
                    MachineName = machine,
                    DisplayName = machine,
                    LastSeenUtc = DateTimeOffset.MinValue
                };
                doc.Agents.Add(agent);
            }

            change(agent);
            // Save swallows failures, so a failed write loses this change without the caller
            // knowing.
            Save(doc);
        }
    }

    /// <summary>A missing or unreadable file gives an empty list; the next save replaces a broken file.</summary>
    private LinkedBackupAgentsDocument Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new LinkedBackupAgentsDocument();
            return JsonSerializer.Deserialize<LinkedBackupAgentsDocument>(File.ReadAllText(_path), JsonOptions)
                   ?? new LinkedBackupAgentsDocument();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Bağlı ajan durum dosyası okunamadı: {Path}", _path);
            return new LinkedBackupAgentsDocument();
        }
    }

    private void Save(LinkedBackupAgentsDocument doc)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            // Writing to a temporary file first means a crash during the write leaves the previous
            // file intact; the move then replaces it.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(doc, JsonOptions));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Bağlı ajan durum dosyası yazılamadı: {Path}", _path);
        }
    }
}
