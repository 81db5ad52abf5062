/*
 * Keeps one case-insensitive table of installer UI strings and answers lookups from it. The table
 * is built from embedded Turkish defaults and JSON resources. When the culture name starts with
 * "en", English defaults and resources are layered on top, and a per-culture cache file is applied
 * last. BootstrapDefaultsOnly or Initialize rebuilds the table under a shared lock. T and UiText
 * then read it, falling back to embedded defaults or a humanized key. TryRemoteRefreshAsync
 * fetches strings from the license API in the background, merges accepted ones, writes the cache
 * and raises StringsChanged on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using WixToolset.BootstrapperApplicationApi;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>Bootstrapper ön/varsayılan/arka plan ve MSI ilerleme metinleri (gömülü TR/EN + isteğe bağlı API merge).</summary>
internal static class InstallerLocalization
{
    /// <summary>
    /// Every read, rebuild and merge of _active and _cultureName takes this lock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// A rebuild replaces this dictionary with a new one, while a remote refresh writes into it in
    /// place.
    /// </summary>
    private static Dictionary<string, string> _active = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Son belirlenen arayüz kültürü; uzak merge önbellek dosyası bu ada göre yazılır.</summary>
    private static string _cultureName = "tr-TR";

    /// <summary>
    /// Stays null until Initialize runs, so before that LogBoth writes only to the bootstrapper
    /// trace.
    /// </summary>
    private static IEngine? _engine;

    /// <summary>
    /// Raised through the UI dispatcher after a remote merge that got past the empty-body check, so
    /// handlers run on the UI thread.
    /// </summary>
    public static event Action? StringsChanged;

    /// <summary>WPF arayüzünden önce et başlat: etkin tablo embedded TR/EN. Engine yalnızca sonraki Bundle günlük mesajlarını yönlendirecektir.</summary>
    public static void BootstrapDefaultsOnly()
    {
        lock (Gate)
        {
            _cultureName = "tr-TR";
            RebuildFromEmbeddedAndCacheUnlocked();
            try
            {
                // A trace failure here is swallowed so that it cannot stop the pre-WPF startup.
                BootstrapperTrace.Write(
                    "Installer.Localization.DefaultLoaded culture=" + _cultureName + " keys=" + _active.Count + " source=pre-wpf");
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>Engine hazır olduğunda (Begin sonrası): engine ile günden yaz.</summary>
    public static void Initialize(IEngine engine)
    {
        lock (Gate)
        {
            // The engine is stored before logging, so this message reaches both the trace and the
            // engine log.
            _engine = engine;
            _cultureName = "tr-TR";
            RebuildFromEmbeddedAndCacheUnlocked();
            LogBoth(
                "Installer.Localization.DefaultLoaded culture=" +
                _cultureName +
                " keys=" +
                _active.Count);
        }
    }

    public static string T(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "";

        lock (Gate)
        {
            // If T is called before either initializer has filled the table, the table is built
            // lazily on that call.
            if (_active.Count == 0)
                RebuildFromEmbeddedAndCacheUnlocked();

            if (TryGoodValue(_active, key, out var v))
                return v;

            // The embedded Turkish table is tried before the English one, even when the culture is
            // English.
            if (TryGoodValue(InstallerBootstrapperDefaults.Turkish, key, out var t))
            {
                LogBoth("Installer.Localization.MissingKey key=" + key + " fallback=embedded-tr");
                return t;
            }

            if (IsEnglishCultureName(_cultureName) &&
                TryGoodValue(InstallerBootstrapperDefaults.English, key, out var e))
            {
                LogBoth("Installer.Localization.MissingKey key=" + key + " fallback=embedded-en");
                return e;
            }

            // Missing keys are logged on every call, with no deduplication. For example,
            // "installer.bootstrapper.setupFailed" becomes "Setup Failed" and "ui.welcome.title"
            // becomes "Title".
            LogBoth("Installer.Localization.MissingKey key=" + key + " fallback=humanize");
            return HumanizeKey(key);
        }
    }

    /// <summary>Bootstrap ekranı: eksik çeviri -> gömülü default veya key'in okunabilir hali.</summary>
    public static string UiText(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "";
        var res = T(key);
        // This catches a blank result or one equal to the key, such as a humanized key with no
        // dots ("Title" for key "Title").
        if (IsBadUiDisplay(key, res))
        {
            if (InstallerBootstrapperDefaults.Turkish.TryGetValue(key, out var dflt) && !string.IsNullOrWhiteSpace(dflt))
                return dflt;
            return HumanizeKey(key);
        }

        // A result that still looks like a bootstrapper key is treated as a leaked key rather than
        // display text.
        if (res.StartsWith("installer.bootstrapper.", StringComparison.OrdinalIgnoreCase))
        {
            if (InstallerBootstrapperDefaults.Turkish.TryGetValue(key, out var def) && !string.IsNullOrWhiteSpace(def))
                return def;
            return HumanizeKey(key);
        }

        return res;
    }

    private static bool IsBadUiDisplay(string key, string res)
    {
        // This is the inverse of the IsGoodTranslation rule, applied to the final text shown to
        // the user.
        if (string.IsNullOrWhiteSpace(res)) return true;
        return string.Equals(key.Trim(), res.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Bootstrapper metinleri gömülü TR’de var; çalışan API ve önbellek üzerinden üzerine gelir.</summary>
    public static Task TryRemoteRefreshAsync(string licenseApiRootTrimmed, Dispatcher uiDispatcher, CancellationToken ct = default)
    {
        // A null or blank root returns a completed task and makes no request.
        var root = (licenseApiRootTrimmed ?? "").Trim();
        if (string.IsNullOrEmpty(root))
            return Task.CompletedTask;

        // The work runs on a pool thread, and ct is also passed to Task.Run, so a token cancelled
        // before start cancels the task itself.
        return Task.Run(async () =>
        {
            try
            {
                var url = MainWindowNormalizeForLocalizationProbe(root);
                if (string.IsNullOrEmpty(url))
                    return;

                string culture;
                // The culture is read once under the lock and used for the query string.
                lock (Gate)
                    culture = _cultureName;

                var q = Uri.EscapeDataString(culture);
                var baseUri = new Uri(url, UriKind.Absolute);
                using var http = InstallerLicenseHttp.CreateForLicenseApiRoot(baseUri, TimeSpan.FromSeconds(12));
                var rel = "api/public/languages/bootstrapper?culture=" + q;
                // The base URI ends in "/", so the relative path appends to it; for example, tr-TR
                // requests .../api/public/languages/bootstrapper?culture=tr-TR.
                using var resp = await http.GetAsync(rel, ct).ConfigureAwait(false);
                // The body is read before the status check so that failures can log its length.
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    LogBoth("Installer.Localization.RemoteFailed http=" + (int)resp.StatusCode + " len=" + body.Length);
                    return;
                }

                // The service must return a flat JSON object of string values; any parse error
                // falls to the catch below.
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (dict == null || dict.Count == 0)
                {
                    LogBoth("Installer.Localization.RemoteFailed empty-body");
                    return;
                }

                var n = 0;
                lock (Gate)
                {
                    foreach (var kv in dict)
                    {
                        // Only keys with the "installer.bootstrapper." prefix are merged;
                        // everything else is skipped.
                        if (string.IsNullOrWhiteSpace(kv.Key) || !kv.Key.StartsWith("installer.bootstrapper.", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!IsGoodTranslation(kv.Key, kv.Value))
                            continue; // kaynak (key) gibi gelen değerler API’den de olsa ezilmez
                        _active[kv.Key] = kv.Value;
                        n++;
                    }
                }

                // The cache is written outside the lock. If no key was accepted, the file holds an
                // empty object.
                TryWriteCacheFile(dict);
                LogBoth("Installer.Localization.RemoteLoaded keys=" + n);
                uiDispatcher.BeginInvoke(() => StringsChanged?.Invoke());
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation during the request, is logged here and
                // never rethrown.
                LogBoth("Installer.Localization.RemoteFailed " + ex.GetType().Name + " " + ex.Message);
            }
        }, ct);
    }

    private static string MainWindowNormalizeForLocalizationProbe(string raw)
    {
        var t = (raw ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(t))
            return "";
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return t.EndsWith('/') ? t : t + '/';
        }

        // Any colon counts as a port already being present.
        if (!t.Contains(':', StringComparison.Ordinal))
            t += ":6443";
        return "https://" + t.TrimStart('/') + '/';
    }

    /// <summary>
    /// Later sources win: Turkish defaults, then the Turkish resource, then English defaults and
    /// the English resource (English only), then Turkish entries for keys English lacks, and
    /// finally the cache file. The caller must hold Gate.
    /// </summary>
    private static void RebuildFromEmbeddedAndCacheUnlocked()
    {
        _active = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Önce TR
        foreach (var kv in InstallerBootstrapperDefaults.Turkish)
            if (IsGoodTranslation(kv.Key, kv.Value)) _active[kv.Key] = kv.Value;
        TryMergeEmbeddedJsonUnlocked("bootstrapper.installer-ui.tr.json", _active);

        {
            if (IsEnglishCultureName(_cultureName))
            {
                foreach (var kv in InstallerBootstrapperDefaults.English)
                    if (IsGoodTranslation(kv.Key, kv.Value)) _active[kv.Key] = kv.Value;
                TryMergeEmbeddedJsonUnlocked("bootstrapper.installer-ui.en.json", _active);

                foreach (var kv in InstallerBootstrapperDefaults.Turkish)
                {
                    if (!_active.ContainsKey(kv.Key) && IsGoodTranslation(kv.Key, kv.Value))
                        _active[kv.Key] = kv.Value;
                }
            }
        }

        TryMergeCacheFileUnlocked();
    }

    /// <summary>
    /// A missing resource, unreadable JSON or a deserialization error leaves target as it was; only
    /// good translations are copied.
    /// </summary>
    private static void TryMergeEmbeddedJsonUnlocked(string logicalName, Dictionary<string, string> target)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            using var s = asm.GetManifestResourceStream(logicalName);
            if (s == null)
                return;
            using var r = new StreamReader(s);
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(r.ReadToEnd());
            if (d == null)
                return;
            foreach (var kv in d)
            {
                if (!IsGoodTranslation(kv.Key, kv.Value)) continue;
                target[kv.Key] = kv.Value;
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Reads the cache for the current culture, so cached remote strings override every embedded
    /// source.
    /// </summary>
    private static void TryMergeCacheFileUnlocked()
    {
        try
        {
            var path = GetCacheFilePath(_cultureName);
            if (!File.Exists(path))
                return;
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path, Encoding.UTF8));
            if (d == null)
                return;
            foreach (var kv in d)
            {
                if (!IsGoodTranslation(kv.Key, kv.Value)) continue;
                _active[kv.Key] = kv.Value;
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// The file is overwritten in full with only prefixed keys that hold good values; the directory
    /// is created if it is missing.
    /// </summary>
    private static void TryWriteCacheFile(Dictionary<string, string> remote)
    {
        try
        {
            Directory.CreateDirectory(GetCacheDirectory());
            var path = GetCacheFilePath(_cultureName);
            var small = remote.Where(kv => kv.Key.StartsWith("installer.bootstrapper.", StringComparison.OrdinalIgnoreCase) && IsGoodTranslation(kv.Key, kv.Value))
                .ToDictionary(kv => kv.Key, kv => kv.Value ?? "", StringComparer.OrdinalIgnoreCase);
            var jo = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(path, JsonSerializer.Serialize(small, jo), Encoding.UTF8);
        }
        catch
        {
            // ignore
        }
    }

    private static string GetCacheDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalriDex", "Installer", "Languages");

    /// <summary>
    /// For example, culture tr-TR maps to bootstrapper.tr-TR.json in the cache directory.
    /// </summary>
    private static string GetCacheFilePath(string cultureName) =>
        Path.Combine(GetCacheDirectory(), "bootstrapper." + cultureName + ".json");

    private static string NormalizeCultureName(CultureInfo c)
    {
        try
        {
            var name = c.Name;
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }
        catch
        {
            // ignore
        }

        // Reached when c.Name is blank (for example, the invariant culture) or throws; this
        // returns en-US for an English UI culture and tr-TR otherwise.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? "en-US"
            : "tr-TR";
    }

    /// <summary>
    /// This is a plain prefix test: "en", "en-US" and "en-GB" all match.
    /// </summary>
    private static bool IsEnglishCultureName(string cultureName) =>
        cultureName.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    private static bool TryGoodValue(Dictionary<string, string> map, string key, out string value)
    {
        // value is "" whenever the method returns false.
        value = "";
        if (!map.TryGetValue(key, out var v) || !IsGoodTranslation(key, v))
            return false;
        value = v;
        return true;
    }

    /// <summary>
    /// The comparison trims and ignores case, so the key "ui.welcome.title" with the value "
    /// UI.Welcome.Title " is rejected.
    /// </summary>
    private static bool IsGoodTranslation(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (string.Equals(key.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase))
            return false; // ui.welcome.title: "ui.welcome.title" gibi yerleşmiş çöp / key'in kendisi
        return true;
    }

    private static void LogBoth(string msg)
    {
        try
        {
            BootstrapperTrace.Write(msg);
        }
        catch { /* ignore */ }

        // Each sink has its own try, so a failure in one does not stop the other.
        try { _engine?.Log(LogLevel.Standard, msg); } catch { /* ignore */ }
    }

    /// <summary>localization eksikse "ui.welcome.title" yerine okunabilir: Welcome title.</summary>
    private static string HumanizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "";
        var tail = key;
        // A key ending in a dot keeps the whole key as its tail: "a.b." becomes "A.b.".
        var lastDot = key.LastIndexOf('.');
        if (lastDot >= 0 && lastDot < key.Length - 1)
            tail = key[(lastDot + 1)..];

        if (tail.Length == 0) return "";
        var sb = new StringBuilder(tail.Length + 4);
        for (var i = 0; i < tail.Length; i++)
        {
            var ch = tail[i];
            // A space is added only before an uppercase letter that follows a non-uppercase one,
            // so "openURLNow" becomes "Open URLNow".
            if (i > 0 && char.IsUpper(ch) && char.IsLetter(ch) && !char.IsUpper(tail[i - 1]))
                sb.Append(' ');
            sb.Append(i == 0 ? char.ToUpperInvariant(ch) : ch);
        }

        return sb.ToString();
    }
}
