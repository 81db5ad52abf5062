/*
 * Copies one configured backup source (an FTP location, a local folder or a single local file)
 * into the set's backup folder and records the outcome. Callers can run several of these at once:
 * a shared semaphore limits how many copy at the same time, and Interlocked updates let them share
 * two counter objects, one for the set and one for the whole session. FTP sources go to
 * DownloadFtpSourceAsync and folders go to CopyDirectory, while single files are filtered and
 * copied here. Cancellation is rethrown to the caller, and any other failure is logged and counted
 * instead of ending the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BackupClient.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using BackupClient.UI.Services;
using Shared.Contracts.Models;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    // ── Yardımcı Metodlar ─────────────────────────────────────────────────

    /// <summary>Kopyalanan / atlanan / hatalı kaynak sayaçları.</summary>
    private sealed class FileSourceCopyCounters
    {
        /// <summary>
        /// These are public fields rather than properties so that Interlocked can take them by ref
        /// while parallel copies update the same instance.
        /// </summary>
        public int CopiedCount;
        public int SkippedCount;
        public int SourceErrorCount;
    }

    /// <summary>Tek bir dosya, klasör veya FTP kaynağını set yedek klasörüne kopyalar.</summary>
    private async Task CopyBackupSourceAsync(
        BackupSourceConfig source,
        BackupSetConfig backupSet,
        string setBackupDir,
        List<string> excludeList,
        List<string>? includeOnlyList,
        bool incrementalFileBackup,
        string? previousSetFilesRoot,
        Action<string> writeLog,
        SemaphoreSlim semaphore,
        CancellationToken cancellationToken,
        int copyYieldDelayMs,
        FileSourceCopyCounters setCounters,
        FileSourceCopyCounters sessionCounters,
        string? skipSentChildDir,
        Dictionary<string, string>? ftpStagingToOriginal,
        Action onFileTransferProgress)
    {
        // If cancellation happens while waiting, the exception is thrown before the try block, so
        // the finally never releases a slot that was not acquired.
        await semaphore.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The FTP check comes first, so an FTP path is never tested against the local file
            // system.
            if (string.Equals(source.SourceType, "Ftp", StringComparison.OrdinalIgnoreCase))
            {
                writeLog(string.Format(LocalizedMessageBox.L("  FTP kaynağı işleniyor: {0}..."), source.Path));
                var ftpCopied = await DownloadFtpSourceAsync(
                    source,
                    setBackupDir,
                    excludeList,
                    includeOnlyList,
                    incrementalFileBackup,
                    previousSetFilesRoot,
                    backupSet.ChangeDetection,
                    writeLog,
                    cancellationToken,
                    null);

                // A result of zero counts as one skipped source, not an error. A positive result
                // adds the item count, so 12 downloaded files add 12 to CopiedCount.
                if (ftpCopied > 0)
                {
                    Interlocked.Add(ref setCounters.CopiedCount, ftpCopied);
                    Interlocked.Add(ref sessionCounters.CopiedCount, ftpCopied);
                    writeLog(string.Format(LocalizedMessageBox.L("  FTP kaynak tamamlandı: {0} ✓ ({1} öğe)"), source.Path, ftpCopied));
                }
                else
                {
                    Interlocked.Increment(ref setCounters.SkippedCount);
                    Interlocked.Increment(ref sessionCounters.SkippedCount);
                    writeLog(string.Format(LocalizedMessageBox.L("  ⚠ FTP kaynak indirilemedi/boş: {0}"), source.Path));
                }
            }
            else if (Directory.Exists(source.Path))
            {
                var dirInfo = new DirectoryInfo(source.Path);
                var setZipDestDir = Path.Combine(setBackupDir, BackupFileIntegrity.SourceStorageName(source));
                writeLog(string.Format(LocalizedMessageBox.L("  Klasör kopyalanıyor: {0}..."), dirInfo.Name));

                // A previous-set baseline folder is passed on only when incremental backup is on,
                // a previous root is given and that folder exists. Otherwise CopyDirectory gets
                // null.
                var prevDestDir = (incrementalFileBackup && previousSetFilesRoot != null)
                    ? Path.Combine(previousSetFilesRoot, BackupFileIntegrity.SourceStorageName(source))
                    : null;
                if (prevDestDir != null && !Directory.Exists(prevDestDir))
                    prevDestDir = null;

                ServersViewModel.CopyDirectory(
                    source.Path,
                    setZipDestDir,
                    excludeList,
                    writeLog,
                    incrementalFileBackup,
                    prevDestDir,
                    backupSet.ChangeDetection,
                    includeOnlyList,
                    skipSentChildDir,
                    ftpStagingToOriginal,
                    onFileTransferProgress);

                // A folder counts as a single copied source, however many files CopyDirectory
                // copied.
                Interlocked.Increment(ref setCounters.CopiedCount);
                Interlocked.Increment(ref sessionCounters.CopiedCount);
                writeLog(string.Format(LocalizedMessageBox.L("  Klasör kopyalandı: {0} ✓"), dirInfo.Name));
            }
            else if (File.Exists(source.Path))
            {
                var fileInfo = new FileInfo(source.Path);
                var destPath = Path.Combine(
                    setBackupDir,
                    BackupFileIntegrity.SourceStorageName(source),
                    fileInfo.Name);

                // A single file must pass the same exclude and include-only filters on its name
                // and extension. A rejected file is counted as skipped, not as an error.
                if (!ServersViewModel.PassesFileBackupExtensionFilters(
                        fileInfo.Name,
                        fileInfo.Extension,
                        excludeList,
                        includeOnlyList))
                {
                    writeLog(string.Format(LocalizedMessageBox.L("  Dosya hariç tutuldu: {0}"), fileInfo.Name));
                    Interlocked.Increment(ref setCounters.SkippedCount);
                    Interlocked.Increment(ref sessionCounters.SkippedCount);
                }
                else
                {
                    writeLog(string.Format(LocalizedMessageBox.L("  Dosya kopyalanıyor: {0}..."), fileInfo.Name));
                    // This creates the source's storage subfolder under setBackupDir, because
                    // File.Copy does not create missing directories.
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

                    var prevMainFile = (incrementalFileBackup && previousSetFilesRoot != null)
                        ? Path.Combine(
                            previousSetFilesRoot,
                            BackupFileIntegrity.SourceStorageName(source),
                            fileInfo.Name)
                        : null;
                    // When the baseline helper returns false, the file is copied from the source,
                    // and an existing destination is overwritten.
                    if (!ServersViewModel.TryCopyFromBaselineIfUnchanged(
                            source.Path,
                            prevMainFile,
                            destPath,
                            backupSet.ChangeDetection,
                            writeLog))
                    {
                        File.Copy(source.Path, destPath, true);
                    }

                    // This records that destPath came from source.Path in the mapping dictionary,
                    // which the helper receives even when it is null.
                    ServersViewModel.RegisterStagingOriginalPath(ftpStagingToOriginal, destPath, source.Path);

                    onFileTransferProgress();

                    // The pause applies only to single-file sources, only when the value is
                    // positive, and it stops early if cancellation is requested.
                    if (copyYieldDelayMs > 0)
                        await Task.Delay(copyYieldDelayMs, cancellationToken);

                    Interlocked.Increment(ref setCounters.CopiedCount);
                    Interlocked.Increment(ref sessionCounters.CopiedCount);
                    writeLog(string.Format(LocalizedMessageBox.L("  Dosya kopyalandı: {0} ✓"), fileInfo.Name));
                }
            }
            else
            {
                // A path that is neither FTP nor an existing folder or file is counted as skipped
                // in both counters, but as a source error only in the set counters.
                Interlocked.Increment(ref setCounters.SkippedCount);
                Interlocked.Increment(ref sessionCounters.SkippedCount);
                Interlocked.Increment(ref setCounters.SourceErrorCount);
                writeLog(string.Format(LocalizedMessageBox.L("  ✗ Kaynak bulunamadı: {0}"), source.Path));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch, so a cancelled run is not counted
            // as a copy error.
            throw;
        }
        catch (Exception ex)
        {
            // This uses the same tally as a missing source: an error in the set counters and a
            // skip in both. The full exception also goes to the logger, if one is set.
            Interlocked.Increment(ref setCounters.SourceErrorCount);
            Interlocked.Increment(ref setCounters.SkippedCount);
            Interlocked.Increment(ref sessionCounters.SkippedCount);
            writeLog(string.Format(LocalizedMessageBox.L("  ✗ Kopyalama hatası ({0}): {1}"), Path.GetFileName(source.Path), ex.Message));
            _logger?.Error(
                ex,
                "Dosya/klasör kopyalama hatası: {Source}",
                source.Path);
        }
        finally
        {
            // The slot is released on success, error and cancellation alike, so waiting copies are
            // never blocked by one that failed.
            semaphore.Release();
        }
    }
}
