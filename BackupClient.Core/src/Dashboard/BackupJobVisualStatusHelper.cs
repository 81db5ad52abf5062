/*
 * Maps a free-form status text from the panel or agent to a visual run status. It tries exact
 * names first, then substring tokens, in a fixed priority order, and blank or unmatched text gives
 * Unknown.
 */
namespace BackupClient.Core.Dashboard;

/// <summary>
/// Panel/ajan string durumlarını görsel iş durumuna eşler.
/// </summary>
public static class BackupJobVisualStatusHelper
{
    public static BackupJobRunVisualStatus FromStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return BackupJobRunVisualStatus.Unknown;
        var s = status.Trim();
        // Exact matches run before any substring test, so only whole words such as "Tamamlandı" or
        // "Success" count as success.
        if (string.Equals(s, "Tamamlandı", StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, "Completed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, "Success", StringComparison.OrdinalIgnoreCase))
            return BackupJobRunVisualStatus.Success;

        if (string.Equals(s, "Hata", StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, "Failed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, "Error", StringComparison.OrdinalIgnoreCase))
            return BackupJobRunVisualStatus.Error;

        // Warning tokens are tested before error tokens, so a mixed text such as "Partial Error"
        // maps to Warning, not Error.
        if (string.Equals(s, "Uyarılı", StringComparison.OrdinalIgnoreCase)
            || ContainsToken(s, "Uyarı")
            || ContainsToken(s, "Warning")
            || ContainsToken(s, "Kısmi")
            || ContainsToken(s, "Partial"))
            return BackupJobRunVisualStatus.Warning;

        // This is reached only when no warning token is present, so "Failed: disk full" ends up as
        // Error.
        if (ContainsToken(s, "Hata") || ContainsToken(s, "Failed") || ContainsToken(s, "Error"))
            return BackupJobRunVisualStatus.Error;

        return BackupJobRunVisualStatus.Unknown;
    }

    private static bool ContainsToken(string haystack, string token)
        => haystack.Contains(token, StringComparison.OrdinalIgnoreCase);
}
