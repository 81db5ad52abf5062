/*
 * Builds a backup manifest by recursively listing every file under each source root, skipping
 * excluded paths and optionally hashing each file through the integrity service. It then fills in
 * the file count and total size. The manifest can be written to disk as indented JSON and read
 * back.
 */
using Serilog;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using System.Text.Json;

namespace BackupClient.BackupEngine.Engine;

/// <summary>
/// Manifest oluşturma ve yönetme.
/// </summary>
public sealed class ManifestManager
{
    private readonly IIntegrityService _integrityService;
    private readonly ILogger _logger = Log.ForContext<ManifestManager>();

    public ManifestManager(IIntegrityService integrityService)
    {
        _integrityService = integrityService;
    }

    /// <summary>
    /// Kaynak yollardan manifest oluşturur.
    /// </summary>
    public async Task<BackupManifest> CreateManifestAsync(
        string clientId,
        string backupSetName,
        List<string> sourcePaths,
        List<string> excludePatterns,
        bool computeHash = false,
        CancellationToken ct = default)
    {
        var manifest = new BackupManifest
        {
            ClientId = clientId,
            BackupSetName = backupSetName,
            CreatedAtUtc = DateTime.UtcNow
        };

        foreach (var root in sourcePaths)
        {
            // A missing root is logged and skipped rather than failing the whole manifest, so the
            // result may cover only some of the requested roots.
            if (!Directory.Exists(root))
            {
                _logger.Warning("Kaynak yol bulunamadı: {Path}", root);
                continue;
            }

            await ScanDirectoryAsync(manifest, root, excludePatterns, computeHash, ct);
        }

        manifest.TotalFileCount = manifest.Files.Count;
        // Totals are filled in only after all roots are scanned, and they reflect the file sizes
        // read at scan time.
        manifest.TotalSize = manifest.Files.Sum(f => f.FileSize);

        _logger.Information("Manifest oluşturuldu: {FileCount} dosya, {TotalSize} byte",
            manifest.TotalFileCount, manifest.TotalSize);

        return manifest;
    }

    /// <summary>
    /// Manifest'i JSON olarak diske kaydeder.
    /// </summary>
    public async Task SaveManifestAsync(BackupManifest manifest, string filePath, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        await File.WriteAllTextAsync(filePath, json, ct);
        _logger.Information("Manifest kaydedildi: {Path}", filePath);
    }

    /// <summary>
    /// Manifest'i diskten yükler.
    /// </summary>
    public async Task<BackupManifest?> LoadManifestAsync(string filePath, CancellationToken ct = default)
    {
        // A missing file returns null rather than throwing.
        if (!File.Exists(filePath)) return null;
        var json = await File.ReadAllTextAsync(filePath, ct);
        // Default options read the same property names that Serialize wrote, so a saved manifest
        // round-trips.
        return JsonSerializer.Deserialize<BackupManifest>(json);
    }

    private async Task ScanDirectoryAsync(
        BackupManifest manifest,
        string rootPath,
        List<string> excludePatterns,
        bool computeHash,
        CancellationToken ct)
    {
        // The "*.*" pattern matches every file here, and AllDirectories walks the subfolders
        // lazily as the loop advances.
        var files = Directory.EnumerateFiles(rootPath, "*.*", SearchOption.AllDirectories);

        foreach (var fullPath in files)
        {
            ct.ThrowIfCancellationRequested();

            // Paths are relative to the root being scanned, so the root itself is not recorded.
            // For example, root C:\Data and file C:\Data\Docs\a.txt give Docs\a.txt.
            var relativePath = Path.GetRelativePath(rootPath, fullPath);

            // Exclude kontrolü.
            var excluded = excludePatterns.Any(p =>
                relativePath.Contains(p, StringComparison.OrdinalIgnoreCase));

            // Patterns are plain, case-insensitive substrings of the relative path, not globs. For
            // example, "bin" excludes bin\x.dll but also cabinet.txt. An empty pattern list
            // excludes nothing.
            if (excluded) continue;

            var info = new FileInfo(fullPath);
            var entry = new FileManifestEntry
            {
                RelativePath = relativePath,
                FileSize = info.Length,
                LastWriteTimeUtc = info.LastWriteTimeUtc
            };

            // Without computeHash, FileHash is left at its default value, so a later hash-based
            // comparison has no real hash to compare.
            if (computeHash)
            {
                entry.FileHash = await _integrityService.ComputeFileHashAsync(fullPath, ct);
            }

            manifest.Files.Add(entry);
        }
    }
}
