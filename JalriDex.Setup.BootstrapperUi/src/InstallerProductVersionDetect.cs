/*
 * Works out two version numbers for the setup UI and logs: the version of the running bundle and
 * the version of the product already installed. For the bundle, TryResolveBundlePackageVersion
 * walks a fixed priority chain: the command-line /packageVersion, the engine's WixBundleVersion,
 * the process EXE's FileVersion then ProductVersion, two environment variables, and finally the PE
 * values even when they are 1.0.0.0. The display, source and Version wrappers all call this chain.
 * For the installed product, the Control Center EXE's PE version is read first, with HKLM
 * Uninstall entries matched by display name as the fallback. Every raw string goes through
 * ParseVersionLoose, and most failures are caught so callers get null, false or "okunamadı".
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
#pragma warning disable CA1416
using Microsoft.Win32;
#pragma warning restore CA1416
using System.Text.RegularExpressions;
using Shared.Contracts;
using WixToolset.BootstrapperApplicationApi;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Ürün sürümü — çalışan bundle EXE ve kurulu ürün (PE / Registry).
/// </summary>
internal static class InstallerProductVersionDetect
{
    private static bool IsDefaultPlaceholderVersion(Version v) =>
        v.Major == 1 && v.Minor == 0 && v.Build == 0 && v.Revision == 0;

    /// <summary>
    /// Çalışan bundle sürümünü çözer: komut satırı, WixBundleVersion, PE sürümleri, ortam değişkenleri.
    /// </summary>
    public static bool TryResolveBundlePackageVersion(
        IEngine? engine,
        out Version? version,
        out string source,
        out string rawFileVersion,
        out string rawProductVersion,
        out string displayVersion)
    {
        // Outputs are preset so every return, including the final false, leaves defined values;
        // the display defaults to the "okunamadı" text.
        version = null;
        source = "Unknown";
        rawFileVersion = "";
        rawProductVersion = "";
        displayVersion = "okunamadı";

        // An explicit /packageVersion argument wins over every other source, even when its value
        // is 1.0.0.0. PE strings are still read so callers receive them. A present but unparsable
        // argument makes the parser return false, and the chain continues.
        if (TryParsePackageVersionFromCommandLine(out var parsedArg, out var rawArg) && parsedArg is not null)
        {
            version = parsedArg;
            source = "CommandLine";
            // The argument text is shown as typed: "2.3.1-beta" is displayed as given, while
            // version holds 2.3.1.0.
            displayVersion = string.IsNullOrEmpty(rawArg) ? parsedArg.ToString() : rawArg;
            ReadPeVersionStrings(out rawFileVersion, out rawProductVersion);
            return true;
        }

        // Read once here, so the placeholder-aware checks and the last-resort fallbacks below use
        // the same strings.
        ReadPeVersionStrings(out rawFileVersion, out rawProductVersion);

        // Tek gerçek: WiX'in /packageVersion'dan türettiği WixBundleVersion (= UI kurulum ekranındaki sürüm).
        if (engine is not null &&
            TryGetWixBundleVersion(engine, out var wixBv, out var wixBundleDisplay) &&
            wixBv is not null &&
            !IsDefaultPlaceholderVersion(wixBv))
        {
            version = wixBv;
            source = "WixBundleVersion";
            // The display here is ControlCenterReleaseVersion.Display of the parsed value, not the
            // raw variable text.
            displayVersion = wixBundleDisplay;
            return true;
        }

        // WixBundleVersion okunamadı (engine null veya değer boş); FileVersion, sonra ProductVersion.
        var v1 = ParseVersionLoose(rawFileVersion);
        if (v1 is not null && !IsDefaultPlaceholderVersion(v1))
        {
            version = v1;
            source = "FileVersion";
            displayVersion = string.IsNullOrEmpty(rawFileVersion) ? v1.ToString() : rawFileVersion;
            return true;
        }

        var v2 = ParseVersionLoose(rawProductVersion);
        if (v2 is not null && !IsDefaultPlaceholderVersion(v2))
        {
            version = v2;
            source = "ProductVersion";
            displayVersion = string.IsNullOrEmpty(rawProductVersion) ? v2.ToString() : rawProductVersion;
            return true;
        }

        var envManifest = Environment.GetEnvironmentVariable("JALRIDEX_UPDATE_LATEST_VERSION")?.Trim();
        if (!string.IsNullOrEmpty(envManifest))
        {
            var vm = ParseVersionLoose(envManifest);
            if (vm is not null)
            {
                version = vm;
                source = "UpdateManifest";
                displayVersion = envManifest;
                return true;
            }
        }

        var envPkg = Environment.GetEnvironmentVariable("JALRIDEX_PACKAGE_VERSION")?.Trim();
        if (!string.IsNullOrEmpty(envPkg))
        {
            var v3 = ParseVersionLoose(envPkg);
            if (v3 is not null)
            {
                version = v3;
                source = "Environment";
                displayVersion = envPkg;
                return true;
            }
        }

        if (v1 is not null)
        {
            version = v1;
            source = "FileVersion";
            displayVersion = rawFileVersion;
            return true;
        }

        if (v2 is not null)
        {
            version = v2;
            source = "ProductVersion";
            displayVersion = rawProductVersion;
            return true;
        }

        version = null;
        return false;
    }

    /// <summary>
    /// Reads the running process EXE's version resource. A missing path or any exception leaves
    /// both strings empty, which ParseVersionLoose turns into null.
    /// </summary>
    private static void ReadPeVersionStrings(out string rawFileVersion, out string rawProductVersion)
    {
        rawFileVersion = "";
        rawProductVersion = "";
        try
        {
            var p = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(p) || !File.Exists(p))
            {
                return;
            }

            var fvi = FileVersionInfo.GetVersionInfo(p);
            rawFileVersion = (fvi.FileVersion ?? string.Empty).Trim();
            rawProductVersion = (fvi.ProductVersion ?? string.Empty).Trim();
        }
        catch
        {
            /* yok */
        }
    }

    /// <summary>
    /// WiX bundle sürümü (WixBundleVersion); sürüm değişkeni boşsa metin değişkeni denenir.
    /// </summary>
    private static bool TryGetWixBundleVersion(IEngine engine, out Version? version, out string display)
    {
        version = null;
        display = "";
        if (engine is null)
        {
            return false;
        }

        try
        {
            // The version-typed engine variable is tried first, and the string-typed one only when
            // it is empty. Any engine exception or unparsable text gives false, so the caller
            // moves on to the PE versions.
            var raw = (engine.GetVariableVersion("WixBundleVersion") ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(raw))
            {
                raw = (engine.GetVariableString("WixBundleVersion") ?? string.Empty).Trim();
            }

            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            var parsed = ParseVersionLoose(raw);
            if (parsed is null)
            {
                return false;
            }

            version = parsed;
            display = ControlCenterReleaseVersion.Display(parsed);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Scans arguments from index 1, skipping the program path, for a /, - or -- packageVersion
    /// switch. The switch can be written as name=value or as the name followed by a separate value,
    /// and names compare case-insensitively. The first usable switch decides the result:
    /// "/packageVersion=abc" returns false without looking at later arguments.
    /// </summary>
    public static bool TryParsePackageVersionFromCommandLine(out Version? version, out string? raw)
    {
        version = null;
        raw = null;
        string[] a;
        try
        {
            a = Environment.GetCommandLineArgs();
        }
        catch
        {
            return false;
        }

        for (var i = 1; i < a.Length; i++)
        {
            var x = a[i];
            if (x.StartsWith("/packageVersion=", StringComparison.OrdinalIgnoreCase) ||
                x.StartsWith("-packageVersion=", StringComparison.OrdinalIgnoreCase) ||
                x.StartsWith("--packageVersion=", StringComparison.OrdinalIgnoreCase))
            {
                var eq = x.IndexOf('=');
                // An empty value such as "/packageVersion=" fails this check, and scanning goes on
                // with the next argument instead of returning.
                if (eq > 0 && eq < x.Length - 1)
                {
                    raw = x[(eq + 1)..].Trim();
                    version = ParseVersionLoose(raw);
                    return version is not null;
                }
            }
            else if (string.Equals(x, "/packageVersion", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(x, "-packageVersion", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(x, "--packageVersion", StringComparison.OrdinalIgnoreCase))
            {
                // A bare switch given as the last argument has no value and is ignored. Otherwise
                // the next argument is taken, even if it looks like another switch.
                if (i + 1 < a.Length)
                {
                    raw = a[i + 1].Trim();
                    version = ParseVersionLoose(raw);
                    return version is not null;
                }
            }
        }

        return false;
    }

    /// <summary>Çalışan yeni kurulum paketi (EXE + komut satırı + WiX değişkenleri).</summary>
    /// <param name="engine">WixBundleVersion okumak için; null ise PE ve ortam değişkeni yedeklerine düşülür.</param>
    public static string GetRunningBundleVersionDisplayForUi(IEngine? engine = null)
    {
        // Only the display string is kept. On failure the same "okunamadı" text as the resolver's
        // default is returned.
        if (TryResolveBundlePackageVersion(engine, out _, out _, out _, out _, out var disp))
        {
            return disp;
        }

        return "okunamadı";
    }

    /// <summary>Kurulu ürün: Control Center EXE (PE) ve Kaldır/Değiştir araçları.</summary>
    public static string GetInstalledProductVersionDisplayForUi()
    {
        // The PE FileVersion is used if it is non-empty, otherwise the ProductVersion; text that
        // does not parse is returned raw. The registry is read only when the EXE is missing, both
        // strings are empty, or reading throws.
        var exe = TechnicalProductPathResolver.TryFindInstalledControlCenterExe();
        if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
        {
            try
            {
                var fvi = FileVersionInfo.GetVersionInfo(exe);
                var fv = (fvi.FileVersion ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(fv))
                {
                    var pv = ParseVersionLoose(fv);
                    return pv is not null ? ControlCenterReleaseVersion.Display(pv) : fv;
                }

                var pvRaw = (fvi.ProductVersion ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(pvRaw))
                {
                    var pv = ParseVersionLoose(pvRaw);
                    return pv is not null ? ControlCenterReleaseVersion.Display(pv) : pvRaw;
                }
            }
            catch
            {
                /* uninstall / registry */
            }
        }

        try
        {
            // Scans the 64-bit view, then the 32-bit view, and returns the first matching entry
            // with a non-empty DisplayVersion in enumeration order.
            // TryReadDisplayVersionFromUninstallRegistry instead keeps the highest. One try wraps
            // both views, so an exception in the 64-bit view also skips the 32-bit view.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var basek = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var root = basek.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (root is null)
                {
                    continue;
                }

                foreach (var name in root.GetSubKeyNames())
                {
                    using var sk = root.OpenSubKey(name);
                    if (sk is null)
                    {
                        continue;
                    }

                    var dn = (sk.GetValue("DisplayName") as string ?? "").Trim();
                    if (!LooksLikeOurProduct(dn))
                    {
                        continue;
                    }

                    var dvRaw = (sk.GetValue("DisplayVersion") as string ?? "").Trim();
                    if (!string.IsNullOrEmpty(dvRaw))
                    {
                        var pv0 = ParseVersionLoose(dvRaw);
                        // For Windows Installer entries (WindowsInstaller DWORD equal to 1), the
                        // parsed DisplayVersion goes through
                        // ControlCenterReleaseVersion.FromMsiVersion before display. Other entries
                        // use the parsed value as is.
                        if (pv0 is not null &&
                            sk.GetValue("WindowsInstaller") is int wi &&
                            wi == 1)
                        {
                            pv0 = ControlCenterReleaseVersion.FromMsiVersion(pv0);
                        }

                        return pv0 is not null ? ControlCenterReleaseVersion.Display(pv0) : dvRaw;
                    }
                }
            }
        }
        catch
        {
            /* registry okunamadı */
        }

        return "okunamadı";
    }

    /// <summary>
    /// Reports which source TryGetInstalledProductVersion would use. It returns "FileVersion" when
    /// either PE string parses (a parsed ProductVersion is also reported this way), "Registry" when
    /// the Uninstall scan finds a version, and otherwise "Unknown".
    /// </summary>
    public static string GetInstalledVersionSourceForLog()
    {
        var exe = TechnicalProductPathResolver.TryFindInstalledControlCenterExe();
        if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
        {
            try
            {
                var fvi = FileVersionInfo.GetVersionInfo(exe);
                if (ParseVersionLoose(fvi.FileVersion) is not null ||
                    ParseVersionLoose(fvi.ProductVersion) is not null)
                {
                    return "FileVersion";
                }
            }
            catch
            {
                /* registry */
            }
        }

        return TryReadDisplayVersionFromUninstallRegistry() is not null ? "Registry" : "Unknown";
    }

    /// <summary>
    /// Runs the full resolution chain only for its source label; the label is "Unknown" when
    /// nothing resolves.
    /// </summary>
    public static string GetRunningBundleVersionSourceForLog(IEngine? engine = null)
    {
        TryResolveBundlePackageVersion(engine, out _, out var src, out _, out _, out _);
        return src;
    }

    /// <summary>Çalışan bundle sürümü; çözülemezse null.</summary>
    public static Version? TryGetRunningBundleFileVersion(IEngine? engine = null)
    {
        if (!TryResolveBundlePackageVersion(engine, out var ver, out _, out _, out _, out _))
        {
            return null;
        }

        return ver;
    }

    /// <summary>
    /// Unlike the display method, unparsable PE text does not end the search here. The order is
    /// FileVersion, then ProductVersion, then the highest registry version.
    /// </summary>
    public static Version? TryGetInstalledProductVersion()
    {
        var exe = TechnicalProductPathResolver.TryFindInstalledControlCenterExe();
        if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
        {
            try
            {
                var fvi = FileVersionInfo.GetVersionInfo(exe);
                var v = ParseVersionLoose(fvi.FileVersion) ?? ParseVersionLoose(fvi.ProductVersion);
                if (v is not null)
                {
                    return v;
                }
            }
            catch
            {
                /* uninstall fallback */
            }
        }

        return TryReadDisplayVersionFromUninstallRegistry();
    }

    /// <summary>
    /// Collects every matching Uninstall entry from both registry views and returns the highest
    /// Version. Each view has its own try, so a failing 64-bit view still lets the 32-bit view be
    /// read.
    /// </summary>
    private static Version? TryReadDisplayVersionFromUninstallRegistry()
    {
        Version? best = null;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var basek = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var root = basek.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (root is null)
                {
                    continue;
                }

                foreach (var name in root.GetSubKeyNames())
                {
                    using var sk = root.OpenSubKey(name);
                    if (sk is null)
                    {
                        continue;
                    }

                    var dn = (sk.GetValue("DisplayName") as string ?? "").Trim();
                    if (!LooksLikeOurProduct(dn))
                    {
                        continue;
                    }

                    var dv = (sk.GetValue("DisplayVersion") as string ?? "").Trim();
                    if (string.IsNullOrEmpty(dv))
                    {
                        continue;
                    }

                    var pv = ParseVersionLoose(dv);
                    if (pv is not null &&
                        sk.GetValue("WindowsInstaller") is int wi &&
                        wi == 1)
                    {
                        pv = ControlCenterReleaseVersion.FromMsiVersion(pv);
                    }

                    if (pv is null)
                    {
                        continue;
                    }

                    if (best is null || pv > best)
                    {
                        best = pv;
                    }
                }
            }
            catch
            {
                /* skip view */
            }
        }

        return best;
    }

    /// <summary>
    /// Case-insensitive substring match, so display names with extra text before or after the
    /// product name also match.
    /// </summary>
    private static bool LooksLikeOurProduct(string displayName) =>
        displayName.Contains("JalriDex Control Center", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Extracts up to four dotted numbers and fills missing parts with 0, after cutting any suffix
    /// that starts at '-' or '+'. Example: " 3.2-rc1+abc " is cut to "3.2", which matches 3 and 2
    /// and gives 3.2.0.0.
    /// </summary>
    private static Version? ParseVersionLoose(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var t = raw.Trim();
        var plus = t.IndexOfAny(['-', '+']);
        // The cut happens only when the marker is past the start. A leading '-' (plus == 0) is
        // kept, and the regex then matches the digits after it.
        if (plus > 0)
        {
            t = t[..plus].Trim();
        }

        var m = Regex.Match(t, @"(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.(\d+))?");
        if (!m.Success)
        {
            return null;
        }

        // Groups 2–4 are optional; absent ones become 0, so the result always has four components
        // and 1.0 compares equal to 1.0.0.0.
        var maj = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var min = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        var bld = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        var rev = m.Groups[4].Success ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : 0;
        try
        {
            return new Version(maj, min, bld, rev);
        }
        catch
        {
            return null;
        }
    }
}
