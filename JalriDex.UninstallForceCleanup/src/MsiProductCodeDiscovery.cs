/*
 * Gathers uninstall product codes for one product, taking a code from a JSON file under the common
 * application data folder first, then codes from the machine uninstall registry keys. The registry
 * is scanned twice, first requiring the WindowsInstaller flag and then without it. Each scan
 * covers both base paths in the 64-bit and 32-bit views. Every candidate is normalized to an
 * uppercase braced GUID and deduplicated while keeping first-seen order. Read and scan errors
 * yield null or an empty or partial list instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace JalriDex.UninstallForceCleanup;

/// <summary>
/// Resolves MSI product GUIDs for <c>msiexec /x</c> when <c>install_info.json</c> is missing or stale.
/// Scans the uninstall registry keys filtered by publisher, display name and the <c>WindowsInstaller</c> flag.
/// </summary>
public static class MsiProductCodeDiscovery
{
    private const string Manufacturer = "MimeVik";
    private const string MsiDisplayName = "JalriDex Control Center";

    /// <summary>Product code from <c>%ProgramData%\JalriDex\install_info.json</c>.</summary>
    public static string? TryReadProductCodeFromInstallInfoJson()
    {
        // Any failure returns null, including a missing or unreadable file, malformed JSON, or a
        // productCode that is neither a string nor null, because GetString throws on other JSON
        // kinds.
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "JalriDex",
                "install_info.json");
            if (!File.Exists(path))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("productCode", out var pc))
                return null;
            return NormalizeProductCode(pc.GetString());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Uppercase braced GUID, or null if invalid.</summary>
    public static string? NormalizeProductCode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var s = raw.Trim();
        // A braced 38-character string is only uppercased and is returned without checking what
        // lies between the braces.
        if (s.Length == 38 && s[0] == '{' && s[^1] == '}')
            return s.ToUpperInvariant();
        // Other inputs have their braces stripped and are parsed. For example, 32 bare hex digits
        // parse in Guid's N format and come back as the hyphenated, braced, uppercase D form.
        if (Guid.TryParse(s.Trim('{', '}'), out var g))
            return "{" + g.ToString("D").ToUpperInvariant() + "}";
        return null;
    }

    /// <summary>All distinct product codes: install_info, strict WindowsInstaller rows, then legacy MSI rows.</summary>
    public static IReadOnlyList<string> EnumerateAllProductCodeGuids()
    {
        var ordered = new List<string>();
        // The set guards the output order: each code keeps the position where it was first added.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? g)
        {
            if (string.IsNullOrWhiteSpace(g))
                return;
            var n = NormalizeProductCode(g);
            if (n == null)
                return;
            if (!seen.Add(n))
                return;
            ordered.Add(n);
        }

        // The relaxed scan finds every row the strict scan found, and the set drops those repeats,
        // so strict matches stay ahead of the extra relaxed-only rows.
        Add(TryReadProductCodeFromInstallInfoJson());
        foreach (var g in ScanRegistryGuids(strictWindowsInstaller: true))
            Add(g);
        foreach (var g in ScanRegistryGuids(strictWindowsInstaller: false))
            Add(g);

        return ordered;
    }

    private static IEnumerable<string> ScanRegistryGuids(bool strictWindowsInstaller)
    {
        // Two base paths times two views gives four scans, which can reach the same physical key
        // more than once; the caller removes the resulting duplicates.
        foreach (var (hive, basePath) in UninstallBasePaths())
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (var g in ScanRegistryGuidsForHiveView(hive, basePath, view, strictWindowsInstaller))
                yield return g;
        }
    }

    private static List<string> ScanRegistryGuidsForHiveView(
        RegistryHive hive,
        string basePath,
        RegistryView view,
        bool strictWindowsInstaller)
    {
        var found = new List<string>();
        // One try wraps the whole hive/view pass, so an exception partway through still returns
        // the codes collected before it.
        try
        {
            using var rootKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = rootKey.OpenSubKey(basePath);
            if (uninstall == null)
                return found;
            foreach (var sub in uninstall.GetSubKeyNames())
            {
                if (!IsGuidSubKey(sub))
                    continue;
                using var sk = uninstall.OpenSubKey(sub);
                if (sk == null || !PublisherOk(sk))
                    continue;
                if (!PassesWindowsInstallerFilter(sk, strictWindowsInstaller))
                    continue;
                var display = (sk.GetValue("DisplayName") as string ?? "").Trim();
                if (!LooksLikeOurMsiDisplayName(display))
                    continue;
                // The code comes from the subkey name, which has already been checked as a braced
                // GUID, rather than from a value inside the key.
                found.Add(sub.ToUpperInvariant());
            }
        }
        catch
        {
            // ignore permission errors
        }

        return found;
    }

    private static IEnumerable<(RegistryHive, string)> UninstallBasePaths()
    {
        yield return (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        yield return (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
    }

    /// <summary>Standard <c>{GUID}</c> uninstall key segment.</summary>
    private static bool IsGuidSubKey(string subKeyName) =>
        subKeyName.Length == 38
        && subKeyName[0] == '{'
        && subKeyName[^1] == '}'
        && Guid.TryParse(subKeyName.AsSpan(1, 36), out _);

    private static bool PublisherOk(RegistryKey sk)
    {
        var pub = (sk.GetValue("Publisher") as string)?.Trim();
        // A missing or blank Publisher is accepted, so only a non-empty publisher that differs
        // from the constant excludes a row.
        if (string.IsNullOrEmpty(pub))
            return true;
        // MSI default publisher is often the Manufacturer ("MimeVik").
        return pub.Equals(Manufacturer, StringComparison.OrdinalIgnoreCase);
    }

    private static bool PassesWindowsInstallerFilter(RegistryKey sk, bool strict)
    {
        // The relaxed pass lets through keys that lack the WindowsInstaller value or have it set
        // to another value.
        if (!strict)
            return true;
        var v = sk.GetValue("WindowsInstaller");
        // A REG_DWORD comes back as int, and a string "1" is also accepted. Other types, such as a
        // long from a QWORD, fail.
        if (v is int i)
            return i == 1;
        return v is string s && int.TryParse(s, out var n) && n == 1;
    }

    /// <summary>
    /// An empty display name fails every check, so keys without a DisplayName are skipped.
    /// </summary>
    private static bool LooksLikeOurMsiDisplayName(string display)
    {
        // Any name containing "JalriDex" matches, which also covers the full MSI display name.
        if (display.Contains("JalriDex", StringComparison.OrdinalIgnoreCase))
            return true;
        if (display.Contains(MsiDisplayName, StringComparison.OrdinalIgnoreCase))
            return true;
        if (display.Contains(MsiDisplayName, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }
}
