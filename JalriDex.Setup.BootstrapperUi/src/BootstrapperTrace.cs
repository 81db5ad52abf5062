using System;
using System.IO;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Kurulum arayüzünün kendi izleme günlüğü: %LOCALAPPDATA%\JalriDex\Logs\bootstrapper-ui-yyyyMMdd.log.
/// Engine hazır olmadan da yazar; hatalar yutulur.
/// </summary>
internal static class BootstrapperTrace
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalriDex",
                "Logs");
            Directory.CreateDirectory(dir);
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Environment.CurrentManagedThreadId + "] " + message + Environment.NewLine;
            lock (Gate)
                File.AppendAllText(Path.Combine(dir, "bootstrapper-ui-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
        }
        catch
        {
            // Tracing never stops setup.
        }
    }
}
