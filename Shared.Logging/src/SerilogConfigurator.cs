/*
 * Builds and installs a process-wide Serilog logger that writes to the console and to daily files,
 * tagging every event with the application name. Initialize assigns the static Log.Logger from
 * CreateDefaultConfiguration, so it must run before any other logging. Shutdown logs a final
 * message and then flushes and closes that logger at process exit.
 */
using Serilog;
using Serilog.Events;

namespace Shared.Logging;

public static class SerilogConfigurator
{
    /// <summary>Varsayılan konfigürasyonu oluştur: Console + File sink'leri</summary>
    public static LoggerConfiguration CreateDefaultConfiguration(string applicationName, string logDirectory = "logs", LogEventLevel minimumLevel = LogEventLevel.Information)
    {
        // With daily rolling, Serilog inserts the date between the trailing hyphen and ".log", so
        // each application gets one file per day in logDirectory.
        var logFilePath = Path.Combine(logDirectory, $"{applicationName}-.log");

        // Microsoft and System sources stay at Warning whatever minimumLevel is. Each file is
        // capped at 50 × 1024 × 1024 = 52,428,800 bytes, and because rollOnFileSizeLimit is false
        // no extra file is started that day. Thirty files are kept, and shared lets several
        // processes write to the same file.
        return new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithThreadId()
            .Enrich.WithMachineName()
            .Enrich.WithProperty("Application", applicationName)
            .WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [{Application}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                logFilePath,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 50L * 1024 * 1024,
                rollOnFileSizeLimit: false,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:dd/MM/yyyy HH:mm:ss.fff zzz} [{Level:u3}] [{ThreadId}] [{Application}] {Message:lj}{NewLine}{Exception}",
                shared: true);
    }

    /// <summary>Herhangi bir uygulama için Serilog'u başlat</summary>
    public static void Initialize(string applicationName, string logDirectory = "logs")
    {
        // The logger is replaced before the first message, so the start line reaches the new
        // sinks.
        Log.Logger = CreateDefaultConfiguration(applicationName, logDirectory).CreateLogger();
        Log.Information("Uygulama başlatıldı: {ApplicationName}", applicationName);
    }

    /// <summary>Kapatma sırasında log'ları flush et</summary>
    public static void Shutdown()
    {
        Log.Information("Uygulama kapatılıyor...");
        // The closing message is written before the flush so that it is not lost.
        Log.CloseAndFlush();
    }
}
