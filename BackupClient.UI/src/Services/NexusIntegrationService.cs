/*
 * Holds one lazily created NexusControlClient for the app and builds three tasks on it: adding a
 * NexusStorage destination to the configuration, a background synchronization, and queuing a
 * backup-result event. Sync and event recording do nothing unless state.bin exists in the client's
 * default store directory. Both catch their failures and log only the exception type name, so
 * callers never see an exception.
 */
using BackupClient.Network.Nexus;
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

/// <summary>Nexus hesabı ile uygulama arasındaki güvenli yardımcı işlemler.</summary>
public static class NexusIntegrationService
{
    private static readonly Lazy<NexusControlClient> Instance = new(() => new NexusControlClient());
    /// <summary>
    /// Allows one sync at a time. Because the wait timeout is zero, a second caller returns at once
    /// instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim SyncGate = new(1, 1);

    public static NexusControlClient Client => Instance.Value;

    /// <summary>
    /// Null until a sync completes; a failed sync keeps the previous value.
    /// </summary>
    public static NexusSyncResult? LastResult { get; private set; }

    public static bool EnsureDestination(ClientConfiguration config)
    {
        // Returns false and adds nothing when a NexusStorage destination already exists.
        if (config.Servers.Any(s => s.BackupDestination == BackupDestinationType.NexusStorage))
            return false;
        var name = "JalriDex depolama";
        // Adds a suffix so the new entry does not share a name with an existing server.
        if (config.Servers.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            name += " (Nexus)";
        config.Servers.Add(new ServerConnection
        {
            Name = name,
            Host = "Nexus ataması",
            Port = 443,
            UseTls = true,
            BackupDestination = BackupDestinationType.NexusStorage,
        });
        return true;
    }

    public static async Task SyncSilentlyAsync()
    {
        if (!File.Exists(Path.Combine(NexusControlClient.DefaultStoreDirectory, "state.bin"))) return;
        if (!await SyncGate.WaitAsync(0)) return;
        try
        {
            LastResult = await Client.SynchronizeAsync();
        }
        catch (Exception ex)
        {
            Log.Warning("Nexus bağlantısı tamamlanamadı ({ErrorType}).", ex.GetType().Name);
        }
        finally { SyncGate.Release(); }
    }

    public static void RecordBackupResult(bool success, string jobType)
    {
        if (!File.Exists(Path.Combine(NexusControlClient.DefaultStoreDirectory, "state.bin"))) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Blank job types become "backup", and job types longer than 40 characters are cut to
            // their first 40.
            var safeType = string.IsNullOrWhiteSpace(jobType) ? "backup" : jobType.Length <= 40 ? jobType : jobType[..40];
            // Blocks the calling thread until queuing finishes; the three-second token is passed
            // so the queue call can be cancelled.
            Client.QueueEventAsync(new NexusEvent(Guid.NewGuid().ToString(), success ? "backup_completed" : "backup_failed",
                DateTimeOffset.UtcNow.ToString("O"), null, safeType, null, null, null), cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Warning("Nexus işlem bildirimi kuyruğa alınamadı ({ErrorType}).", ex.GetType().Name);
        }
    }
}
