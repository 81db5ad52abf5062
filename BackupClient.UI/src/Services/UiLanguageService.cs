/*
 * Resolves the desktop client's UI text from layered dictionaries and repaints open windows when
 * the language changes. InitializeAsync loads the embedded Turkish pack into the fallback table
 * and may ask the user to pick a first language. It then calls SetLanguageAsync, which merges the
 * disk cache, the embedded pack and optionally a server download into the current table, on the UI
 * thread when a dispatcher exists. T and TranslateLiteral look in branding overrides first, then
 * the current table, then the fallback table. Language lists come from .NET cultures plus a server
 * list cached per endpoint fingerprint. Language and branding changes bump LocalizationRevision
 * and raise PropertyChanged so bound views and the auto-localizer redraw.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using JalriDex.ControlCenter.Helpers;
using Serilog;
using Shared.Contracts.Models;
using Shared.Contracts.Localization;
using BackupClient.Core.Services;
using BackupClient.Network;
using BackupClient.UI.Services;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;

namespace BackupClient.UI.Services;

public sealed class UiLanguageService : INotifyPropertyChanged
{
    /// <summary>
    /// Used when a code is blank and when a chosen language loads no keys. It is also the embedded
    /// pack read into _fallback, and NormalizeCode returns it for null or whitespace input.
    /// </summary>
    private const string DefaultLanguageCode = "tr";
    /// <summary>
    /// Embedded default-language pack, filled by LoadBuiltinFallbackAsync and third in lookup
    /// order. Keys compare case-insensitively, so "Save" and "save" hit the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _fallback = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Translations for CurrentLanguageCode, cleared and refilled as a whole by SetLanguageAsync.
    /// That runs on the UI thread, or on the calling thread when no WPF application exists.
    /// </summary>
    private readonly Dictionary<string, string> _current = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the normalized code that was actually loaded. It can differ from the requested code
    /// because SetLanguageAsync drops to "tr" when the requested pack yields no keys.
    /// </summary>
    public string CurrentLanguageCode { get; private set; } = "tr";
    /// <summary>
    /// Highest-priority lookup layer. SetBrandingTextOverrides trims its entries and drops blank
    /// keys or values.
    /// </summary>
    private readonly Dictionary<string, string> _brandingTextOverrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sunucudan liste alındıktan sonra eklenen diller + son gelen dil listesi parmak izi.
    /// Aynı parmak izinde istek/log tekrarını engeller (01 sunucu dil listesi importu).
    /// </summary>
    private string? _serverLanguageListFingerprint;
    /// <summary>
    /// Raw codes from the last non-empty server language list, kept alongside
    /// _serverLanguageListFingerprint. Both are cleared together on a forced refresh so the next
    /// call fetches again.
    /// </summary>
    private List<string>? _serverLanguageListCodes;
    /// <summary>
    /// Dil değişince artar; açık pencereler (UserControl ile yerleştirilenler dahil) yeniden otomatik çeviri ile boyanır.
    /// </summary>
    public int LocalizationRevision { get; private set; }

    /// <summary>
    /// PFX İç Adı markalama kancaları: yerel <c>ClientBranding</c> alanlarından türetilen üzerine yazmalar (birincil arayüz metinleri).
    /// Öncelik <c>T(key)</c>: branding → yüklenen dil → paketli varsayılan → çağıranın varsayılanı.
    /// </summary>
    public void SetBrandingTextOverrides(IReadOnlyDictionary<string, string>? overrides)
    {
        // Clearing first means that passing null or an empty map removes all overrides instead of
        // merging with the old ones.
        _brandingTextOverrides.Clear();
        if (overrides is not null)
        {
            foreach (var kv in overrides)
            {
                // T and TryTranslateKey ignore blank values anyway, so dropping them here changes
                // no lookup result.
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                {
                    continue;
                }

                // Trimming the key makes " Title " and "Title" the same override; a later
                // duplicate after trimming replaces the earlier one.
                _brandingTextOverrides[kv.Key.Trim()] = kv.Value.Trim();
            }
        }

        // The revision is bumped here and again inside NotifyVisualTreeLocalizationRefresh.
        // Listeners therefore see a change even when no dispatcher exists and that refresh returns
        // early.
        LocalizationRevision++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalizationRevision)));
        NotifyVisualTreeLocalizationRefresh();
    }

    /// <summary>
    /// Raised after _current, CurrentLanguageCode and any persisted config have been updated, on
    /// the UI thread when a dispatcher exists.
    /// </summary>
    public event EventHandler? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Static metadata keyed by language code: native name, the region code used for the flag, and
    /// the native region name. CreateDynamicOption checks this table before any culture lookup, so
    /// these entries win over what .NET reports. An empty region code means no flag is shown.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string FlagCode, string RegionNative)> KnownLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        // Common languages (flag code is used for showing country flags in UI)
        ["af"] = ("Afrikaans", "ZA", "Suid-Afrika"),
        ["am"] = ("አማርኛ", "ET", "ኢትዮጵያ"),
        ["ar"] = ("العربية", "SA", "المملكة العربية السعودية"),
        ["az"] = ("azərbaycan", "AZ", "Azərbaycan"),
        ["be"] = ("беларуская", "BY", "Беларусь"),
        ["bg"] = ("български", "BG", "България"),
        ["bn"] = ("বাংলা", "BD", "বাংলাদেশ"),
        ["bs"] = ("bosanski", "BA", "Bosna i Hercegovina"),
        ["ca"] = ("català", "ES", "España"),
        ["cs"] = ("čeština", "CZ", "Česko"),
        ["cy"] = ("Cymraeg", "GB", "United Kingdom"),
        ["da"] = ("dansk", "DK", "Danmark"),
        ["de"] = ("Deutsch", "DE", "Deutschland"),
        ["el"] = ("Ελληνικά", "GR", "Ελλάδα"),
        ["en"] = ("English", "GB", "United Kingdom"),
        ["eo"] = ("Esperanto", "", ""),
        ["es"] = ("español", "ES", "España"),
        ["et"] = ("eesti", "EE", "Eesti"),
        ["eu"] = ("euskara", "ES", "España"),
        ["fa"] = ("فارسی", "IR", "ایران"),
        ["fi"] = ("suomi", "FI", "Suomi"),
        ["fil"] = ("Filipino", "PH", "Pilipinas"),
        ["fr"] = ("français", "FR", "France"),
        ["ga"] = ("Gaeilge", "IE", "Éire"),
        ["gl"] = ("galego", "ES", "España"),
        ["gu"] = ("ગુજરાતી", "IN", "ભારત"),
        ["he"] = ("עברית", "IL", "ישראל"),
        ["hi"] = ("हिन्दी", "IN", "भारत"),
        ["hr"] = ("hrvatski", "HR", "Hrvatska"),
        ["hu"] = ("magyar", "HU", "Magyarország"),
        ["hy"] = ("հայերեն", "AM", "Հայաստան"),
        ["id"] = ("Indonesia", "ID", "Indonesia"),
        ["is"] = ("íslenska", "IS", "Ísland"),
        ["it"] = ("italiano", "IT", "Italia"),
        ["ja"] = ("日本語", "JP", "日本"),
        ["ka"] = ("ქართული", "GE", "საქართველო"),
        ["kk"] = ("қазақша", "KZ", "Қазақстан"),
        ["km"] = ("ខ្មែរ", "KH", "កម្ពុជា"),
        ["kn"] = ("ಕನ್ನಡ", "IN", "ಭಾರತ"),
        ["ko"] = ("한국어", "KR", "대한민국"),
        ["ky"] = ("кыргыз", "KG", "Кыргызстан"),
        ["lo"] = ("ລາວ", "LA", "ລາວ"),
        ["lt"] = ("lietuvių", "LT", "Lietuva"),
        ["lv"] = ("latviešu", "LV", "Latvija"),
        ["mk"] = ("македонски", "MK", "Македонија"),
        ["ml"] = ("മലയാളം", "IN", "ഭാരതം"),
        ["mn"] = ("монгол", "MN", "Монгол"),
        ["mr"] = ("मराठी", "IN", "भारत"),
        ["ms"] = ("Melayu", "MY", "Malaysia"),
        ["my"] = ("မြန်မာ", "MM", "မြန်မာ"),
        ["nb"] = ("norsk bokmål", "NO", "Norge"),
        ["ne"] = ("नेपाली", "NP", "नेपाल"),
        ["nl"] = ("Nederlands", "NL", "Nederland"),
        ["or"] = ("ଓଡ଼ିଆ", "IN", "ଭାରତ"),
        ["pa"] = ("ਪੰਜਾਬੀ", "IN", "ਭਾਰਤ"),
        ["pl"] = ("polski", "PL", "Polska"),
        ["ps"] = ("پښتو", "AF", "افغانستان"),
        ["pt"] = ("português", "PT", "Portugal"),
        ["ro"] = ("română", "RO", "România"),
        ["ru"] = ("русский", "RU", "Россия"),
        ["si"] = ("සිංහල", "LK", "ශ්\u200Dරී ලංකාව"),
        ["sk"] = ("slovenčina", "SK", "Slovensko"),
        ["sl"] = ("slovenščina", "SI", "Slovenija"),
        ["sn"] = ("chiShona", "ZW", "Zimbabwe"),
        ["so"] = ("Soomaali", "SO", "Soomaaliya"),
        ["sq"] = ("shqip", "AL", "Shqipëri"),
        ["sr"] = ("српски", "RS", "Србија"),
        ["su"] = ("Basa Sunda", "ID", "Indonesia"),
        ["sv"] = ("svenska", "SE", "Sverige"),
        ["sw"] = ("Kiswahili", "KE", "Kenya"),
        ["ta"] = ("தமிழ்", "IN", "இந்தியா"),
        ["te"] = ("తెలుగు", "IN", "భారతదేశం"),
        ["tg"] = ("тоҷикӣ", "TJ", "Тоҷикистон"),
        ["th"] = ("ไทย", "TH", "ประเทศไทย"),
        ["ti"] = ("ትግርኛ", "ET", "ኢትዮጵያ"),
        ["tk"] = ("türkmençe", "TM", "Türkmenistan"),
        ["tl"] = ("Filipino", "PH", "Pilipinas"),
        ["tn"] = ("Setswana", "BW", "Botswana"),
        ["to"] = ("lea fakatonga", "TO", "Tonga"),
        ["tr"] = ("Türkçe", "TR", "Türkiye"),
        ["ts"] = ("Xitsonga", "ZA", "Afrika Dzonga"),
        ["tt"] = ("татар", "RU", "Россия"),
        ["ug"] = ("ئۇيغۇرچە", "CN", "جۇڭگو"),
        ["uk"] = ("українська", "UA", "Україна"),
        ["ur"] = ("اردو", "PK", "پاکستان"),
        ["uz"] = ("o'zbek", "UZ", "O'zbekiston"),
        ["vi"] = ("Tiếng Việt", "VN", "Việt Nam"),
        ["xh"] = ("isiXhosa", "ZA", "eMzantsi Afrika"),
        ["yi"] = ("ייִדיש", "IL", "ישראל"),
        ["yo"] = ("Yorùbá", "NG", "Nàìjíríà"),
        ["zh"] = ("中文", "CN", "中国"),
        ["zu"] = ("isiZulu", "ZA", "iNingizimu Afrika"),

        // Additional ISO 639-1 languages (with reasonable defaults)
        ["aa"] = ("Qafár af", "ET", "Itiyoophiyaa"),
        ["ab"] = ("Аҧсуа", "GE", "Saqartvelo"),
        ["ak"] = ("Akan", "GH", "Ghana"),
        ["bm"] = ("bamanakan", "ML", "Mali"),
        ["dz"] = ("རྫོང་ཁ", "BT", "འབྲུག"),
        ["ee"] = ("Eʋegbe", "GH", "Ghana"),
        ["ff"] = ("Fulfulde", "SN", "Senegaal"),
        ["fj"] = ("Na Vosa Vakaviti", "FJ", "Viti"),
        ["fo"] = ("føroyskt", "FO", "Føroyar"),
        ["ha"] = ("Hausa", "NG", "Nijeriya"),
        ["ig"] = ("Igbo", "NG", "Nigeria"),
        ["ii"] = ("ꆈꌠ꒿", "CN", "中国"),
        ["jv"] = ("Jawa", "ID", "Indonesia"),
        ["ki"] = ("Gĩkũyũ", "KE", "Kenya"),
        ["kl"] = ("kalaallisut", "GL", "Kalaallit Nunaat"),
        ["kr"] = ("Kanuri", "NG", "Nigeria"),
        ["ku"] = ("Kurdî", "IQ", "Iraq"),
        ["kv"] = ("коми", "RU", "Россия"),
        ["lg"] = ("Luganda", "UG", "Yuganda"),
        ["li"] = ("Limburgs", "NL", "Nederland"),
        ["ln"] = ("lingála", "CD", "Republiki ya Kongo"),
        ["lu"] = ("Kiluba", "CD", "Ditunga dia Kongu"),
        ["mg"] = ("Malagasy", "MG", "Madagasikara"),
        ["mh"] = ("Kajin M̧ajeļ", "MH", "Ṃajeḷ"),
        ["mi"] = ("Māori", "NZ", "Aotearoa"),
        ["na"] = ("Dorerin Naoero", "NR", "Naoero"),
        ["nd"] = ("isiNdebele", "ZW", "Zimbabwe"),
        ["ng"] = ("Owambo", "NA", "Namibia"),
        ["nr"] = ("isiNdebele", "ZA", "South Africa"),
        ["nv"] = ("Diné bizaad", "US", "United States"),
        ["ny"] = ("chiCheŵa", "MW", "Malaŵi"),
        ["om"] = ("Oromoo", "ET", "Itoophiyaa"),
        ["pi"] = ("पालि", "IN", "भारत"),
        ["qu"] = ("Runa Simi", "PE", "Piruw"),
        ["rm"] = ("rumantsch", "CH", "Svizra"),
        ["rn"] = ("Ikirundi", "BI", "Uburundi"),
        ["rw"] = ("Kinyarwanda", "RW", "u Rwanda"),
        ["sa"] = ("संस्कृतम्", "IN", "भारतम्"),
        ["sc"] = ("sardu", "IT", "Italia"),
        ["sd"] = ("سنڌي", "PK", "پاڪستان"),
        ["se"] = ("davvisámegiella", "NO", "Norga"),
        ["sg"] = ("yângâ tî sängö", "CF", "Ködörösêse"),
        ["sm"] = ("Gagana Samoa", "WS", "Samoa"),
        ["ss"] = ("SiSwati", "SZ", "eSwatini"),
        ["st"] = ("Sesotho", "LS", "Lesotho"),
        ["tw"] = ("Twi", "GH", "Ghana"),
        ["ty"] = ("Reo Tahiti", "PF", "Pōrīnetia Farāni"),
        ["va"] = ("Valencian", "ES", "España"),
        ["ve"] = ("Tshivenḓa", "ZA", "South Africa"),
        ["vo"] = ("Volapük", "", ""),
        ["wa"] = ("walon", "BE", "Beldjike"),
        ["wo"] = ("Wolof", "SN", "Sénégal"),
        ["za"] = ("Sawcuengh", "CN", "中国")
    };
    /// <summary>
    /// Built on first use from specific cultures. Only ResolveFlagCountryCode reads it, and only
    /// for two-letter codes missing from KnownLanguages.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> TwoLetterLangToFlagRegion =
        new(BuildTwoLetterLangToFlagRegionMap);

    /// <summary>
    /// Same idea for three-letter ISO codes, but without the preferred-region overrides that the
    /// two-letter map gets.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> ThreeLetterLangToFlagRegion =
        new(BuildThreeLetterLangToFlagRegionMap);

    /// <summary>
    /// This runs during type initialization, after KnownLanguages and the flag maps above; moving
    /// it before those fields would make it run while they are still null.
    /// </summary>
    private static readonly IReadOnlyList<UiLanguageOption> AllLanguageOptions = BuildAllLanguageOptions();

    /// <summary>
    /// Returns the static list computed at type load. Server-only codes are not in it; only
    /// GetLanguageOptionsAsync adds them.
    /// </summary>
    public IReadOnlyList<UiLanguageOption> GetLanguageOptions() => AllLanguageOptions;

    /// <summary>
    /// When <paramref name="forceServerLanguageListRefresh"/> is false, seçilen uç + TLS parmak izi aynıysa sunucu
    /// <c>GET /api/client-settings/languages</c> tekrarı yapılmaz (oturum önbelleği).
    /// </summary>
    public async Task<IReadOnlyList<UiLanguageOption>> GetLanguageOptionsAsync(ClientConfiguration config, bool forceServerLanguageListRefresh = false)
    {
        // Starts from the static culture-based list, so a failed or skipped server call still
        // yields a full dropdown.
        var options = new Dictionary<string, UiLanguageOption>(StringComparer.OrdinalIgnoreCase);
        foreach (var opt in GetLanguageOptions())
        {
            options[opt.Code] = opt;
        }

        try
        {
            // The fingerprint is null when no API endpoint resolves. That disables the cache
            // branch and leaves the server branch with nothing to call.
            var fingerprint = TryBuildLanguageEndpointFingerprint(config);
            // A cache hit needs no forced refresh, a non-null fingerprint equal to the stored one,
            // and a non-empty stored list. For example, a stored
            // "h:8443:tls=True|h:8442:tls=False|h:8443:tls=False" with the same config again skips
            // the HTTP request.
            if (!forceServerLanguageListRefresh
                && fingerprint is not null
                && string.Equals(fingerprint, _serverLanguageListFingerprint, StringComparison.Ordinal)
                && _serverLanguageListCodes is { Count: > 0 })
            {
                Log.Debug("UI dil listesi oturum önbelleği (isabet): {Fp}", fingerprint);
                foreach (var c in _serverLanguageListCodes)
                {
                    // Cached codes are stored raw, so they are normalized again here; "pt-BR"
                    // becomes "pt" and merges with any existing entry.
                    var norm = NormalizeCode(c);
                    if (!string.IsNullOrWhiteSpace(norm) && !options.ContainsKey(norm))
                    {
                        options[norm] = CreateDynamicOption(norm);
                    }
                }
            }
            else
            {
                if (forceServerLanguageListRefresh)
                {
                    // Clearing before the loop means a forced refresh that fails everywhere leaves
                    // no cache, so the next normal call tries the server again.
                    _serverLanguageListFingerprint = null;
                    _serverLanguageListCodes = null;
                }

                var endpoint = ResolveLanguageApiEndpoint(config);
                if (endpoint is not null)
                {
                    // Tries the connections in order and stops at the first one that returns a
                    // non-empty list. Failures and empty lists fall through to the next candidate.
                    foreach (var conn in EnumerateLanguageSyncConnections(endpoint))
                    {
                        try
                        {
                            using var client = PinnedTlsHttpClientFactory.CreateHttpClient(conn, TimeSpan.FromSeconds(8));
                            var scheme = conn.UseTls ? "https" : "http";
                            var url = $"{scheme}://{conn.Host}:{conn.Port}/api/client-settings/languages";
                            // Keyed by URL, so concurrent callers asking for the same list share
                            // one in-flight request instead of each calling the server.
                            var body = await ClientEndpointRequestCoordinator.Shared
                                .DedupeInFlightAsync(
                                    "client-settings-languages|" + url,
                                    async () => await client.GetFromJsonAsync<LanguageListResponse>(url).ConfigureAwait(false)
                                        ?? new LanguageListResponse(),
                                    CancellationToken.None)
                                .ConfigureAwait(false);
                            // A null body or a missing list counts as empty, which moves on to the
                            // next connection.
                            var fromServer = body?.SupportedLanguages ?? new List<string>();
                            if (fromServer.Count == 0)
                            {
                                continue;
                            }

                            foreach (var raw in fromServer)
                            {
                                // Existing entries are never replaced, so static metadata wins
                                // over anything derived for a server code.
                                var code = NormalizeCode(raw);
                                if (string.IsNullOrWhiteSpace(code) || options.ContainsKey(code))
                                {
                                    continue;
                                }
                                options[code] = CreateDynamicOption(code);
                            }

                            // The cache is stored only on success. Its fingerprint was computed
                            // before the loop and covers all candidate connections, not just the
                            // one that answered.
                            _serverLanguageListFingerprint = fingerprint;
                            _serverLanguageListCodes = fromServer.ToList();

                            Log.Information("UI dil listesi alındı: {Host}:{Port} tls={UseTls} dilSayısı={Count}",
                                conn.Host, conn.Port, conn.UseTls, fromServer.Count);
                            break;
                        }
                        catch (Exception listEx)
                        {
                            // Per-connection failures are logged at debug level and swallowed so
                            // the remaining candidates still run.
                            Log.Debug(listEx, "UI dil listesi denemesi başarısız: {Host}:{Port} tls={UseTls}",
                                conn.Host, conn.Port, conn.UseTls);
                        }
                    }
                }
            }
        }
        catch
        {
            // Keep local language options when endpoint is unreachable.
        }

        // The system UI language and English are always added, even when the server list left them
        // out, so both can be chosen. For example, "de-DE" adds "de".
        var normalizedSystem = NormalizeCode(CultureInfo.CurrentUICulture.Name);
        if (!options.ContainsKey(normalizedSystem))
        {
            options[normalizedSystem] = CreateDynamicOption(normalizedSystem);
        }
        if (!options.ContainsKey("en"))
        {
            options["en"] = CreateDynamicOption("en");
        }

        return OrderLanguageOptionsByDisplayText(options.Values);
    }

    public async Task InitializeAsync(ClientConfiguration config, bool showFirstRunPrompt, bool tryServerSyncOnStartup = true)
    {
        // The fallback pack is loaded first so T has default-language text even if both the
        // selected pack and the server fail.
        await LoadBuiltinFallbackAsync().ConfigureAwait(false);

        // The prompt runs only on first run and only when the caller asks for it. It saves its own
        // choice.
        if (!config.UiLanguageInitialized && showFirstRunPrompt)
        {
            await AskInitialLanguageAsync(config).ConfigureAwait(false);
        }

        // persist is false because the code came from config or the default, and the prompt has
        // already saved any new choice.
        var selectedCode = string.IsNullOrWhiteSpace(config.UiLanguage) ? DefaultLanguageCode : config.UiLanguage.Trim();
        await SetLanguageAsync(config, selectedCode, tryServerSyncOnStartup, persist: false).ConfigureAwait(false);
    }

    public async Task SetLanguageAsync(ClientConfiguration config, string languageCode, bool tryServerSync = true, bool persist = true, bool forceServerRefresh = false)
    {
        // Normalized to the language part, so "en-US" loads the "en" pack and that shorter code is
        // what gets stored.
        var code = NormalizeCode(languageCode);
        if (forceServerRefresh)
        {
            // Dil seçim ekranındaki yenile butonu gibi açık senkron isteklerinde /languages cache'ini bypass et.
            _serverLanguageListFingerprint = null;
            _serverLanguageListCodes = null;
            // Clears the disk cache for this code so the forced load below cannot reuse a stale
            // pack.
            ClearCachedLanguageFile(code);
        }
        var loaded = await LoadLanguageDictionaryAsync(config, code, tryServerSync, forceServerRefresh).ConfigureAwait(false);
        // An empty result for a non-default code falls back to "tr", loaded from the embedded pack
        // and disk only, with no second server attempt. If "tr" also loads nothing, _current ends
        // up empty and T falls through to _fallback.
        if (loaded.Count == 0 && !code.Equals(DefaultLanguageCode, StringComparison.OrdinalIgnoreCase))
        {
            code = DefaultLanguageCode;
            if (forceServerRefresh)
            {
                ClearCachedLanguageFile(code);
            }
            loaded = await LoadLanguageDictionaryAsync(config, code, tryServerSync: false, forceServerRefresh: false).ConfigureAwait(false);
        }

        // Copies captured by the dispatcher lambda, since code and loaded are reassigned above.
        var codeFinal = code;
        var loadedFinal = loaded;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // State changes and events are marshalled to the UI thread when the call comes from
        // elsewhere, because bound views and handlers read these values there. The else branch
        // runs the same steps inline when already on that thread or when no WPF application
        // exists.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(() =>
            {
                // Cleared and refilled rather than merged, so keys missing from the new pack do
                // not linger from the previous language.
                _current.Clear();
                foreach (var kv in loadedFinal)
                {
                    _current[kv.Key] = kv.Value;
                }

                CurrentLanguageCode = codeFinal;
                LocalizationRevision++;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalizationRevision)));

                // When persisting, saves the final code, which may be "tr" after a fallback rather
                // than the code that was requested.
                if (persist)
                {
                    config.UiLanguage = codeFinal;
                    config.UiLanguageInitialized = true;
                    SaveClientConfig(config);
                }

                // Raised last so handlers see the new dictionary and code.
                LanguageChanged?.Invoke(this, EventArgs.Empty);
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
        else
        {
            // Same steps as the dispatched branch above; a change to one branch must also be made
            // to the other.
            _current.Clear();
            foreach (var kv in loadedFinal)
            {
                _current[kv.Key] = kv.Value;
            }

            CurrentLanguageCode = codeFinal;
            LocalizationRevision++;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalizationRevision)));

            if (persist)
            {
                config.UiLanguage = codeFinal;
                config.UiLanguageInitialized = true;
                SaveClientConfig(config);
            }

            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Uygulama sürümü son dil paketi eşitlemesinden beri değiştiyse geçerli dili sunucudan zorla
    /// yeniler ve sürümü yapılandırmaya yazar; aynı sürümde hiçbir şey indirilmez.
    /// </summary>
    public async Task EnsureLanguageSyncedWithServerAsync(ClientConfiguration config)
    {
        // The entry assembly version is the trigger; a missing version skips the sync entirely.
        var appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        // Compared case-insensitively with the stored value. A match returns at once, while any
        // other value forces a refresh of the current language.
        if (string.IsNullOrWhiteSpace(appVersion)
            || string.Equals(config.LastUiLanguagePackSyncVersion, appVersion, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A forced refresh clears the language-list cache and the disk pack for the current code
        // before downloading.
        await SetLanguageAsync(config, CurrentLanguageCode, tryServerSync: true, persist: false, forceServerRefresh: true).ConfigureAwait(false);
        // The version is recorded even when the server was unreachable or returned nothing,
        // because download failures are caught inside. A failed fetch is therefore not retried
        // until the version changes again.
        config.LastUiLanguagePackSyncVersion = appVersion;
        SaveClientConfig(config);
    }

    /// <summary>
    /// Açık pencerelerde otomatik çeviriyi yeniden uygular.
    /// </summary>
    public void NotifyVisualTreeLocalizationRefresh()
    {
        // A local function so the same steps can run directly or through Dispatcher.Invoke.
        void Work()
        {
            LocalizationRevision++;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalizationRevision)));
            // Applied now, then queued twice more at Loaded and ApplicationIdle priority. This
            // translates text again after XAML loading or bindings set it later in the same cycle.
            UiAutoLocalizer.ApplyToOpenWindows(this);

            // Aynı pompa döngüsünde hemen yeniden yazılmaz (XAML sonradan üzerine binebilir); art arda geçişler.
            var ui = System.Windows.Application.Current;
            if (ui is null)
            {
                return;
            }

            ui.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => UiAutoLocalizer.ApplyToOpenWindows(this));
            ui.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () => UiAutoLocalizer.ApplyToOpenWindows(this));
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application, nothing is refreshed and the revision is not bumped.
        if (dispatcher is null)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            Work();
        }
        else
        {
            // Invoke blocks the calling thread until the UI thread has run Work.
            dispatcher.Invoke(Work);
        }
    }

    /// <summary>
    /// Lookup order is branding override, current pack, embedded fallback, then fallbackText, then
    /// the key itself. Blank values at any layer are skipped, so an empty string in the current
    /// pack shows the fallback text instead of nothing. For example, with no entries anywhere,
    /// T("x", "Hi") returns "Hi" and T("x") returns "x".
    /// </summary>
    public string T(string key, string? fallbackText = null)
    {
        if (_brandingTextOverrides.TryGetValue(key, out var branded) && !string.IsNullOrWhiteSpace(branded))
        {
            return branded;
        }

        if (_current.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        if (_fallback.TryGetValue(key, out var fallback) && !string.IsNullOrWhiteSpace(fallback))
        {
            return fallback;
        }

        return fallbackText ?? key;
    }

    /// <summary>
    /// Translates text that is itself used as a key, such as literal control text, trying looser
    /// forms in turn. It tries the exact text, then the whitespace-collapsed text, then the text
    /// with a leading non-alphanumeric prefix and a trailing colon split off. The input comes back
    /// unchanged when nothing matches.
    /// </summary>
    public string TranslateLiteral(string literalText)
    {
        if (string.IsNullOrWhiteSpace(literalText))
        {
            return literalText;
        }

        // A match equal to the input is ignored here so the looser forms below still get a chance.
        if (TryTranslateKey(literalText, out var direct) && !string.Equals(direct, literalText, StringComparison.Ordinal))
        {
            return direct;
        }

        // For example, "Backup\t  now" collapses to "Backup now" and is looked up again.
        var normalized = CollapseSpaces(literalText);
        if (!string.Equals(normalized, literalText, StringComparison.Ordinal))
        {
            if (TryTranslateKey(normalized, out var normalizedTranslation) &&
                !string.Equals(normalizedTranslation, normalized, StringComparison.Ordinal))
            {
                return normalizedTranslation;
            }
        }

        // Works on the collapsed text. For example, "* Backup now:" gives prefix "* " and core
        // "Backup now:".
        var (decorativePrefix, core) = SplitDecorativePrefix(normalized);
        if (!string.IsNullOrWhiteSpace(core))
        {
            // Unlike the first two checks, this accepts a core translation identical to the core,
            // and it puts the prefix back in front.
            if (TryTranslateKey(core, out var translatedCore))
            {
                if (!string.IsNullOrEmpty(decorativePrefix))
                {
                    return decorativePrefix + translatedCore;
                }

                return translatedCore;
            }

            // Second try without the colon: "Backup now:" looks up "Backup now", and the result
            // gets the prefix before it and ":" after it.
            if (core.EndsWith(':'))
            {
                var withoutColon = core[..^1].TrimEnd();
                if (TryTranslateKey(withoutColon, out var translatedCoreWithoutColon))
                {
                    if (!string.IsNullOrEmpty(decorativePrefix))
                    {
                        return decorativePrefix + translatedCoreWithoutColon + ":";
                    }

                    return translatedCoreWithoutColon + ":";
                }
            }
        }

        // The original text, not the collapsed form, is returned, so callers see no change when
        // nothing matched.
        return literalText;
    }

    /// <summary>
    /// Same three layers as T, but reports a miss instead of substituting a default.
    /// TranslateLiteral needs this to tell a hit from a pass-through.
    /// </summary>
    private bool TryTranslateKey(string key, out string translated)
    {
        translated = string.Empty;

        if (_brandingTextOverrides.TryGetValue(key, out var branded)
            && !string.IsNullOrWhiteSpace(branded))
        {
            translated = branded;
            return true;
        }

        if (_current.TryGetValue(key, out var current) && !string.IsNullOrWhiteSpace(current))
        {
            translated = current;
            return true;
        }

        if (_fallback.TryGetValue(key, out var fallback) && !string.IsNullOrWhiteSpace(fallback))
        {
            translated = fallback;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Collapses whitespace within each line while keeping the line breaks, then trims the whole
    /// result. For example, " A \t B\r\nC " becomes "A B\nC".
    /// </summary>
    private static string CollapseSpaces(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        // Preserve line breaks; collapse tabs/multiple spaces inside each line only.
        var normalizedLineBreaks = input.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        // CRLF and lone CR were unified before splitting, so every break comes back out as "\n".
        var lines = normalizedLineBreaks.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            lines[i] = CollapseSpacesSingleLine(lines[i]);
        }

        return string.Join("\n", lines).Trim();
    }

    /// <summary>
    /// Any run of whitespace characters, including tabs, becomes one space. The result is trimmed,
    /// so leading and trailing runs disappear.
    /// </summary>
    private static string CollapseSpacesSingleLine(string line)
    {
        var sb = new StringBuilder(line.Length);
        var lastWasSpace = false;
        foreach (var ch in line)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }

                continue;
            }

            sb.Append(ch);
            lastWasSpace = false;
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Splits off the run of leading characters that are neither letters nor digits, such as
    /// bullets, symbols and spaces. Text with no letter or digit at all becomes all prefix with an
    /// empty core, which TranslateLiteral then skips.
    /// </summary>
    private static (string DecorativePrefix, string CoreText) SplitDecorativePrefix(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return (string.Empty, string.Empty);
        }

        var i = 0;
        while (i < text.Length && !char.IsLetterOrDigit(text[i]))
        {
            i++;
        }

        // Zero means the text starts with a letter or digit, so there is no prefix.
        if (i <= 0)
        {
            return (string.Empty, text.Trim());
        }

        // The prefix keeps its trailing spaces, so joining it with the translated core restores
        // the original gap.
        var prefix = text[..i];
        var core = text[i..].Trim();
        return (prefix, core);
    }

    /// <summary>
    /// Yerel ISO (Ör. yalnız iki hane veya BCP-47 ilk bölüm) karelemesi için.
    /// </summary>
    private static string NormalizeCode(string? code)
    {
        // Blank input maps to the default code instead of an empty string, so callers always get a
        // usable key.
        if (string.IsNullOrWhiteSpace(code))
        {
            return DefaultLanguageCode;
        }

        // Lower-cases the code and cuts it at the first dash: "pt-BR" gives "pt" and "zh-Hans-CN"
        // gives "zh". A dash at position 0 leaves the string unchanged, so "-x" stays "-x".
        var c = code.Trim().ToLowerInvariant();
        var dash = c.IndexOf('-');
        if (dash <= 0)
        {
            return c;
        }

        return c[..dash];
    }

    /// <summary>
    /// Builds an option from KnownLanguages first. Otherwise it uses .NET culture data: the native
    /// name, then the English name, then the upper-cased code. Any exception yields an option with
    /// the upper-cased code and no flag or region.
    /// </summary>
    private static UiLanguageOption CreateDynamicOption(string code)
    {
        if (KnownLanguages.TryGetValue(code, out var metadata))
        {
            return new UiLanguageOption(code, metadata.Name, metadata.FlagCode, metadata.RegionNative);
        }

        try
        {
            var culture = FindNeutralCultureForLanguage(code);
            var flagCountryCode = ResolveFlagCountryCode(code);
            var regionNative = ResolveRegionNativeName(code, flagCountryCode);

            string displayName;
            if (culture is not null)
            {
                var native = culture.NativeName?.Trim() ?? string.Empty;
                // The native name is rejected when it only echoes the code, for example "xx" or
                // "XX" for code "xx". The dropdown then shows the English name instead.
                if (string.IsNullOrWhiteSpace(native)
                    || string.Equals(native, code, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(native, code.ToUpperInvariant(), StringComparison.Ordinal))
                {
                    var english = culture.EnglishName?.Trim();
                    displayName = string.IsNullOrWhiteSpace(english) ? code.ToUpperInvariant() : english;
                }
                else
                {
                    displayName = native;
                }
            }
            else
            {
                displayName = code.ToUpperInvariant();
            }

            return new UiLanguageOption(code, displayName, flagCountryCode, regionNative);
        }
        catch
        {
            return new UiLanguageOption(code, code.ToUpperInvariant(), string.Empty, "");
        }
    }

    /// <summary>Yardımcı başlık için: aynı dilin dili konuştuğu ülke / bölge adı (ilk özel kültürden).</summary>
    private static string ResolveRegionNativeName(string langCode, string countryCode)
    {
        // Looks for a specific culture of the same language whose region matches countryCode and
        // returns that region's native name. Otherwise it asks RegionInfo for the country code
        // directly. Errors are swallowed and give an empty string; a missing or non-two-letter
        // country code returns empty at once.
        if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Length != 2) return string.Empty;

        try
        {
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                try
                {
                    if (ReferenceEquals(culture, CultureInfo.InvariantCulture)) continue;

                    var parentTwo = culture.TwoLetterISOLanguageName ?? "";
                    if (!string.Equals(parentTwo, langCode, StringComparison.OrdinalIgnoreCase)) continue;

                    // This can throw for cultures without a usable region; the inner catch skips
                    // that culture and keeps searching.
                    var region = new RegionInfo(culture.Name);
                    if (string.Equals(region.TwoLetterISORegionName, countryCode, StringComparison.OrdinalIgnoreCase))
                        return region.NativeName;
                }
                catch { }
            }

            try
            {
                return new RegionInfo(countryCode).NativeName;
            }
            catch { }
        }
        catch { }

        return string.Empty;
    }

    /// <summary>
    /// Makes two passes over neutral cultures: first an exact name match, then a match on the two-
    /// or three-letter ISO name, depending on the code's length. The exact pass runs first so a
    /// culture literally named by the code wins over one that only shares its ISO name. Returns
    /// null when neither pass matches.
    /// </summary>
    private static CultureInfo? FindNeutralCultureForLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var trimmed = code.Trim();
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
        {
            try
            {
                if (ReferenceEquals(culture, CultureInfo.InvariantCulture))
                {
                    continue;
                }

                if (string.Equals(culture.Name, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return culture;
                }
            }
            catch
            {
                // ignore invalid culture entries
            }
        }

        foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
        {
            try
            {
                if (ReferenceEquals(culture, CultureInfo.InvariantCulture))
                {
                    continue;
                }

                if (trimmed.Length == 2 && string.Equals(culture.TwoLetterISOLanguageName, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return culture;
                }

                if (trimmed.Length == 3
                    && string.Equals(culture.ThreeLetterISOLanguageName, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return culture;
                }
            }
            catch
            {
                // ignore invalid culture entries
            }
        }

        return null;
    }

    /// <summary>
    /// FlagCDN için ISO 3166‑1 alpha‑2 üretir.
    /// </summary>
    private static string ResolveFlagCountryCode(string code)
    {
        // Codes of length two or three are looked up in the matching lazy map. Other lengths, or
        // codes missing from the map, give an empty string and so no flag.
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }

        var trimmed = code.Trim();
        if (trimmed.Length == 2 && TwoLetterLangToFlagRegion.Value.TryGetValue(trimmed, out var fromMap))
        {
            return fromMap;
        }

        if (trimmed.Length == 3 && ThreeLetterLangToFlagRegion.Value.TryGetValue(trimmed, out var fromThree))
        {
            return fromThree;
        }

        return string.Empty;
    }

    /// <summary>
    /// Maps each two-letter language to the region of the first specific culture that has it, in
    /// the order GetCultures returns them; later cultures never replace it.
    /// ApplyPreferredFlagRegions then pins the region for several common languages whatever that
    /// order was.
    /// </summary>
    private static Dictionary<string, string> BuildTwoLetterLangToFlagRegionMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            try
            {
                if (ReferenceEquals(culture, CultureInfo.InvariantCulture))
                {
                    continue;
                }

                var lang = culture.TwoLetterISOLanguageName;
                if (string.IsNullOrEmpty(lang) || lang.Length != 2)
                {
                    continue;
                }

                // Specific culture names carry a region, so RegionInfo can read it. Failures go to
                // the catch and the culture is skipped.
                var region = new RegionInfo(culture.Name);
                var country = region.TwoLetterISORegionName;
                if (string.IsNullOrEmpty(country) || country.Length != 2)
                {
                    continue;
                }

                if (!map.ContainsKey(lang))
                {
                    map[lang] = country;
                }
            }
            catch
            {
                // Invalid culture name
            }
        }

        ApplyPreferredFlagRegions(map);
        return map;
    }

    /// <summary>
    /// Same first-wins rule as the two-letter map, keyed by three-letter ISO language names, with
    /// no preferred-region step afterward.
    /// </summary>
    private static Dictionary<string, string> BuildThreeLetterLangToFlagRegionMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            try
            {
                if (ReferenceEquals(culture, CultureInfo.InvariantCulture))
                {
                    continue;
                }

                var three = culture.ThreeLetterISOLanguageName;
                if (string.IsNullOrEmpty(three) || three.Length != 3)
                {
                    continue;
                }

                var region = new RegionInfo(culture.Name);
                var country = region.TwoLetterISORegionName;
                if (string.IsNullOrEmpty(country) || country.Length != 2)
                {
                    continue;
                }

                if (!map.ContainsKey(three))
                {
                    map[three] = country;
                }
            }
            catch
            {
                // ignore
            }
        }

        return map;
    }

    /// <summary>
    /// Overwrites rather than adds, so these regions hold even when another culture was found
    /// first. For example, "en" becomes "GB" whatever culture came first.
    /// </summary>
    private static void ApplyPreferredFlagRegions(Dictionary<string, string> map)
    {
        map["en"] = "GB";
        map["tr"] = "TR";
        map["de"] = "DE";
        map["fr"] = "FR";
        map["it"] = "IT";
        map["es"] = "ES";
        map["pt"] = "PT";
        map["ru"] = "RU";
        map["ar"] = "SA";
        map["zh"] = "CN";
        map["ja"] = "JP";
        map["ko"] = "KR";
    }

    /// <summary>Bu yapıda .NET neutral culture tanımlı dillerin tamamı; ilk kezde veya dokunulmamışsa dropdown listesinde gösterilir.</summary>
    private static IReadOnlyList<UiLanguageOption> BuildAllLanguageOptions()
    {
        // Only two-letter codes are kept after normalizing culture names. Three-letter languages
        // such as "fil" therefore appear only when a server list or the system culture adds them.
        var map = new Dictionary<string, UiLanguageOption>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
        {
            var code = NormalizeCode(culture.Name);
            if (string.IsNullOrWhiteSpace(code) || code.Length != 2)
            {
                continue;
            }

            // Several neutral cultures can normalize to the same code, such as "zh-Hans" and
            // "zh-Hant" both giving "zh". The first one wins.
            if (!map.ContainsKey(code))
            {
                map[code] = CreateDynamicOption(code);
            }
        }

        // Makes sure the default language is listed even if the culture data lacks it.
        if (!map.ContainsKey(DefaultLanguageCode))
        {
            map[DefaultLanguageCode] = CreateDynamicOption(DefaultLanguageCode);
        }

        return OrderLanguageOptionsByDisplayText(map.Values);
    }

    /// <summary>Dropdown: ad alanına göre (görünen metin), aynı adda kodlara göre.</summary>
    private static List<UiLanguageOption> OrderLanguageOptionsByDisplayText(IEnumerable<UiLanguageOption> items)
    {
        // Sorts by DisplayName in the current culture's case-insensitive order. Ties, such as
        // "fil" and "tl" both shown as "Filipino", are broken by code.
        return items
            .OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Shows a blocking message box on the UI thread, writes the choice into config and saves it at
    /// once. It needs a running WPF application, since Application.Current is used directly.
    /// </summary>
    private Task AskInitialLanguageAsync(ClientConfiguration config)
    {
        return System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var systemCode = NormalizeCode(CultureInfo.CurrentUICulture.Name);
            // On Turkish or English systems, the question is whether to keep the detected
            // language; answering No switches to the other of the two.
            if (systemCode == DefaultLanguageCode || systemCode == "en")
            {
                var detected = systemCode;
                var wantsOther = System.Windows.MessageBox.Show(
                    detected == DefaultLanguageCode
                        ? "Sistem dili Türkçe algılandı. Varsayılan dili Türkçe yapmak ister misiniz?"
                        : "System language detected as English. Use English as default language?",
                    "Language / Dil Seçimi",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);

                // For example, detected "en" with No gives "tr", and detected "tr" with No gives
                // "en".
                config.UiLanguage = wantsOther == System.Windows.MessageBoxResult.Yes
                    ? detected
                    : detected == DefaultLanguageCode ? "en" : DefaultLanguageCode;
                config.UiLanguageInitialized = true;
                SaveClientConfig(config);
                return;
            }

            var download = System.Windows.MessageBox.Show(
                "System language '" + CultureInfo.CurrentUICulture.Name + "' detected.\n\n"
                + "Default UI language is Turkish. Do you want to try downloading your system language "
                + "from the server now?",
                "Language / Dil Seçimi",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            // For any other system language, Yes stores the system code, which SetLanguageAsync
            // will then try to load from the embedded pack, disk or server. No stores the default.
            config.UiLanguage = download == System.Windows.MessageBoxResult.Yes ? systemCode : DefaultLanguageCode;
            config.UiLanguageInitialized = true;
            SaveClientConfig(config);
        }).Task;
    }

    /// <summary>
    /// Replaces _fallback wholesale with the embedded default pack; a missing or unreadable
    /// resource leaves _fallback empty.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadBuiltinFallbackAsync()
    {
        var translations = await ReadEmbeddedLanguageAsync(DefaultLanguageCode).ConfigureAwait(false);
        _fallback.Clear();
        foreach (var kv in translations)
        {
            _fallback[kv.Key] = kv.Value;
        }

        return translations;
    }

    /// <summary>
    /// Builds the dictionary for code in layers: the disk cache first, then the embedded pack over
    /// it. On a server fetch, the server keys go over that and the embedded pack is applied again
    /// on top, so embedded text always wins for shared keys. For example, disk "A"="1", embedded
    /// "A"="2" and server "A"="3" give "A"="2".
    /// </summary>
    private async Task<Dictionary<string, string>> LoadLanguageDictionaryAsync(ClientConfiguration config, string code, bool tryServerSync, bool forceServerRefresh)
    {
        var builtIn = await ReadEmbeddedLanguageAsync(code).ConfigureAwait(false);

        // The minimum key count from config decides whether a disk pack is complete enough to skip
        // the server.
        var minKeys = LanguageTranslationDiskCache.ResolveMinimumTranslationKeysForValidCache(config.Localization?.MinimumTranslationKeysForValidCache);
        // Default result for the forced case, where the disk cache is deliberately not read.
        var diskHit = LanguageDiskCacheReadResult.Miss(code, minKeys);
        if (!forceServerRefresh)
        {
            diskHit = await LanguageTranslationDiskCache
                .TryLoadTranslationsAsync(code, config.Localization?.MinimumTranslationKeysForValidCache)
                .ConfigureAwait(false);

            // A corrupt cache file is logged here; the checks below still decide whether the
            // server is asked.
            if (diskHit.Kind == LanguageDiskCacheLoadKind.Corrupt)
            {
                Log.Warning("[Language] failed to read cache, falling back to server (code={Code} path={Path})", code, diskHit.PathTried);
            }
        }

        // Case-insensitive, so keys that differ only in case across the disk, embedded and server
        // sources collapse to one entry, and the later source wins.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (diskHit.HasUsableTranslations)
        {
            foreach (var kv in diskHit.Translations)
            {
                merged[kv.Key] = kv.Value;
            }
        }

        foreach (var kv in builtIn)
        {
            merged[kv.Key] = kv.Value;
        }

        if (forceServerRefresh)
        {
            Log.Debug("[Language] force refresh requested from language settings (code={Code})", code);
        }

        // A forced refresh always returns after the optional fetch and skips the cache-validity
        // checks below.
        if (forceServerRefresh)
        {
            if (tryServerSync)
            {
                await FetchAndSyncFromServerAsync().ConfigureAwait(false);
            }

            return merged;
        }

        // Without sync, the result is disk plus embedded only, which the fallback load in
        // SetLanguageAsync relies on.
        if (!tryServerSync)
        {
            return merged;
        }

        // A disk pack with enough keys is trusted, and the server is not contacted.
        if (diskHit.SkipServerBecauseOfValidCache)
        {
            Log.Debug(
                "[Language] cache hit for selected language; loaded from disk (code={Code} kind={Kind} keys={Keys})",
                code,
                diskHit.Kind,
                diskHit.Translations.Count);
            return merged;
        }

        if (diskHit.Kind == LanguageDiskCacheLoadKind.None)
        {
            Log.Debug("[Language] cache miss for selected language (code={Code})", code);
        }
        else
        {
            Log.Debug("[Language] cache insufficient, fetching from server (code={Code} kind={Kind} keys={Keys})", code, diskHit.Kind, diskHit.Translations.Count);
        }

        // The fetch changes merged in place, so the returned dictionary includes server keys when
        // the download succeeded.
        await FetchAndSyncFromServerAsync().ConfigureAwait(false);
        return merged;

        // A local function that shares config, code, builtIn and merged with the enclosing method.
        async Task FetchAndSyncFromServerAsync()
        {
            var endpoint = ResolveLanguageApiEndpoint(config);
            if (endpoint is null)
            {
                Log.Warning("UI dil senkronu atlandı: ClientApiServerResolver uygun API uç noktası bulamadı (dil={LanguageCode})", code);
                return;
            }

            Log.Information("UI dil senkronu: kaynak={Source} {Host}:{Port} tls={UseTls} dil={LanguageCode}",
                endpoint.Source, endpoint.Host, endpoint.Port, endpoint.UseTls, code);

            // Returns an empty dictionary on any failure, which is logged and leaves merged as it
            // was.
            var serverTranslations = await TryDownloadLanguageFromServerAsync(endpoint, code).ConfigureAwait(false);
            if (serverTranslations.Count > 0)
            {
                foreach (var kv in serverTranslations)
                {
                    merged[kv.Key] = kv.Value;
                }

                // Applying the embedded pack again keeps its values over server values for the
                // same keys.
                foreach (var kv in builtIn)
                {
                    merged[kv.Key] = kv.Value;
                }

                // Writes the whole merged pack, not just the server keys, so a later load can take
                // it from disk. A write failure is logged, and the in-memory result is still
                // returned.
                try
                {
                    await LanguageTranslationDiskCache.WritePackAsync(code, merged).ConfigureAwait(false);
                    Log.Information("[Language] refreshed selected language from server; disk pack updated (code={LanguageCode} keys={KeyCount})", code, merged.Count);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[Language] disk pack write failed after server fetch (code={Code})", code);
                }
            }
            else
            {
                Log.Warning("UI dil senkronu: sunucudan sözlük gelmedi veya boş (dil={LanguageCode})", code);
            }
        }
    }

    /// <summary>
    /// Builds one string from every candidate connection, for example
    /// "h:8443:tls=True|h:8442:tls=False|h:8443:tls=False". Any change of host, port or TLS setting
    /// therefore invalidates the cached language list.
    /// </summary>
    private string? TryBuildLanguageEndpointFingerprint(ClientConfiguration config)
    {
        var endpoint = ResolveLanguageApiEndpoint(config);
        if (endpoint is null)
        {
            return null;
        }

        return string.Join(
            "|",
            EnumerateLanguageSyncConnections(endpoint).Select(c => $"{c.Host}:{c.Port}:tls={c.UseTls}"));
    }

    /// <summary>
    /// Host, port and TLS flag of the resolved API server, plus the resolver name used in logs.
    /// </summary>
    private sealed record LanguageApiEndpoint(string Host, int Port, bool UseTls, string Source);

    /// <summary>
    /// Delegates to ClientApiServerResolver, passing the installer check's result as its preference
    /// flag. The host is trimmed before it is used in URLs. Returns null when nothing resolves,
    /// which disables both server sync and list fetching.
    /// </summary>
    private static LanguageApiEndpoint? ResolveLanguageApiEndpoint(ClientConfiguration config)
    {
        var preferArgumentV1Client =
            global::BackupClient.Core.Services.LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _);
        var resolved = ClientApiServerResolver.TryResolvePrimary(config, preferArgumentV1Client);
        if (resolved is not null)
        {
            var host = resolved.Host.Trim();
            return new LanguageApiEndpoint(host, resolved.Port, resolved.UseTls, nameof(ClientApiServerResolver));
        }

        return null;
    }

    /// <summary>
    /// Yields candidate connections in try order; a plain endpoint gives a single candidate. A TLS
    /// endpoint gives TLS on the port, then plain on the port below it, then plain on the same
    /// port; for example, 8443 yields 8443 TLS, 8442 plain and 8443 plain. For port 1, Math.Max
    /// keeps the lower port at 1, equal to the port, so the middle candidate is skipped.
    /// </summary>
    private static IEnumerable<ServerConnection> EnumerateLanguageSyncConnections(LanguageApiEndpoint ep)
    {
        var host = ep.Host;
        if (!ep.UseTls)
        {
            yield return new ServerConnection { Name = "LanguageSync", Host = host, Port = ep.Port, UseTls = false };
            yield break;
        }

        yield return new ServerConnection { Name = "LanguageSync", Host = host, Port = ep.Port, UseTls = true };
        var plain = Math.Max(1, ep.Port - 1);
        if (plain != ep.Port)
        {
            yield return new ServerConnection { Name = "LanguageSync", Host = host, Port = plain, UseTls = false };
        }

        yield return new ServerConnection { Name = "LanguageSync", Host = host, Port = ep.Port, UseTls = false };
    }

    /// <summary>
    /// For each candidate connection, tries the query-string URL and then the path URL, returning
    /// the first non-empty dictionary. Non-success statuses, empty bodies and exceptions are logged
    /// and skipped. When every candidate fails, an empty dictionary is returned.
    /// </summary>
    private static async Task<Dictionary<string, string>> TryDownloadLanguageFromServerAsync(LanguageApiEndpoint endpoint, string code)
    {
        foreach (var conn in EnumerateLanguageSyncConnections(endpoint))
        {
            try
            {
                // Each connection gets its own client with an eight-second timeout, disposed when
                // that connection's attempts end.
                using var client = PinnedTlsHttpClientFactory.CreateHttpClient(conn, TimeSpan.FromSeconds(8));
                var scheme = conn.UseTls ? "https" : "http";
                var baseUrl = $"{scheme}://{conn.Host}:{conn.Port}";
                // The code is escaped in both URL forms, so characters in it cannot change the
                // path or query.
                var urls = new[]
                {
                    $"{baseUrl}/api/client-settings/language?code={Uri.EscapeDataString(code)}",
                    $"{baseUrl}/api/client-settings/language/{Uri.EscapeDataString(code)}"
                };

                foreach (var url in urls)
                {
                    try
                    {
                        var response = await client.GetAsync(url).ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            Log.Information("UI dil HTTP {StatusCode} url={Url}", (int)response.StatusCode, url);
                            continue;
                        }

                        // The body must be a flat JSON object of string values; any other shape
                        // throws and is logged below.
                        var json = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>().ConfigureAwait(false);
                        if (json is { Count: > 0 })
                        {
                            Log.Information("UI dil GET başarılı: url={Url} anahtar={KeyCount} (bağlantı {Host}:{Port} tls={UseTls})",
                                url, json.Count, conn.Host, conn.Port, conn.UseTls);
                            return json;
                        }

                        Log.Information("UI dil GET 200 ama boş sözlük: url={Url}", url);
                    }
                    catch (Exception urlEx)
                    {
                        Log.Warning(urlEx, "UI dil isteği başarısız: url={Url}", url);
                    }
                }
            }
            catch (Exception connEx)
            {
                Log.Warning(connEx, "UI dil bağlantı denemesi başarısız: {Host}:{Port} tls={UseTls}",
                    conn.Host, conn.Port, conn.UseTls);
            }
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the embedded JSON pack for code from this assembly's resources; a missing resource,
    /// bad JSON or a JSON null all give an empty dictionary. The deserialized dictionary uses the
    /// default case-sensitive comparer, and both callers copy it into case-insensitive tables.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadEmbeddedLanguageAsync(string code)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // The code goes into the resource name unescaped; for example, "de" gives
            // "BackupClient.UI.Resources.Languages.de.json".
            var resourceName = $"BackupClient.UI.Resources.Languages.{code}.json";
            await using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var translations = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream).ConfigureAwait(false);
            return translations ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Removes every cached on-disk format for the code, so the next load cannot hit a stale pack.
    /// </summary>
    private static void ClearCachedLanguageFile(string code)
    {
        LanguageTranslationDiskCache.ClearAllFormats(code);
    }

    /// <summary>
    /// Writes the whole configuration as indented JSON to the client config path, creating its
    /// folder if needed. Exceptions from the write are not caught here and reach the caller, which
    /// for SetLanguageAsync may be inside the dispatcher call.
    /// </summary>
    private static void SaveClientConfig(ClientConfiguration config)
    {
        var configPath = AbClientPaths.ClientConfigPath();
        var dir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var serialized = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(configPath, serialized);
        // Mirroring reuses the already serialized text, so both copies hold identical JSON.
        BackupClient.Core.Configuration.ClientPathsLayout.TryMirrorClientConfigJson(serialized);
    }
}
