/*
 * Runs a folder sync job: it copies the files of a configured backup set into a per-job staging
 * folder and, when anything changed, hands that folder to the publish step for the target server.
 * Two small helpers also write SQL backup profile summaries to an operation log.
 * RunFolderSyncJobAsync finds the set and server by name (ignoring case) and loads a per-job JSON
 * cache of file sizes and write ticks. It can seed an empty cache from an existing local-disk
 * target tree, then calls the scan-and-copy step, which copies only files whose size or write time
 * differ from the cache. After a successful publish, the copied entries are merged into the cache
 * and saved. For local-disk targets a license concurrency slot is reserved before publishing, kept
 * alive by a periodic touch loop and released in the outer finally, which also pops the UI
 * activity, records the dashboard result and resets the transfer-metrics window.
 */
using System.IO;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BackupClient.UI.Services;
using BackupClient.Security;
using FluentFTP;
using BackupClient.Core.Services;
using BackupClient.Core.Scheduling;
using BackupClient.Core.Security;
using BackupClient.UI.Helpers;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Logging;
using Serilog;
using System.Diagnostics;

namespace BackupClient.UI.ViewModels
{
    public partial class ServersViewModel : ObservableObject
    {
        /// <summary>
        /// SQL yedek profilleri için operasyon günlüğünde tek satır özet.
        /// </summary>
        private void AppendSqlBackupTypeSummaryToLog(
            IReadOnlyList<string>? sqlBackupNames,
            Action<string> addLog)
        {
            // A null or empty list writes nothing, and names with no matching profile are skipped
            // below, so a list where none match also writes no line.
            if (sqlBackupNames == null || sqlBackupNames.Count == 0)
                return;

            var parts = new List<string>();
            foreach (var name in sqlBackupNames)
            {
                // The profile lookup ignores case, and when several profiles share a name only the
                // first is used. For example, names ["Daily", "Old"] with only "Daily" configured
                // yield the single part «Daily» followed by its method label.
                var sql = _config.SqlBackups.FirstOrDefault(s =>
                    string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (sql != null)
                    parts.Add("«" + name + "»: " + GetSqlBackupMethodLabel(sql));
            }

            if (parts.Count > 0)
                addLog(string.Format(LocalizedMessageBox.L("SQL yedekleme türü özeti: {0}"), string.Join(" | ", parts)));
        }

        /// <summary>
        /// Yedekleme modu, SQL sunucusu ve kimlik doğrulama özeti (İşlem Sonuçları).
        /// </summary>
        private static void AppendSqlBackupProfileToLog(SqlBackupConfig cfg, Action<string> addLog)
        {
            // Writes exactly two lines: the backup method, then server, port and authentication
            // kind. UseSqlAuth selects the SQL Server label; otherwise Windows integrated
            // authentication is reported.
            var methodLabel = GetSqlBackupMethodLabel(cfg);
            var authLabel = cfg.UseSqlAuth
                ? LocalizedMessageBox.L("SQL Server kimlik doğrulaması")
                : LocalizedMessageBox.L("Windows (entegre) kimlik doğrulaması");
            addLog(string.Format(LocalizedMessageBox.L("  SQL profil — Yöntem: {0}"), methodLabel));
            addLog(string.Format(LocalizedMessageBox.L("  SQL profil — Sunucu: {0}:{1}, {2}"), cfg.ServerName, cfg.Port, authLabel));
        }

        // ═══════ Klasör Eşitleme (Dosya Eşitleme) ═══════════════════════════════

        public async Task<SyncStats> RunFolderSyncJobAsync(
            FolderSyncJobConfig job,
            Action<string>? logAction,
            CancellationToken ct,
            Guid? schedulerTaskId = null)
        {
            // A null job throws before any UI or license state is touched. When
            // CanRunWhenUpdateLockInactive refuses, an empty SyncStats is returned before the
            // activity push, so the outer finally with its Pop is never entered in that case.
            ArgumentNullException.ThrowIfNull(job);
            if (!CanRunWhenUpdateLockInactive()) return new SyncStats();
            _globalUiActivity.Push("sync", string.Format(LocalizedMessageBox.L("Eşitleme çalışıyor: {0}"), job.Name), "AccentWarningBrush");
            var syncOpSuccess = false;
            var stats = new SyncStats();

            // Stays Guid.Empty unless a reservation returns a non-empty id. The outer finally uses
            // it as the only signal that a touch-loop shutdown and a license release are needed.
            var folderSyncLicenseJobId = Guid.Empty;
            CancellationTokenSource? folderSyncPeriodicTouchCts = null;
            Task? folderSyncPeriodicTouchTask = null;
            try
            {
                // Both lookups ignore case, and a missing set or server throws. The outer finally
                // still runs, so the dashboard records a failed result for this job.
                var backupSet = _config.BackupSets?.FirstOrDefault(b =>
                    string.Equals(b.Name, job.BackupSetSourceName, StringComparison.OrdinalIgnoreCase));
                if (backupSet == null)
                    throw new InvalidOperationException(string.Format(LocalizedMessageBox.L("Dosya yedekleme seti bulunamadı: {0}"), job.BackupSetSourceName));

                var server = _config.Servers?.FirstOrDefault(s =>
                    string.Equals(s.Name, job.TargetServerName, StringComparison.OrdinalIgnoreCase));
                if (server == null)
                    throw new InvalidOperationException(string.Format(LocalizedMessageBox.L("Hedef sunucu bulunamadı: {0}"), job.TargetServerName));

                // Staging is keyed by job id under the temp root. Any leftover from an earlier run
                // is deleted first, so stale files are never published with the new ones.
                var tempRoot = JalriDexEnvironment.TempRoot();
                var staging = Path.Combine(tempRoot, "FolderSync", job.Id);
                try
                {
                    if (Directory.Exists(staging))
                        Directory.Delete(staging, recursive: true);
                    Directory.CreateDirectory(staging);

                    // In DirectSyncMode files land at the staging root; otherwise they go under
                    // staging/Files/<set name>, for example staging/Files/Docs for a set named
                    // Docs.
                    var setBackupDir = job.DirectSyncMode
                        ? staging 
                        : Path.Combine(staging, "Files", backupSet.Name);
                    Directory.CreateDirectory(setBackupDir);

                    logAction?.Invoke(string.Format(LocalizedMessageBox.L("Eşitleme: «{0}» → «{1}» ({2})"), backupSet.Name, server.Name, server.BackupDestination));

                    // Her job için bağımsız cache dosyası (restore algoritması bozulmaz)
                    var cacheFile = GetSyncCacheFilePath(job.Id);
                    // A missing or unreadable cache file yields an empty dictionary, which makes
                    // every file look new unless the bootstrap below fills it.
                    var cache = LoadSyncCache(cacheFile);

                    // Cache boş ise ve hedef Local Disk ise, hedeften cache oluştur
                    if (cache.Count == 0
                        && server.BackupDestination == BackupDestinationType.LocalDisk
                        && !string.IsNullOrWhiteSpace(server.LocalDiskPath))
                    {
                        // Hedef yolu: hedef klasör + BackupSync + job adı (sanitize)
                        var safeJobName = SanitizeFolderSyncSegment(job.Name);
                        // The bootstrap reads only LocalDiskPath/BackupSync/<sanitized job name>,
                        // and its keys come out relative to that folder with '/' separators.
                        var targetBaseDir = Path.Combine(server.LocalDiskPath!, "BackupSync", safeJobName);

                        if (Directory.Exists(targetBaseDir))
                        {
                            BootstrapSyncCacheFromDirectory(targetBaseDir, string.Empty, cache);
                            logAction?.Invoke($"    Cache bootstrap: {cache.Count} dosya hedef klasörden okundu.");
                        }
                        else
                            logAction?.Invoke("    Cache: ilk çalışma, tüm dosyalar aktarılacak.");
                    }
                    else
                        logAction?.Invoke($"    Cache: {cache.Count} kayıtlı dosya bulundu.");

                    // Replaces the empty stats with the scan result. From here on, an exception
                    // still leaves these counts in place for the dashboard metadata written in the
                    // outer finally.
                    stats = await CopyBackupSetSourcesForFolderSyncAsync(
                        backupSet, setBackupDir, job, cache, logAction, ct);

                    // A scan that found no file at all is treated as a configuration error rather
                    // than as an empty success.
                    if (stats.ScanTotalFound <= 0)
                        throw new InvalidOperationException(LocalizedMessageBox.L("Kaynakta kopyalanacak dosya yok. Yedekleme setindeki yerel/ağ/FTP yollarını kontrol edin."));

                    // There are three outcomes: everything was dropped by the date or name
                    // filters, nothing changed versus the cache, or at least one file was copied
                    // and must be published. Only the last reserves a license slot, publishes and
                    // updates the cache, yet all three mark the job successful below.
                    if (stats.TotalFiles <= 0)
                    {
                        logAction?.Invoke(LocalizedMessageBox.L("    ✔ Tüm dosyalar filtrelerle dışlandı; hedefe aktarım yapılmadı."));
                    }
                    else if (stats.ChangedFiles == 0)
                    {
                        logAction?.Invoke($"    ✔ Hiçbir dosya değişmemiş, aktarma atlandı. ({stats.TotalFiles} dosya kontrol edildi)");
                    }
                    else
                    {
                        // Only local-disk targets take a license concurrency slot here. The
                        // reservation is awaited with the caller's token, so cancellation can stop
                        // the run before publishing.
                        if (server.BackupDestination == BackupDestinationType.LocalDisk)
                        {
                            var (resOk, resGuid, resDenial, resDetail, ticket) =
                                await _licenseConcurrency.TryReserveAsync("sync", ct);
                            // A refused reservation is logged, with the technical detail on a
                            // second line when present. It is then thrown with the detail appended
                            // in parentheses, for example "denial (detail)".
                            if (!resOk)
                            {
                                var denial = resDenial ?? "İşlem başlatılamadı.";
                                var detail = resDetail ?? string.Empty;
                                logAction?.Invoke("[Lisans] " + denial);
                                if (!string.IsNullOrWhiteSpace(detail))
                                    logAction?.Invoke("[Lisans][Teknik] " + detail);
                                throw new InvalidOperationException(
                                    string.IsNullOrWhiteSpace(detail)
                                        ? denial
                                        : denial + " (" + detail + ")");
                            }

                            // Recorded before the touch loop starts, so the finally releases the
                            // slot even if starting the loop or publishing fails.
                            folderSyncLicenseJobId = resGuid;
                            if (resGuid != Guid.Empty)
                            {
                                // The touch loop's token is linked to ct, so user cancellation
                                // stops it as well as the explicit dispose in the finally.
                                folderSyncPeriodicTouchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                folderSyncPeriodicTouchTask = _licenseConcurrency.RunPeriodicTouchLoopAsync(
                                    resGuid,
                                    folderSyncPeriodicTouchCts.Token);
                            }
                        }

                        await PublishFolderSyncStagingAsync(
                            server, staging, job, backupSet, stats, logAction, ct);

                        // The cache is merged and saved only after publishing returns. If
                        // publishing throws, the cache file keeps its previous content and the
                        // changed files are copied again on the next run.
                        UpdateSyncCacheFromStats(cache, stats);
                        SaveSyncCache(cacheFile, cache);
                    }

                    // Set for every successful outcome, including the no-change and all-filtered
                    // cases, and persisted through SaveConfiguration.
                    job.LastSuccessfulSyncUtc = DateTime.UtcNow;
                    SaveConfiguration();

                    if (schedulerTaskId.HasValue)
                        SchedulerTaskPersistence.TryRecordSchedulerRunFinished(
                            schedulerTaskId.Value, DateTime.UtcNow, false, null);

                    // Byte text is appended only when something was copied. For example, 1536
                    // transferred bytes add ", 1.5 KB aktarıldı", with the decimal separator of
                    // the current culture.
                    var transferStr = stats.TransferredBytes > 0
                        ? ", " + FormatBytesStatic(stats.TransferredBytes) + " aktarıldı"
                        : string.Empty;
                    logAction?.Invoke($"✓ Eşitleme tamamlandı: {stats.TotalFiles} dosyadan {stats.ChangedFiles} tanesi değişmiş{transferStr}.");

                    // Set last inside the try, so any exception above leaves the run marked failed
                    // for both the license release and the dashboard.
                    syncOpSuccess = true;
                }
                finally
                {
                    // Staging is removed whether the run succeeded or not. Deletion errors are
                    // swallowed, so they cannot replace an exception already in flight.
                    try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
                }
            }
            finally
            {
                if (folderSyncLicenseJobId != Guid.Empty)
                {
                    await DisposeLicensePeriodicTouchAsync(folderSyncPeriodicTouchCts, folderSyncPeriodicTouchTask);
                    // Cancellation is read from ct at this point. A canceled run reports canceled,
                    // any other non-success reports faulted with a reason text, and success passes
                    // a null reason.
                    var syncUserCanceled = ct.IsCancellationRequested;
                    var syncFaulted = !syncOpSuccess && !syncUserCanceled;
                    var syncFinishReason = syncUserCanceled
                        ? "Klasör eşitleme kullanıcı iptali ile sonlandı."
                        : syncFaulted
                            ? "Klasör eşitleme hata veya kesinti ile bitti."
                            : null;
                    try
                    {
                        // CancellationToken.None lets the release run even after the caller's
                        // token was canceled. Release errors only go to the debug log, so they
                        // cannot mask the run's own outcome.
                        await _licenseConcurrency.ReleaseAsync(
                            folderSyncLicenseJobId,
                            syncFaulted,
                            syncUserCanceled,
                            syncFinishReason,
                            CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Debug(ex, "Eşitleme lisans eşzamanlılık release atlandı");
                    }
                }

                // Runs on every path after the Push at the start, keeping the sync activity entry
                // balanced.
                _globalUiActivity.Pop("sync");
                // An em dash replaces the size when nothing was transferred.
                var metaStr = stats.TransferredBytes > 0 ? FormatBytesStatic(stats.TransferredBytes) : "—";
                DashboardViewModel.RecordExternalBackupResult(
                    "⟳ Eşitleme — " + job.Name,
                    syncOpSuccess,
                    metaStr,
                    null,
                    job.BackupSetSourceName,
                    job.TargetServerName,
                    "Eşitleme");
                // Resets the transfer-metrics window that the streamed copy feeds through
                // RecordBytes.
                SyncTransferMetrics.ResetWindow();
            }

            // Reached only when no exception escaped; failures propagate to the caller after both
            // finally blocks have run.
            return stats;
        }

        /// <summary>
        /// Kaynak kopyalama: klasör seti filtreleri ve isteğe bağlı son tarih eşiği (UTC).
        /// </summary>
        private async Task<SyncStats> CopyBackupSetSourcesForFolderSyncAsync(
            BackupSetConfig backupSet,
            string setBackupDir,
            FolderSyncJobConfig job,
            Dictionary<string, SyncCacheEntry> cache,
            Action<string>? logAction,
            CancellationToken ct)
        {
            // GetEffectiveModifiedAfterUtc decides the threshold. It can be null even when the
            // date filter is enabled, and then no date filtering happens.
            bool includeSubfolders = job.IncludeSubfolders;
            DateTime? modifiedAfterUtc = FolderSyncScanFilters.GetEffectiveModifiedAfterUtc(job);

            IReadOnlyList<string>? namePatterns = null;
            var datePipelineEnabled = false;
            var namePipelineEnabled = false;

            if (job.EnableFileNameFilter)
            {
                // Invalid pattern text aborts the whole scan before any file is copied, and the
                // parser's message is used when it gives one.
                if (!FolderSyncScanFilters.TryParseFileNamePatterns(
                        job.FileNamePatterns, out var parsedPatterns, out var patternError))
                    throw new InvalidOperationException(patternError ?? "Dosya filtresi geçersiz.");
                namePatterns = parsedPatterns;
            }

            // Each filter is active only when enabled and usable: the date filter needs a
            // threshold and the name filter needs at least one parsed pattern. An enabled name
            // filter with no patterns therefore passes every file.
            datePipelineEnabled = job.EnableModifiedAfterFilter && modifiedAfterUtc is not null;
            namePipelineEnabled = job.EnableFileNameFilter
                                   && namePatterns is { Count: > 0 };
            DateTime? dateUtcForPipeline = datePipelineEnabled ? modifiedAfterUtc : null;
            IReadOnlyList<string>? namePatternsForPipeline = namePipelineEnabled ? namePatterns : null;

            // The filter state is logged in two formats. The first reports the effective state and
            // the second the raw job flags, which differ when the date filter is enabled without a
            // threshold.
            logAction?.Invoke("Sync.Filter.Summary");
            logAction?.Invoke("- DateFilter=" + (datePipelineEnabled ? "On" : "Off"));
            logAction?.Invoke("- ModifiedAfter=" + (modifiedAfterUtc?.ToString("o", System.Globalization.CultureInfo.InvariantCulture) ?? "(none)"));
            logAction?.Invoke("- NameFilter=" + (namePipelineEnabled ? "On" : "Off"));
            logAction?.Invoke("- Patterns=" + (job.FileNamePatterns ?? "").Replace('\r', ' ').Replace('\n', ' '));
            if (job.EnableModifiedAfterFilter && modifiedAfterUtc is null)
                logAction?.Invoke("Sync.Filter.Date: etkin fakat başlangıç zamanı yok — tarih filtresi uygulanmayacak.");

            logAction?.Invoke($"Sync.Filter.Date.Enabled={job.EnableModifiedAfterFilter}");
            logAction?.Invoke($"Sync.Filter.Date.FromUtc={modifiedAfterUtc?.ToString("o", System.Globalization.CultureInfo.InvariantCulture)}");
            logAction?.Invoke($"Sync.Filter.Name.Enabled={job.EnableFileNameFilter}");
            logAction?.Invoke($"Sync.Filter.Name.Patterns={job.FileNamePatterns}");

            // A null exclude list becomes empty. An include-only extension list is passed on only
            // when it has entries, and only to FTP sources.
            var excludeList = backupSet.ExcludePatterns ?? new List<string>();
            var includeOnlyExt = backupSet.IncludeOnlyExtensions;
            var includeOnlyForSync =
                includeOnlyExt is { Count: > 0 } ? backupSet.IncludeOnlyExtensions : null;

            // When Sources is empty, the SourcePaths list is mapped instead. A path starting with
            // two backslashes becomes NetworkLocation and anything else LocalDisk, and IsDirectory
            // reflects the path at this moment.
            var sources = backupSet.Sources is not null && backupSet.Sources.Count > 0
                ? backupSet.Sources
                : (backupSet.SourcePaths ?? new List<string>()).Select(p => new BackupSourceConfig
                {
                    SourceType = p.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase) ? "NetworkLocation" : "LocalDisk",
                    Path = p,
                    IsDirectory = Directory.Exists(p)
                }).ToList();

            var stats = new SyncStats();

            foreach (var src in sources)
            {
                // Cancellation is checked once per source, before that source starts.
                ct.ThrowIfCancellationRequested();

                if (string.Equals(src.SourceType, "Ftp", StringComparison.OrdinalIgnoreCase))
                {
                    // FTP sources get the same subfolder flag, filters and shared stats object
                    // through the context. Only the returned changed count is added here before
                    // the loop moves on.
                    var ftpCtx = new FolderSyncFtpContext(
                        includeSubfolders,
                        stats,
                        dateUtcForPipeline,
                        namePatternsForPipeline);
                    int ftpChanged = await DownloadFtpSourceAsync(
                        src, setBackupDir, excludeList, includeOnlyForSync, false, null, backupSet.ChangeDetection, logAction, ct, ftpCtx);
                    stats.ChangedFiles += ftpChanged;
                    continue;
                }

                // Directory sources are scanned with the cache and the shared stats. A path that
                // is neither a directory nor a file is logged and skipped without failing the run.
                if (Directory.Exists(src.Path))
                {
                    var dirName = new DirectoryInfo(src.Path).Name;
                    logAction?.Invoke(string.Format(LocalizedMessageBox.L("  Klasör kontrol ediliyor: {0}"), dirName));
                    CopyDirectoryFlatIncremental(src.Path, setBackupDir, excludeList,
                        includeSubfolders, cache, relativePrefix: string.Empty, stats, logAction,
                        dateUtcForPipeline, namePatternsForPipeline);
                }
                else if (File.Exists(src.Path))
                {
                    var fileInfo = new FileInfo(src.Path);
                    // Single files are checked in this order: exclude patterns first, then the
                    // file counts as found, then the date filter, then the name filter. Only files
                    // that pass all of them count in TotalFiles.
                    if (MatchesFileBackupExclude(fileInfo.Name, fileInfo.Extension, excludeList))
                    {
                        logAction?.Invoke(string.Format(LocalizedMessageBox.L("  Dosya hariç tutuldu: {0}"), fileInfo.Name));
                        continue;
                    }

                    stats.ScanTotalFound++;
                    DateTime sourceLastWriteUtc = File.GetLastWriteTimeUtc(src.Path);

                    // The comparison is strict: a file written exactly at the threshold is kept,
                    // while one a tick earlier is skipped.
                    if (dateUtcForPipeline is { } dut && (sourceLastWriteUtc < dut))
                    {
                        stats.DateFilterSkipped++;
                        continue;
                    }

                    if (namePatternsForPipeline is { Count: > 0 } nps &&
                        !FolderSyncScanFilters.FileNameMatchesAnyPattern(fileInfo.Name, nps))
                    {
                        stats.PatternFilterSkipped++;
                        continue;
                    }

                    stats.TotalFiles++;

                    // Single files are keyed by bare file name, so two sources with the same file
                    // name in different folders share one cache entry and one staging path.
                    var key = fileInfo.Name;
                    // A file is copied when it has no cache entry or when its size or UTC write
                    // ticks differ. For example, an entry of 100 bytes against a file now 120
                    // bytes triggers a copy even with the same time.
                    if (!cache.TryGetValue(key, out var prev)
                        || prev.Size != fileInfo.Length
                        || prev.LastWriteUtcTicks != fileInfo.LastWriteTimeUtc.Ticks)
                    {
                        var destPath = Path.Combine(setBackupDir, fileInfo.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                        CopyFileStreamingRecordingSyncTransferMetrics(src.Path, destPath);
                        stats.ChangedFiles++;
                        stats.TransferredBytes += fileInfo.Length;
                        // SentFiles holds only what was copied this run; the caller merges it into
                        // the cache after publishing.
                        stats.SentFiles[key] = new SyncCacheEntry(fileInfo.Length, fileInfo.LastWriteTimeUtc.Ticks);
                        logAction?.Invoke("    ↑ " + fileInfo.Name);
                    }
                }
                else
                {
                    logAction?.Invoke(string.Format(LocalizedMessageBox.L("  ⚠ Kaynak bulunamadı (atlandı): {0}"), src.Path));
                }
            }

            logAction?.Invoke($"Sync.Filter.Date.SkippedCount={stats.DateFilterSkipped}");
            logAction?.Invoke($"Sync.Filter.Name.SkippedCount={stats.PatternFilterSkipped}");
            // FinalSelected equals TotalFiles: every file that passed all filters, whether or not
            // it was copied.
            logAction?.Invoke($"Sync.Scan.Completed TotalFound={stats.ScanTotalFound} DateSkipped={stats.DateFilterSkipped} PatternSkipped={stats.PatternFilterSkipped} FinalSelected={stats.TotalFiles}");
            return stats;
        }

        /// <summary>
        /// Cache files sit under the roaming application data folder at
        /// Backup/SyncCache/&lt;jobId&gt;.json. The directory is created on every call, so first
        /// use needs no setup.
        /// </summary>
        private static string GetSyncCacheFilePath(string jobId)
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Backup", "SyncCache");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, jobId + ".json");
        }

        /// <summary>
        /// Eşitleme önbelleğini siler. Bir sonraki çalışmada <c>cache.Count == 0</c> olduğu için
        /// tüm kaynak dosyaların yeniden aktarılmasını zorlar (FTP indirmesi dahil).
        /// </summary>
        public void ClearSyncCache(string jobId)
        {
            // A missing file is a no-op, and any deletion failure is swallowed, so the caller gets
            // no signal when the cache remains.
            try
            {
                var cacheFile = GetSyncCacheFilePath(jobId);
                if (File.Exists(cacheFile))
                    File.Delete(cacheFile);
            }
            catch { /* önbellek silinemezse sessizce geç */ }
        }

        private static Dictionary<string, SyncCacheEntry> LoadSyncCache(string cacheFile)
        {
            try
            {
                if (!File.Exists(cacheFile))
                    return new Dictionary<string, SyncCacheEntry>(StringComparer.OrdinalIgnoreCase);

                // System.Text.Json builds the dictionary with the default ordinal comparer, so it
                // is copied into a case-insensitive one, like the empty dictionaries returned
                // here.
                var json = File.ReadAllText(cacheFile);
                var dict = System.Text.Json.JsonSerializer.Deserialize<
                    Dictionary<string, SyncCacheEntry>>(json);
                return dict != null
                    ? new Dictionary<string, SyncCacheEntry>(dict, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, SyncCacheEntry>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Corrupt JSON or a read error falls back to an empty cache, which makes the next
                // run copy every selected file again.
                return new Dictionary<string, SyncCacheEntry>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static void UpdateSyncCacheFromStats(
            Dictionary<string, SyncCacheEntry> cache, SyncStats stats)
        {
            // Entries from this run overwrite existing ones with the same key. Entries for files
            // not copied this run, including sources that no longer exist, stay in the cache.
            foreach (var kvp in stats.SentFiles)
                cache[kvp.Key] = kvp.Value;
        }

        private static void SaveSyncCache(string cacheFile, Dictionary<string, SyncCacheEntry> cache)
        {
            try
            {
                // Written compactly in one call. A write failure is swallowed and leaves the
                // previous file, so the next run may copy the same files again.
                var json = System.Text.Json.JsonSerializer.Serialize(
                    cache,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
                File.WriteAllText(cacheFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Hedef klasördeki mevcut dosyaları özyinelemeli okuyup cache'e ekler.
        /// Böylece cache silinmiş olsa bile geçmiş eşitlemeler yeniden kopyalanmaz.
        /// Yalnızca boyut + tarih/saat bilgisi okunur — içerik okunmaz, disk I/O minimal.
        /// </summary>
        private static void BootstrapSyncCacheFromDirectory(
            string dir,
            string relativePrefix,
            Dictionary<string, SyncCacheEntry> cache)
        {
            try
            {
                // Files at this level get the key name or prefix/name, so a.txt inside sub/inner
                // becomes "sub/inner/a.txt"; an existing key is overwritten.
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    var fi = new FileInfo(file);
                    var key = string.IsNullOrEmpty(relativePrefix)
                        ? fi.Name
                        : relativePrefix + "/" + fi.Name;
                    cache[key] = new SyncCacheEntry(fi.Length, fi.LastWriteTimeUtc.Ticks);
                }

                // Each subdirectory recurses with its own try, so an unreadable subfolder stops
                // only its own branch. A failure while listing this folder's files also skips its
                // subfolders.
                foreach (var subDir in Directory.EnumerateDirectories(dir))
                {
                    var subName = Path.GetFileName(subDir);
                    var subKey = string.IsNullOrEmpty(relativePrefix)
                        ? subName
                        : relativePrefix + "/" + subName;
                    BootstrapSyncCacheFromDirectory(subDir, subKey, cache);
                }
            }
            catch { }
        }

        private static string FormatBytesStatic(long bytes)
        {
            // Thresholds use binary units: 1536 gives 1.5 KB, 5,242,880 gives 5.0 MB and
            // 3,221,225,472 gives 3.00 GB, with the decimal separator of the current culture.
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        }

        /// <summary>
        /// Eşitleme için FTP hedef sunucudaki dosya listesini Dictionary olarak döndürür.
        /// Anahtar: uzak kök dizine göreli yol.
        /// </summary>
        private static async Task<Dictionary<string, FtpListItem>> BuildFtpRemoteManifestAsync(
            ServerConnection server, Action<string>? logAction, CancellationToken ct)
        {
            // Keys ignore case. On any failure, including cancellation, the entries collected so
            // far are returned (none if connecting failed), and the error is only logged.
            var result = new Dictionary<string, FtpListItem>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var raw = server.FtpConfig;
                if (raw is null) return result;
                var cfg = FtpConnectionHelper.NormalizeFtpConnectionDictionary(raw);
                var ftpHost        = cfg.GetValueOrDefault("Host", string.Empty);
                var ftpUser        = cfg.GetValueOrDefault("Username", string.Empty);
                var ftpPass        = cfg.GetValueOrDefault("Password", string.Empty);
                // The trailing slash is trimmed so the root can be cut off full paths; a root of
                // "/" becomes an empty string.
                var remoteRoot     = (cfg.GetValueOrDefault("RemotePath", "/") ?? "/").TrimEnd('/');
                // The port falls back to 21 when missing or not numeric. SSL is on only for a
                // value that parses as true.
                var ftpPort        = int.TryParse(cfg.GetValueOrDefault("Port", "21"), out var fpt) ? fpt : 21;
                var ftpSsl         = bool.TryParse(cfg.GetValueOrDefault("UseSsl", "false"), out var ssl) && ssl;
                var ftpTransferMethod = FtpConnectionHelper.NormalizeFtpMethod(cfg.GetValueOrDefault("TransferMethod", "Modern"));

                var client = FtpConnectionHelper.CreateClient(ftpHost, ftpPort, ftpUser, ftpPass, ftpSsl, ftpTransferMethod);
                try
                {
                    // The client is disposed in the finally whether the listing succeeds or not.
                    await client.AutoConnect(ct);
                    logAction?.Invoke($"    FTP manifest: {remoteRoot} taranıyor...");
                    await CollectFtpManifestRecursiveAsync(client, remoteRoot, remoteRoot, result, ct);
                }
                finally { await client.DisposeAsync(); }
            }
            catch (Exception ex)
            {
                logAction?.Invoke($"    FTP manifest alınamadı (ilk çalışmada tüm dosyalar gönderilir): {ex.Message}");
            }

            return result;
        }

        private static async Task CollectFtpManifestRecursiveAsync(
            AsyncFtpClient client,
            string remotePath,
            string remoteRoot,
            Dictionary<string, FtpListItem> result,
            CancellationToken ct)
        {
            FtpListItem[] items;
            // A directory whose listing fails is skipped silently, so the manifest can be partial
            // without any log line.
            try { items = await client.GetListing(remotePath, FtpListOption.Auto, ct); }
            catch { return; }

            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                if (item.Type == FtpObjectType.File)
                {
                    // Relative keys drop the root and any leading slashes: with root "/backup",
                    // "/backup/a/b.txt" becomes "a/b.txt". A later duplicate key overwrites an
                    // earlier one.
                    var rel = item.FullName.Substring(remoteRoot.Length).TrimStart('/');
                    result[rel] = item;
                }
                else if (item.Type == FtpObjectType.Directory)
                    await CollectFtpManifestRecursiveAsync(client, item.FullName, remoteRoot, result, ct);
            }
        }

        private static void CopyDirectoryFlat(
            string sourceDir,
            string destDir,
            List<string> excludeList,
            bool includeSubfolders,
            Action<string>? logAction)
        {
            // Copies every non-excluded file with overwrite, ignoring any cache. When
            // includeSubfolders is set, it recreates each subfolder under destDir recursively.
            Directory.CreateDirectory(destDir);

            foreach (var file in Directory.EnumerateFiles(sourceDir))
            {
                var fi = new FileInfo(file);
                if (MatchesFileBackupExclude(fi.Name, fi.Extension, excludeList))
                    continue;

                var destPath = Path.Combine(destDir, fi.Name);
                File.Copy(file, destPath, overwrite: true);
                logAction?.Invoke("    → " + fi.Name);
            }

            if (!includeSubfolders)
                return;

            foreach (var subDir in Directory.EnumerateDirectories(sourceDir))
            {
                var subName = Path.GetFileName(subDir);
                var destSub = Path.Combine(destDir, subName);
                CopyDirectoryFlat(subDir, destSub, excludeList, includeSubfolders: true, logAction);
            }
        }

        /// <summary>
        /// Dosyayı akış halinde kopyalar; okunan baytlar <see cref="SyncTransferMetrics"/> ile ölçülür.
        /// </summary>
        private static void CopyFileStreamingRecordingSyncTransferMetrics(string sourceFile, string destFile)
        {
            // The destination folder is created first; a path without a folder part skips that
            // step.
            var destDir = Path.GetDirectoryName(destFile);
            if (!string.IsNullOrWhiteSpace(destDir))
                Directory.CreateDirectory(destDir);

            // The source is opened read-only while still allowing other readers. The destination
            // is created or truncated and locked exclusively until the copy ends.
            using var source = new FileStream(
                sourceFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 65536,
                FileOptions.SequentialScan);
            using var dest = new FileStream(
                destFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 65536,
                FileOptions.SequentialScan);

            var buffer = new byte[65536];
            int bytesRead;
            // Each 64 KB chunk is written and then reported to SyncTransferMetrics, so progress is
            // counted per chunk rather than once per file.
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                dest.Write(buffer, 0, bytesRead);
                SyncTransferMetrics.RecordBytes(bytesRead);
            }
            dest.Flush();

            try
            {
                // The source's UTC write time is copied onto the copy. If setting it fails, the
                // copy keeps its own write time and no error is raised.
                File.SetLastWriteTimeUtc(destFile, File.GetLastWriteTimeUtc(sourceFile));
            }
            catch
            {
                /* ignore */
            }
        }
    }
}
