using System.Text.RegularExpressions;

namespace BackupClient.SqlBackup;

/// <summary>Masks sensitive connection-string values (Password=, Pwd=) in free-form text for log output.</summary>
public static partial class SqlSensitiveLogMask
{
    /// <summary>Replaces Password/Pwd connection-string values with a generic mask.</summary>
    public static string Mask(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Every match is replaced with "Password=***", so a Pwd key is also logged as Password.
        return PasswordOrPwdRegex().Replace(text, "Password=***");
    }

    // Matches Password=..., Password = ..., Pwd=... up to the next semicolon.
    [GeneratedRegex(@"(Password|Pwd)\s*=\s*[^;]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PasswordOrPwdRegex();
}
