/*
 * Immutable description of one selectable UI language, deriving display labels, a search key, an
 * emoji flag and a badge colour from its four values. Every derived property is recomputed on each
 * access.
 */
using System.Windows.Media;

namespace BackupClient.UI.Services;

public sealed record UiLanguageOption(string Code, string Name, string CountryCode, string RegionName = "")
{
    /// <summary>
    /// Any two characters pass, letters or not, and case does not matter.
    /// </summary>
    public bool HasFlagImage =>
        !string.IsNullOrWhiteSpace(CountryCode) && CountryCode.Length == 2;

    /// <summary>
    /// When an ISO flag image is shown (<see cref="HasFlagImage"/>), the emoji field stays empty so we do not
    /// stack a fallback emoji on top of the image.
    /// </summary>
    public bool ShowEmojiFlagFallback => !HasFlagImage;

    public override string ToString() => DisplayLine;

    public string Flag => ToFlag(CountryCode);

    public string CodeLabel => Code.ToUpperInvariant();

    /// <summary>
    /// Single-line label: region and language(s), then ISO / locale code (e.g. "… (English, Türkçe) EN").
    /// </summary>
    public string DisplayLine
    {
        get
        {
            // Example: Code "en", Name "English" and no region give the flag, two spaces, then
            // "English (EN)"; with a region, the code follows the parenthesised name without
            // brackets.
            if (string.IsNullOrWhiteSpace(RegionName))
                return $"{Flag}  {Name} ({CodeLabel})";
            return $"{Flag}  {RegionName} ({Name}) {CodeLabel}";
        }
    }

    public string DisplayName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(RegionName))
                return Name + " (" + CodeLabel + ")";
            return $"{RegionName} ({Name}) {CodeLabel}";
        }
    }

    public string TextSearchKey => $"{RegionName} {Name} {CodeLabel} {Code} {Flag}";

    public string BadgeText
    {
        get
        {
            var upper = CountryCode?.ToUpperInvariant();
            // The country code wins only when it has exactly two characters; otherwise the
            // uppercased language code is shown.
            return upper is { Length: 2 } ? upper : CodeLabel;
        }
    }

    public SolidColorBrush BadgeBackground => BuildBadgeBrush(Code);

    private static string ToFlag(string countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Length != 2)
            return "🌐";

        var upper = countryCode.ToUpperInvariant();
        // Letters A to Z map onto the Unicode regional indicator symbols starting at U+1F1E6, and
        // a pair of them renders as a flag; "TR" gives offsets 19 and 17.
        var first = char.ConvertFromUtf32(127462 + (upper[0] - 'A'));
        var second = char.ConvertFromUtf32(127462 + (upper[1] - 'A'));
        return first + second;
    }

    private static SolidColorBrush BuildBadgeBrush(string seed)
    {
        var palette = new[]
        {
            System.Windows.Media.Color.FromRgb(30, 136, 229),
            System.Windows.Media.Color.FromRgb(0, 172, 193),
            System.Windows.Media.Color.FromRgb(67, 160, 71),
            System.Windows.Media.Color.FromRgb(251, 140, 0),
            System.Windows.Media.Color.FromRgb(229, 57, 53),
            System.Windows.Media.Color.FromRgb(142, 36, 170),
            System.Windows.Media.Color.FromRgb(57, 73, 171),
            System.Windows.Media.Color.FromRgb(0, 137, 123)
        };

        // Same seed, same colour: a 31-multiplier string hash that wraps on overflow picks one of
        // the eight palette entries; "en" hashes to 3241, and 3241 % 8 = 1 selects the second
        // colour.
        var hash = 0;
        var value = seed ?? string.Empty;
        foreach (var c in value)
            hash = unchecked((hash * 31) + c);

        var color = palette[Math.Abs(hash) % palette.Length];
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable and shareable across threads, though a new brush is
        // still built on every BadgeBackground read.
        brush.Freeze();
        return brush;
    }
}
