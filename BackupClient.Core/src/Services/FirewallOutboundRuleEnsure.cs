/*
 * Makes a Windows Firewall outbound allow rule match a fixed program path. It deletes any rule
 * with the same display name and creates a fresh one through a temporary PowerShell script.
 * EnsureControlCenterOutboundRuleConformant checks the platform, administrator membership and that
 * the executable exists, in that order, before running the script, and maps the script's exit code
 * to a result. RunEnsureCommandLineAndExitCode turns that result into a process exit code for
 * command-line use.
 */
using System.Text;
using Serilog;

namespace BackupClient.Core.Services;

/// <summary>
/// Control Center için outbound izin kuralı: mevcut kuralı silip yeniden oluşturur (yönetici yetkisi gerekir).
/// </summary>
public static class FirewallOutboundRuleEnsure
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(FirewallOutboundRuleEnsure));

    public const string RuleDisplayName = "AJalriDex Control Center Outbound";

    public const string CanonicalControlCenterExe = "C:\\Program Files\\JalriDex\\JalriDex.ControlCenter.exe";

    /// <summary>
    /// Returns true only when the current Windows identity is in the built-in Administrators role.
    /// Any exception while reading the identity yields false, so the caller reports
    /// NotAdministrator instead of throwing.
    /// </summary>
    public static bool IsCurrentProcessElevatedAdministrator()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(id);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    public static FirewallEnsureResult EnsureControlCenterOutboundRuleConformant()
    {
        // The checks run in this order so the result names the first unmet precondition, and a
        // non-Windows host never reaches the Windows identity call.
        if (!OperatingSystem.IsWindows())
            return FirewallEnsureResult.NotWindows;
        if (!IsCurrentProcessElevatedAdministrator())
            return FirewallEnsureResult.NotAdministrator;

        if (!File.Exists(CanonicalControlCenterExe))
            return FirewallEnsureResult.ProgramPathMissing;

        try
        {
            Log.Information("UpdateCheck.FirewallEnsure.Start");
            // Exit code 0 is the only success. A timeout (-1), any other exit code, and exceptions
            // such as PowerShell failing to start all end as Failed.
            var exit = RunPowerShellRecreateRuleScript(CanonicalControlCenterExe);
            if (exit == 0)
            {
                Log.Information("UpdateCheck.FirewallEnsure.Success");
                return FirewallEnsureResult.Success;
            }

            Log.Warning("UpdateCheck.FirewallEnsure.Failed Error=powershell_exit_{Exit}", exit);
            return FirewallEnsureResult.Failed;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "UpdateCheck.FirewallEnsure.Failed Error={Error}", ex.Message);
            return FirewallEnsureResult.Failed;
        }
    }

    /// <summary>Process çıkış kodu: 0 başarı, 2= Windows değil, 3=yönetici değil, 4=program yok, 1=başka hata.</summary>
    public static int RunEnsureCommandLineAndExitCode()
    {
        var r = EnsureControlCenterOutboundRuleConformant();
        // Failed, and any other result, falls through to 1 by the discard arm.
        return r switch
        {
            FirewallEnsureResult.Success => 0,
            FirewallEnsureResult.NotWindows => 2,
            FirewallEnsureResult.NotAdministrator => 3,
            FirewallEnsureResult.ProgramPathMissing => 4,
            _ => 1,
        };
    }

    private static int RunPowerShellRecreateRuleScript(string programPath)
    {
        // Doubling single quotes keeps each value inside a PowerShell single-quoted literal; for
        // example a path containing O'Neil is written as 'O''Neil' in the script.
        var progQuoted = programPath.Replace("'", "''", StringComparison.Ordinal);
        var nameQuoted = RuleDisplayName.Replace("'", "''", StringComparison.Ordinal);
        // Errors stop the script, except that the lookup and removal of an old rule are silenced
        // so a missing rule is not an error. Removal runs before creation so the new rule replaces
        // earlier ones with the same display name instead of adding beside them.
        var script = new StringBuilder()
            .AppendLine("$ErrorActionPreference = 'Stop'")
            .AppendLine("$name = '" + nameQuoted + "'")
            .AppendLine("$prog = '" + progQuoted + "'")
            .AppendLine("Get-NetFirewallRule -DisplayName $name -ErrorAction SilentlyContinue | Remove-NetFirewallRule -Confirm:$false -ErrorAction SilentlyContinue")
            .AppendLine("New-NetFirewallRule -DisplayName $name -Direction Outbound -Program $prog -Action Allow | Out-Null")
            .AppendLine("exit 0")
            .ToString();

        // A random file name under the temp directory keeps concurrent runs from sharing a script
        // file. The UTF-8 byte order mark lets Windows PowerShell read the file as UTF-8.
        var tmp = Path.Combine(Path.GetTempPath(), "bp-cc-fw-" + Guid.NewGuid().ToString("N") + ".ps1");
        File.WriteAllText(tmp, script, new UTF8Encoding(true));
        try
        {
            // Bypass applies only to this invocation so the temporary script can run. A null from
            // Process.Start becomes an exception, which the caller logs as Failed.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                ArgumentList =
                {
                    "-NoProfile",
                    "-NonInteractive",
                    "-ExecutionPolicy",
                    "Bypass",
                    "-File",
                    tmp,
                },
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }) ?? throw new InvalidOperationException("powershell başlatılamadı.");
            // Waits at most 120 seconds; if PowerShell has not exited by then the method reports
            // -1.
            p.WaitForExit(120_000);
            return p.HasExited ? p.ExitCode : -1;
        }
        finally
        {
            // The script file is deleted whether the run succeeded, failed or timed out. A delete
            // error is swallowed so it cannot replace the result or the exception already in
            // flight.
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch
            {
                // ignore
            }
        }
    }
}
