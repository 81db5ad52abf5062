using System.Data;
using System.IO.Compression;
using System.ServiceProcess;
using BackupClient.Core.Sql;
using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

public sealed partial class SqlBackupService
{
    private static readonly string[] UserAccessModes = ["MULTI_USER", "SINGLE_USER", "RESTRICTED_USER"];

    /// <summary>
    /// Copies the database's data files (and log files when the profile asks) into a .zip. The
    /// database is taken OFFLINE, or the SQL Server service is stopped when that fails; every step
    /// is journaled first, and the recovery always brings SQL back even after a failure.
    /// </summary>
    private async Task<string> BackupMdfFilesAsync(
        SqlBackupConfig config,
        string db,
        string outputDirectory,
        Action<string>? log,
        CancellationToken ct)
    {
        var sessionId = Guid.NewGuid().ToString("N")[..12];
        using var operationLock = await SqlBackupOperationLock.AcquireAsync(ct).ConfigureAwait(false);
        // A journal left by an interrupted earlier run is finished before anything else touches SQL.
        foreach (var pending in MdfRecoveryJournal.ReadPending())
        {
            MdfBackupSessionFileLog.TryAppend(sessionId, $"Önceki yarım kalan MDF işlemi kurtarılıyor: {pending.DatabaseName} ({pending.OperationId})");
            using var pendingCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            await RecoverMdfOperationAsync(pending, pendingCts.Token).ConfigureAwait(false);
            MdfRecoveryJournal.Complete(pending);
        }

        var connectionString = SqlBackupConnectionStringHelper.Resolve(config);
        var files = new List<string>();
        string userAccess;
        await using (var conn = new SqlConnection(connectionString))
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = new SqlCommand(
                """
                SELECT user_access_desc FROM sys.databases WHERE name = @db;
                SELECT physical_name FROM sys.master_files
                WHERE database_id = DB_ID(@db) AND (type = 0 OR (@includeLog = 1 AND type = 1));
                """,
                conn)
            {
                CommandTimeout = 60
            };
            cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = db;
            cmd.Parameters.Add("@includeLog", SqlDbType.Bit).Value = config.MdfFileBackupIncludeLogFiles;
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            userAccess = await reader.ReadAsync(ct).ConfigureAwait(false) ? reader.GetString(0) : string.Empty;
            await reader.NextResultAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                files.Add(reader.GetString(0));
        }

        if (files.Count == 0)
            throw new InvalidOperationException($"SQL veritabanı bulunamadı veya dosya listesi boş: {db}");

        var state = new MdfRecoveryState
        {
            ConnectionString = connectionString,
            DatabaseName = db,
            ServiceName = ResolveSqlServiceName(config.ServerName),
            OriginalUserAccess = UserAccessModes.Contains(userAccess) ? userAccess : "MULTI_USER"
        };
        var zipPath = Path.Combine(outputDirectory, BuildBackupFileName(db, "MDF", DateTime.UtcNow, ".zip"));
        MdfBackupSessionFileLog.TryAppend(sessionId, $"MDF yedeği başlıyor: {db}, {files.Count} dosya → {zipPath}");

        return await SqlRecoveryScope.RunAsync(
                async () =>
                {
                    state.DatabaseChangeRequested = true;
                    MdfRecoveryJournal.Save(state);
                    try
                    {
                        await RunDatabaseStatementAsync(connectionString, db, "SET OFFLINE WITH ROLLBACK IMMEDIATE", ct).ConfigureAwait(false);
                        MdfBackupSessionFileLog.TryAppend(sessionId, "Veritabanı OFFLINE alındı.");
                        log?.Invoke($"    {db} OFFLINE alındı; dosyalar kopyalanıyor...");
                    }
                    catch (SqlException ex)
                    {
                        MdfBackupSessionFileLog.TryAppend(sessionId, "OFFLINE alınamadı, SQL hizmeti durdurulacak: " + SqlSensitiveLogMask.Mask(ex.Message));
                        log?.Invoke($"    {db} OFFLINE alınamadı; SQL Server hizmeti ({state.ServiceName}) durduruluyor...");
                        using var service = new ServiceController(state.ServiceName);
                        state.DependentServices = service.DependentServices
                            .Where(d => d.Status == ServiceControllerStatus.Running)
                            .Select(d => d.ServiceName)
                            .ToArray();
                        state.ServiceStopRequested = true;
                        MdfRecoveryJournal.Save(state);
                        foreach (var name in state.DependentServices)
                            StopService(name);
                        StopService(state.ServiceName);
                        MdfBackupSessionFileLog.TryAppend(sessionId, "SQL hizmeti durduruldu.");
                    }

                    try
                    {
                        await Task.Run(() =>
                        {
                            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                            foreach (var file in files)
                            {
                                ct.ThrowIfCancellationRequested();
                                zip.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
                                MdfBackupSessionFileLog.TryAppend(sessionId, "Kopyalandı: " + file);
                            }
                        }, ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        // A half-written archive must not be picked up by the upload of the SQL folder.
                        File.Delete(zipPath);
                        throw;
                    }

                    return zipPath;
                },
                async rct =>
                {
                    await RecoverMdfOperationAsync(state, rct).ConfigureAwait(false);
                    MdfRecoveryJournal.Complete(state);
                    MdfBackupSessionFileLog.TryAppend(sessionId, "SQL önceki çalışma durumuna döndürüldü.");
                },
                TimeSpan.FromMinutes(5))
            .ConfigureAwait(false);
    }

    /// <summary>Starts what was stopped, then brings the database ONLINE with its former user access.</summary>
    private static async Task RecoverMdfOperationAsync(MdfRecoveryState state, CancellationToken ct)
    {
        if (state.ServiceStopRequested)
        {
            StartService(state.ServiceName);
            foreach (var name in state.DependentServices)
                StartService(name);
        }

        if (state.DatabaseChangeRequested)
        {
            var access = UserAccessModes.Contains(state.OriginalUserAccess) ? state.OriginalUserAccess : "MULTI_USER";
            await RunDatabaseStatementAsync(state.ConnectionString, state.DatabaseName, "SET ONLINE", ct).ConfigureAwait(false);
            await RunDatabaseStatementAsync(state.ConnectionString, state.DatabaseName, "SET " + access, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Runs ALTER DATABASE on the quoted name; <paramref name="option"/> is always a fixed text of this class.</summary>
    private static async Task RunDatabaseStatementAsync(string connectionString, string db, string option, CancellationToken ct)
    {
        var builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master" };
        await using var conn = new SqlConnection(builder.ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = new SqlCommand(
            "DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' ' + @option + N';'; EXEC (@sql);",
            conn)
        {
            CommandTimeout = 300
        };
        cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = db;
        cmd.Parameters.Add("@option", SqlDbType.NVarChar, 100).Value = option;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static void StopService(string name)
    {
        using var service = new ServiceController(name);
        if (service.Status is ServiceControllerStatus.Stopped)
            return;
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
    }

    private static void StartService(string name)
    {
        using var service = new ServiceController(name);
        if (service.Status is ServiceControllerStatus.Running)
            return;
        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
    }
}
