/*
 * Turns folder-sync job settings into scan filters: a modified-after cutoff normalised to UTC,
 * semicolon-separated wildcard file-name patterns, and an optional time of day.
 * TryParseFileNamePatterns checks each pattern by running it through GlobToRegex, and
 * FileNameMatchesAnyPattern rebuilds the same anchored regex for every name it tests, so both use
 * the same pattern syntax.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Contracts.Models;

namespace BackupClient.UI.Helpers;

/// <summary>Folder sync filter parsing and matching.</summary>
public static class FolderSyncScanFilters
{
    /// <summary>
    /// Returns null when the filter is switched off or neither cutoff is set; ModifiedAfterUtc wins
    /// over ModifiedAfterLocal when both are set.
    /// </summary>
    public static DateTime? GetEffectiveModifiedAfterUtc(FolderSyncJobConfig job)
    {
        if (!job.EnableModifiedAfterFilter)
            return null;
        if (job.ModifiedAfterUtc.HasValue)
        {
            var raw = job.ModifiedAfterUtc.Value;
            // An Unspecified kind is relabelled as UTC without shifting the clock value, while a
            // Local value is converted, so 10:00 Local on a UTC+3 machine becomes 07:00 UTC.
            return raw.Kind switch
            {
                DateTimeKind.Utc => raw,
                DateTimeKind.Local => raw.ToUniversalTime(),
                _ => DateTime.SpecifyKind(raw, DateTimeKind.Utc)
            };
        }

        if (job.ModifiedAfterLocal.HasValue)
            return DateTime.SpecifyKind(job.ModifiedAfterLocal.Value, DateTimeKind.Local).ToUniversalTime();

        return null;
    }

    /// <summary>Semicolon separated file names/patterns (*.mdf;*.ldf).</summary>
    public static bool TryParseFileNamePatterns(string? raw, out IReadOnlyList<string> patterns, out string? error)
    {
        // On every failure path patterns stays this empty array and error holds a user-facing
        // message.
        patterns = Array.Empty<string>();
        error = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Dosya filtreleri boş.";
            return false;
        }

        var list = new List<string>();
        // Entries are trimmed and empty ones dropped, so " *.mdf; ;*.ldf " yields exactly "*.mdf"
        // and "*.ldf".
        foreach (var part in raw.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;
            // A single entry longer than 240 characters fails the whole parse.
            if (part.Length > 240)
            {
                error = "Filtre çok uzun (tek parça en fazla 240 karakter).";
                return false;
            }

            list.Add(part);
        }

        if (list.Count == 0)
        {
            error = "Geçerli filtre bulunamadı.";
            return false;
        }

        foreach (var g in list)
        {
            try
            {
                _ = GlobToRegex(g);
            }
            catch (Exception ex)
            {
                error = $"Filtre deseni geçersiz: «{g}» — {ex.Message}";
                return false;
            }
        }

        patterns = list;
        return true;
    }

    public static bool FileNameMatchesAnyPattern(string fileName, IReadOnlyList<string> globs)
    {
        foreach (var g in globs)
        {
            try
            {
                // Matching ignores case and culture, so "DATA.MDF" matches "*.mdf"; an empty glob
                // list returns false.
                if (Regex.IsMatch(
                        fileName,
                        GlobToRegex(g),
                        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                    return true;
            }
            catch
            {
                // An exception from any pattern ends the loop with false, without trying the
                // remaining patterns.
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// The result is anchored with ^ and $ so the whole name must match; "*" becomes ".*", "?" one
    /// character, and the listed metacharacters are escaped, so "*.mdf" becomes "^.*\.mdf$".
    /// </summary>
    public static string GlobToRegex(string glob)
    {
        var sb = new StringBuilder("^");
        foreach (var ch in glob)
        {
            switch (ch)
            {
                case '*':
                    sb.Append(".*");
                    break;
                case '?':
                    sb.Append('.');
                    break;
                case '.' or '[' or ']' or '(' or ')' or '{' or '}' or '|' or '^' or '$' or '+' or '\\':
                    sb.Append('\\').Append(ch);
                    break;
                default:
                    sb.Append(ch);
                    break;
            }
        }

        sb.Append('$');
        return sb.ToString();
    }

    /// <summary>Optional HH:mm (e.g. 14:30) or h:mm (e.g. 9:05). Empty means no filter.</summary>
    public static bool TryParseOptionalTimeOfDay(string? text, out TimeSpan timeOfDay, out string? error)
    {
        // Blank input succeeds with TimeSpan.Zero and no error, so the returned TimeSpan alone
        // does not tell "no filter" apart from midnight.
        timeOfDay = TimeSpan.Zero;
        error = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var t = text.Trim();
        if (TimeSpan.TryParseExact(t, @"hh\:mm", CultureInfo.InvariantCulture, out timeOfDay))
            return true;
        // The single-digit-hour form is tried second, so "9:05" fails the first format and parses
        // here; minutes always need two digits.
        if (TimeSpan.TryParseExact(t, @"h\:mm", CultureInfo.InvariantCulture, out timeOfDay))
            return true;

        error = "Saat formatı geçersiz (örn. 14:30).";
        return false;
    }
}
