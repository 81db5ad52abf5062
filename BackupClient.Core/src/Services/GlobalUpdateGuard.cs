/*
 * Holds the latest update-check response behind a lock together with a locked flag, and mirrors
 * the response to a JSON file in the application data folder. Activate stores the response, sets
 * the flag and writes the file; Clear resets both and deletes the file. File errors are swallowed
 * in both paths, so the in-memory state changes even when the disk write or delete fails.
 */
using System.Text.Json;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;

namespace BackupClient.Core.Services;

/// <summary>
/// Process-wide update lock; the current update response is persisted to disk.
/// </summary>
public sealed class GlobalUpdateGuard : IGlobalUpdateGuard
{
    private readonly object _sync = new();
    private readonly string _cachePath = Path.Combine(AbClientPaths.AppDataAbRoot(), "update_guard.json");
    private UpdateCheckResponse? _current;

    public bool IsLocked { get; private set; }

    public UpdateCheckResponse? Current
    {
        get
        {
            lock (_sync)
                return _current;
        }
    }

    public void Activate(UpdateCheckResponse response)
    {
        lock (_sync)
        {
            _current = response;
            IsLocked = true;
            TryPersist();
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _current = null;
            IsLocked = false;
            try
            {
                if (File.Exists(_cachePath))
                    File.Delete(_cachePath);
            }
            catch
            {
                // ignore
            }
        }
    }

    private void TryPersist()
    {
        try
        {
            var dir = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // Serializes _current, which Activate has just set, so this must run inside the lock
            // to write the same response that is held in memory.
            var json = JsonSerializer.Serialize(_current, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_cachePath, json);
        }
        catch
        {
            // ignore
        }
    }
}
