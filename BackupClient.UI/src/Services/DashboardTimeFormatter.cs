using System.Globalization;
using Shared.Contracts;

namespace BackupClient.UI.Services;

/// <summary>
/// Panodaki iş geçmişi tarihlerini (<see cref="DateDisplayFormats.DateTime"/>, yerel saat) kısa
/// saat etiketlerine çevirir.
/// </summary>
public static class DashboardTimeFormatter
{
    private static readonly string[] JobDateFormats =
    [
        DateDisplayFormats.DateTime,
        DateDisplayFormats.DateTimeMinutes,
        DateDisplayFormats.Date,
    ];

    /// <summary>Reads a job's stored local date; the display formats first, then any invariant date text.</summary>
    public static bool TryParseJobLocalDate(string? text, out DateTime local)
    {
        var s = (text ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            local = default;
            return false;
        }

        return DateTime.TryParseExact(s, JobDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out local)
               || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out local);
    }

    /// <summary>"HH:mm" of the job date; the text itself when it cannot be read, "—" when blank.</summary>
    public static string TryExtractClockTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "—";
        return TryParseJobLocalDate(text, out var local)
            ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : text.Trim();
    }

    /// <summary>Today's jobs show only the time, older ones "dd/MM HH:mm"; unreadable text is shown as is.</summary>
    public static string FormatActivityLineTimestamp(string? text)
    {
        if (!TryParseJobLocalDate(text, out var local))
            return (text ?? string.Empty).Trim();
        return local.Date == DateTime.Today
            ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
    }

    public static string FormatNowActivityTimestamp(DateTime now) =>
        now.ToString("HH:mm", CultureInfo.InvariantCulture);
}
