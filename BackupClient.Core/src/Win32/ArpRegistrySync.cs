/*
 * Points the DisplayIcon of matching uninstall entries in the 64-bit and 32-bit HKLM registry
 * views at the sealed app.ico, then removes stale duplicates of the Control Center entry.
 * TrySyncFromSealedAppIco picks entries through ShouldSyncDisplayIcon and, once the icon exists,
 * always ends by calling the prune step. Pruning gathers entries whose display name equals the
 * product name exactly, keeps the highest version, and deletes older ones only when both their
 * uninstaller and bundle cache folder are gone. Registry errors are caught per view or per
 * deletion and only logged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Shared.Contracts;

namespace BackupClient.Core.Win32;

/// <summary>
/// Aggiorna <c>DisplayIcon</c> ARP dall'<c>app.ico</c> sigillata e rimuove voci fantasma dello stesso prodotto (stesso nome, installer e cache non più su disco).
/// Eseguito dall'agent dopo l'icona EXE.
/// </summary>
public static class ArpRegistrySync
{
    /// <summary><c>BundleUpgradeCode</c> inside <c>JalriDex-ControlCenter-Setup.exe</c>; may be missing in rare registrations — path checks cover that.</summary>
    public const string ControlCenterBundleUpgradeCode = "2bccaabc-6b08-410a-b323-af6ee8dbbbed";

    /// <param name="log">Optional trace sink.</param>
    public static void TrySyncFromSealedAppIco(Action<string>? log = null)
    {
        // Without the icon nothing is written, and the prune step at the end is skipped too.
        var icoPath = ExecutableIconSync.ResolveSealedAppIcoPath();
        if (!File.Exists(icoPath))
        {
            log?.Invoke("[Arp.Sync] skipped: sealed app.ico missing");
            return;
        }

        // Uses the path,index form with index 0; a path with no space is written unquoted, as in
        // ...\sealed\app.ico,0.
        var displayIconValue = QuoteIconPath(icoPath) + ",0";
        var updated = 0;
        // Both views are scanned because 32-bit and 64-bit installers register under separate
        // uninstall keys; on 64-bit Windows the 32-bit view is the WOW6432Node branch.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            // An exception, such as access denied on the writable open, abandons only the rest of
            // this view; the other view is still tried.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", writable: true);
                if (uninstall == null)
                    continue;

                foreach (var subKeyName in uninstall.GetSubKeyNames())
                {
                    using var sk = uninstall.OpenSubKey(subKeyName, writable: true);
                    if (sk == null)
                        continue;

                    if (!ShouldSyncDisplayIcon(sk))
                        continue;

                    sk.SetValue("DisplayIcon", displayIconValue, RegistryValueKind.String);
                    updated++;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"[Arp.Sync] DisplayIcon view={view} err={ex.Message}");
            }
        }

        // The count spans both views, and nothing is logged when no entry matched.
        if (updated > 0)
            log?.Invoke($"[Arp.Sync] DisplayIcon updated entries={updated}");

        // Pruning runs whether or not any DisplayIcon was updated.
        TryPruneStaleControlCenterBundleEntries(log);
    }

    /// <summary>
    /// An empty or missing DisplayName rejects the key even if its upgrade code or uninstall
    /// command would match; otherwise any one later test is enough.
    /// </summary>
    static bool ShouldSyncDisplayIcon(RegistryKey sk)
    {
        var displayName = ((sk.GetValue("DisplayName") as string) ?? "").Trim();
        if (string.IsNullOrEmpty(displayName))
            return false;

        if (displayName.Contains("Recovery Updater", StringComparison.OrdinalIgnoreCase))
            return true;

        foreach (var fragment in DisplayIconProductNameFragments)
        {
            if (displayName.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        var upgrade = ((sk.GetValue("BundleUpgradeCode") as string) ?? "").Trim();
        if (upgrade.Equals(ControlCenterBundleUpgradeCode, StringComparison.OrdinalIgnoreCase))
            return true;

        // The substring match on the uninstall command covers registrations that lack the upgrade
        // code.
        var uninstall = ((sk.GetValue("UninstallString") as string) ?? "").Trim();
        if (uninstall.Contains("BackupClient.Bootstrapper", StringComparison.OrdinalIgnoreCase)
            || uninstall.Contains("JalriDex-ControlCenter-Setup", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// The view and subkey name are kept so the row can be reopened writable for deletion.
    /// </summary>
    sealed record ArpRow(RegistryView View, string SubKeyName, Version? Version, bool ExeAlive, bool CacheAlive);

    /// <summary>Remove older AJalriDex ARP rows sharing the display name whose uninstaller and bundle cache are no longer on disk.</summary>
    public static void TryPruneStaleControlCenterBundleEntries(Action<string>? log = null)
    {
        var rows = new System.Collections.Generic.List<ArpRow>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                // Opened read-only, because the scan only gathers rows and deletion reopens the
                // key later.
                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null)
                    continue;

                foreach (var subKeyName in uninstall.GetSubKeyNames())
                {
                    using var sk = uninstall.OpenSubKey(subKeyName);
                    if (sk == null)
                        continue;

                    var displayName = ((sk.GetValue("DisplayName") as string) ?? "").Trim();
                    // This exact name match is stricter than the substring test used for icon
                    // sync.
                    if (!displayName.Equals("AJalriDex Control Center", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var verStr = ((sk.GetValue("DisplayVersion") as string) ?? "").Trim();
                    if (!TryParseVersionLoose(verStr, out var ver))
                        ver = new Version(0, 0, 0, 0);

                    var uninstallCmd = ((sk.GetValue("UninstallString") as string) ?? "").Trim();
                    var bundleCache = ((sk.GetValue("BundleCachePath") as string) ?? "").Trim();
                    var exeAlive = TryUninstallExeExists(uninstallCmd);
                    var cacheAlive = !string.IsNullOrEmpty(bundleCache) && Directory.Exists(bundleCache);

                    rows.Add(new ArpRow(view, subKeyName, ver, exeAlive, cacheAlive));
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"[Arp.Prune] scan view={view} err={ex.Message}");
            }
        }

        // With zero or one matching entry there is nothing older to prune.
        if (rows.Count <= 1)
            return;

        // Among ties the first row scanned, from the 64-bit view, becomes the reference, since the
        // sort is stable.
        var maxVer = rows.OrderByDescending(r => r.Version).First();
        foreach (var r in rows)
        {
            if (ReferenceEquals(r, maxVer))
                continue;
            if (r.Version >= maxVer.Version)
                continue;

            // Keep alternate rows when on-disk installer/cache still exists.
            if (r.ExeAlive || r.CacheAlive)
            {
                log?.Invoke($"[Arp.Prune] skip active older entry v={r.Version} key={r.SubKeyName}");
                continue;
            }

            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, r.View);
                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", writable: true);
                // A key already gone since the scan is not treated as an error.
                uninstall?.DeleteSubKeyTree(r.SubKeyName, throwOnMissingSubKey: false);
                log?.Invoke($"[Arp.Prune] removed orphan v={r.Version} key={r.SubKeyName}");
            }
            catch (Exception ex)
            {
                log?.Invoke($"[Arp.Prune] remove failed key={r.SubKeyName} err={ex.Message}");
            }
        }
    }

    static bool TryUninstallExeExists(string uninstallString)
    {
        if (string.IsNullOrWhiteSpace(uninstallString))
            return false;
        var path = ExtractExecutablePath(uninstallString);
        return !string.IsNullOrEmpty(path) && File.Exists(path);
    }

    static string ExtractExecutablePath(string commandLine)
    {
        var s = commandLine.Trim();
        if (s.Length == 0)
            return "";
        // A quoted command yields the text inside the first pair of quotes: "C:\App\setup.exe" /x
        // gives C:\App\setup.exe.
        if (s[0] == '"')
        {
            var end = s.IndexOf('"', 1);
            // end is -1 with no closing quote and 1 for an empty pair; both give an empty path.
            if (end <= 1)
                return "";
            return s.Substring(1, end - 1);
        }

        // Unquoted commands are cut at the first space, and with no space the whole string is
        // returned.
        var space = s.IndexOf(' ');
        if (space <= 0)
            return s;
        return s.Substring(0, space);
    }

    static string QuoteIconPath(string path)
    {
        // Quotes are added only when the path contains a space.
        if (!path.Contains(' '))
            return path;
        return "\"" + path + "\"";
    }

    static bool TryParseVersionLoose(string raw, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        // First numeric version of 1 to 4 parts (e.g. 1.0.1.0, 1.0.0); surrounding text is ignored
        var m = Regex.Match(raw.Trim(), @"(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.(\d+))?");
        if (!m.Success)
            return false;
        var maj = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // Missing parts default to 0: a DisplayVersion of v1.2-beta matches 1.2 and yields
        // 1.2.0.0.
        var min = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        var bld = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        var rev = m.Groups[4].Success ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : 0;
        // A constructor exception turns into false, leaving version at 0.0.0.0.
        try
        {
            version = new Version(maj, min, bld, rev);
            return true;
        }
        catch
        {
            return false;
        }
    }

    static readonly string[] DisplayIconProductNameFragments =
    [
        "AJalriDex Control Center",
        "JalriDex Control Center",
    ];
}
