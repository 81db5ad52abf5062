/*
 * Drives the uninstaller end to end as a child dotnet process and asserts on its exit code, its
 * run log and which folders survive. Each test instance creates a fresh temp root with home and
 * tmp subfolders and points the child's HOME and TMPDIR at them. The run log is read back from
 * that tmp folder, and the root is deleted on dispose.
 */
using System.Diagnostics;
using Xunit;

namespace BackupClient.Tests.Uninstall;

/// <summary>
/// Runs the real Backup.Uninstall program in a child process with its own HOME and TMPDIR, so the
/// cleanup it does never touches this machine's profile and runs never share a log folder. The
/// machine-wide data folder (CommonApplicationData, /usr/share/JalriDex here) cannot be moved, so
/// these tests run alone, after the others, to not purge it under another test.
/// </summary>
[Collection(nameof(UninstallerRunsAlone))]
public sealed class UninstallerTests : IDisposable
{
    /// <summary>
    /// The GUID suffix keeps a root left behind by a failed delete from being reused by a later
    /// test.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "uninst-test-" + Guid.NewGuid().ToString("N"));
    private string Home => Path.Combine(_root, "home");
    private string Tmp => Path.Combine(_root, "tmp");

    public UninstallerTests()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Tmp);
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(_root, recursive: true);
        }
        catch
        {
            // best-effort
        }
    }

    private int RunUninstaller(params string[] args)
    {
        // Uses the dotnet host exposed by the test runner, falling back to dotnet on PATH, and
        // runs the uninstaller assembly that sits next to the test binaries.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Backup.Uninstall.dll"));
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment["TMPDIR"] = Tmp;
        // Without the XDG variables, .NET resolves the roaming and local data folders under the
        // fake HOME, which the cleanup test relies on.
        psi.Environment.Remove("XDG_CONFIG_HOME");
        psi.Environment.Remove("XDG_DATA_HOME");

        using var p = Process.Start(psi)!;
        // Both streams are drained concurrently before waiting, so a full pipe buffer cannot stall
        // the child.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // The child gets two minutes to finish. Any stderr text is tolerated unless it reports an
        // unhandled exception.
        Assert.True(p.WaitForExit(120_000), "uninstaller did not finish");
        Assert.True(error.Result.Length == 0 || !error.Result.Contains("Unhandled exception"), error.Result);
        // Output is awaited only to complete the read, and its text is not checked.
        _ = output.Result;
        return p.ExitCode;
    }

    private string? ReadRunLog()
    {
        // SingleOrDefault allows at most one run log per test root and throws if two match.
        var log = Directory.GetFiles(Tmp, "JalriDex-Uninstall-*.log").SingleOrDefault();
        return log == null ? null : File.ReadAllText(log);
    }

    /// <summary>
    /// Switches match regardless of case, leading spaces and /, - or -- prefixes. Very silent alone
    /// gives Upgrade mode, which keeps the machine-wide data. A purge switch gives Silent mode, and
    /// force-cleanup-only gives its own mode, and both of those remove the data.
    /// </summary>
    [Theory]
    [InlineData(new[] { "/VERYSILENT" }, "Mod: Upgrade, ProgramData korunacak: true")]
    [InlineData(new[] { " -silent", "--PurgeData" }, "Mod: Silent, ProgramData korunacak: false")]
    [InlineData(new[] { "-verysilent", "-purgedata" }, "Mod: Silent, ProgramData korunacak: false")]
    [InlineData(new[] { "-force-cleanup-only", "--quiet" }, "Mod: ForceCleanupOnly, ProgramData korunacak: false")]
    public void Switches_pick_the_uninstall_mode(string[] args, string expectedModeLine)
    {
        Assert.Equal(0, RunUninstaller(args));
        Assert.Contains(expectedModeLine, ReadRunLog());
    }

    [Theory]
    [InlineData("")]
    [InlineData("--quiet")]
    public void Without_a_silent_switch_the_unanswered_confirmation_cancels_with_2(string args)
    {
        // --quiet only hides the result box; the confirmation still comes first, and with no
        // desktop to show it the default "No" stands.
        Assert.Equal(2, RunUninstaller(args.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        // The start message must be absent from the log, so cancelling happens before any removal
        // step.
        Assert.DoesNotContain("Kaldırma başladı.", ReadRunLog());
    }

    [Fact]
    public void Forced_cleanup_removes_the_product_folders_and_leaves_others()
    {
        // Product folders are created under the fake config, local data and tmp roots, next to an
        // unrelated vendor folder that must survive.
        var roaming = Path.Combine(Home, ".config", "JalriDex");
        var local = Path.Combine(Home, ".local", "share", "JalriDex");
        var temp = Path.Combine(Tmp, "JalriDex");
        var other = Path.Combine(Home, ".config", "OtherVendor");
        foreach (var dir in new[] { Path.Combine(roaming, "License"), local, temp, other })
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "data.json"), "{}");
        }

        // The roaming folder goes away together with its nested License subfolder.
        Assert.Equal(0, RunUninstaller("--force-cleanup-only", "--quiet"));

        Assert.False(Directory.Exists(roaming));
        Assert.False(Directory.Exists(local));
        Assert.False(Directory.Exists(temp));
        Assert.True(File.Exists(Path.Combine(other, "data.json")));
    }

    [Fact]
    public void Full_silent_uninstall_with_nothing_installed_logs_its_steps_and_exits_0()
    {
        // With nothing installed, the run still walks every step: no MSI codes, the fallback
        // cleanup, no local license file, then completion.
        Assert.Equal(0, RunUninstaller("/verysilent", "/purgedata"));

        var log = ReadRunLog();
        Assert.NotNull(log);
        Assert.Contains("Kaldırma başladı.", log);
        Assert.Contains("MSI ürün kodları: (none)", log);
        Assert.Contains("Zorunlu temizlik (yedek yol) başladı.", log);
        Assert.Contains("Yerel lisans dosyası bulunamadı", log);
        Assert.Contains("Kaldırma tamamlandı.", log);
    }
}

/// <summary>
/// DisableParallelization stops this collection from running alongside any other test collection.
/// </summary>
[CollectionDefinition(nameof(UninstallerRunsAlone), DisableParallelization = true)]
public sealed class UninstallerRunsAlone;
