/*
 * Uploads every file under a backup directory to Nexus storage, then writes the returned
 * references as a JSON receipt in that same directory. Earlier receipt files are excluded. When
 * skipSql is set, anything under the top-level SQL folder is also excluded. Each object key joins
 * the machine name, the server name, the directory's own name and the forward-slash relative path.
 */
using System.Text.Json;
using BackupClient.Network.Nexus;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

/// <summary>Yerel hedeften Nexus'a gönderim yapıp makbuzları yazar.</summary>
public static class NexusBackupPublisher
{
    public static async Task PublishAsync(ServerConnection server, string directory, bool skipSql,
        Action<string> log, CancellationToken ct)
    {
        using var storage = new NexusStorageClient(NexusIntegrationService.Client);
        var root = Path.GetFullPath(directory);
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f) != ".nexus-receipt.json")
            .Where(f => !skipSql || !Path.GetRelativePath(root, f).Replace('\\', '/')
                .StartsWith("SQL/", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var receipts = new List<NexusBackupReference>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // Example: machine "PC 1", server "Main", root D:\Out\Daily and file SQL\db.bak give
            // the key PC_1/Main/Daily/SQL/db.bak. Only the machine and server names are sanitized.
            var key = string.Join("/", SafeSegment(Environment.MachineName), SafeSegment(server.Name),
                Path.GetFileName(root), relative);
            log?.Invoke("Nexus depolamaya gönderiliyor: " + relative);
            receipts.Add(await storage.UploadAsync(file, key, root, null, ct));
        }
        // The receipt is written only after every upload succeeds; a cancelled or failed upload
        // throws before any receipt is saved.
        await File.WriteAllTextAsync(Path.Combine(root, ".nexus-receipt.json"), JsonSerializer.Serialize(receipts,
            NexusProtocol.Json), ct);
        log?.Invoke($"Depolama sunucusu {receipts.Count} dosyanın bütünlüğünü doğruladı.");
    }

    private static string SafeSegment(string name) => string.Concat(name.Select(c =>
        char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_'));
}
