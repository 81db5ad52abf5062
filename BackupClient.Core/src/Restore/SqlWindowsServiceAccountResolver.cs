/*
 * Finds the Windows accounts that SQL Server engine services run under, for trying UNC folder
 * permissions. It maps instance names to service names and filters service names that look like a
 * database engine. It reads each service's logon account from the HKLM Services registry key and
 * formats "SQL Server (instance)" display names. BuildSyntheticRowsFromRunningWindowsServices
 * applies these steps to every running service and skips any service it cannot read.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace BackupClient.Core.Restore;

/// <summary>
/// SQL Server Windows servisinin çalıştığı hesabı (ör. virtual account) okuyup, UNC ACL denemeleri için sentetik örnek satırları üretir.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SqlWindowsServiceAccountResolver
{
    /// <summary>
    /// Blank or "MSSQLSERVER" gives the default-instance service name. A named instance such as
    /// "SQLEXPRESS" gives "MSSQL$SQLEXPRESS", with the instance name trimmed.
    /// </summary>
    public static string GetWindowsServiceNameForInstance(string? instanceKey)
    {
        if (string.IsNullOrWhiteSpace(instanceKey)
            || instanceKey.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
            return "MSSQLSERVER";

        return "MSSQL$" + instanceKey.Trim();
    }

    /// <summary>
    /// SQL Server veritabanı motoru hizmeti mi? Tarayıcı, Agent, Telemetry vb. hariç.
    /// </summary>
    public static bool IsLikelySqlDatabaseEngineServiceName(string? serviceName)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
            return false;

        if (serviceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
            return true;

        // Besides the default service, only names with the MSSQL$ prefix qualify. Any name
        // containing "Agent" or "TELEMETRY" is rejected, even an instance whose own name contains
        // those words.
        if (!serviceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase))
            return false;

        if (serviceName.Contains("Agent", StringComparison.OrdinalIgnoreCase))
            return false;
        if (serviceName.Contains("TELEMETRY", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    public static string? TryReadServiceObjectNameFromRegistry(string serviceName)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
            return null;

        try
        {
            // The ObjectName value holds the service's logon account. A missing key, a missing or
            // non-string value, or an exception each yield null.
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}", false);
            return key?.GetValue("ObjectName") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Çalışan SQL motoru benzeri Windows servislerinden sentetik satırlar üretir.
    /// </summary>
    public static IReadOnlyList<(string InstanceName, string ServiceAccount)> BuildSyntheticRowsFromRunningWindowsServices(Action<string>? log)
    {
        var rows = new List<(string InstanceName, string ServiceAccount)>();
        try
        {
            // A failure while listing services is logged through the callback. Whatever rows were
            // collected so far are still returned.
            foreach (var sc in ServiceController.GetServices())
            {
                try
                {
                    // Only running services produce rows; a status read that throws skips just
                    // that service.
                    if (sc.Status != ServiceControllerStatus.Running)
                        continue;

                    var name = sc.ServiceName ?? string.Empty;
                    if (!IsLikelySqlDatabaseEngineServiceName(name))
                        continue;

                    var account = TryReadServiceObjectNameFromRegistry(name);
                    if (string.IsNullOrWhiteSpace(account))
                        continue;

                    var display = ToSyntheticSqlServerDisplayName(name);
                    // One row per matching service, with the account trimmed; duplicate accounts
                    // are kept.
                    rows.Add((display, account.Trim()));
                }
                catch
                {
                    // bazı hizmetlerde status okunamaz; atla
                }
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"Windows service enumeration failed: {ex.Message}");
        }

        // The summary is logged only when at least one row exists and a callback was given.
        if (rows.Count > 0 && log != null)
            log($"Windows service fallback: {rows.Count} SQL engine-like service row(s) synthesized.");

        return rows;
    }

    /// <summary>
    /// serviceName must not be null. The offset 6 is the length of "MSSQL$", so "MSSQL$SQLEXPRESS"
    /// becomes "SQL Server (SQLEXPRESS)". A bare "MSSQL$" fails the length test and becomes "SQL
    /// Server (MSSQL$)".
    /// </summary>
    public static string ToSyntheticSqlServerDisplayName(string serviceName)
    {
        if (serviceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
            return "SQL Server (MSSQLSERVER)";

        if (serviceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase) && serviceName.Length > 6)
            return "SQL Server (" + serviceName[6..] + ")";

        return "SQL Server (" + serviceName + ")";
    }
}
