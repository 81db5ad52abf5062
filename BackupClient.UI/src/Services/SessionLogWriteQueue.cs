using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace BackupClient.UI.Services;

/// <summary>
/// Appends session log lines from a background writer so a backup's log calls never wait on disk;
/// lines of one file keep their order.
/// </summary>
public static class SessionLogWriteQueue
{
    private static readonly BlockingCollection<(string Path, string Line)> Pending = new();
    private static readonly Lazy<Thread> Writer = new(() =>
    {
        var thread = new Thread(WriteLoop) { IsBackground = true, Name = "SessionLogWriteQueue" };
        thread.Start();
        return thread;
    });
    private static int _inFlight;

    /// <summary>A blank path (no session log yet) drops the line.</summary>
    public static void Enqueue(string? path, string line)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        Interlocked.Increment(ref _inFlight);
        Pending.Add((path, line));
        _ = Writer.Value;
    }

    /// <summary>Waits until every queued line is on disk, or the timeout passes.</summary>
    public static void Flush(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (Volatile.Read(ref _inFlight) > 0 && DateTime.UtcNow < until)
            Thread.Sleep(20);
    }

    private static void WriteLoop()
    {
        foreach (var (path, line) in Pending.GetConsumingEnumerable())
        {
            try
            {
                Append(path, line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Oturum log satırı yazılamadı: {Path}", path);
            }
            finally
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }
    }

    private static void Append(string path, string text)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.AppendAllText(path, text, new UTF8Encoding(false));
    }
}
