/*
 * Registers and removes Windows Task Scheduler entries for scheduler tasks by running schtasks.exe
 * and PowerShell. Register turns a SchedulerTask into command-line arguments for the current
 * executable and builds trigger XML from its TriggerType, Days, Time and IntervalMinutes. It wraps
 * that in a task definition that runs under the current user's SID with S4U logon at the highest
 * available run level, then imports it through a temporary file. Every OS task is named from the
 * task Id by TaskNameFor, which is how Unregister finds the entry again. The register and
 * unregister methods log or swallow their errors instead of throwing.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;
using Shared.Contracts.Models;
using BackupClient.Core.Scheduling;

namespace BackupClient.UI.Helpers;

/// <summary>
/// Windows Görev Zamanlayıcı ile zamanlayıcı kaydı: S4U (arka plan) görevi, en yüksek yetkiyle.
/// </summary>
public static class WindowsTaskSchedulerBridge
{
    private const string TaskXmlNs = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    public static void Register(SchedulerTask task)
    {
        try
        {
            // Environment.ProcessPath is tried first, then the main module's file name. If neither
            // is available, or the path no longer exists, nothing is registered.
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            {
                return;
            }

            var name = TaskNameFor(task);
            // Null here means a folder-sync task with no job id, which is skipped without logging.
            var args = BuildArgumentsLine(task, exe);
            if (args == null)
            {
                return;
            }

            // Time is normalized first and then parsed with the invariant culture. Anything that
            // doesn't parse falls back to 02:00, so a blank Time runs at 2 a.m.
            var dayTime = TimeOnly.TryParse(NormalizeTimeOrDefault(task.Time, "02:00"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var tod)
                ? tod.ToTimeSpan()
                : TimeSpan.FromHours(2);

            var triggersXml = BuildTriggersXml(task, dayTime);
            if (string.IsNullOrEmpty(triggersXml))
            {
                Log.Warning("schtasks XML: desteklenmeyen tetik türü (görev {TaskName}).", name);
                return;
            }

            // Alan adı / Entra hesaplarda COMPUTER$ yerine — zamanlanmış görev bağlamı
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            // Without a SID the principal can't be written, so registration stops with a warning.
            if (string.IsNullOrWhiteSpace(sid))
            {
                Log.Warning("schtasks XML: geçerli kullanıcı SID alınamadı (görev {TaskName}).", name);
                return;
            }

            var xml = BuildTaskXml(name, exe, args, triggersXml, sid);
            // A unique temp name per call keeps registrations from sharing a file.
            var tempXml = Path.Combine(Path.GetTempPath(), $"backupplatform-sch_{Guid.NewGuid():N}.xml");
            try
            {
                // The file is written as UTF-16 to match the encoding named in the XML
                // declaration.
                File.WriteAllText(tempXml, xml, Encoding.Unicode);
                var psi = new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    Arguments = $"/Create /F /TN \"{name}\" /XML \"{tempXml}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                using var p = Process.Start(psi);
                if (p == null)
                {
                    Log.Warning("schtasks başlatılamadı (görev: {TaskName}).", name);
                    return;
                }

                // schtasks gets 30 seconds. On timeout its process tree is killed and the run is
                // logged as timed out.
                if (!p.WaitForExit(30000))
                {
                    try { p.Kill(entireProcessTree: true); } catch { /* ignore */ }

                    Log.Warning("schtasks /Create (XML) zaman aşımı (görev: {TaskName}).", name);
                    return;
                }

                var err = p.StandardError.ReadToEnd();
                var stdout = p.StandardOutput.ReadToEnd();
                // A non-zero exit is only logged; the caller isn't told that registration failed.
                if (p.ExitCode != 0)
                {
                    Log.Warning(
                        "schtasks /Create (XML) başarısız (exit {Code}, görev {TaskName}). Stderr: {Err} Stdout: {Out}",
                        p.ExitCode,
                        name,
                        string.IsNullOrWhiteSpace(err) ? "(boş)" : err.Trim(),
                        string.IsNullOrWhiteSpace(stdout) ? "(boş)" : stdout.Trim());
                }
                else
                {
                    Log.Information("Windows Görev Zamanlayıcısı kaydı (S4U + HighestAvailable): {TaskName}", name);
                }
            }
            finally
            {
                // The temp file is removed whether schtasks succeeded, failed or timed out.
                try { File.Delete(tempXml); } catch { /* ignore */ }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "schtasks kaydı sırasında hata (görev: {TaskId}).", task.Id);
        }
    }

    private static string BuildArgumentsLine(SchedulerTask task, string exePath)
    {
        // Both command forms end with the task Id in hyphenated D format.
        var idPart = $" --scheduler-task-id \"{task.Id:D}\"";
        if (string.Equals(task.TaskKind, "FolderSync", StringComparison.OrdinalIgnoreCase))
        {
            var jobId = (task.FolderSyncJobId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(jobId))
            {
                return null;
            }

            return "--run-folder-sync \"" + EscapeCmdArg(jobId) + "\"" + idPart;
        }

        // Server backups pass SetName, adding --force-sql-full when ForceSqlFull is set. For
        // example, SetName Main with a forced full gives: --run-server-backup "Main"
        // --force-sql-full --scheduler-task-id "<id>".
        var setArg = EscapeCmdArg(task.SetName);
        var forceSql = task.ForceSqlFull ? " --force-sql-full" : string.Empty;
        return $"--run-server-backup \"{setArg}\"{forceSql}{idPart}";
    }

    /// <summary>
    /// Only double quotes are escaped, each with a preceding backslash; a null becomes empty.
    /// </summary>
    private static string EscapeCmdArg(string s) =>
        (s ?? string.Empty).Replace("\"", "\\\"", StringComparison.Ordinal);

    private static string BuildTaskXml(string taskName, string command, string arguments, string triggersXml, string userSid)
    {
        // Every interpolated value is XML-escaped here except triggersXml, whose builders escape
        // their own values. In the settings, IgnoreNew skips a start while a run is still going,
        // StartWhenAvailable runs a missed start later, and PT72H caps each run at 72 hours.
        var reg = XmlEscape(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        var desc = XmlEscape($"Backup — {taskName}");
        var args = XmlEscape(arguments);
        var userId = XmlEscape(userSid);
        var cmd = XmlEscape(command);
        return $"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="{TaskXmlNs}">
  <RegistrationInfo>
    <Date>{reg}</Date>
    <Author>Backup</Author>
    <Description>{desc}</Description>
  </RegistrationInfo>
  <Triggers>
{triggersXml}  </Triggers>
  <Principals>
    <Principal id="Author">
      <UserId>{userId}</UserId>
      <LogonType>S4U</LogonType>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <ExecutionTimeLimit>PT72H</ExecutionTimeLimit>
  </Settings>
  <Actions Context="Author">
    <Exec>
      <Command>{cmd}</Command>
      <Arguments>{args}</Arguments>
    </Exec>
  </Actions>
</Task>
""";
    }

    private static string BuildTriggersXml(SchedulerTask task, TimeSpan dayTime)
    {
        // The start boundary is the next future occurrence of the time, and the daily, weekly and
        // monthly triggers use it; interval triggers build their own start. An unknown or null
        // TriggerType falls back to a daily trigger.
        var start = NextStartBoundaryLocal(dayTime);
        var iso = start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        return task.TriggerType switch
        {
            "Weekly" => BuildWeeklyTriggerXml(task, iso),
            "Monthly" => BuildMonthlyTriggerXml(task, iso),
            "Interval" => BuildIntervalTriggerXml(task, dayTime),
            _ => BuildDailyTriggerXml(iso)
        };
    }

    private static DateTime NextStartBoundaryLocal(TimeSpan timeOfDay)
    {
        var today = DateTime.Today;
        var candidate = today + timeOfDay;
        // A time that has already passed today, or equals now, moves to tomorrow. For example, at
        // 14:00 a 02:00 time gives tomorrow at 02:00.
        if (candidate <= DateTime.Now)
        {
            candidate = today.AddDays(1) + timeOfDay;
        }

        return candidate;
    }

    private static string BuildDailyTriggerXml(string startIso) =>
        $"""
    <CalendarTrigger>
      <StartBoundary>{XmlEscape(startIso)}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByDay>
        <DaysInterval>1</DaysInterval>
      </ScheduleByDay>
    </CalendarTrigger>

""";

    private static string BuildWeeklyTriggerXml(SchedulerTask task, string startIso)
    {
        var dayEls = ToWeekDayXmlElements(task.Days);
        var inner = string.Join(string.Empty, dayEls);
        // If no day is recognized, the result is a weekly trigger on Monday only.
        if (string.IsNullOrEmpty(inner))
        {
            inner = "<Monday />";
        }

        return $"""
    <CalendarTrigger>
      <StartBoundary>{XmlEscape(startIso)}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByWeek>
        <WeeksInterval>1</WeeksInterval>
        <DaysOfWeek>{inner}</DaysOfWeek>
      </ScheduleByWeek>
    </CalendarTrigger>

""";
    }

    private static IEnumerable<string> ToWeekDayXmlElements(string? days)
    {
        // Matching is by lowercase substring, so several day names in one string each produce an
        // element, in the order checked below.
        var d = (days ?? string.Empty).ToLowerInvariant();
        // "pazartesi" is cut out before the "paz" check, so "Pazartesi" gives only Monday while
        // "Paz" gives Sunday.
        if (d.Replace("pazartesi", string.Empty, StringComparison.Ordinal).Contains("paz", StringComparison.Ordinal)
            || d.Contains("sunday", StringComparison.Ordinal))
        {
            yield return "<Sunday />";
        }

        if (d.Contains("pzt", StringComparison.Ordinal) || d.Contains("pazartesi", StringComparison.Ordinal)
            || d.Contains("monday", StringComparison.Ordinal))
        {
            yield return "<Monday />";
        }

        if (d.Contains("sal", StringComparison.Ordinal) || d.Contains("tuesday", StringComparison.Ordinal))
        {
            yield return "<Tuesday />";
        }

        if (d.Contains("çar", StringComparison.Ordinal) || d.Contains("car", StringComparison.Ordinal)
            || d.Contains("wednesday", StringComparison.Ordinal))
        {
            yield return "<Wednesday />";
        }

        if (d.Contains("per", StringComparison.Ordinal) || d.Contains("thursday", StringComparison.Ordinal))
        {
            yield return "<Thursday />";
        }

        if (d.Contains("cmt", StringComparison.Ordinal) || d.Contains("cumartesi", StringComparison.Ordinal)
            || d.Contains("saturday", StringComparison.Ordinal))
        {
            yield return "<Saturday />";
        }

        if (d.Contains("cum", StringComparison.Ordinal) || d.Contains("friday", StringComparison.Ordinal))
        {
            yield return "<Friday />";
        }
    }

    private static string BuildMonthlyTriggerXml(SchedulerTask task, string startIso)
    {
        var raw = task.Days ?? string.Empty;
        // A Days value containing "Son gün" maps to the last day of every month.
        if (raw.Contains("Son gün", StringComparison.OrdinalIgnoreCase))
        {
            return $"""
    <CalendarTrigger>
      <StartBoundary>{XmlEscape(startIso)}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByMonth>
        <DaysOfMonth><LastDay /></DaysOfMonth>
        <Months><January /><February /><March /><April /><May /><June /><July /><August /><September /><October /><November /><December /></Months>
      </ScheduleByMonth>
    </CalendarTrigger>

""";
        }

        // Otherwise the first run of digits is the day of the month, so "15" gives 15, and a value
        // with no digits gives day 1. The trigger lists all twelve months.
        var m = Regex.Match(raw, @"\d+");
        var dayNum = m.Success ? m.Value : "1";
        return $"""
    <CalendarTrigger>
      <StartBoundary>{XmlEscape(startIso)}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByMonth>
        <DaysOfMonth><Day>{XmlEscape(dayNum)}</Day></DaysOfMonth>
        <Months><January /><February /><March /><April /><May /><June /><July /><August /><September /><October /><November /><December /></Months>
      </ScheduleByMonth>
    </CalendarTrigger>

""";
    }

    private static string BuildIntervalTriggerXml(SchedulerTask task, TimeSpan anchorTime)
    {
        // Minutes that are zero or less default to 20, then the value is clamped to 1–1439; for
        // example, 0 gives 20 and 5000 gives 1439. The repetition fires every N minutes for a day
        // from each daily start, so it recurs around the clock.
        var minutes = Math.Clamp(task.IntervalMinutes <= 0 ? 20 : task.IntervalMinutes, 1, 1439);
        var repeat = $"PT{minutes}M";
        // Unlike the other triggers, this start is today at the anchor time, even if that time has
        // already passed.
        var start = (DateTime.Today + anchorTime)
            .ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        return $"""
    <CalendarTrigger>
      <StartBoundary>{XmlEscape(start)}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByDay>
        <DaysInterval>1</DaysInterval>
      </ScheduleByDay>
      <Repetition>
        <Interval>{repeat}</Interval>
        <Duration>P1D</Duration>
        <StopAtDurationEnd>false</StopAtDurationEnd>
      </Repetition>
    </CalendarTrigger>

""";
    }

    private static string XmlEscape(string? s)
    {
        // Null or empty becomes empty. SecurityElement.Escape replaces <, >, &, the double quote
        // and the apostrophe with entities.
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }

        return SecurityElement.Escape(s) ?? string.Empty;
    }

    public static void Unregister(SchedulerTask task)
    {
        try
        {
            // Deletes the OS task named from the Id with /F and waits up to 8 seconds. The exit
            // code isn't checked, so deleting a task that was never registered produces no log
            // entry.
            var name = TaskNameFor(task);
            var psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = $"/Delete /F /TN \"{name}\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var p = Process.Start(psi);
            p?.WaitForExit(8000);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Windows Görev Zamanlayıcısındaki <c>Backup-*</c> / <c>JalriDex-*</c> görevlerini toplu olarak kaldırır.
    /// </summary>
    public static void UnregisterAllLegacyAbBackupScheduledTasksFromOs()
    {
        try
        {
            // The script removes every scheduled task matching either name prefix and skips any
            // that fail to unregister. It counts each successful removal, prints the count after a
            // fixed marker, and always exits 0.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "
                            + "\"$n=0; Get-ScheduledTask -ErrorAction SilentlyContinue | Where-Object { "
                            + "$_.TaskName -like 'Backup-*' -or $_.TaskName -like 'JalriDex-*' } | ForEach-Object { "
                            + "try { Unregister-ScheduledTask -InputObject $_ -Confirm:$false -ErrorAction Stop; $n++ } catch { } "
                            + "}; Write-Host ('SchtasksPrefixedRemoved=' + $n); exit 0\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using var p = Process.Start(psi);
            if (p == null)
            {
                Log.Warning("PowerShell başlatılamadı; Backup-*/JalriDex-* schtasks toplu silinemedi.");

                return;
            }

            // Waits up to 120 seconds and kills the process tree on timeout.
            if (!p.WaitForExit(120000))
            {
                try
                {
                    p.Kill(entireProcessTree: true);
                }
                catch
                {
                    // ignore
                }

                Log.Warning("Backup-*/JalriDex-* schtasks toplu silme zaman aşımı (120s).");
                return;
            }

            var stdout = p.StandardOutput.ReadToEnd();
            var err = p.StandardError.ReadToEnd();
            stdout ??= string.Empty;
            // The count is read from the marker line; without the marker, n stays 0. A positive
            // count is logged as information; otherwise a non-zero exit is logged as a warning;
            // otherwise any stderr is logged only at debug level.
            var m = Regex.Match(stdout, @"SchtasksPrefixedRemoved=(\d+)", RegexOptions.IgnoreCase);
            var n = 0;
            if (m.Success && int.TryParse(m.Groups[1].Value, out var parsed))
            {
                n = parsed;
            }

            if (n > 0)
            {
                Log.Information("Windows Görev Zamanlayıcısından {Count} adet Backup-*/JalriDex-* kaydı kaldırıldı.", n);
            }
            else if (p.ExitCode != 0)
            {
                Log.Warning(
                    "Backup-*/JalriDex-* schtasks toplu silme çıkış kodu {Code}. Stderr: {Err}",
                    p.ExitCode,
                    string.IsNullOrWhiteSpace(err) ? "(boş)" : err.Trim());
            }
            else if (!string.IsNullOrWhiteSpace(err))
            {
                Log.Debug("Backup-*/JalriDex-* schtasks toplu silme stderr: {Err}", err.Trim());
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Backup-*/JalriDex-* schtasks toplu silme sırasında hata.");
        }
    }

    /// <summary>
    /// The Id is written in N format, 32 hex digits without hyphens, so the name depends only on
    /// the Id and the same Id always maps to the same OS task.
    /// </summary>
    public static string TaskNameFor(SchedulerTask task) => $"Backup-{task.Id:N}";

    public static string NormalizeTimeOrDefault(string? input, string fallback)
    {
        // Trims the input, parses it with the current culture and rewrites it in HH:mm form. Null,
        // blank or unparseable input returns fallback unchanged.
        if (TimeOnly.TryParse((input ?? string.Empty).Trim(), out var t))
        {
            return t.ToString("HH:mm");
        }

        return fallback;
    }
}
