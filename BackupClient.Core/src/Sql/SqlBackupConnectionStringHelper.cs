using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;

namespace BackupClient.Core.Sql;

/// <summary>
/// Builds the SQL Server connection string of a SQL backup profile (server, optional port,
/// Windows or SQL login). No initial catalog is set, so the login's default database applies and
/// callers set the catalog they need.
/// </summary>
public static class SqlBackupConnectionStringHelper
{
    public static string Resolve(SqlBackupConfig cfg)
    {
        var server = (cfg.ServerName ?? string.Empty).Trim();
        // A port is added only when one is given, so a named instance without one is still found
        // through the SQL Browser, e.g. "PC\SQLEXPRESS" stays as it is and "db01" + 1444 gives
        // "db01,1444".
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = int.TryParse(cfg.Port, out var port) && port > 0 ? $"{server},{port}" : server,
            TrustServerCertificate = true
        };

        // With SQL authentication a password that cannot be unprotected becomes an empty string.
        if (cfg.UseSqlAuth)
        {
            builder.IntegratedSecurity = false;
            builder.UserID = cfg.SqlUser ?? string.Empty;
            builder.Password = SqlConnectionPasswordVault.Unprotect(cfg.SqlPasswordProtected) ?? string.Empty;
        }
        else
        {
            builder.IntegratedSecurity = true;
        }

        return builder.ConnectionString;
    }
}
