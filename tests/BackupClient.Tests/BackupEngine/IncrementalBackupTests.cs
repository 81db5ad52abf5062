/*
 * Drives the backup engine's parts end to end on temporary folders. RunBackupAsync loads the
 * previous manifest and scans the source into a new one. It then asks IncrementalBackupEngine
 * which entries changed, stores each changed file as GZip-compressed 1 KB chunks named by file
 * hash and chunk index, and saves the manifest for the next run. The first test chains three such
 * runs over one store, so each run compares against the manifest that the previous run saved. The
 * other tests compare the detection methods on hand-built entries, round-trip GZip, and map
 * destination types to providers. One HMAC service is shared by the manifest manager and the
 * engine.
 */
using System.Text;
using BackupClient.BackupEngine.Engine;
using BackupClient.BackupEngine.Providers;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Security.Integrity;
using Xunit;

namespace BackupClient.Tests.BackupEngine;

public sealed class IncrementalBackupTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("h002-engine-").FullName;
    private readonly HmacIntegrityService _integrity = new();

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// One backup run as the engine's pieces make it: scan into a manifest, keep what changed since
    /// the previous manifest, store each changed file as GZip chunks, save the manifest.
    /// </summary>
    private async Task<List<FileManifestEntry>> RunBackupAsync(string source, string store, string manifestPath)
    {
        var manifests = new ManifestManager(_integrity);
        // On the first run no manifest file exists yet, and every scanned file then counts as
        // changed: the first run reports both files.
        var previous = await manifests.LoadManifestAsync(manifestPath);
        // The "~tmp" pattern keeps rapor.~tmp out of the scan; computeHash: true fills FileHash,
        // which the chunk names and the hash comparison both need.
        var current = await manifests.CreateManifestAsync("client-1", "Belgeler", [source], ["~tmp"], computeHash: true);
        var changed = await new IncrementalBackupEngine(_integrity).DetectChangesAsync(previous, current.Files, ChangeDetectionMethod.SizeTimestampAndHash);

        // With 1 KB chunks the 2500-byte file splits into 1024 + 1024 + 452 bytes, that is 3
        // chunks.
        var chunks = new ChunkProcessor(chunkSizeKb: 1);
        var gzip = new GZipCompressionService();
        foreach (var entry in changed)
        {
            await chunks.ProcessFileChunksAsync(Path.Combine(source, entry.RelativePath), async (data, index, total) =>
            {
                // Chunk names depend on the content hash, so new content for a file gets new chunk
                // files, and the old chunks stay in the store.
                var chunkPath = Path.Combine(store, $"{entry.FileHash}.{index}.gz");
                await File.WriteAllBytesAsync(chunkPath, gzip.Compress(data));
                // The callback runs once per chunk and overwrites ChunkCount with the same total
                // each time.
                entry.ChunkCount = total;
            });
        }
        await manifests.SaveManifestAsync(current, manifestPath);
        return changed;
    }

    [Fact]
    public async Task Folder_backs_up_into_chunks_and_manifest_then_only_the_changed_file_follows()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "src")).FullName;
        var store = Directory.CreateDirectory(Path.Combine(_root, "store")).FullName;
        var manifestPath = Path.Combine(_root, "manifest.json");
        Directory.CreateDirectory(Path.Combine(source, "alt"));
        var big = new byte[2500];
        new Random(7).NextBytes(big);
        await File.WriteAllBytesAsync(Path.Combine(source, "alt", "veri.bin"), big);
        await File.WriteAllTextAsync(Path.Combine(source, "not.txt"), "ilk sürüm");
        await File.WriteAllTextAsync(Path.Combine(source, "rapor.~tmp"), "hariç");

        var first = await RunBackupAsync(source, store, manifestPath);
        // Only veri.bin and not.txt count; the excluded .~tmp file is neither scanned nor stored.
        Assert.Equal(2, first.Count);
        var veriEntry = first.Single(f => f.RelativePath == Path.Combine("alt", "veri.bin"));
        Assert.Equal(3, veriEntry.ChunkCount);
        // The 3 chunks of veri.bin plus 1 chunk for the short not.txt make 4 files.
        Assert.Equal(4, Directory.GetFiles(store).Length);
        // Decompressing chunks 0, 1 and 2 in index order and concatenating them must give back the
        // original 2500 bytes.
        var restored = Enumerable.Range(0, 3).SelectMany(i => new GZipCompressionService().Decompress(File.ReadAllBytes(Path.Combine(store, $"{veriEntry.FileHash}.{i}.gz")))).ToArray();
        Assert.Equal(big, restored);

        var saved = await new ManifestManager(_integrity).LoadManifestAsync(manifestPath);
        Assert.Equal(2, saved!.TotalFileCount);
        // TotalSize is measured in bytes: 2500 plus the UTF-8 length of the text, where ü takes
        // two bytes, so the size is not the character count.
        Assert.Equal(big.Length + Encoding.UTF8.GetByteCount("ilk sürüm"), saved.TotalSize);

        await File.WriteAllTextAsync(Path.Combine(source, "not.txt"), "ikinci sürüm");
        var second = await RunBackupAsync(source, store, manifestPath);
        Assert.Equal("not.txt", Assert.Single(second).RelativePath);
        // Only not.txt changed, so a single new chunk arrives under its new hash, giving 4 + 1 = 5
        // files.
        Assert.Equal(5, Directory.GetFiles(store).Length);

        var third = await RunBackupAsync(source, store, manifestPath);
        // Nothing changed since the second run, so no file is reported and no chunk is written.
        Assert.Empty(third);
        Assert.Equal(5, Directory.GetFiles(store).Length);
    }

    [Fact]
    public async Task Each_detection_method_sees_only_its_own_kind_of_change()
    {
        // A fixed UTC time keeps the timestamps equal unless a case moves one on purpose.
        var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        FileManifestEntry Entry(string path, long size, string hash, DateTime? at = null) =>
            new() { RelativePath = path, FileSize = size, FileHash = hash, LastWriteTimeUtc = at ?? time };
        var previous = new BackupManifest { Files = [Entry("A.txt", 10, "aa"), Entry("b.txt", 10, "bb"), Entry("c.txt", 10, "cc")] };
        // a.txt differs from A.txt only in case; b.txt has new content under the same size and
        // time; c.txt was only touched; d.txt is new.
        List<FileManifestEntry> current = [Entry("a.txt", 10, "AA"), Entry("b.txt", 10, "b2"), Entry("c.txt", 10, "cc", time.AddSeconds(1)), Entry("d.txt", 1, "dd")];
        var engine = new IncrementalBackupEngine(_integrity);

        async Task<string[]> Changed(ChangeDetectionMethod method) =>
            (await engine.DetectChangesAsync(previous, current, method)).Select(f => f.RelativePath).ToArray();

        // Worked through the cases: SizeAndTimestamp matches a.txt to A.txt regardless of case and
        // never reads the hash, so only the touched c.txt and the new d.txt differ. Hash ignores
        // c.txt's new time and also treats "AA" like "aa", yet catches b.txt. The combined method
        // reports the union of both results.
        Assert.Equal(["c.txt", "d.txt"], await Changed(ChangeDetectionMethod.SizeAndTimestamp));
        Assert.Equal(["b.txt", "d.txt"], await Changed(ChangeDetectionMethod.Hash));
        Assert.Equal(["b.txt", "c.txt", "d.txt"], await Changed(ChangeDetectionMethod.SizeTimestampAndHash));
    }

    [Fact]
    public async Task GZip_round_trips_bytes_and_files()
    {
        var gzip = new GZipCompressionService();
        var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("yedekleme ", 500)));
        var packed = gzip.Compress(data);
        Assert.True(packed.Length < data.Length);
        Assert.Equal(data, gzip.Decompress(packed));

        var plain = Path.Combine(_root, "a.txt");
        await File.WriteAllBytesAsync(plain, data);
        await gzip.CompressFileAsync(plain, plain + ".gz");
        await gzip.DecompressFileAsync(plain + ".gz", plain + ".out");
        Assert.Equal(data, await File.ReadAllBytesAsync(plain + ".out"));
    }

    [Theory]
    [InlineData(BackupDestinationType.Ftp, typeof(FtpBackupProvider))]
    [InlineData(BackupDestinationType.GoogleDrive, typeof(GoogleDriveBackupProvider))]
    [InlineData(BackupDestinationType.OneDrive, typeof(OneDriveBackupProvider))]
    [InlineData(BackupDestinationType.Dropbox, typeof(DropboxBackupProvider))]
    [InlineData(BackupDestinationType.YandexDisk, typeof(YandexDiskBackupProvider))]
    public void Factory_gives_each_destination_its_provider(BackupDestinationType destination, Type expected)
    {
        // Each supported destination type yields its own provider class, and that provider reports
        // the same DestinationType back.
        var provider = BackupProviderFactory.CreateProvider(destination);
        Assert.IsType(expected, provider);
        Assert.Equal(destination, provider.DestinationType);
    }

    [Theory]
    [InlineData(BackupDestinationType.Server)]
    [InlineData(BackupDestinationType.LocalDisk)]
    [InlineData(BackupDestinationType.SqlMirror)]
    public void Factory_refuses_a_destination_without_provider(BackupDestinationType destination) =>
        Assert.Throws<NotSupportedException>(() => BackupProviderFactory.CreateProvider(destination));
}
