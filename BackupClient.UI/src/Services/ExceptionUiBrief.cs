using System.Reflection;

namespace BackupClient.UI.Services;

/// <summary>One short line describing an exception for on-screen messages and run logs.</summary>
public static class ExceptionUiBrief
{
    private const int MaxLength = 300;

    /// <summary>
    /// Wrapper exceptions (aggregate, reflection) give way to the exception they carry; the text is
    /// "Type: message" on one line, at most 300 characters.
    /// </summary>
    public static string Describe(Exception ex)
    {
        while (ex is AggregateException { InnerExceptions.Count: 1 } or TargetInvocationException && ex.InnerException != null)
            ex = ex.InnerException!;
        var message = (ex.Message ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        var text = string.IsNullOrEmpty(message) ? ex.GetType().Name : $"{ex.GetType().Name}: {message}";
        return text.Length > MaxLength ? text[..(MaxLength - 3)] + "..." : text;
    }
}
