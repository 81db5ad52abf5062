using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BackupClient.UI.Services;

/// <summary>
/// Recognizes Google's "Drive API is not enabled in this project" answer and points the user at
/// the console page that enables it.
/// </summary>
public static class GoogleDriveUploadHints
{
    public static bool IsDriveApiDisabledInProject(string? responseBody) =>
        !string.IsNullOrEmpty(responseBody)
        && (responseBody.Contains("accessNotConfigured", StringComparison.OrdinalIgnoreCase)
            || responseBody.Contains("SERVICE_DISABLED", StringComparison.OrdinalIgnoreCase)
            || responseBody.Contains("has not been used in project", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Logs what to do and, in an interactive session, opens the activation link Google gives in the
    /// answer.
    /// </summary>
    public static void LogDriveApiDisabledAndOpenConsole(Action<string>? logAction, string? responseBody)
    {
        var url = Regex.Match(responseBody ?? string.Empty, @"https://console\.(developers|cloud)\.google\.com/[^\s""\\]+").Value;
        logAction?.Invoke(LocalizedMessageBox.L("    Google Drive API bu Google Cloud projesinde kapalı. Projede Drive API'yi etkinleştirip birkaç dakika sonra tekrar deneyin."));
        if (string.IsNullOrEmpty(url))
            return;
        logAction?.Invoke("    " + url);
        if (App.IsHeadlessRun || !Environment.UserInteractive)
            return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Google Cloud konsolu açılamadı.");
        }
    }
}
