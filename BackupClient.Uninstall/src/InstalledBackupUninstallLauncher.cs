/*
 * Locates the installed product's Windows Installer product code and runs msiexec against it,
 * waiting for the exit code. The code comes from the install_info reader first. If that fails, the
 * Uninstall registry keys are scanned in the machine and user hives, in both 64- and 32-bit views.
 * A strict pass requiring WindowsInstaller=1 runs before a relaxed one. The elevation check
 * decides whether msiexec is launched with the runas verb. No state is kept between calls, and
 * each scan reopens the registry.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace BackupClient.Uninstall;

/// <summary>MSI ürün kodu çözümü ve msiexec çalıştırma (EXE üzerinden kaldırma kullanılmaz).</summary>
internal static class InstalledBackupUninstallLauncher
{
    /// <summary>MSI &lt;ProductName&gt; ile aynı; Programlar listesindeki görünen ad.</summary>
    internal const string MsiDisplayName = "JalriDex Control Center";

    /// <summary>
    /// Publisher an Uninstall entry must match, case-insensitively, when it has one; PublisherOk
    /// still accepts entries that have no Publisher value.
    /// </summary>
    private const string Manufacturer = "MimeVik";

    /// <summary>
    /// Built from the System special folder, so the msiexec used is the one in the Windows system
    /// directory regardless of PATH.
    /// </summary>
    internal static string GetMsiExecFullPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");

    internal static bool IsCurrentProcessElevated()
    {
        // Any failure to read the current identity counts as not elevated, which makes
        // StartMsiExecAndWait request elevation through runas.
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(id);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The install_info result wins; the registry scan only runs when that is null or whitespace,
    /// and (null, "none") comes back when both fail.
    /// </summary>
    internal static (string? productCode, string source) TryResolveMsiProductCodeWithSource()
    {
        var fromInfo = InstallInfoReader.TryReadProductCodeWithBraces();
        if (!string.IsNullOrWhiteSpace(fromInfo))
            return (fromInfo, "install_info");

        var fromReg = TryFindMsiProductCodeFromRegistry();
        if (!string.IsNullOrWhiteSpace(fromReg))
            return (fromReg, "registry");

        return (null, "none");
    }

    /// <summary>MSI Uninstall anahtarlarında DisplayName=JalriDex Control Center (veya benzer) eşleşmesi arar.</summary>
    internal static string? TryFindMsiProductCodeFromRegistry()
    {
        // The relaxed pass, which skips the WindowsInstaller flag check, only runs when the strict
        // pass finds neither an exact nor a loose display-name match.
        return ScanForMsiProductCode(strictWindowsInstaller: true) ?? ScanForMsiProductCode(strictWindowsInstaller: false);
    }

    internal static int StartMsiExecAndWait(string msiPath, string arguments)
    {
        // UseShellExecute must stay true, because the runas verb is only honoured through the
        // shell.
        var psi = new ProcessStartInfo
        {
            FileName = msiPath,
            Arguments = arguments,
            UseShellExecute = true,
        };
        // The verb is only set for a non-administrator process, so an already elevated caller
        // starts msiexec without a UAC prompt.
        if (!IsCurrentProcessElevated())
            psi.Verb = "runas";

        // Blocks until msiexec exits; a null process is turned into an exception, which
        // RunMandatoryMsiUninstall catches and logs.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null.");
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>
    /// Windows Installer codes: 0 is success, 1641 is success with a reboot started, and 3010 is
    /// success with a reboot required; all three count as uninstalled.
    /// </summary>
    internal static bool IsMsiUninstallSuccessCode(int code) =>
        code is 0 or 1641 or 3010;

    private static string? ScanForMsiProductCode(bool strictWindowsInstaller)
    {
        // Holds the first key whose display name only loosely matches; it is returned only if no
        // exact match turns up anywhere in the scan.
        string? friendlyFallback = null;

        foreach (var (hive, subPath) in UninstallBasePathsAll())
        {
            // Each base path is read in both views, so the same entry can be seen twice; an exact
            // match returns at once, in the order the paths are yielded.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(subPath);
                    if (uninstall == null)
                        continue;

                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        if (!IsMsiProductCodeRegistryKey(name))
                            continue;

                        using var sk = uninstall.OpenSubKey(name);
                        if (sk == null || !PublisherOk(sk))
                            continue;

                        if (!PassesWindowsInstallerFilter(sk, strictWindowsInstaller))
                            continue;

                        // A missing or non-string DisplayName becomes empty, which fails both the
                        // exact test and the loose test.
                        var display = (sk.GetValue("DisplayName") as string)?.Trim() ?? "";
                        if (string.Equals(display, MsiDisplayName, StringComparison.OrdinalIgnoreCase))
                            return name;

                        if (LooksLikeOurMsiDisplayName(display) && friendlyFallback == null)
                            friendlyFallback = name;
                    }
                }
                catch
                {
                    // ignore hive access errors
                }
            }
        }

        return friendlyFallback;
    }

    private static bool PassesWindowsInstallerFilter(RegistryKey sk, bool strict)
    {
        if (!strict)
            return true;

        // The flag may be stored as a DWORD (boxed int) or as a numeric string; any other type, or
        // no value, fails the strict filter.
        var wi = sk.GetValue("WindowsInstaller");
        if (wi is int iv)
            return iv == 1;
        if (wi is string s && int.TryParse(s, out var si))
            return si == 1;
        return false;
    }

    private static bool LooksLikeOurMsiDisplayName(string display)
    {
        if (display.Contains(MsiDisplayName, StringComparison.OrdinalIgnoreCase))
            return true;
        // Both words must appear, e.g. "JalriDex Control Center x64" matches while "JalriDex
        // Agent" does not.
        if (display.Contains("JalriDex", StringComparison.OrdinalIgnoreCase)
            && display.Contains("Control", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private static bool PublisherOk(RegistryKey sk)
    {
        var pub = (sk.GetValue("Publisher") as string)?.Trim();
        if (string.IsNullOrEmpty(pub))
            return true;
        return pub.Equals(Manufacturer, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMsiProductCodeRegistryKey(string subKeyName)
    {
        // Example: {12345678-1234-1234-1234-123456789ABC} is 38 characters, and the 36 characters
        // between the braces must parse as a GUID.
        if (subKeyName.Length != 38 || subKeyName[0] != '{' || subKeyName[^1] != '}')
            return false;
        return Guid.TryParse(subKeyName.AsSpan(1, 36), out _);
    }

    private static IEnumerable<(RegistryHive Hive, string SubKeyPath)> UninstallBasePathsAll()
    {
        yield return (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        yield return (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
        yield return (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        yield return (RegistryHive.CurrentUser, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
    }
}
