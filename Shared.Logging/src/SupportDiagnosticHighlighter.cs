namespace Shared.Logging;

/// <summary>
/// Copies the error and warning lines of a session log into <c>&lt;log&gt;.highlights.log</c> beside
/// it, so a support reader finds the problems of a long run first.
/// </summary>
public static class SupportDiagnosticHighlighter
{
    private static readonly object Gate = new();

    private static readonly string[] Markers = { "✗", "⚠", "HATA", "Hata", "hata", "Exception", "error", "Error", "ERROR" };

    private static bool IsHighlight(string line) => Markers.Any(m => line.Contains(m, StringComparison.Ordinal));

    /// <summary>Returns whether the line was written; a missing path or an IO error writes nothing.</summary>
    public static bool TryAppendSupportHighlight(string? sessionLogPath, string line)
    {
        if (string.IsNullOrWhiteSpace(sessionLogPath) || string.IsNullOrEmpty(line) || !IsHighlight(line))
            return false;
        try
        {
            var path = Path.ChangeExtension(sessionLogPath, ".highlights.log");
            lock (Gate)
                File.AppendAllText(path, line + Environment.NewLine, new System.Text.UTF8Encoding(false));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
