/*
 * Keeps the restore history as one indented JSON array in the given file. Each add reads the whole
 * file, puts the new record first, keeps the first 300 and rewrites the file. A single-slot
 * semaphore serializes the reads and adds made through one instance.
 */
using System.IO;
using System.Text.Json;
using BackupClient.UI.Views.Pages;

namespace BackupClient.UI.Services;

/// <summary>
/// The restore history file: newest record first, at most 300 records, the same file the
/// restore page's history grid loads.
/// </summary>
public sealed class RestoreHistoryCatalog(string historyFilePath)
{
    private const int MaxRecords = 300;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task AddRestoreHistoryAsync(RestoreHistoryItem item, CancellationToken ct)
    {
        // Holding the gate across both read and write stops two adds from reading the same list,
        // where one would drop the other's record.
        await _gate.WaitAsync(ct);
        try
        {
            var items = await ReadAsync(ct);
            items.Insert(0, item);
            var folder = Path.GetDirectoryName(historyFilePath);
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);
            // With 300 stored records the new one makes 301, and the oldest one, which is last, is
            // cut off.
            var json = JsonSerializer.Serialize(items.Take(MaxRecords).ToList(), new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(historyFilePath, json, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<List<RestoreHistoryItem>> GetHistoryAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await ReadAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<RestoreHistoryItem>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(historyFilePath))
            return new List<RestoreHistoryItem>();
        try
        {
            var json = await File.ReadAllTextAsync(historyFilePath, ct);
            // A file holding JSON null gives an empty list. Read errors other than JsonException
            // reach the caller.
            return JsonSerializer.Deserialize<List<RestoreHistoryItem>>(json) ?? new List<RestoreHistoryItem>();
        }
        catch (JsonException)
        {
            // A damaged file starts a fresh history rather than blocking every restore.
            return new List<RestoreHistoryItem>();
        }
    }
}
