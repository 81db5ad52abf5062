using System.Text.Json;
using Shared.Contracts.Localization;

namespace JalriDex.ControlCenter.Helpers;

/// <summary>
/// Sunucudan indirilen dil paketlerinin disk önbelleği (<c>%LocalAppData%\JalriDex\lang\{code}.json</c>).
/// Yeni biçim <c>{ "code", "savedAtUtc", "translations": { ... } }</c>; eski biçim düz sözlüktür ve
/// yalnızca okunur.
/// </summary>
public static class LanguageTranslationDiskCache
{
    /// <summary>Same default as ClientLocalizationSettings.MinimumTranslationKeysForValidCache.</summary>
    private const int DefaultMinimumTranslationKeys = 20;

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public static string CacheDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalriDex", "lang");

    private static string PackPath(string code) => Path.Combine(CacheDirectory, code + ".json");

    /// <summary>A missing, zero or negative setting falls back to the default of 20 keys.</summary>
    public static int ResolveMinimumTranslationKeysForValidCache(int? configured)
        => configured is > 0 ? configured.Value : DefaultMinimumTranslationKeys;

    public static async Task<LanguageDiskCacheReadResult> TryLoadTranslationsAsync(string code, int? minimumKeysSetting)
    {
        var minKeys = ResolveMinimumTranslationKeysForValidCache(minimumKeysSetting);
        var path = PackPath(code);
        if (!File.Exists(path))
            return LanguageDiskCacheReadResult.Miss(code, minKeys) with { PathTried = path };

        try
        {
            var text = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("translations", out var structured)
                && structured.ValueKind == JsonValueKind.Object)
            {
                return new LanguageDiskCacheReadResult(code, LanguageDiskCacheLoadKind.StructuredHit, path, ReadStrings(structured), minKeys);
            }

            return new LanguageDiskCacheReadResult(code, LanguageDiskCacheLoadKind.LegacyFlatHit, path, ReadStrings(root), minKeys);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new LanguageDiskCacheReadResult(code, LanguageDiskCacheLoadKind.Corrupt, path,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), minKeys);
        }
    }

    /// <summary>Writes the pack in the structured form through a temp file, so a reader never sees half a file.</summary>
    public static async Task WritePackAsync(string code, IReadOnlyDictionary<string, string> translations)
    {
        Directory.CreateDirectory(CacheDirectory);
        var path = PackPath(code);
        var tmp = path + ".tmp";
        var envelope = new
        {
            code,
            savedAtUtc = DateTime.UtcNow,
            translations
        };
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(envelope, WriteOptions)).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Deletes the language's pack and any half-written temp file; errors are ignored.</summary>
    public static void ClearAllFormats(string code)
    {
        foreach (var path in new[] { PackPath(code), PackPath(code) + ".tmp" })
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // best effort
            }
        }
    }

    /// <summary>Only string values are kept; other JSON values are skipped.</summary>
    private static Dictionary<string, string> ReadStrings(JsonElement obj)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (obj.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Dil paketi bir JSON nesnesi değil.");
        foreach (var p in obj.EnumerateObject())
        {
            if (p.Value.ValueKind == JsonValueKind.String)
                result[p.Name] = p.Value.GetString() ?? string.Empty;
        }

        return result;
    }
}

/// <summary>Outcome of reading one language pack from the disk cache.</summary>
public sealed record LanguageDiskCacheReadResult(
    string Code,
    LanguageDiskCacheLoadKind Kind,
    string? PathTried,
    IReadOnlyDictionary<string, string> Translations,
    int MinimumKeys)
{
    public static LanguageDiskCacheReadResult Miss(string code, int minimumKeys)
        => new(code, LanguageDiskCacheLoadKind.None, null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), minimumKeys);

    public bool HasUsableTranslations =>
        (Kind is LanguageDiskCacheLoadKind.StructuredHit or LanguageDiskCacheLoadKind.LegacyFlatHit) && Translations.Count > 0;

    /// <summary>The pack read fine and holds at least the minimum number of keys.</summary>
    public bool SkipServerBecauseOfValidCache => HasUsableTranslations && Translations.Count >= MinimumKeys;
}
