/*
 * Recolors and refonts the running WPF application by writing colors, solid brushes and a font
 * family into the application resource dictionary. ApplyFromConfiguration normalizes the
 * configured theme name and picks a font, then hands both to ApplyTheme. ApplyTheme builds one of
 * three fixed palettes and stores each entry at the root scope under a ...Color key and a ...Brush
 * key. ApplyBrandColorHints works on top of whatever theme is in place: it overrides the primary,
 * darker primary, slogan band and accent entries from logo hex colors, editing existing brushes in
 * place where it can. Every public entry point that touches resources does nothing when
 * Application.Current is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

/// <summary>
/// Theme Manager - Swaps color resources at runtime.
/// </summary>
public static class ThemeManager
{
    /// <summary>Chaves de tema suportadas em <see cref="ClientConfiguration.UiTheme"/>.</summary>
    public static readonly IReadOnlyList<string> ThemeKeys = ["Dark", "Light", "Ocean"];

    /// <summary>
    /// A blank UiFontFamily falls back to the theme's own default font, so a configuration with
    /// UiTheme "ocean" and no font yields theme "Ocean" with "Bahnschrift".
    /// </summary>
    public static void ApplyFromConfiguration(ClientConfiguration config)
    {
        string theme = NormalizeTheme(config.UiTheme);
        string fontFamily = string.IsNullOrWhiteSpace(config.UiFontFamily)
            ? DefaultFontForTheme(theme)
            : config.UiFontFamily;

        ApplyTheme(theme, fontFamily);
    }

    /// <summary>
    /// Maps any casing of "Light" or "Ocean" to its canonical spelling. Null, empty and every other
    /// value become "Dark", so callers always get one of the three ThemeKeys entries.
    /// </summary>
    public static string NormalizeTheme(string? theme)
    {
        if (string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase))
            return "Light";
        if (string.Equals(theme, "Ocean", StringComparison.OrdinalIgnoreCase))
            return "Ocean";
        return "Dark";
    }

    /// <summary>
    /// The theme is normalized first, so an unknown or null theme gets the Dark default, "Segoe
    /// UI".
    /// </summary>
    public static string DefaultFontForTheme(string? theme)
    {
        return NormalizeTheme(theme) switch
        {
            "Light" => "Calibri",
            "Ocean" => "Bahnschrift",
            _ => "Segoe UI"
        };
    }

    /// <summary>
    /// The palette and the font are written independently of each other. The theme string is
    /// normalized again here because callers of this public method can pass any string.
    /// </summary>
    public static void ApplyTheme(string theme, string fontFamilyName)
    {
        var app = Application.Current;
        // Without a running Application there is no resource dictionary to write to, so the call
        // is silently ignored.
        if (app is null) return;

        var palette = BuildPalette(NormalizeTheme(theme));
        ApplyPalette(app.Resources, palette);
        ApplyFont(app.Resources, fontFamilyName);
    }

    private static void ApplyFont(ResourceDictionary resources, string? fontFamilyName)
    {
        // A blank name becomes "Segoe UI"; otherwise surrounding whitespace is removed before
        // resolution.
        string requested = string.IsNullOrWhiteSpace(fontFamilyName) ? "Segoe UI" : fontFamilyName.Trim();
        // Stored under PrimaryFont at the root scope, replacing any earlier value.
        resources["PrimaryFont"] = ResolvePrimaryFontFamily(requested);
    }

    /// <summary>
    /// Cria a fonte pedida, com fontes alternativas se o nome for inválido.
    /// </summary>
    private static FontFamily ResolvePrimaryFontFamily(string? requested)
    {
        // The requested name comes first, followed by fixed fallbacks. A null or blank request
        // yields an empty first entry, which the loop skips.
        string[] candidates =
        [
            (requested ?? "").Trim(),
            "Segoe UI",
            "Arial",
            "Tahoma",
        ];
        foreach (string name in candidates)
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;
            // Only these three exception types move on to the next candidate; any other exception
            // from the FontFamily constructor propagates to the caller.
            try
            {
                return new FontFamily(name.Trim());
            }
            catch (ArgumentException)
            {
                /* invalid font name */
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Reached only when every candidate is blank or threw one of the caught exceptions.
        return SystemFonts.MessageFontFamily;
    }

    /// <summary>
    /// Each branch defines the same ten keys, which ApplyPalette reads by indexer; a palette
    /// lacking any of them would throw KeyNotFoundException there. Theme names arriving here are
    /// already normalized, so anything besides "Light" and "Ocean" lands in the default (Dark)
    /// palette.
    /// </summary>
    private static Dictionary<string, Color> BuildPalette(string theme)
    {
        return theme switch
        {
            "Light" => new Dictionary<string, Color>
            {
                ["Primary"] = (Color)ColorConverter.ConvertFromString("#1565C0"),
                ["PrimaryDark"] = (Color)ColorConverter.ConvertFromString("#0D47A1"),
                ["Accent"] = (Color)ColorConverter.ConvertFromString("#2E7D32"),
                ["AccentWarning"] = (Color)ColorConverter.ConvertFromString("#F57C00"),
                ["Error"] = (Color)ColorConverter.ConvertFromString("#C62828"),
                ["Background"] = (Color)ColorConverter.ConvertFromString("#F5F7FA"),
                ["Surface"] = (Color)ColorConverter.ConvertFromString("#E6ECF5"),
                ["Card"] = (Color)ColorConverter.ConvertFromString("#D6E0EE"),
                ["TextPrimary"] = (Color)ColorConverter.ConvertFromString("#102A43"),
                ["TextSecondary"] = (Color)ColorConverter.ConvertFromString("#486581"),
            },
            "Ocean" => new Dictionary<string, Color>
            {
                ["Primary"] = (Color)ColorConverter.ConvertFromString("#00ACC1"),
                ["PrimaryDark"] = (Color)ColorConverter.ConvertFromString("#007C91"),
                ["Accent"] = (Color)ColorConverter.ConvertFromString("#7C4DFF"),
                ["AccentWarning"] = (Color)ColorConverter.ConvertFromString("#FFA000"),
                ["Error"] = (Color)ColorConverter.ConvertFromString("#FF5252"),
                ["Background"] = (Color)ColorConverter.ConvertFromString("#0B1F3A"),
                ["Surface"] = (Color)ColorConverter.ConvertFromString("#113A5C"),
                ["Card"] = (Color)ColorConverter.ConvertFromString("#145374"),
                ["TextPrimary"] = (Color)ColorConverter.ConvertFromString("#E8F6FF"),
                ["TextSecondary"] = (Color)ColorConverter.ConvertFromString("#9EC5D9"),
            },
            _ => new Dictionary<string, Color>
            {
                ["Primary"] = (Color)ColorConverter.ConvertFromString("#1E88E5"),
                ["PrimaryDark"] = (Color)ColorConverter.ConvertFromString("#1565C0"),
                ["Accent"] = (Color)ColorConverter.ConvertFromString("#00E676"),
                ["AccentWarning"] = (Color)ColorConverter.ConvertFromString("#FF9800"),
                ["Error"] = (Color)ColorConverter.ConvertFromString("#EF5350"),
                ["Background"] = (Color)ColorConverter.ConvertFromString("#1A1A2E"),
                ["Surface"] = (Color)ColorConverter.ConvertFromString("#16213E"),
                ["Card"] = (Color)ColorConverter.ConvertFromString("#0F3460"),
                ["TextPrimary"] = (Color)ColorConverter.ConvertFromString("#ECEFF1"),
                ["TextSecondary"] = (Color)ColorConverter.ConvertFromString("#90A4AE"),
            },
        };
    }

    /// <summary>
    /// Writes only the root application dictionary. Lookups check a dictionary's own entries before
    /// its merged dictionaries, so these root values shadow same-named keys in merged dictionaries,
    /// and elements that reference them through DynamicResource repaint. Each brush is a new
    /// instance rather than an edit of the previous one.
    /// </summary>
    private static void ApplyPalette(ResourceDictionary resources, IReadOnlyDictionary<string, Color> palette)
    {
        // Colors
        SetColor(resources, "PrimaryColor", palette["Primary"]);
        SetColor(resources, "PrimaryDarkColor", palette["PrimaryDark"]);
        SetColor(resources, "AccentColor", palette["Accent"]);
        SetColor(resources, "AccentWarningColor", palette["AccentWarning"]);
        SetColor(resources, "ErrorColor", palette["Error"]);
        SetColor(resources, "BackgroundColor", palette["Background"]);
        SetColor(resources, "SurfaceColor", palette["Surface"]);
        SetColor(resources, "CardColor", palette["Card"]);
        SetColor(resources, "TextPrimaryColor", palette["TextPrimary"]);
        SetColor(resources, "TextSecondaryColor", palette["TextSecondary"]);

        // Brushes
        SetBrush(resources, "PrimaryBrush", palette["Primary"]);
        SetBrush(resources, "PrimaryDarkBrush", palette["PrimaryDark"]);
        SetBrush(resources, "AccentBrush", palette["Accent"]);
        SetBrush(resources, "AccentWarningBrush", palette["AccentWarning"]);
        SetBrush(resources, "ErrorBrush", palette["Error"]);
        SetBrush(resources, "BackgroundBrush", palette["Background"]);
        SetBrush(resources, "SurfaceBrush", palette["Surface"]);
        SetBrush(resources, "CardBrush", palette["Card"]);
        SetBrush(resources, "TextPrimaryBrush", palette["TextPrimary"]);
        SetBrush(resources, "TextSecondaryBrush", palette["TextSecondary"]);
    }

    private static void SetColor(ResourceDictionary resources, string key, Color value)
    {
        resources[key] = value;
    }

    private static void SetBrush(ResourceDictionary resources, string key, Color value)
    {
        // The new brush is left unfrozen, which lets TryMutateOrReplaceBrushInAllScopes later
        // change its Color in place.
        resources[key] = new SolidColorBrush(value);
    }

    /// <summary>
    /// Aproxima paleta visual com cor(es) retiradas do logo (#RRGGBB sem alpha).
    /// </summary>
    /// <remarks>
    /// Atualiza também os dicionários mesclados que já contêm a mesma chave.
    /// </remarks>
    public static void ApplyBrandColorHints(ClientConfiguration? config, string? primaryHex, string? secondaryHex)
    {
        var app = Application.Current;
        if (app is null)
            return;

        // When neither hint has text, brand overrides are undone by reapplying the configured
        // theme and resetting the slogan band color. With a null configuration only the band is
        // reset.
        if (string.IsNullOrWhiteSpace(primaryHex) && string.IsNullOrWhiteSpace(secondaryHex))
        {
            if (config != null)
                ApplyFromConfiguration(config);

            RestoreDefaultBrandSloganChrome(app);
            return;
        }

        // Each hint is handled on its own. An unparsable primary leaves the primary entries
        // untouched while a valid secondary still updates the accent, and the reverse also holds.
        if (TryParseHexColor(primaryHex, out var primary))
        {
            SetColorInAllAppResourceScopes(app, "PrimaryColor", primary);
            TryMutateOrReplaceBrushInAllScopes(app, "PrimaryBrush", primary);

            // The darker shade scales each channel by 0.78 and truncates. A primary with red 200
            // gives 156 (200 × 0.78 = 156.0), and red 255 gives 198 (198.9 truncated).
            Color darker = DarkenColor(primary, 0.78);
            SetColorInAllAppResourceScopes(app, "PrimaryDarkColor", darker);
            TryMutateOrReplaceBrushInAllScopes(app, "PrimaryDarkBrush", darker);
            // Faixa do slogan segue o primário do logotipo
            SetColorInAllAppResourceScopes(app, "BrandSloganBurgundyColor", primary);
            TryMutateOrReplaceBrushInAllScopes(app, "BrandSloganBurgundyBrush", primary);
        }

        if (TryParseHexColor(secondaryHex, out var accent))
        {
            SetColorInAllAppResourceScopes(app, "AccentColor", accent);
            TryMutateOrReplaceBrushInAllScopes(app, "AccentBrush", accent);
        }
    }

    /// <summary>Repõe a cor padrão da faixa do slogan.</summary>
    private static void RestoreDefaultBrandSloganChrome(Application app)
    {
        // Any exception during the reset is swallowed, so the reset itself cannot throw.
        try
        {
            var warm = (Color)ColorConverter.ConvertFromString("#37474F");
            SetColorInAllAppResourceScopes(app, "BrandSloganBurgundyColor", warm);
            TryMutateOrReplaceBrushInAllScopes(app, "BrandSloganBurgundyBrush", warm);
        }
        catch
        {
            /* ignore */
        }
    }

    private static Color DarkenColor(Color c, double factor)
    {
        // The factor is clamped to 0..1, so the result is never lighter than the input: 0 gives
        // black and 1 leaves the color unchanged. Because of the clamp, each product fits in a
        // byte before the truncating cast.
        factor = Math.Clamp(factor, 0d, 1d);
        byte r = (byte)(c.R * factor);
        byte g = (byte)(c.G * factor);
        byte b = (byte)(c.B * factor);
        return Color.FromRgb(r, g, b);
    }

    private static void SetColorInAllAppResourceScopes(Application app, string key, Color value)
    {
        // Only merged dictionaries that already define the key are updated, and only one level
        // deep; nested merged dictionaries are not visited.
        foreach (var md in app.Resources.MergedDictionaries)
        {
            if (md.Contains(key))
                md[key] = value;
        }

        // The root is always written, adding the key if it is absent, so the new value wins the
        // lookup whatever the merged dictionaries hold.
        app.Resources[key] = value;
    }

    /// <summary>
    /// Percorre dicionários mesclados; se <b>não existir nenhum</b> <see cref="SolidColorBrush"/> editável para <paramref name="key"/>,
    /// adiciona um brush no nível raiz (pinta tudo que use DynamicResource em camadas inferiores).
    /// </summary>
    private static void TryMutateOrReplaceBrushInAllScopes(Application app, string key, Color color)
    {
        // Tracks whether any existing unfrozen brush was recolored in place. In-place edits also
        // reach elements that captured the brush instance, for example through StaticResource.
        bool handled = false;

        foreach (var md in app.Resources.MergedDictionaries)
        {
            if (!md.Contains(key))
                continue;

            // Frozen brushes cannot be modified, so they are skipped and keep their old color.
            if (md[key] is SolidColorBrush brush && !brush.IsFrozen)
            {
                brush.Color = color;
                handled = true;
            }
        }

        if (app.Resources.Contains(key) && app.Resources[key] is SolidColorBrush root && !root.IsFrozen)
        {
            root.Color = color;
            handled = true;
        }

        // A new root brush is added only when no brush could be edited. It shadows the merged
        // entries, so DynamicResource users see the new color while holders of the old instances
        // keep theirs.
        if (!handled)
            app.Resources[key] = new SolidColorBrush(color);
    }

    /// <summary>
    /// On any failure the out color is Gray and false is returned.
    /// </summary>
    private static bool TryParseHexColor(string? hex, out Color color)
    {
        color = Colors.Gray;
        if (string.IsNullOrWhiteSpace(hex))
            return false;

        string h = hex.Trim();
        if (h.StartsWith('#'))
            h = h[1..];
        // Fewer than six hex digits is rejected. Longer input is cut to its first six, so
        // "#12345678" is parsed as "#123456", and the resulting color has full alpha.
        if (h.Length < 6)
            return false;

        h = h[..6];

        // Non-hex characters make ColorConverter throw, and every exception becomes a false
        // result.
        try
        {
            color = (Color)ColorConverter.ConvertFromString("#" + h);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
