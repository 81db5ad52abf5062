/*
 * Appends one-line diagnostic records, and optionally full exception text, to a per-day file in a
 * SqlMirror folder under the client log directory, without going through Serilog. Each call
 * rebuilds the path, creates the folder and appends under a shared lock. Every failure is
 * swallowed, so logging never throws to callers.
 */
namespace Shared.Logging;

/// <summary>SqlMirror teşhisi — sadık yol izi (Serilog dışı, her zaman dosyaya).</summary>
public static class SqlMirrorDiagnosticFileLog
{
    /// <summary>
    /// The lock serializes appends only within this process; other processes writing the same file
    /// are not coordinated by it.
    /// </summary>
    private static readonly object Gate = new();

    public static void Write(string runIdShort, string phase, string message)
    {
        try
        {
            var baseDir = Path.Combine(ClientLogPath.GetLogDirectory(), "SqlMirror");
            Directory.CreateDirectory(baseDir);
            // The file name uses the local date, so a run that crosses midnight is split over two
            // files.
            var file = Path.Combine(baseDir, $"process-{DateTime.Now:yyyyMMdd}.log");
            // A blank run id is written as eight dashes so the columns stay aligned.
            var rid = string.IsNullOrWhiteSpace(runIdShort) ? "--------" : runIdShort.Trim();
            var msg = OneLine(message);
            var line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] " +
                       $"pid={Environment.ProcessId,5} tid={Environment.CurrentManagedThreadId,4} " +
                       $"ui={Environment.UserInteractive} user={SafeUser()} " +
                       $"[{rid}] [{phase}] {msg}{Environment.NewLine}";
            lock (Gate)
                File.AppendAllText(file, line, new System.Text.UTF8Encoding(false));
        }
        catch
        {
            // teşhis sigorta; asla yayılmaz
        }
    }

    /// <summary>
    /// First writes a summary line through Write, with extra prefixed and followed by " | ". It
    /// then appends the stack block under a separate lock, so other records may fall between the
    /// two.
    /// </summary>
    public static void WriteException(string runIdShort, string phase, Exception ex, string? extra = null)
    {
        var pre = string.IsNullOrWhiteSpace(extra) ? string.Empty : extra.Trim() + " | ";
        Write(runIdShort, phase, pre + ex.GetType().Name + ": " + OneLine(ex.Message));
        try
        {
            var baseDir = Path.Combine(ClientLogPath.GetLogDirectory(), "SqlMirror");
            Directory.CreateDirectory(baseDir);
            var file = Path.Combine(baseDir, $"process-{DateTime.Now:yyyyMMdd}.log");
            var st = ex.ToString();
            // Longer text is cut to its first 48,000 characters plus a marker. For example, a
            // 60,000-character text keeps 48,000.
            if (st.Length > 48_000)
                st = st[..48_000] + "\n... (kısaltıldı)";
            var rid = string.IsNullOrWhiteSpace(runIdShort) ? "--------" : runIdShort.Trim();
            var block = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{rid}] [{phase}.Stack]{Environment.NewLine}{st}{Environment.NewLine}{new string('-', 72)}{Environment.NewLine}";
            lock (Gate)
                File.AppendAllText(file, block, new System.Text.UTF8Encoding(false));
        }
        catch
        {
            // no-op
        }
    }

    private static string SafeUser()
    {
        try
        {
            // Stack text and user names can contain line breaks, so they are flattened to keep one
            // record per line. If the lookup throws, "?" is returned.
            return OneLine(Environment.UserName);
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Null or empty input gives an empty string. CR and LF each become a space before trimming, so
    /// "a\r\nb" becomes "a  b".
    /// </summary>
    private static string OneLine(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        return s.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
    }
}
