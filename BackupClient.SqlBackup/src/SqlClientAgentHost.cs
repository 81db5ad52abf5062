using System;

namespace BackupClient.SqlBackup;

public static class SqlClientAgentHost
{
    public static string Resolve(string? serverName)
    {
        if (string.IsNullOrWhiteSpace(serverName))
        {
            return "127.0.0.1";
        }

        var host = serverName.Trim();
        if (host.StartsWith(".\\", StringComparison.OrdinalIgnoreCase) ||
            host.StartsWith("(local)", StringComparison.OrdinalIgnoreCase))
        {
            return "127.0.0.1";
        }

        // The comma is cut first, so "db01\SQLEXPRESS,1433" loses its port here and its instance
        // below, giving "db01".
        var comma = host.IndexOf(',');
        if (comma > 0)
        {
            host = host[..comma];
        }

        // Drops a "\instance" suffix, e.g. "db01\SQLEXPRESS" gives "db01".
        var backslash = host.IndexOf('\\');
        if (backslash > 0)
        {
            host = host[..backslash];
        }

        return host;
    }
}
