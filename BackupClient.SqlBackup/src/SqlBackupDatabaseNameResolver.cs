/*
 * Works out which database names a SQL backup run should cover. Resolve trims the configured
 * names, drops blank ones and removes duplicates regardless of case. Outside Selected mode, an
 * empty result falls back to the catalog named in the resolved connection string.
 * ResolveCandidatesAsync builds on Resolve and, in All mode with still nothing found, asks the
 * discovery service to list the server's databases.
 */
using BackupClient.Core.Sql;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

public static class SqlBackupDatabaseNameResolver
{
    public static List<string> Resolve(SqlBackupConfig cfg)
    {
        if (cfg.DatabaseSelectionMode == SqlBackupSelectionMode.Selected)
        {
            // Selected mode never falls back, so a null or all-blank list gives an empty list. For
            // example, ["Sales", " sales ", "", "HR"] gives ["Sales", "HR"], and the first
            // spelling wins.
            return cfg.Databases?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                ?? new List<string>();
        }

        var list = new List<string>();

        if (cfg.Databases is not null)
        {
            foreach (var db in cfg.Databases)
            {
                if (!string.IsNullOrWhiteSpace(db))
                    list.Add(db.Trim());
            }
        }

        list = list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (list.Count > 0)
            return list;

        // This is reached only when the mode is not Selected and no usable name was configured.
        var connectionString = SqlBackupConnectionStringHelper.Resolve(cfg);
        var initialCatalog = TryGetInitialCatalogFromConnectionString(connectionString);

        if (!string.IsNullOrWhiteSpace(initialCatalog))
            return [initialCatalog.Trim()];

        return list;
    }

    /// <summary>
    /// Returns null for a blank string or one that names no catalog. If the builder parses the
    /// string but its catalog is empty, null comes back without the manual scan.
    /// </summary>
    private static string? TryGetInitialCatalogFromConnectionString(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return null;

        try
        {
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);

            if (!string.IsNullOrWhiteSpace(builder.InitialCatalog))
                return builder.InitialCatalog;
        }
        catch
        {
            // The manual scan handles strings the builder rejects. Segments split on ';' and key
            // from value at the first '=', so "Database=Sales" gives "Sales". The first Initial
            // Catalog or Database key decides, even when its value is blank.
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
            {
                var idx = part.IndexOf('=');
                if (idx <= 0) continue;

                var key = part[..idx].Trim();
                var value = part[(idx + 1)..].Trim();

                if (key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Database", StringComparison.OrdinalIgnoreCase))
                {
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
        }

        return null;
    }

    public static async Task<List<string>> ResolveCandidatesAsync(
        SqlBackupConfig cfg,
        SqlBackupService discoveryService,
        CancellationToken ct,
        bool includeSystemDatabasesWhenDiscovering = false)
    {
        var configured = Resolve(cfg);

        // Discovery runs only in All mode, when nothing is configured and the connection string
        // names no catalog. Other modes return the resolved list as it is, even when it is empty.
        if (cfg.DatabaseSelectionMode == SqlBackupSelectionMode.All && configured.Count == 0)
        {
            return await discoveryService
                .DiscoverDatabasesAsync(SqlBackupConnectionStringHelper.Resolve(cfg), includeSystemDatabasesWhenDiscovering, ct)
                .ConfigureAwait(false);
        }

        return configured;
    }
}
