using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;

namespace BackupClient.BackupEngine.Engine;

/// <summary>
/// Artışlı yedekleme motoru.
/// Önceki yedekten değişmiş ve yeni dosyaları tespit eder.
/// </summary>
public sealed class IncrementalBackupEngine
{
    private readonly IIntegrityService _integrityService;
    private readonly ILogger _logger = Log.ForContext<IncrementalBackupEngine>();

    public IncrementalBackupEngine(IIntegrityService integrityService)
    {
        _integrityService = integrityService;
    }

    /// <summary>
    /// Mevcut dosya listesini önceki manifest ile karşılaştırarak değişmiş/yeni dosyaları döndürür.
    /// </summary>
    public Task<List<FileManifestEntry>> DetectChangesAsync(
        BackupManifest? previousManifest,
        List<FileManifestEntry> currentFiles,
        ChangeDetectionMethod method,
        CancellationToken ct = default)
    {
        // With no prior manifest or an empty one, every current file counts as changed and the
        // same list instance is returned.
        if (previousManifest is null || previousManifest.Files.Count == 0)
        {
            _logger.Information("Önceki manifest yok, tüm dosyalar yedeklenecek: {Count}", currentFiles.Count);
            return Task.FromResult(currentFiles);
        }

        // Paths match case-insensitively. Two previous entries that differ only in case make
        // ToDictionary throw.
        var previousLookup = previousManifest.Files
            .ToDictionary(f => f.RelativePath, StringComparer.OrdinalIgnoreCase);

        var changed = new List<FileManifestEntry>();

        foreach (var file in currentFiles)
        {
            ct.ThrowIfCancellationRequested();

            if (!previousLookup.TryGetValue(file.RelativePath, out var prev))
            {
                // Yeni dosya.
                changed.Add(file);
                continue;
            }

            // Hash and SizeTimestampAndHash compare FileHash; if hashes were not computed both sides may
            // be null and compare equal, so Hash alone then reports no change. An unknown method
            // treats every file as changed.
            var hasChanged = method switch
            {
                ChangeDetectionMethod.SizeAndTimestamp =>
                    file.FileSize != prev.FileSize || file.LastWriteTimeUtc != prev.LastWriteTimeUtc,
                ChangeDetectionMethod.Hash =>
                    !string.Equals(file.FileHash, prev.FileHash, StringComparison.OrdinalIgnoreCase),
                ChangeDetectionMethod.SizeTimestampAndHash =>
                    file.FileSize != prev.FileSize ||
                    file.LastWriteTimeUtc != prev.LastWriteTimeUtc ||
                    !string.Equals(file.FileHash, prev.FileHash, StringComparison.OrdinalIgnoreCase),
                _ => true
            };

            if (hasChanged) changed.Add(file);
        }

        _logger.Information("Değişim tespiti tamamlandı: {Changed}/{Total} dosya değişmiş",
            changed.Count, currentFiles.Count);

        return Task.FromResult(changed);
    }
}
