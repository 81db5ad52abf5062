using Shared.Contracts;

namespace BackupClient.Core.Scheduling;

/// <summary>
/// Zamanlayıcı tetikleme + yedek iş parçacığı izleri (normal Serilog olmadan aynı dosyaya yazar).
/// Ayrıntılı izler yalnızca JALRIDEX_SCHEDULER_TRACE_VERBOSE=1 iken yazılır.
/// </summary>
public static class SchedulerDiagnosticsLog
{
    /// <summary>
    /// A process-wide lock keeps appended lines from interleaving inside this process only. Other
    /// processes writing the same file are not covered.
    /// </summary>
    private static readonly object Gate = new();

    public static string FilePath =>
        Path.Combine(JalriDexEnvironment.ProgramDataRoot(), "Logs", "backupplatform-scheduler-trace.log");

    /// <summary>Ayrıntılı zamanlayıcı izi açık mı. Normal kullanımda kapalı.</summary>
    public static bool IsVerbose =>
        string.Equals(Environment.GetEnvironmentVariable("JALRIDEX_SCHEDULER_TRACE_VERBOSE")?.Trim(), "1", StringComparison.Ordinal);

    public static void Append(string source, string message)
    {
        lock (Gate)
        {
            try
            {
                var path = FilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // The line carries local time with the UTC offset, so entries stay comparable
                // across time-zone or DST changes.
                var el = DateTimeOffset.Now;
                var line = $"[{el:yyyy-MM-dd HH:mm:ss.fff zzz}] [{source}] {message}{Environment.NewLine}";
                // Any failure, such as a locked file or missing rights, is swallowed so that
                // tracing never breaks the caller.
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
            catch
            {
                // tanılama başarısız olmamalı
            }
        }
    }

    /// <summary>Verbose moddadır (JALRIDEX_SCHEDULER_TRACE_VERBOSE=1); değilse kesin hiç yazmaz (çağıranın string interpolasyonu yine de oluşabilir — döngü içinde yapmayın).</summary>
    public static void AppendVerbose(string source, string message)
    {
        // The environment variable is read on every call, so tracing can be toggled without a
        // restart.
        if (!IsVerbose)
            return;
        Append(source, message);
    }
}
