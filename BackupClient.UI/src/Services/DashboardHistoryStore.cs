using System.IO;
using System.Text.Json;
using BackupClient.Core.Dashboard;
using BackupClient.UI.ViewModels;

namespace BackupClient.UI.Services;

/// <summary>
/// The dashboard's job history file (<see cref="DashboardState"/> as JSON). The Control Center and
/// its headless children write it, so each change holds the file exclusively while it reads,
/// changes and rewrites it.
/// </summary>
public static class DashboardHistoryStore
{
    /// <summary>Newest entries kept; older ones fall off the end of the list.</summary>
    private const int MaxJobs = 500;

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Reads the state (empty when missing or unreadable), applies the change and writes it back.</summary>
    public static void Update(string path, Action<DashboardState> change)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        lock (Gate)
        {
            using var stream = OpenExclusive(path);
            DashboardState state;
            try
            {
                state = stream.Length > 0
                    ? JsonSerializer.Deserialize<DashboardState>(stream) ?? new DashboardState()
                    : new DashboardState();
            }
            catch (JsonException)
            {
                state = new DashboardState();
            }

            state.RecentJobs ??= new List<BackupJobItem>();
            change(state);
            EnsureIds(state.RecentJobs);
            if (state.RecentJobs.Count > MaxJobs)
                state.RecentJobs.RemoveRange(MaxJobs, state.RecentJobs.Count - MaxJobs);

            stream.SetLength(0);
            JsonSerializer.Serialize(stream, state, JsonOptions);
        }
    }

    /// <summary>Gives every job without an id a new one, so a row can be told apart from its neighbours.</summary>
    public static void EnsureIds(IList<BackupJobItem> jobs)
    {
        foreach (var job in jobs)
        {
            if (string.IsNullOrWhiteSpace(job.JobId))
                job.JobId = Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Jobs dated on <paramref name="day"/> (local) that succeeded, or that ended with an error or a
    /// warning; running, cancelled and undated jobs are in neither list.
    /// </summary>
    public static List<BackupJobItem> SelectDay(IEnumerable<BackupJobItem> jobs, DateTime day, bool success)
    {
        return jobs
            .Where(j => DashboardTimeFormatter.TryParseJobLocalDate(j.Date, out var local) && local.Date == day.Date)
            .Where(j => success
                ? j.RunVisualStatus == BackupJobRunVisualStatus.Success
                : j.RunVisualStatus is BackupJobRunVisualStatus.Error or BackupJobRunVisualStatus.Warning)
            .ToList();
    }

    private static FileStream OpenExclusive(string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 20)
            {
                // Another process holds the file for its own short update.
                Thread.Sleep(50);
            }
        }
    }
}
