/*
 * Exercises the restore helpers on real files under a per-test temporary folder: ZIP extraction
 * into a target, the disk-space check before a SQL restore, and the choice of a writable staging
 * folder. xUnit creates a new class instance for each test, so every test gets its own root, made
 * in the constructor and deleted in Dispose. MakeZip builds archives from name/text pairs. Extract
 * fixes the remaining arguments to null and CancellationToken.None, so each test sets only
 * overwrite and folder preservation.
 */
using System.IO.Compression;
using System.Text;
using BackupClient.Core.Restore;
using Xunit;

namespace BackupClient.Tests.Restore;

public sealed class RestoreHelpersTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jalridex-restore-tests-" + Guid.NewGuid().ToString("N"));

    public RestoreHelpersTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open does not fail the test run.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private string MakeZip(params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // UTF8Encoding(false) writes no byte-order mark, so each entry's byte length equals
            // the length of its ASCII text, which the byte counts below depend on.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }

        return path;
    }

    private static Task<RestoreExtractResult> Extract(string zip, string target, bool overwrite, bool preserve) =>
        FolderFileZipExtractHelper.ExtractZipAllAsync(zip, target, overwrite, preserve, null, null, CancellationToken.None);

    [Fact]
    public async Task Zip_is_extracted_with_its_folders_and_verified_on_disk()
    {
        var zip = MakeZip(("docs/a.txt", "alfa"), ("docs/sub/b.txt", "beta!"));
        var target = Path.Combine(_root, "out");

        var result = await Extract(zip, target, overwrite: false, preserve: true);

        Assert.True(result.Success);
        Assert.True(result.DiskVerificationPassed);
        Assert.Equal(2, result.ExtractedFileCount);
        // 9 bytes in total: "alfa" is 4 and "beta!" is 5.
        Assert.Equal(9, result.ExtractedBytes);
        Assert.Equal("beta!", File.ReadAllText(Path.Combine(target, "docs", "sub", "b.txt")));
    }

    [Fact]
    public async Task Flattened_names_that_repeat_get_a_number()
    {
        var zip = MakeZip(("x/r.txt", "1"), ("y/r.txt", "2"));
        var target = Path.Combine(_root, "flat");

        // preserve false drops the folders, so both entries are named r.txt in the target; the
        // second one gets _2 before the extension.
        var result = await Extract(zip, target, overwrite: false, preserve: false);

        Assert.True(result.Success);
        Assert.Equal("1", File.ReadAllText(Path.Combine(target, "r.txt")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(target, "r_2.txt")));
        Assert.False(Directory.Exists(Path.Combine(target, "x")));
    }

    [Fact]
    public async Task Entry_climbing_out_of_the_target_is_refused_and_the_rest_extracted()
    {
        var zip = MakeZip(("../evil.txt", "x"), ("ok.txt", "fine"));
        var target = Path.Combine(_root, "slip");

        var result = await Extract(zip, target, overwrite: false, preserve: true);

        // The outside entry is listed in FailedEntries while Success stays true, unlike the
        // existing-file case below, where a failed entry makes Success false.
        Assert.True(result.Success);
        Assert.Contains("../evil.txt", result.FailedEntries);
        // Nothing was written in the parent of the target, where the entry's path points.
        Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
        Assert.True(File.Exists(Path.Combine(target, "ok.txt")));
    }

    [Theory]
    [InlineData(false, "old")]
    [InlineData(true, "new")]
    public async Task Existing_file_is_replaced_only_with_overwrite(bool overwrite, string expected)
    {
        var zip = MakeZip(("f.txt", "new"));
        // The target name includes the flag, so the two theory rows never share a folder.
        var target = Path.Combine(_root, "exist-" + overwrite);
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "f.txt"), "old");

        var result = await Extract(zip, target, overwrite, preserve: true);

        Assert.Equal(expected, File.ReadAllText(Path.Combine(target, "f.txt")));
        // Without overwrite, the existing file stays, the entry is reported as failed, and Success
        // is false.
        Assert.Equal(overwrite, result.Success);
        Assert.Equal(!overwrite, result.FailedEntries.Contains("f.txt"));
    }

    [Fact]
    public async Task Missing_zip_fails_with_a_message()
    {
        var result = await Extract(Path.Combine(_root, "none.zip"), Path.Combine(_root, "none"), false, true);

        Assert.False(result.Success);
        Assert.Equal("ZIP dosyası bulunamadı.", result.ErrorMessage);
    }

    [Fact]
    public void Disk_check_needs_the_scaled_backup_size_plus_the_reserve()
    {
        var bak = Path.Combine(_root, "db.bak");
        File.WriteAllBytes(bak, new byte[1000]);

        // 1000 bytes times 1.15 is 1150, and adding the reserve of 100 gives 1250 required.
        var ok = SqlRestoreDiskSpaceHelper.TryCheckDiskSpace(bak, 1.15, 100, out var size, out var required, out var free, out var message);

        Assert.True(ok);
        Assert.Null(message);
        Assert.Equal(1000, size);
        Assert.Equal(1250, required);
        Assert.True(free >= required);
    }

    [Fact]
    public void Disk_check_refuses_when_the_drive_is_too_small()
    {
        var bak = Path.Combine(_root, "big.bak");
        File.WriteAllBytes(bak, new byte[10]);

        // A reserve of long.MaxValue / 2 exceeds the free space of any drive, so the check has to
        // refuse.
        var ok = SqlRestoreDiskSpaceHelper.TryCheckDiskSpace(bak, 1.0, long.MaxValue / 2, out _, out var required, out var free, out var message);

        Assert.False(ok);
        Assert.True(free < required);
        Assert.StartsWith("Yetersiz disk alanı.", message);
    }

    [Theory]
    [InlineData("")]
    [InlineData("missing.bak")]
    public void Disk_check_without_a_backup_file_fails_with_a_message(string name)
    {
        // An empty name is passed as it is; any other name is a file that is never created under
        // the root.
        var path = name.Length == 0 ? name : Path.Combine(_root, name);

        Assert.False(SqlRestoreDiskSpaceHelper.TryCheckDiskSpace(path, 1.15, 0, out _, out _, out _, out var message));
        Assert.False(string.IsNullOrWhiteSpace(message));
    }

    [Fact]
    public void Writable_backup_directory_from_sql_is_used_as_the_staging_root()
    {
        var dir = Path.Combine(_root, "sqlbackup");
        var log = new List<string>();

        // The path is given with a trailing separator, and the resolver returns the full path
        // without it.
        var resolved = SqlRestoreBackupDirectoryResolver.ResolveLocalWritableStagingRoot(dir + Path.DirectorySeparatorChar, log.Add);

        Assert.Equal(Path.GetFullPath(dir), resolved);
        // GetFiles throws on a missing folder, so this also shows that the resolver created the
        // directory and left no file in it.
        Assert.Empty(Directory.GetFiles(dir));
        Assert.Contains(log, l => l.Contains("BackupDirectory (validated)"));
    }
}
