/*
 * Keeps a small JSON file that records, for each database, the latest backup time, the backup type
 * and the last known modify date, grouped under a key built from the profile and server names.
 * Upsert reads the whole file, replaces one database row and rewrites the whole file, while
 * TryGetPersistedDatabase reads the file and looks up a single row. Both take the same static
 * lock, so reads and writes within this process do not interleave. Both also share one serializer
 * configuration, so the property names written are the ones read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Contracts;

namespace BackupClient.SqlBackup;

/// <summary>
/// Stores per-profile timestamps for last full/diff per database in the SQL backup selection state JSON file.
/// </summary>
public static class SqlBackupSelectionStateStore
{
    private static readonly object FileLock = new();
    /// <summary>
    /// Writes camel-case names and leaves null values out; ReadRoot uses the same options, so
    /// reading expects those names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Trims both parts and joins them with a bar, so profile " Nightly " on server "SQL01" gives
    /// "Nightly|SQL01", and a null profile gives "|SQL01".
    /// </summary>
    private static string BuildProfileKey(string? profileName, string serverName)
        => (profileName ?? string.Empty).Trim() + "|" + (serverName ?? string.Empty).Trim();

    private sealed class RootState
    {
        public Dictionary<string, ProfileState> Profiles { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class ProfileState
    {
        public Dictionary<string, DatabaseRow> Databases { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class DatabaseRow
    {
        public DateTime? LastBackupTimeUtc { get; set; }
        public string? LastBackupType { get; set; }
        public DateTime? LastKnownModifyDateUtc { get; set; }
    }

    public static void Upsert(
        string? profileName,
        string serverName,
        string databaseName,
        DateTime lastBackupTimeUtc,
        string? lastBackupType,
        DateTime? lastKnownModifyDateUtc)
    {
        var profileKey = BuildProfileKey(profileName, serverName);
        var dbKey = (databaseName ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(profileKey) || string.IsNullOrEmpty(dbKey))
            return;

        var path = JalriDexEnvironment.SqlBackupSelectionStateJsonPath();
        // The folder for the state file may not exist yet on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        lock (FileLock)
        {
            // A missing or unparseable file comes back as empty state, so the write below then
            // replaces it with a file holding only this row.
            var root = ReadRoot(path);
            if (!root.Profiles.TryGetValue(profileKey, out var prof))
            {
                prof = new ProfileState();
                root.Profiles[profileKey] = prof;
            }

            // The row is replaced outright rather than merged, so a null modify date overwrites a
            // stored one.
            prof.Databases[dbKey] = new DatabaseRow
            {
                LastBackupTimeUtc = lastBackupTimeUtc,
                LastBackupType = lastBackupType,
                LastKnownModifyDateUtc = lastKnownModifyDateUtc
            };

            var json = JsonSerializer.Serialize(root, JsonOptions);
            File.WriteAllText(path, json);
        }
    }

    /// <summary>
    /// Returns true if a persisted row exists for this profile + server + database.
    /// </summary>
    public static bool TryGetPersistedDatabase(
        string? profileName,
        string serverName,
        string databaseName,
        out DateTime? lastBackupTimeUtc,
        out string? lastBackupType,
        out DateTime? lastKnownModifyDateUtc)
    {
        // The out values are cleared first, so every false return leaves them null.
        lastBackupTimeUtc = null;
        lastBackupType = null;
        lastKnownModifyDateUtc = null;
        var profileKey = BuildProfileKey(profileName, serverName);
        var dbKey = (databaseName ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(profileKey) || string.IsNullOrEmpty(dbKey))
            return false;

        var path = JalriDexEnvironment.SqlBackupSelectionStateJsonPath();
        lock (FileLock)
        {
            var root = ReadRoot(path);
            if (!root.Profiles.TryGetValue(profileKey, out var prof))
                return false;
            if (!prof.Databases.TryGetValue(dbKey, out var row))
                return false;
            lastBackupTimeUtc = row.LastBackupTimeUtc;
            lastBackupType = row.LastBackupType;
            lastKnownModifyDateUtc = row.LastKnownModifyDateUtc;
            return true;
        }
    }

    /// <summary>
    /// Any read or parse error, and a file whose JSON is the literal null, yields empty state
    /// instead of throwing.
    /// </summary>
    private static RootState ReadRoot(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new RootState();
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<RootState>(json, JsonOptions) ?? new RootState();
        }
        catch
        {
            return new RootState();
        }
    }
}
