/*
 * Finds the Windows account that runs the SQL Server database engine for a connection's instance
 * and grants it an inheritable allow ACE on the restore scratch root.
 * EnsureReadAclOnScratchRootAsync drives the flow. It derives an instance key from the data source
 * and reads running engine services from sys.dm_server_services. On Windows it merges in rows
 * built from Windows services, then picks one account and hands it to TryGrantReadAclToAccount.
 * That method resolves the account to a SID, creates the directory if needed, and skips writing
 * when an existing allow ACE already covers the rights; it writes only from an Administrator-role
 * process.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace BackupClient.Core.Restore;

/// <summary>
/// Restore: grants the SQL Server database engine service account rights on the restore staging scratch root.
/// Extended scratch mode additionally grants write rights on the scratch root;
/// SQL safety-backup path availability uses Modify on the backups folder via <see cref="SqlOverwriteSafetyBackupDirectoryRights" />.
/// Automatic ACL grant only for elevated Control Center sessions.
/// </summary>
public static class SqlRestoreTempAclHelper
{
    /// <summary>Minimum rights for the SQL Server database engine service identity on the restore staging scratch root.</summary>
    public static FileSystemRights SqlRestoreScratchReadRights { get; } =
        FileSystemRights.ReadAndExecute;

    /// <summary>Additional scratch write rights for extended mode only.</summary>
    public static FileSystemRights SqlRestoreScratchExtendedWriteRights { get; } =
        FileSystemRights.Write;

    /// <summary>
    /// Rights on the backups folder used for the SQL overwrite safety backup.
    /// </summary>
    public static FileSystemRights SqlOverwriteSafetyBackupDirectoryRights { get; } =
        FileSystemRights.Modify;

    /// <summary>
    /// The result is the single mask that is both checked and granted: ReadAndExecute normally, or
    /// ReadAndExecute | Write in extended mode.
    /// </summary>
    public static FileSystemRights ResolveScratchDirectoryRights(bool allowExtendedAcl) =>
        allowExtendedAcl
            ? SqlRestoreScratchReadRights | SqlRestoreScratchExtendedWriteRights
            : SqlRestoreScratchReadRights;

    /// <summary>Direct elevation check without UAC prompt (process must already be elevated for allow path).</summary>
    public static bool IsCurrentProcessElevatedAdministrator()
    {
        // Any failure while reading the current token counts as not elevated, so the grant path
        // refuses instead of throwing.
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            // Under UAC a filtered, non-elevated token reports false here, so this tests actual
            // elevation without prompting.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Normalizes well-known service principal labels.</summary>
    public static string NormalizeServiceAccount(string? raw)
    {
        // Null or whitespace gives an empty string, which TryGrantReadAclToAccount reports as an
        // unresolved account.
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var t = raw.Trim();
        // Only these three exact labels, compared case-insensitively, are mapped to NT AUTHORITY
        // names; anything else, such as "LocalService" without a space, is returned trimmed but
        // otherwise unchanged.
        if (t.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
            return "NT AUTHORITY\\SYSTEM";
        if (t.Equals("Local Service", StringComparison.OrdinalIgnoreCase))
            return "NT AUTHORITY\\LOCAL SERVICE";
        if (t.Equals("Network Service", StringComparison.OrdinalIgnoreCase))
            return "NT AUTHORITY\\NETWORK SERVICE";

        return t;
    }

    /// <summary>
    /// Instance key for matching <c>sys.dm_server_services.servicename</c> / Windows service display names,
    /// e.g. <c>SQL Server (SQLEXPRESS)</c> uses key <c>SQLEXPRESS</c>.
    /// </summary>
    public static string GetInstanceKeyFromDataSource(string? dataSource)
    {
        // With no data source, the default instance key MSSQLSERVER is assumed.
        if (string.IsNullOrWhiteSpace(dataSource))
            return "MSSQLSERVER";

        var ds = dataSource.Trim();
        // Only a "tcp:" prefix is stripped; the port after a comma is removed next, e.g.
        // "tcp:host\SQLEXPRESS,1433" becomes "host\SQLEXPRESS".
        if (ds.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            ds = ds.Substring(4).Trim();

        var comma = ds.IndexOf(',');
        if (comma >= 0)
            ds = ds.Substring(0, comma).Trim();

        ds = ds.Trim();
        if (string.IsNullOrEmpty(ds))
            return "MSSQLSERVER";

        var backslash = ds.IndexOf('\\');
        // A non-empty part after the first backslash is the instance key: "host\SQLEXPRESS" gives
        // "SQLEXPRESS". A trailing backslash, as in "host\", falls through to the default.
        if (backslash >= 0 && backslash < ds.Length - 1)
            return ds.Substring(backslash + 1).Trim();

        var simple = ds;
        // Every remaining form returns MSSQLSERVER, whether ".", "(local)", "localhost" or any
        // other host name; a named instance is recognized only through the backslash form.
        if (simple == "." || simple == "(local)" || simple.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return "MSSQLSERVER";

        return "MSSQLSERVER";
    }

    /// <summary>
    /// Parses <c>SQL Server (INSTANCE)</c> pattern from a Windows service name.
    /// </summary>
    public static bool TryParseInstanceFromServiceName(string? servicename, out string instanceKey)
    {
        instanceKey = string.Empty;
        // Takes the parenthesized text at the end of the name, allowing trailing whitespace: "SQL
        // Server (SQLEXPRESS)" yields "SQLEXPRESS". A null name is matched as empty and fails.
        var m = Regex.Match(
            servicename ?? string.Empty,
            @"\(([^)]+)\)\s*$",
            RegexOptions.CultureInvariant);
        if (!m.Success)
            return false;

        instanceKey = m.Groups[1].Value.Trim();
        // "( )" matches the pattern but trims to empty, so it is reported as unparsed.
        return !string.IsNullOrWhiteSpace(instanceKey);
    }

    /// <summary>
    /// Picks the database engine service account for the connection data source instance; falls back conservatively.
    /// </summary>
    public static string? PickDatabaseEngineServiceAccount(
        IReadOnlyList<(string servicename, string service_account)> rows,
        string instanceKey)
    {
        // An empty list yields null, which the caller reports as no matching service.
        if (rows.Count == 0)
            return null;

        // First pass: the instance parsed from the service name must equal the key, ignoring case,
        // and the account must be non-blank. The earliest row wins, so rows read from SQL, which
        // are merged first, take precedence over Windows rows.
        foreach (var (name, account) in rows)
        {
            if (TryParseInstanceFromServiceName(name, out var parsed) &&
                string.Equals(parsed, instanceKey, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(account))
            {
                return account.Trim();
            }
        }

        if (string.Equals(instanceKey, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var (name, account) in rows)
            {
                if (TryParseInstanceFromServiceName(name, out var parsed) &&
                    parsed.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(account))
                {
                    return account.Trim();
                }
            }
        }

        // Single row or unknown pattern: best-effort first engine row.
        foreach (var (_, account) in rows)
        {
            // The last resort ignores the instance entirely: on a host with several instances and
            // no name match, the account of whichever row comes first is used.
            if (!string.IsNullOrWhiteSpace(account))
                return account.Trim();
        }

        // Reached only when every row has a blank account.
        return null;
    }

    /// <summary>Reads running database engine rows (Agent excluded) from the SQL connection.</summary>
    public static async Task<IReadOnlyList<(string servicename, string service_account)>>
        ReadSqlServerDatabaseEngineServicesAsync(SqlConnection connection, CancellationToken ct = default)
    {
        var list = new List<(string, string)>();

        // Keeps services named "SQL Server (…" that do not contain "Agent" and have status 4
        // (running). The caller catches any failure of this query, for example missing
        // server-state permission.
        const string sql = @"SELECT servicename, service_account
FROM sys.dm_server_services
WHERE servicename LIKE N'SQL Server (%'
  AND servicename NOT LIKE N'%Agent%'
  AND status = 4;";

        // Allows up to 60 seconds for the query.
        await using var cmd = new SqlCommand(sql, connection)
        {
            CommandTimeout = 60
        };

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var nameOrd = reader.GetOrdinal("servicename");
        var acctOrd = reader.GetOrdinal("service_account");

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // NULL columns become empty strings, so the row is kept; the picker later skips blank
            // accounts.
            var n = reader.IsDBNull(nameOrd) ? string.Empty : reader.GetString(nameOrd);
            var a = reader.IsDBNull(acctOrd) ? string.Empty : reader.GetString(acctOrd);
            list.Add((n, a));
        }

        return list;
    }

    private static List<(string servicename, string service_account)> MergeWindowsSyntheticRows(
        IReadOnlyList<(string servicename, string service_account)> primary,
        IReadOnlyList<(string servicename, string service_account)> windowsRows)
    {
        // Primary rows are copied in order. A Windows row is appended only if its non-blank name
        // is not already present, ignoring case. Because the seen list grows as rows are added,
        // duplicates within the Windows rows are dropped too.
        var seen = new List<(string servicename, string service_account)>(primary.Count + windowsRows.Count);
        seen.AddRange(primary);

        foreach (var w in windowsRows)
        {
            if (string.IsNullOrWhiteSpace(w.servicename))
                continue;
            if (seen.Any(m => string.Equals(m.servicename, w.servicename, StringComparison.OrdinalIgnoreCase)))
                continue;
            seen.Add(w);
        }

        return seen;
    }

    /// <summary>Detects an allow ACE for the SID that covers <paramref name="minimumRights"/>.</summary>
    public static bool HasEquivalentAllowAce(
        FileSystemSecurity security,
        SecurityIdentifier sid,
        FileSystemRights minimumRights)
    {
        // Includes explicit and inherited rules, with identities returned as SIDs so they can be
        // compared with the target SID directly.
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));

        foreach (FileSystemAccessRule rule in rules)
        {
            // Only allow rules are examined.
            if (rule.AccessControlType != AccessControlType.Allow)
                continue;

            if (rule.IdentityReference is not SecurityIdentifier id || !id.Equals(sid))
                continue;

            // A single ACE must contain every requested bit. For example, an ACE with Modify
            // covers ReadAndExecute | Write and returns true, while separate ACEs holding
            // ReadAndExecute and Write do not.
            if ((rule.FileSystemRights & minimumRights) == minimumRights)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Adds an allow ACE on <paramref name="directoryPath"/> for the resolved service SID.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static SqlRestoreAclGrantResult TryGrantReadAclToAccount(
        string directoryPath,
        string serviceAccount,
        FileSystemRights directoryRights,
        Action<string>? log)
    {
        // A null path becomes empty, and the resulting DirectoryInfo failure is reported as a
        // creation failure below.
        var scratch = directoryPath ?? string.Empty;
        log?.Invoke($"Restore staging path: {scratch}");

        var normalized = NormalizeServiceAccount(serviceAccount);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            log?.Invoke("ACL grant failed: SQL Server service account could not be resolved (empty).");
            return new SqlRestoreAclGrantResult(false, false, null, "SQL Server service account could not be resolved (empty).");
        }

        log?.Invoke($"SQL service account detected: {normalized}");

        SecurityIdentifier sid;
        try
        {
            // An account name Windows cannot map throws, and the error is returned along with the
            // normalized name.
            sid = (SecurityIdentifier)new NTAccount(normalized).Translate(typeof(SecurityIdentifier));
        }
        catch (Exception ex)
        {
            var msg = "Could not translate service account to SID: " + ex.Message;
            log?.Invoke("ACL grant failed: " + msg);
            return new SqlRestoreAclGrantResult(false, false, normalized, msg);
        }

        DirectoryInfo di;
        try
        {
            di = new DirectoryInfo(scratch);
            // The directory is created before the elevation check, so it can exist even when the
            // grant itself is refused.
            if (!di.Exists)
                di.Create();
        }
        catch (Exception ex)
        {
            var msg = "Scratch directory could not be created: " + ex.Message;
            log?.Invoke("ACL grant failed: " + msg);
            return new SqlRestoreAclGrantResult(false, false, normalized, msg);
        }

        DirectorySecurity acl;
        try
        {
            acl = di.GetAccessControl(AccessControlSections.Access);
        }
        catch (Exception ex)
        {
            var msg = "Could not read ACL: " + ex.Message;
            log?.Invoke("ACL grant failed: " + msg);
            return new SqlRestoreAclGrantResult(false, false, normalized, msg);
        }

        // The sufficiency check runs before the elevation check, so a non-elevated session still
        // succeeds when the ACL is already in place. That returns Success=true and
        // AclAlreadySufficient=true.
        if (HasEquivalentAllowAce(acl, sid, directoryRights))
        {
            log?.Invoke($"SQL restore temp ACL already sufficient for service account (rights: {directoryRights}).");
            return new SqlRestoreAclGrantResult(true, true, normalized, null);
        }

        if (!IsCurrentProcessElevatedAdministrator())
        {
            var msg = "Control Center is not running elevated as Administrator; automatic ACL could not be applied.";
            log?.Invoke("ACL grant failed: " + msg);
            return new SqlRestoreAclGrantResult(false, false, normalized, msg);
        }

        try
        {
            // The inheritance flags let subfolders and files created under the root receive the
            // same rights. PropagationFlags.None applies the rule to the root itself as well.
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var ace = new FileSystemAccessRule(
                sid,
                directoryRights,
                inherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            // AddAccessRule changes only the in-memory descriptor; nothing is persisted until
            // SetAccessControl writes it back to the directory.
            acl.AddAccessRule(ace);
            di.SetAccessControl(acl);
            log?.Invoke($"SQL restore temp ACL granted for {normalized} (SID {sid}, rights: {directoryRights}).");
            // Success with AclAlreadySufficient=false marks a newly written grant.
            return new SqlRestoreAclGrantResult(true, false, normalized, null);
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            log?.Invoke("ACL grant failed: " + msg);
            return new SqlRestoreAclGrantResult(false, false, normalized, msg);
        }
    }

    /// <summary>
    /// Resolves the database engine service account for the live SQL connection and ensures scratch root carries ACL for that service.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static async Task<SqlRestoreAclGrantResult> EnsureReadAclOnScratchRootAsync(
        SqlConnection connection,
        bool allowExtendedAcl,
        Action<string>? log,
        CancellationToken ct = default)
    {
        // Exceptions from resolving or creating the scratch root are not caught here and propagate
        // to the caller.
        var root = SqlRestoreArchiveHelper.GetScratchRoot();
        SqlRestoreArchiveHelper.EnsureScratchDirectoryExists(log);

        // The connection is opened only if needed and is left open for the caller afterwards.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
        }

        var instanceKey = GetInstanceKeyFromDataSource(connection.DataSource);
        var directoryRights = ResolveScratchDirectoryRights(allowExtendedAcl);
        var merged = new List<(string servicename, string service_account)>();

        // A failed query leaves the merged list empty, so Windows service rows can still supply
        // the account.
        try
        {
            var sqlRows = await ReadSqlServerDatabaseEngineServicesAsync(connection, ct).ConfigureAwait(false);
            merged.AddRange(sqlRows);
            log?.Invoke($"sys.dm_server_services: {sqlRows.Count} database engine row(s).");
        }
        catch (Exception ex)
        {
            log?.Invoke("sys.dm_server_services query failed (continuing with Windows fallback if available): " + ex.Message);
        }

        if (OperatingSystem.IsWindows())
        {
            var winRows = SqlWindowsServiceAccountResolver.BuildSyntheticRowsFromRunningWindowsServices(log);
            merged = MergeWindowsSyntheticRows(merged, winRows);
        }

        // For example, key "SQLEXPRESS" with rows "SQL Server (MSSQLSERVER)" and "SQL Server
        // (SQLEXPRESS)" picks the second row's account. If no row's instance matches, the first
        // non-blank account is used instead.
        var picked = PickDatabaseEngineServiceAccount(merged, instanceKey);
        if (string.IsNullOrWhiteSpace(picked))
        {
            var noSvc = "Could not match a running SQL Server database engine service for instance key '" + instanceKey + "'.";
            log?.Invoke("ACL grant failed: " + noSvc);
            return new SqlRestoreAclGrantResult(false, false, null, noSvc);
        }

        // The rights mask chosen from allowExtendedAcl is passed through, so extended mode checks
        // and grants read plus write.
        return TryGrantReadAclToAccount(root, picked, directoryRights, log);
    }
}

/// <summary>Result of <see cref="SqlRestoreTempAclHelper.TryGrantReadAclToAccount"/> / <see cref="SqlRestoreTempAclHelper.EnsureReadAclOnScratchRootAsync"/>.</summary>
public sealed record SqlRestoreAclGrantResult(
    bool Success,
    bool AclAlreadySufficient,
    string? ServiceAccountUsed,
    string? ErrorMessage);
