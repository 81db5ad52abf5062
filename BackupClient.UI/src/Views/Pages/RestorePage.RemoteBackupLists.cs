/*
 * Fills the shared _allBackups list with remote backup entries from a central service API,
 * configured FTP servers and OneDrive, Dropbox and YandexDisk targets, and holds Google Drive
 * helpers for refreshing tokens and listing files. Each loader reads the client configuration
 * fresh, visits each configured endpoint or server, turns every listed file into a BackupEntry
 * under a provider-specific key, and skips keys that are already present. The loaders return
 * either null or a status message for the page to show. Token changes made during cloud listing
 * and refreshed Google Drive tokens are written back through ConfigurationService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BackupClient.Core.Restore;
using BackupClient.Core.Services;
using BackupClient.Network;
using BackupClient.BackupEngine.Providers;
using BackupClient.Security;
using FluentFTP;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Security;
using RestoreFilesListResult = System.Runtime.CompilerServices.StrongBox<(bool ok, System.Collections.Generic.List<BackupClient.UI.Views.Pages.ServiceRestoreFileDto>? list, string? err)>;

namespace BackupClient.UI.Views.Pages
{
    public partial class RestorePage : UserControl
    {
        /// <summary>
        /// Returns null when there is no configuration, or when neither an API base nor a client id
        /// is set. Returns a message when only one of the two is present. It queries every endpoint
        /// rather than stopping at the first success, so entries can come from several endpoints,
        /// and copies of one file id are merged into a single row.
        /// </summary>
        private async Task<string?> LoadBackupsFromServiceAsync()
        {
            var config = LoadClientConfig();
            if (config == null)
                return null;
            var apiBases = BuildServiceApiBases(config);
            var hasClientId = !string.IsNullOrWhiteSpace(config.ClientId);
            if (apiBases.Count == 0)
            {
                if (hasClientId)
                    return "Merkez servis yedekleri için API sunucu adresi tanımlı değil (Ayarlar / API veya Sunucu hedefi).";
                return null;
            }
            if (!hasClientId)
                return "Merkez servis yedekleri için Client ID tanımlı değil (Ayarlar / istemci kimliği).";

            // anyEndpointSucceeded turns true on the first successful HTTP response, even one with
            // an empty list. lastError keeps only the most recent failure, so an earlier
            // endpoint's error is overwritten by a later one.
            var anyEndpointSucceeded = false;
            string? lastError = null;
            foreach (var endpoint in apiBases)
            {
                try
                {
                    // The take query parameter is fixed at 10000. When the client name is blank,
                    // the machine name is used instead. Both the id and the name are URL-escaped.
                    const int listTake = 10000;
                    var clientName = string.IsNullOrWhiteSpace(config.ClientName) ? Environment.MachineName : config.ClientName;
                    var url = $"{endpoint.TrimEnd('/')}/api/backup/restore-files?clientId={Uri.EscapeDataString(config.ClientId)}&clientName={Uri.EscapeDataString(clientName)}&take={listTake}";
                    // The request goes to the shared coordinator under a key built from the full
                    // URL. Non-success HTTP results are returned inside the StrongBox tuple as
                    // data, while thrown exceptions still reach the catch block below.
                    var parsed = (await ClientEndpointRequestCoordinator.Shared.DedupeInFlightAsync<RestoreFilesListResult>(
                        "restore-files-list|" + url,
                        async () =>
                        {
                            using var client = CreateServiceHttpClientForRequestUrl(url, TimeSpan.FromSeconds(30));
                            var response = await client.GetAsync(url);
                            // A failed status becomes a message such as "HTTP 500: <body>", where
                            // the body is cut by TruncateForStatus with a limit of 200. When the
                            // body is blank, the message is just "HTTP 500".
                            if (!response.IsSuccessStatusCode)
                            {
                                var errBody = await response.Content.ReadAsStringAsync();
                                var err = $"HTTP {(int)response.StatusCode}";
                                if (!string.IsNullOrWhiteSpace(errBody))
                                    err += ": " + TruncateForStatus(errBody, 200);
                                return new RestoreFilesListResult((false, null, err));
                            }

                            // A JSON null body becomes an empty list and still counts as a
                            // successful endpoint.
                            var list = await response.Content.ReadFromJsonAsync<List<ServiceRestoreFileDto>>()
                                       ?? new List<ServiceRestoreFileDto>();
                            return new RestoreFilesListResult((true, list, null));
                        },
                        CancellationToken.None)).Value;
                    // An endpoint that returned an error status is recorded in lastError and does
                    // not set the success flag.
                    if (!parsed.ok)
                    {
                        lastError = parsed.err;
                        continue;
                    }

                    anyEndpointSucceeded = true;
                    foreach (var item in parsed.list ?? new List<ServiceRestoreFileDto>())
                    {
                        // Items without a file id are dropped, because the id drives both the
                        // merge lookup and the entry key.
                        if (item.FileId == Guid.Empty)
                            continue;

                        // The extension uses FileName and falls back to RelativePath only when
                        // FileName is null. The display name falls back to the path's file name
                        // whenever FileName is blank. Example: FileName null and RelativePath
                        // "db/full.bak" give ".bak" and "full.bak".
                        var ext = Path.GetExtension(item.FileName ?? item.RelativePath ?? string.Empty);
                        var rel = item.RelativePath ?? string.Empty;
                        var backupName = string.IsNullOrWhiteSpace(item.FileName) ? Path.GetFileName(rel) : item.FileName;
                        var contentTag = RestoreBackupDisplayHelper.InferContentKindTag(rel, backupName, ext, item.BackupSetType);
                        // The type label is "SQL" only when the inferred content tag is "sql"; any
                        // other tag gives "Dosya".
                        var typeLabel = string.Equals(contentTag, "sql", StringComparison.OrdinalIgnoreCase) ? "SQL" : "Dosya";
                        var friendly = RestoreBackupDisplayHelper.TryGetFriendlyBackupName(item.BackupSetName, backupName);
                        var fileIdStr = item.FileId.ToString();
                        // If another endpoint has already added a Service entry with the same file
                        // id, the compared as a case-insensitive string, this endpoint's data is
                        // merged into that entry, so the file appears only once.
                        var existingServiceCopy = _allBackups.FirstOrDefault(b =>
                            string.Equals(b.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(b.RemoteFileId, fileIdStr, StringComparison.OrdinalIgnoreCase));
                        if (existingServiceCopy != null)
                        {
                            MergeServiceEndpointIntoExistingEntry(existingServiceCopy, endpoint, item, contentTag, friendly);
                            continue;
                        }

                        // The key includes the endpoint. This check skips any entry whose key
                        // already matches exactly.
                        var key = $"service|{endpoint}|{item.FileId}";
                        if (_allBackups.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        // The completion time is normalized to local time once. Both the
                        // dd/MM/yyyy HH:mm text and BackupDateTime come from that one value, so
                        // they always agree.
                        var completedLocal = NormalizeServerTimeToLocal(item.CompletedAt);
                        _allBackups.Add(new BackupEntry
                        {
                            Key = key,
                            BackupName = backupName,
                            FriendlyBackupName = friendly,
                            ContentKindTag = contentTag,
                            RawFileSizeBytes = item.FileSize,
                            SourcePath = "Service",
                            SourceFullPath = key,
                            Size = FormatSize(item.FileSize),
                            BackupDate = completedLocal.ToString("dd/MM/yyyy HH:mm"),
                            BackupDateTime = completedLocal,
                            Extension = ext,
                            BackupType = typeLabel,
                            IsDirectory = false,
                            IsRemote = true,
                            RemoteProvider = "Service",
                            RemoteEndpoint = endpoint,
                            RemoteFileId = fileIdStr,
                            ExpectedFileSize = item.FileSize,
                            ExpectedSha256 = item.FileHash,
                            RemoteJobId = item.BackupJobId.ToString(),
                            RemotePath = item.RelativePath,
                            BackupSetId = item.BackupSetId,
                            BackupSetName = item.BackupSetName ?? string.Empty,
                            BackupSetType = item.BackupSetType ?? string.Empty,
                            JobFileCount = item.JobFileCount
                        });
                    }
                }
                catch (Exception ex)
                {
                    // The loop walks the whole InnerException chain, so an AuthenticationException
                    // wrapped in an outer exception is still found. A match at any level selects
                    // the certificate message. Every other exception, including a JSON parse
                    // failure, gets the generic connection message.
                    var isSslError = false;
                    for (Exception? current = ex; current != null; current = current.InnerException)
                        isSslError |= current is System.Security.Authentication.AuthenticationException;
                    lastError = isSslError
                        ? $"{endpoint}: sunucunun SSL sertifikası doğrulanamadı. Sertifikanın sunucu adresiyle eşleşmesi ve güvenilir olması gerekir. Sunucu sertifikasını veya yönetici tarafından doğrulanmış sertifika parmak izini kontrol edin."
                        : $"{endpoint}: bağlantı kurulamadı. Ağ bağlantısını ve API adresini kontrol edin.";
                    // The full exception goes to the log, while the user only sees the short
                    // message with the endpoint prefix.
                    Log.Warning(ex, "Restore catalog request failed for {Endpoint}", endpoint);
                }
            }

            // A message is returned only when no endpoint succeeded. If at least one endpoint
            // answered, the method returns null and the other endpoints' failures are not
            // reported.
            if (!anyEndpointSucceeded)
                return string.IsNullOrWhiteSpace(lastError)
                    ? "Merkez servise bağlanılamadı veya yedek listesi alınamadı (tüm adresler başarısız)."
                    : "Merkez servise bağlanılamadı veya yedek listesi alınamadı: " + lastError;
            return null;
        }

        /// <summary>
        /// Returns null when no server has an FTP destination with an FtpConfig. A server missing
        /// its host, username or password gets an error entry and is skipped without any connection
        /// attempt.
        /// </summary>
        private async Task<string?> LoadBackupsFromFtpAsync()
        {
            var config = LoadClientConfig();
            if (config?.Servers == null || config.Servers.Count == 0)
                return null;

            var selectedFtpServers = config.Servers
                .Where(s => s.BackupDestination == BackupDestinationType.Ftp && s.FtpConfig != null)
                .ToList();
            if (selectedFtpServers.Count == 0)
                return null;

            var anySuccess = false;
            var errors = new List<string>();
            foreach (var ftpServer in selectedFtpServers)
            {
                var cfg = ftpServer.FtpConfig!;
                var host = cfg.GetValueOrDefault("Host", string.Empty);
                var user = cfg.GetValueOrDefault("Username", string.Empty);
                var pass = cfg.GetValueOrDefault("Password", string.Empty);
                // RemotePath defaults to "/" before it is normalized. A port that fails to parse,
                // for example "abc", falls back to 21. UseSsl is true only for a value
                // bool.TryParse reads as true, such as "True" or "true". Any other value means
                // false.
                var remoteRoot = FtpConnectionHelper.NormalizeRemotePath(cfg.GetValueOrDefault("RemotePath", "/") ?? "/");
                var port = int.TryParse(cfg.GetValueOrDefault("Port", "21"), out var p) ? p : 21;
                var useSsl = bool.TryParse(cfg.GetValueOrDefault("UseSsl", "false"), out var ssl) && ssl;
                var transferMethod = FtpConnectionHelper.NormalizeFtpMethod(cfg.GetValueOrDefault("TransferMethod", "Modern"));

                if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user))
                {
                    // When the host is blank, "?" stands in as the label at the start of the
                    // error.
                    errors.Add((string.IsNullOrWhiteSpace(host) ? "?" : host) + ": Host veya kullanıcı adı eksik.");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(pass))
                {
                    errors.Add(host + ": FTP şifresi kayıtlı değil veya eksik (Sunucular / FTP).");
                    continue;
                }

                try
                {
                    // All files are collected recursively into one list before any entry is added.
                    // A listing failure partway through therefore adds nothing for that server and
                    // reports host:port with the exception message.
                    await using var client = FtpConnectionHelper.CreateClient(host, port, user, pass, useSsl, transferMethod);
                    await client.AutoConnect();
                    var files = new List<FtpListItem>();
                    await ListFtpFilesRecursiveAsync(client, remoteRoot, files);
                    foreach (var item in files)
                {
                    // Only plain files become entries; directories and other object types are
                    // skipped.
                    if (item.Type != FtpObjectType.File)
                        continue;

                    var ext = Path.GetExtension(item.Name ?? string.Empty);
                    var backupName = string.IsNullOrWhiteSpace(item.Name) ? Path.GetFileName(item.FullName) : item.Name;
                    var contentTag = RestoreBackupDisplayHelper.InferContentKindTag(item.FullName, backupName, ext, null);
                    var typeLabel = string.Equals(contentTag, "sql", StringComparison.OrdinalIgnoreCase) ? "SQL" : "Dosya";
                    // The key joins host, port and full path, so the same path on two ports of one
                    // host gives two separate entries.
                    var key = $"ftp|{host}|{port}|{item.FullName}";
                    if (_allBackups.Any(b => string.Equals(b.Key, key, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // A negative Size is treated as unknown: RawFileSizeBytes becomes null and the
                    // text is "-". A Modified value of DateTime.MinValue falls back to the current
                    // time. The entry stores the username, password, SSL flag and transfer method
                    // next to the endpoint and path.
                    _allBackups.Add(new BackupEntry
                    {
                        Key = key,
                        BackupName = backupName,
                        FriendlyBackupName = RestoreBackupDisplayHelper.TryGetFriendlyBackupName(null, backupName),
                        ContentKindTag = contentTag,
                        RawFileSizeBytes = item.Size < 0 ? null : item.Size,
                        SourcePath = $"FTP:{host}",
                        SourceFullPath = key,
                        Size = item.Size >= 0 ? FormatSize(item.Size) : "-",
                        BackupDate = (item.Modified == DateTime.MinValue ? DateTime.Now : item.Modified).ToString("dd/MM/yyyy HH:mm"),
                        BackupDateTime = item.Modified == DateTime.MinValue ? DateTime.Now : item.Modified,
                        Extension = ext,
                        BackupType = typeLabel,
                        IsDirectory = false,
                        IsRemote = true,
                        RemoteProvider = "FTP",
                        RemoteEndpoint = $"{host}:{port}",
                        RemotePath = item.FullName,
                        RemoteUsername = user,
                        RemotePassword = pass,
                        RemoteUseSsl = useSsl,
                        RemoteTransferMethod = transferMethod
                    });
                }
                    // A server counts as a success once its whole listing has been processed, even
                    // when it holds no files.
                    anySuccess = true;
                }
                catch (Exception ex)
                {
                    errors.Add($"{host}:{port}: {ex.Message}");
                }
            }

            // The returned text is the base message followed by every collected error, separated
            // by single spaces. When any server succeeded, null is returned and the errors are
            // dropped.
            if (!anySuccess)
            {
                var joined = errors.Count > 0 ? " " + string.Join(" ", errors) : string.Empty;
                return ("FTP sunucularından yedek listesi alınamadı." + joined).TrimEnd();
            }

            return null;
        }

        /// <summary>
        /// Unlike the FTP loader, this returns a message whenever any cloud target fails, even if
        /// others succeeded. It returns null only when every target listed without an exception.
        /// </summary>
        private async Task<string?> LoadBackupsFromOtherCloudsAsync()
        {
            var config = LoadClientConfig();
            if (config?.Servers == null)
                return null;

            var errors = new List<string>();
            foreach (var server in config.Servers.Where(s => s.BackupDestination == BackupDestinationType.OneDrive || s.BackupDestination == BackupDestinationType.Dropbox || s.BackupDestination == BackupDestinationType.YandexDisk))
            {
                try
                {
                    using var cloud = new CloudRestoreClient(server);
                    var files = await cloud.ListAsync(CancellationToken.None);
                    // Runs only after a successful listing. It stores any AccessToken or
                    // RefreshToken in this server object that differs from the saved
                    // configuration.
                    PersistRefreshedCloudCredentials(server);
                    foreach (var f in files)
                    {
                        var ext = Path.GetExtension(f.Name);
                        // Only .zip, .bak, .sql, .rar and .7z files, compared case-insensitively,
                        // are kept for these providers.
                        if (!new[] { ".zip", ".bak", ".sql", ".rar", ".7z" }.Contains(ext, StringComparer.OrdinalIgnoreCase))
                            continue;
                        // The key joins destination type, server name and the provider's file id,
                        // so two targets with different names never collide.
                        var key = $"{server.BackupDestination}|{server.Name}|{f.Id}";
                        if (_allBackups.Any(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        _allBackups.Add(new BackupEntry
                        {
                            Key = key,
                            BackupName = f.Name,
                            SourcePath = $"{server.BackupDestination} ({server.Name})",
                            SourceFullPath = key,
                            Size = FormatDriveFileSize(f.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                            BackupDate = f.ModifiedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                            BackupDateTime = f.ModifiedUtc.ToLocalTime(),
                            Extension = ext,
                            BackupType = ext.Equals(".bak", StringComparison.OrdinalIgnoreCase) || ext.Equals(".sql", StringComparison.OrdinalIgnoreCase) ? "SQL" : "Dosya",
                            IsRemote = true,
                            RemoteProvider = server.BackupDestination.ToString(),
                            RemoteEndpoint = server.Name,
                            RemoteFileId = f.Id,
                            RemotePath = f.Name,
                            ExpectedFileSize = f.Size,
                            RemoteHash = f.Hash,
                            RemoteHashKind = f.HashKind
                        });
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"{server.Name}: {ex.Message}");
                }
            }

            return errors.Count == 0 ? null : "Bazı bulut hedeflerinde yedek listesi alınamadı: " + string.Join(" ", errors);
        }

        /// <summary>
        /// This is an exact, case-sensitive match on the same names that
        /// BackupDestinationType.ToString() puts into RemoteProvider above.
        /// </summary>
        private static bool IsApiCloudProvider(string provider) =>
            provider == "OneDrive" || provider == "Dropbox" || provider == "YandexDisk";

        /// <summary>
        /// Reloads the configuration and finds the stored server by destination type and
        /// case-insensitive name. It copies AccessToken and RefreshToken only when the updated
        /// object has them and they differ from what is stored. The configuration is saved only if
        /// at least one value changed, and nothing happens when either CloudConfig is missing.
        /// </summary>
        private void PersistRefreshedCloudCredentials(ServerConnection updated)
        {
            var config = LoadClientConfig();
            var existing = config?.Servers?.FirstOrDefault(s =>
                s.BackupDestination == updated.BackupDestination &&
                s.Name.Equals(updated.Name, StringComparison.OrdinalIgnoreCase));
            if (existing?.CloudConfig == null || updated.CloudConfig == null || config == null)
                return;

            var changed = false;
            foreach (var key in new[] { "AccessToken", "RefreshToken" })
            {
                if (!updated.CloudConfig.TryGetValue(key, out var value))
                    continue;
                if (existing.CloudConfig.GetValueOrDefault(key) == value)
                    continue;

                existing.CloudConfig[key] = value;
                changed = true;
            }

            if (changed)
                App.ServiceProvider.GetRequiredService<ConfigurationService>().SaveConfiguration(config);
        }
        /// <summary>
        /// The server name match is ordinal and case-sensitive, unlike the case-insensitive lookup
        /// in PersistRefreshedCloudCredentials.
        /// </summary>
        private static ServerConnection? FindGoogleDriveServer(ClientConfiguration? config, string serverName)
        {
            if (config?.Servers == null)
                return null;
            return config.Servers.FirstOrDefault(s =>
                s.BackupDestination == BackupDestinationType.GoogleDrive &&
                string.Equals(s.Name, serverName, StringComparison.Ordinal));
        }
        /// <summary>
        /// Returns false when the refresh token, client id or client secret is blank, when the
        /// refresh_token grant gets a non-success status, or when the response has no access token.
        /// No exception is caught here, so network errors and cancellation reach the caller.
        /// </summary>
        private async Task<bool> TryRefreshGoogleDriveAccessTokenAsync(string serverName, CancellationToken ct)
        {
            var config = LoadClientConfig();
            var server = FindGoogleDriveServer(config, serverName);
            var cloud = server?.CloudConfig;
            if (cloud == null)
                return false;

            var refreshToken = cloud.GetValueOrDefault("RefreshToken", string.Empty);
            var clientId = cloud.GetValueOrDefault("ClientId", string.Empty);
            var clientSecret = cloud.GetValueOrDefault("ClientSecret", string.Empty);
            if (string.IsNullOrWhiteSpace(refreshToken) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
                return false;

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["refresh_token"] = refreshToken,
                ["grant_type"] = "refresh_token"
            });
            var response = await client.PostAsync("https://oauth2.googleapis.com/token", form, ct);
            if (!response.IsSuccessStatusCode)
                return false;

            var payload = await response.Content.ReadFromJsonAsync<GoogleOAuthTokenPayload>(ct);
            if (payload == null || string.IsNullOrWhiteSpace(payload.AccessToken))
                return false;

            // The configuration is reloaded after the network round trip, so changes saved in the
            // meantime are not overwritten by the copy read at the start. config is non-null here
            // because FindGoogleDriveServer returns null for a null configuration.
            config = LoadClientConfig();
            server = FindGoogleDriveServer(config, serverName);
            if (server?.CloudConfig == null)
                return false;

            server.CloudConfig["AccessToken"] = payload.AccessToken;
            // The stored refresh token is replaced only when the response carries a new one;
            // otherwise the existing one is kept.
            if (!string.IsNullOrWhiteSpace(payload.RefreshToken))
                server.CloudConfig["RefreshToken"] = payload.RefreshToken;

            App.ServiceProvider.GetRequiredService<ConfigurationService>().SaveConfiguration(config!);
            return true;
        }

        /// <summary>
        /// With a folder id there are two queries: the folder's children, plus zip files at the
        /// root. Without one, all non-trashed root items are listed. Single quotes in the id are
        /// backslash-escaped, so ab'c becomes 'ab\'c' in parents.
        /// </summary>
        private static IReadOnlyList<string> BuildGoogleDriveListQueries(string? folderId)
        {
            var q = new List<string>();
            if (!string.IsNullOrWhiteSpace(folderId))
            {
                var folder = folderId.Replace("'", "\\'", StringComparison.Ordinal);
                q.Add($"'{folder}' in parents and trashed = false");
                q.Add("'root' in parents and trashed = false and mimeType = 'application/zip'");
            }
            else
            {
                q.Add("'root' in parents and trashed = false");
            }

            return q;
        }

        private Task<List<GoogleDriveFileItem>> ListGoogleDriveFilesInternalAsync(string accessToken, string? folderId, CancellationToken ct)
        {
            var queries = BuildGoogleDriveListQueries(folderId);
            return ListGoogleDriveFilesForQueriesAsync(accessToken, queries, ct);
        }

        /// <summary>
        /// Queries run one after another, and results are keyed by Id, ignoring case. A file
        /// returned by two queries is kept once, as the later query's version. No sort is applied.
        /// </summary>
        private async Task<List<GoogleDriveFileItem>> ListGoogleDriveFilesForQueriesAsync(
            string accessToken,
            IReadOnlyList<string> queries,
            CancellationToken ct)
        {
            var byId = new Dictionary<string, GoogleDriveFileItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var query in queries)
            {
                await foreach (var item in EnumerateGoogleDriveFilesAsync(query, accessToken, ct))
                {
                    byId[item.Id] = item;
                }
            }

            return byId.Values.ToList();
        }

        /// <summary>
        /// Rejects blank names and Google-native document types. A name with an extension passes
        /// only for the nine listed extensions, ignoring case, so "db.BAK" passes and "notes.txt"
        /// fails even with a zip MIME type. An extensionless name passes only with one of the two
        /// zip MIME types.
        /// </summary>
        private static bool IsGoogleDriveBackupCandidateFile(GoogleDriveFileItem f)
        {
            if (string.IsNullOrWhiteSpace(f.Name))
                return false;

            var mime = f.MimeType ?? string.Empty;
            if (mime.Contains("application/vnd.google-apps", StringComparison.OrdinalIgnoreCase))
                return false;

            var allowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".abk", ".bak", ".mdf", ".ldf", ".trn", ".zip", ".7z", ".rar", ".sql"
            };

            var fileExt = Path.GetExtension(f.Name);
            if (!string.IsNullOrWhiteSpace(fileExt))
                return allowedExtensions.Contains(fileExt);

            return mime.Equals("application/zip", StringComparison.OrdinalIgnoreCase)
                || mime.Equals("application/x-zip-compressed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// RoundtripKind reads a trailing Z as UTC. A value not parsed as UTC, such as one with no
        /// zone suffix, is taken as UTC anyway before conversion to local time. A blank or
        /// unparseable value gives the current local time.
        /// </summary>
        private static DateTime ParseGoogleDriveModifiedTime(string? modifiedTime)
        {
            if (!string.IsNullOrWhiteSpace(modifiedTime)
                && DateTime.TryParse(modifiedTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                return parsed.Kind == DateTimeKind.Utc
                    ? parsed.ToLocalTime()
                    : DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime();
            }

            return DateTime.Now;
        }

        /// <summary>
        /// Blank or non-integer text such as "12.5" or "abc" gives "-". "2048" is passed to
        /// FormatSize as 2048. Parsing uses the current culture with integer style, which allows
        /// surrounding whitespace and a sign.
        /// </summary>
        private static string FormatDriveFileSize(string? size)
        {
            if (string.IsNullOrWhiteSpace(size) || !long.TryParse(size, System.Globalization.NumberStyles.Integer, null, out var parsed))
                return "-";
            return FormatSize(parsed);
        }
    }
}
