/*
 * Checks the file helpers used around a server backup. These cover the snapshot manifest written
 * into a session folder, how two copies of a file are compared under each change detection method,
 * the name a source is stored under, and the side log of support highlights. Write creates files
 * under a per-test temporary root and, unless told otherwise, stamps each with one fixed UTC write
 * time. Files written at different moments therefore share a timestamp, and only their size or
 * content tells them apart.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BackupClient.Core.Services;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Logging;
using Xunit;

namespace BackupClient.Tests.Servers;

public sealed class ServerBackupSupportTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "servers-tests-" + Guid.NewGuid().ToString("N"));

    public ServerBackupSupportTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch { }
    }

    private string Write(string relative, string content, DateTime? lastWriteUtc = null)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // The shared default stamp is what lets the size-and-timestamp method treat the files
        // below as equal.
        File.SetLastWriteTimeUtc(path, lastWriteUtc ?? new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        return path;
    }

    [Fact]
    public async Task Snapshot_manifest_lists_every_session_file_with_its_hash_and_leaves_itself_out()
    {
        Write("Files/Set/a.txt", "alpha");
        Write("SQL/db.bak", "bak");

        // The manifest is written twice, so the second run finds the first manifest on disk and
        // must still list only the two session files.
        await BackupSnapshotManifest.WriteAsync(_root);
        await BackupSnapshotManifest.WriteAsync(_root);

        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, BackupSnapshotManifest.FileName)));
        var files = doc.RootElement.GetProperty("Files").EnumerateArray().ToList();
        // Paths are relative to the root and use forward slashes.
        Assert.Equal(new[] { "Files/Set/a.txt", "SQL/db.bak" }, files.Select(f => f.GetProperty("RelativePath").GetString()));
        // Sha256 is uppercase hex of SHA-256 over the content, and Size is the byte count, 5 for
        // "alpha".
        Assert.Equal(Convert.ToHexString(SHA256.HashData("alpha"u8.ToArray())), files[0].GetProperty("Sha256").GetString());
        Assert.Equal(5, files[0].GetProperty("Size").GetInt64());
    }

    [Fact]
    public void Size_and_timestamp_match_ignores_content_while_hash_methods_read_it()
    {
        // Both files are 4 bytes and carry the same stamp, but their content differs.
        var source = Write("src/a.txt", "aaaa");
        var sameStamp = Write("old/a.txt", "bbbb");

        // SizeAndTimestamp never reads content, so it reports a match; both methods that include
        // Hash read it and report no match.
        Assert.True(BackupFileIntegrity.FilesMatch(source, sameStamp, ChangeDetectionMethod.SizeAndTimestamp));
        Assert.False(BackupFileIntegrity.FilesMatch(source, sameStamp, ChangeDetectionMethod.SizeTimestampAndHash));
        Assert.False(BackupFileIntegrity.FilesMatch(source, sameStamp, ChangeDetectionMethod.Hash));
    }

    [Fact]
    public void Hash_match_ignores_the_timestamp_but_the_other_methods_do_not()
    {
        var source = Write("src/b.txt", "same");
        // Same content as the source, but an older stamp.
        var touched = Write("old/b.txt", "same", new DateTime(2020, 5, 5, 0, 0, 0, DateTimeKind.Utc));

        Assert.True(BackupFileIntegrity.FilesMatch(source, touched, ChangeDetectionMethod.Hash));
        Assert.False(BackupFileIntegrity.FilesMatch(source, touched, ChangeDetectionMethod.SizeAndTimestamp));
        Assert.False(BackupFileIntegrity.FilesMatch(source, touched, ChangeDetectionMethod.SizeTimestampAndHash));
        // A target that does not exist never matches, even under Hash.
        Assert.False(BackupFileIntegrity.FilesMatch(source, Path.Combine(_root, "old/missing.txt"), ChangeDetectionMethod.Hash));
    }

    [Fact]
    public void Storage_name_is_the_folder_of_a_folder_source_and_the_parent_of_a_file_source()
    {
        var file = Write("Docs/Reports/q1.xlsx", "x");

        Assert.Equal("Reports", BackupFileIntegrity.SourceStorageName(new BackupSourceConfig { Path = Path.GetDirectoryName(file)!, IsDirectory = true }));
        Assert.Equal("Reports", BackupFileIntegrity.SourceStorageName(new BackupSourceConfig { Path = file, IsDirectory = false }));
        // For an Ftp source the trailing slash is ignored and the last path segment is used; the
        // root "/" has no segment and gives an empty name.
        Assert.Equal("exports", BackupFileIntegrity.SourceStorageName(new BackupSourceConfig { SourceType = "Ftp", Path = "/data/exports/", IsDirectory = true }));
        Assert.Equal(string.Empty, BackupFileIntegrity.SourceStorageName(new BackupSourceConfig { SourceType = "Ftp", Path = "/", IsDirectory = true }));
    }

    [Fact]
    public void Support_highlights_keep_only_error_and_warning_lines_beside_the_session_log()
    {
        // The log file itself is never created; only its path is used to place the highlights
        // file.
        var log = Path.Combine(_root, "manual-backup-srv.log");

        // The line with the error marker is appended and the call returns true; a plain progress
        // line is not appended, and a null log path returns false.
        Assert.True(SupportDiagnosticHighlighter.TryAppendSupportHighlight(log, "[10:00:01] ✗ HATA: disk dolu"));
        Assert.False(SupportDiagnosticHighlighter.TryAppendSupportHighlight(log, "[10:00:02] Dosya kopyalandı"));
        Assert.False(SupportDiagnosticHighlighter.TryAppendSupportHighlight(null, "✗ yolsuz"));

        // The highlights file sits beside the log, named by inserting .highlights before .log, and
        // holds only the error line.
        Assert.Equal(new[] { "[10:00:01] ✗ HATA: disk dolu" }, File.ReadAllLines(Path.Combine(_root, "manual-backup-srv.highlights.log")));
    }
}
