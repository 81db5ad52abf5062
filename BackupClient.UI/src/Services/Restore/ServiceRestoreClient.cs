/*
 * Builds service addresses from the saved client configuration, opens pinned HTTP clients to them
 * and downloads files through the service's restore-files route. TryGetServerConfig picks the
 * first ordered address and its stored credential. The two download methods take that pair and
 * fetch each file with DownloadFileAsync, reporting progress through the caller's callbacks.
 * Cancellation always propagates.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using BackupClient.Core.Restore;
using BackupClient.Network;
using BackupClient.UI.Views.Pages;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Contracts.Security;

namespace BackupClient.UI.Services;

/// <summary>
/// Restores from the central backup service: whole backup jobs (optionally with the earlier
/// links of their backup set) and scheduler configuration snapshots, through the service's
/// restore-files API.
/// </summary>
public sealed class ServiceRestoreClient
{
    /// <summary>The client configuration file as saved; null when missing or unreadable.</summary>
    public static ClientConfiguration? LoadClientConfiguration()
    {
        // Only I/O, access and JSON errors become null, and a missing file is null too. Any other
        // exception reaches the caller.
        try
        {
            var path = AbClientPaths.ClientConfigPath();
            return File.Exists(path) ? JsonSerializer.Deserialize<ClientConfiguration>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Service API base addresses: the enabled API endpoints and the servers that send to the
    /// central server, https first.
    /// </summary>
    public static List<string> BuildServiceApiBases(ClientConfiguration config)
    {
        var bases = new List<string>();
        foreach (var ep in config.ApiEndpointServers ?? [])
        {
            if (ep.IsEnabled && !string.IsNullOrWhiteSpace(ep.Host))
                bases.Add($"{(ep.UseTls ? "https" : "http")}://{ep.Host.Trim()}:{ep.Port}");
        }

        foreach (var server in config.Servers ?? [])
        {
            if (server.BackupDestination == BackupDestinationType.Server && !string.IsNullOrWhiteSpace(server.Host))
                bases.Add($"{(server.UseTls ? "https" : "http")}://{server.Host.Trim()}:{server.Port}");
        }

        // The final order comes from OrderEndpointsPreferred, and TryGetServerConfig uses only its
        // first entry.
        return RestoreBackupDisplayHelper.OrderEndpointsPreferred(bases).ToList();
    }

    /// <summary>
    /// An HTTP client for one service address: https (plain http only on this machine), the
    /// certificate pin configured for that host, and the client's stored API credential.
    /// </summary>
    public static HttpClient CreateHttpClient(string url, TimeSpan timeout)
    {
        var uri = TransportSecurity.RequireHttps(url);
        var config = LoadClientConfiguration();
        // The pin lookup matches the trimmed host, ignoring case, and the exact port, trying the
        // API endpoint list before the server list. With no match the handler gets a null pin.
        var pin = config?.ApiEndpointServers?
                      .FirstOrDefault(e => string.Equals(e.Host?.Trim(), uri.Host, StringComparison.OrdinalIgnoreCase) && e.Port == uri.Port)?
                      .TlsCertificateThumbprint
                  ?? config?.Servers?
                      .FirstOrDefault(s => string.Equals(s.Host?.Trim(), uri.Host, StringComparison.OrdinalIgnoreCase) && s.Port == uri.Port)?
                      .TlsCertificateThumbprint;
        var client = new HttpClient(TransportSecurity.CreateHttpHandler(pin)) { Timeout = timeout };
        ClientApiCredentials.Apply(client, uri, config?.ClientId);
        return client;
    }

    /// <summary>
    /// The first service address and the API credential stored for it; false when no address or
    /// no client id is configured.
    /// </summary>
    public bool TryGetServerConfig(out string baseUrl, out string apiKey)
    {
        baseUrl = string.Empty;
        apiKey = string.Empty;
        var config = LoadClientConfiguration();
        // Without a configuration or a client id, both outputs stay empty and the method returns
        // false.
        if (config == null || string.IsNullOrWhiteSpace(config.ClientId))
            return false;
        var bases = BuildServiceApiBases(config);
        if (bases.Count == 0)
            return false;
        baseUrl = bases[0];
        // A missing stored credential leaves apiKey empty but still returns true, and
        // DownloadFileAsync then adds no Bearer header.
        apiKey = ClientApiCredentials.Load(new Uri(baseUrl), config.ClientId) ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Downloads every file of the given jobs into a temporary folder and returns them as local
    /// entries. With the linked chain, the earlier files of the same backup set (full, then
    /// incremental and differential) come first.
    /// </summary>
    public async Task<List<BackupEntry>> DownloadJobsAsRestoreEntriesAsync(
        string baseUrl,
        string apiKey,
        IReadOnlyList<string> jobIds,
        string targetRoot,
        Func<CancellationToken, bool, Task<IReadOnlyList<ServiceRestoreFileDto>>> listRestoreFiles,
        Func<RestoreServiceJobCompleteMessage, Task> onJobComplete,
        RestorePage.RestoreServiceJobDownloadOneBatch? restoreBatch = null,
        CancellationToken cancellationToken = default,
        bool includeLinkedBackupChain = false)
    {
        var result = new List<BackupEntry>();
        // Blank ids are dropped and duplicates are removed, ignoring case. With nothing left, the
        // method returns an empty list without asking for the file list.
        var ids = jobIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0)
            return result;

        var files = await listRestoreFiles(cancellationToken, false);
        // A job missing from a cached list makes the list load once more from the service.
        if (ids.Any(id => !files.Any(f => IsJob(f, id))))
            files = await listRestoreFiles(cancellationToken, true);

        // Each call downloads into its own new folder, named by a fresh GUID, so separate runs
        // never share files.
        var downloadRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Backup", "RestoreTemp", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(downloadRoot);
        foreach (var jobId in ids)
        {
            var jobFiles = files.Where(f => IsJob(f, jobId)).ToList();
            // A job with no matching files throws, which ends the whole call. Files already
            // downloaded stay in the temporary folder.
            if (jobFiles.Count == 0)
                throw new InvalidOperationException($"Sunucuda {jobId} işine ait geri yüklenecek dosya bulunamadı.");

            // Chain expansion replaces the job's own files with the ordered chain, so the batch
            // names, downloads and file count below all include the earlier links.
            if (includeLinkedBackupChain)
                jobFiles = WithEarlierChainLinks(files, jobFiles);

            // The batch callback gets every file's display name before any download starts. It
            // uses the relative path where FileName is blank.
            if (restoreBatch != null)
                await restoreBatch(jobFiles.Select(f => string.IsNullOrWhiteSpace(f.FileName) ? f.RelativePath : f.FileName).ToList());

            foreach (var file in jobFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A blank FileName falls back to the last segment of RelativePath. SafeFileName
                // throws on an empty or invalid name, which also ends the call.
                var name = SafeFileName(string.IsNullOrWhiteSpace(file.FileName) ? Path.GetFileName(file.RelativePath) : file.FileName);
                // A subfolder per FileId keeps two same-named files of one job from overwriting
                // each other.
                var folder = Path.Combine(downloadRoot, file.FileId.ToString("N"));
                Directory.CreateDirectory(folder);
                var localPath = Path.Combine(folder, name);
                await DownloadFileAsync(baseUrl, apiKey, file.FileId.ToString(), localPath, cancellationToken);
                // The key joins "service", the base address and the FileId with '|', so entries
                // from different addresses stay apart.
                result.Add(new BackupEntry
                {
                    Key = "service|" + baseUrl + "|" + file.FileId,
                    BackupName = name,
                    SourcePath = "Service",
                    SourceFullPath = localPath,
                    BackupDateTime = file.CompletedAt,
                    Extension = Path.GetExtension(name),
                    RawFileSizeBytes = file.FileSize,
                    BackupSetId = file.BackupSetId,
                    BackupSetName = file.BackupSetName ?? string.Empty,
                    BackupSetType = file.BackupSetType ?? string.Empty
                });
            }

            // The reported schedule name is the first non-blank backup set name among the job's
            // files, or the job id when there is none.
            var scheduleName = jobFiles.Select(f => f.BackupSetName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? jobId;
            await onJobComplete(new RestoreServiceJobCompleteMessage(jobId, scheduleName, jobFiles.Count, true));
        }

        return result;
    }

    /// <summary>
    /// Writes each scheduler configuration snapshot into targetRoot\ScheduleConfig. With a batch
    /// callback the restored snapshots are reported once as a band; failures are always reported
    /// one by one.
    /// </summary>
    public async Task RestoreScheduleSnapshotsAsync(
        string baseUrl,
        string apiKey,
        IReadOnlyList<string> snapshotIds,
        string targetRoot,
        Func<RestoreScheduleConfigSnapshotMessage, Task> onSnapshot,
        RestorePage.RestoreScheduleSnapshotsOneBatch? scheduleRestoreBatch = null,
        CancellationToken cancellationToken = default)
    {
        if (snapshotIds.Count == 0)
            return;

        var folder = Path.Combine(targetRoot, "ScheduleConfig");
        Directory.CreateDirectory(folder);
        var restored = new List<string>();
        foreach (var id in snapshotIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // SafeFileName runs before the try. An id it rejects therefore raises
            // InvalidDataException out of the method instead of becoming a failure message.
            var localPath = Path.Combine(folder, SafeFileName(id) + ".json");
            try
            {
                await DownloadFileAsync(baseUrl, apiKey, id, localPath, cancellationToken);
                // With a batch callback, successes are only collected here and are reported
                // together after the loop.
                if (scheduleRestoreBatch != null)
                    restored.Add(id);
                else
                    await onSnapshot(new RestoreScheduleConfigSnapshotMessage(id, localPath, null, true));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught and stops the loop. Any other failure is reported for
                // this snapshot with its message, and the loop goes on.
                await onSnapshot(new RestoreScheduleConfigSnapshotMessage(id, null, ex.Message, true));
            }
        }

        if (scheduleRestoreBatch != null && restored.Count > 0)
            await scheduleRestoreBatch(restored);
    }

    /// <summary>
    /// Files with an empty FileId never match. The trimmed job id must equal the GUID's hyphenated
    /// form, ignoring case, so the 32-digit form without hyphens does not match.
    /// </summary>
    private static bool IsJob(ServiceRestoreFileDto file, string jobId) =>
        file.FileId != Guid.Empty && string.Equals(file.BackupJobId.ToString(), jobId.Trim(), StringComparison.OrdinalIgnoreCase);

    private static List<ServiceRestoreFileDto> WithEarlierChainLinks(IReadOnlyList<ServiceRestoreFileDto> all, List<ServiceRestoreFileDto> jobFiles)
    {
        // Files without a backup set add no set id. If no file has one, the job's files are
        // returned unchanged.
        var setIds = jobFiles.Select(f => f.BackupSetId).Where(id => id != Guid.Empty).ToHashSet();
        if (setIds.Count == 0)
            return jobFiles;
        // Only set members completed no later than the job's newest file are pulled in. Set files
        // at times 9, 10 and 13 plus job files at 12 give 9, 10, 12, and 13 is left out.
        var latest = jobFiles.Max(f => f.CompletedAt);
        return all.Where(f => f.FileId != Guid.Empty && setIds.Contains(f.BackupSetId) && f.CompletedAt <= latest)
            .Concat(jobFiles)
            .DistinctBy(f => f.FileId)
            .OrderBy(f => f.CompletedAt)
            .ToList();
    }

    private static string SafeFileName(string? name)
    {
        // Backslashes become slashes so any folder part is stripped, and "..\sets\full.bak" gives
        // "full.bak".
        var fileName = Path.GetFileName((name ?? string.Empty).Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Uzak yedek dosya adı güvenli değil.");
        return fileName;
    }

    private static async Task DownloadFileAsync(string baseUrl, string apiKey, string fileId, string localPath, CancellationToken ct)
    {
        // A trailing slash on the base is dropped and the id is escaped, so id "a b" appears as
        // "a%20b" in the path.
        var url = baseUrl.TrimEnd('/') + "/api/backup/restore-files/" + Uri.EscapeDataString(fileId) + "/download";
        using var http = CreateHttpClient(url, TimeSpan.FromMinutes(10));
        // The Bearer header is added only for a non-blank key, on top of whatever credential
        // CreateHttpClient applied.
        if (!string.IsNullOrWhiteSpace(apiKey))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        await using var remote = await http.GetStreamAsync(url, ct);
        await using var local = File.Create(localPath);
        await remote.CopyToAsync(local, ct);
    }
}
