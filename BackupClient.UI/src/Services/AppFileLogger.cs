namespace BackupClient.UI.Services;

/// <summary>Writes a line to the Control Center's log file (Serilog's file sink).</summary>
public static class AppFileLogger
{
    public static void Warning(string message) => Serilog.Log.Warning("{Message}", message);
}
