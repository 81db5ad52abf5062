/*
 * Sets up a Serilog file logger and gives the uninstaller one named method per step it records.
 * Initialize must run before the other methods. Until then Log.Logger is Serilog's default logger,
 * which drops events. Completed closes the file, and nothing written after it is kept.
 * _logFilePath is the only state the methods share.
 */
using Serilog;

namespace BackupClient.Uninstall;

/// <summary>
/// Kaldırma adımlarının günlüğü. Dosya <c>%TEMP%\JalriDex-Uninstall-yyyyMMdd-HHmmss.log</c> altına yazılır;
/// ProgramData ve ürün klasörleri kaldırma sırasında silindiği için günlük bunların dışında tutulur.
/// </summary>
internal static class UninstallRunLog
{
    /// <summary>
    /// Null until Initialize runs; TryGetLogFilePath also checks that the file has actually been
    /// created by the sink.
    /// </summary>
    private static string? _logFilePath;

    public static void Initialize()
    {
        // The name uses DateTime.Now, so it follows local time to the second. The output template
        // still records the zone offset through zzz on each line.
        _logFilePath = Path.Combine(Path.GetTempPath(), $"JalriDex-Uninstall-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        // Unbuffered, so every step is on disk even if the process is killed mid-uninstall.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.WithProperty("Application", "Backup.Uninstall")
            .WriteTo.File(
                _logFilePath,
                outputTemplate: "{Timestamp:dd/MM/yyyy HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        // The first line of the file names its own path, so a copy of the log still says where it
        // came from.
        Log.Information("Backup.Uninstall günlüğü: {LogFilePath}", _logFilePath);
    }

    /// <summary>The log file path once the file exists, otherwise null.</summary>
    public static string? TryGetLogFilePath() =>
        _logFilePath != null && File.Exists(_logFilePath) ? _logFilePath : null;

    /// <summary>
    /// The wrappers below fix each message template in one place, so every log line of a kind
    /// carries the same named property.
    /// </summary>
    public static void Mode(string mode, bool keepProgramData) =>
        Log.Information("Mod: {Mode}, ProgramData korunacak: {KeepProgramData}", mode, keepProgramData);

    public static void Started() => Log.Information("Kaldırma başladı.");

    public static void IsElevated(bool elevated) => Log.Information("Yönetici yetkisi: {IsElevated}", elevated);

    public static void InstallerUninstallMode(string mode) => Log.Information("Kaldırma yöntemi: {InstallerUninstallMode}", mode);

    public static void MsiexecPath(string path) => Log.Information("msiexec yolu: {MsiexecPath}", path);

    public static void InstallerUninstallProductCode(string codes) => Log.Information("MSI ürün kodları: {ProductCodes}", codes);

    public static void ProductCodeSource(string source) => Log.Information("Ürün kodu kaynağı: {ProductCodeSource}", source);

    public static void ProductCode(string productCode) => Log.Information("Ürün kodu: {ProductCode}", productCode);

    public static void InstallerUninstallMsiAttempt(string productCode) =>
        Log.Information("msiexec /x deneniyor: {ProductCode}", productCode);

    public static void MsiStarted() => Log.Information("msiexec başlatıldı.");

    public static void MsiExitCode(int exitCode) => Log.Information("msiexec çıkış kodu: {MsiExitCode}", exitCode);

    public static void InstallerUninstallMsiExitCode(int exitCode) =>
        Log.Information("MSI kaldırma sonucu: {InstallerUninstallMsiExitCode}", exitCode);

    public static void MsiCompleted() => Log.Information("MSI kaldırma başarılı.");

    public static void MsiStartFailed(string msiPath, string arguments, string detail) =>
        Log.Error("msiexec başlatılamadı: {MsiexecPath} {Arguments}: {Detail}", msiPath, arguments, detail);

    public static void FallbackForceCleanupStarted() => Log.Information("Zorunlu temizlik (yedek yol) başladı.");

    public static void FallbackForceCleanupCompleted() => Log.Information("Zorunlu temizlik (yedek yol) bitti.");

    /// <summary>
    /// The text is passed as a property value, not as the template, so braces in paths or exception
    /// text are not parsed as holes. {Message:lj} in the output template prints it without quotes.
    /// </summary>
    public static void Info(string message) => Log.Information("{Message}", message);

    /// <summary>
    /// With a null exception the entry is logged without exception details.
    /// </summary>
    public static void Warning(string message, Exception? ex) => Log.Warning(ex, "{Message}", message);

    /// <summary>
    /// Logs the type name and message as separate properties as well as attaching the full
    /// exception.
    /// </summary>
    public static void ExceptionStructured(Exception ex) =>
        Log.Error(ex, "Hata: {ExceptionType}: {ExceptionMessage}", ex.GetType().FullName, ex.Message);

    /// <summary>Last line of the run; flushes and closes the file.</summary>
    public static void Completed()
    {
        Log.Information("Kaldırma tamamlandı.");
        // Flushes and disposes the sink. Serilog then resets Log.Logger to a silent logger, so
        // later calls are dropped.
        Log.CloseAndFlush();
    }
}
