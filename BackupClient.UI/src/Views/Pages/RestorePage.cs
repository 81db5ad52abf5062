/*
 * Handles the restore start button: it checks the update guard and the selection, drops selected
 * backups no longer on disk, then either passes the set to the SQL restore path or restores each
 * backup into a chosen target folder. In folder mode each item gets a local source path that is
 * verified, then either extracted as a ZIP into its own subfolder or restored by RestoreEntry, and
 * a history record is written. Live status properties on the page are rewritten through
 * RunRestoreUiAsync as each item moves forward. The operation shell opened before the loop and the
 * global activity pushed before the try are both closed in the finally block.
 */
using Microsoft.Extensions.DependencyInjection;
using BackupClient.Core;
using BackupClient.Core.Restore;
using BackupClient.UI.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BackupClient.UI.Views.Pages;

public partial class RestorePage
{
    async void StartRestore_Click(object sender, RoutedEventArgs e)
    {
        // The update guard runs before any selection checks, so a blocked action shows only the
        // guard's own response.
        if (!EnsureUpdateGuardAllowsCriticalAction()) return;
        if (_selectedBackups.Count == 0)
        {
            LocalizedMessageBox.Show("Lütfen geri yüklenecek en az bir yedek seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Refuses a second start while a restore is marked as running, so two runs never drive the
        // same live status fields at once.
        if (_restoreOperationUi.IsRestoring)
        {
            LocalizedMessageBox.Show(_uiLanguageService.T("restore.operation.restoreBlockedAlreadyRunning", "Geri yükleme zaten çalışıyor."), "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only entries whose Key is in the selection are split into present and missing lists.
        // Missing ones are reported, dropped from the selection and the list is reloaded, but the
        // restore still goes on with the rest: with three selected and one missing, the warning
        // appears and two are restored.
        var (backupList, missingEntries) = SplitMissingEntries(_allBackups.Where(b => _selectedBackups.Contains(b.Key)).ToList());
        if (missingEntries.Count > 0)
        {
            var missingNames = string.Join("\n", missingEntries.Select(b => $"• {b.BackupName}"));
            LocalizedMessageBox.Show(
                $"Bazı seçili yedekler diskte bulunamadı ve listeden çıkarıldı:\n\n{missingNames}\n\nListe yenileniyor.",
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            foreach (var missing in missingEntries)
                _selectedBackups.Remove(missing.Key);
            LoadBackupsFromDisk();
        }
        // This is reached when every selected entry was missing from disk.
        if (backupList.Count == 0)
        {
            LocalizedMessageBox.Show("Geri yüklenebilecek geçerli yedek bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // In SQL mode, selecting file or folder backup sets only triggers a Yes/No warning.
        // Answering Yes sends the whole list, file entries included, to the SQL path.
        if (RbRestoreSqlMode?.IsChecked == true)
        {
            var nonSqlPick = backupList.Where(b => RestoreModeDecisionEngine.IsFileBackupSetType(b.BackupSetType)).ToList();
            if (nonSqlPick.Count > 0)
            {
                var go = LocalizedMessageBox.ShowRaw(
                    "Bu yedek dosya/klasör yedeğidir. SQL restore için uygun olmayabilir.\n\nYine de devam etmek istiyor musunuz?",
                    _uiLanguageService.T("restore.validation.sqlModeTitle", "SQL geri yükleme — uyumsuz seçim"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (go != MessageBoxResult.Yes) return;
            }

            // Returning here skips all target folder checks, which apply to folder mode only.
            await RunSqlRestoreAsync(backupList);
            return;
        }

        // --- FILE / FOLDER MODE ---
        if (string.IsNullOrWhiteSpace(TxtRestoreTarget.Text))
        {
            LocalizedMessageBox.Show("Lütfen hedef klasör seçin.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The target must already exist. The trimmed copy below is used for every later path,
        // message and the final explorer call.
        if (!Directory.Exists(TxtRestoreTarget.Text))
        {
            LocalizedMessageBox.Show("Hedef klasör bulunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var restoreTarget = TxtRestoreTarget.Text.Trim();
        var restoreConfirm = LocalizedMessageBox.Show(
            $"Seçili {backupList.Count} yedek geri yüklenecek:\n\n" + string.Join("\n", backupList.Select(b => $"• {b.BackupName} ({b.Size})")) +
            $"\n\nHedef: {restoreTarget}\n\nDevam etmek istiyor musunuz?",
            "Backup — Geri Yükleme",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (restoreConfirm != MessageBoxResult.Yes) return;

        // The "restore" activity pushed here is popped in the finally block. Every earlier return
        // happens before the push, so no pop is needed on those paths.
        var globalUi = App.ServiceProvider.GetRequiredService<GlobalUiActivityService>();
        Log.Information("[Restore] Mode: Folder/File");
        AppendRestoreZipLog("[Restore] Mode: Folder/File");
        globalUi.Push("restore",
            _uiLanguageService.T("status.restoreRunning", "Geri yükleme çalışıyor..."),
            "AccentWarningBrush");

        // Both catch branches set anyFailure, and it chooses the summary wording and icon at the
        // end.
        var anyFailure = false;
        string? lastErr = null;

        try
        {
            // The operation UI is opened with the item count before the first item, and
            // TeardownRestoreOperationUiAsync closes it in finally.
            BeginRestoreOperationShell(false, backupList.Count);
            var total = backupList.Count;
            var successCount = 0;
            var failedCount = 0;
            for (var i = 0; i < total; i++)
            {
                var entry = backupList[i];
                // This cancellation check sits outside the per-item try, so a cancel between items
                // leaves the loop and the method through the outer catch and finally blocks only. No
                // summary is shown and no history record is written for the remaining items.
                ThrowIfRestoreCancelled();

            // The display index is 1-based, for example "2 / 5 — name". The friendly name is
            // preferred when it is not blank.
            await RunRestoreUiAsync(() =>
            {
                CurrentRestoreItemIndex = i + 1;
                var name = string.IsNullOrWhiteSpace(entry.FriendlyBackupName) ? entry.BackupName : entry.FriendlyBackupName;
                LiveRestoreOperationName = $"{CurrentRestoreItemIndex} / {total} — {name}";
            });

            try
            {
                // Fields from the previous item are reset to dashes and the bar is made
                // indeterminate until real progress arrives.
                await RunRestoreUiAsync(() =>
                {
                    LiveRestoreStatusText = _uiLanguageService.T("restore.operation.prepareOne", "Hedef hazırlanıyor ve dosya yükleniyor…");
                    LiveRestoreSpeedText = "—";
                    LiveRestoreEtaText = "—";
                    LiveRestoreBytesText = "—";
                    LiveRestorePercent = 0;
                    RestoreProgressBar.IsIndeterminate = true;
                });

                var localSource = await ResolveLocalBackupPathAsync(entry, false, GetRestoreCancellationToken());
                await VerifyRestoreSourceAsync(entry, localSource);
                // For a remote entry, a copy is built whose SourceFullPath points at the resolved
                // local file and whose IsDirectory is false. Local entries are used as they are.
                // History records still use the original entry.
                var restoreEntry = !entry.IsRemote ? entry : new BackupEntry
                {
                    Key = entry.Key,
                    BackupName = entry.BackupName,
                    FriendlyBackupName = entry.FriendlyBackupName,
                    ContentKindTag = entry.ContentKindTag,
                    SourcePath = entry.SourcePath,
                    SourceFullPath = localSource,
                    Size = entry.Size,
                    BackupDate = entry.BackupDate,
                    BackupDateTime = entry.BackupDateTime,
                    Extension = entry.Extension,
                    BackupType = entry.BackupType,
                    IsDirectory = false
                };
                string newPath;

                // Check if it's a ZIP archive → extract content, not copy the ZIP itself
                var isZip = string.Equals(Path.GetExtension(restoreEntry.SourceFullPath), ".zip", StringComparison.OrdinalIgnoreCase);
                if (isZip)
                {
                    Log.Information("[Restore] Extracting archive to target folder...");
                    AppendRestoreZipLog("[Restore] Extracting archive to target folder...");
                    await RunRestoreUiAsync(() =>
                    {
                        LiveRestoreStatusText = _uiLanguageService.T("restore.zip.extractingHint", "ZIP içindeki dosyalar çıkartılıyor…");
                        LiveRestoreSpeedText = "—";
                        // The ETA text is cleared only when the standby hint is not preferred, so
                        // that hint stays visible during extraction.
                        if (!LiveRestoreEtaPrefersStandbyHint)
                            LiveRestoreEtaText = "—";
                    });
                    // Overwrite needs an explicit check. Folder structure is kept unless the box
                    // is explicitly unchecked, so a null state counts as keep.
                    var overwrite = ChkOverwriteExisting?.IsChecked == true;
                    var preserveFolders = ChkKeepFolderStructure?.IsChecked != false;

                    var archiveName = Path.GetFileNameWithoutExtension(restoreEntry.SourceFullPath);
                    // Each archive gets its own subfolder built from the archive file name,
                    // created before extraction writes into it.
                    var subFolder = BuildPrefixedTargetPath(restoreTarget, archiveName, string.Empty, true);
                    Directory.CreateDirectory(subFolder);

                    var ct = GetRestoreCancellationToken();
                    // Each progress report starts a UI update without awaiting it, so the
                    // extraction loop is never held up by the dispatcher.
                    var zipExtractProgress = new Progress<(int Processed, long Bytes)>(v =>
                    {
                        _ = RunRestoreUiAsync(() =>
                        {
                            LiveRestoreBytesText = FormatSize(v.Bytes);
                            LiveRestoreStatusText = string.Format(
                                _uiLanguageService.T("restore.zip.extract.progressFormat", "Zip çıkarılıyor: {0} dosya, {1}"),
                                v.Processed, FormatSize(v.Bytes));
                        });
                    });

                    // ConfigureAwait(true) resumes on the UI thread, which the following code
                    // needs because it reads page state and can show message boxes.
                    var extractResult = await FolderFileZipExtractHelper
                        .ExtractZipAllAsync(
                            restoreEntry.SourceFullPath,
                            subFolder,
                            overwrite,
                            preserveFolders,
                            AppendRestoreZipLog,
                            zipExtractProgress,
                            ct)
                        .ConfigureAwait(true);

                    // An archive fails if extraction failed or the on-disk check failed. The
                    // message joins ErrorMessage with up to five failed entries: "X" with seven
                    // failures gives "X (a; b; c; d; e)". If the message is null, the localized
                    // fallback text is used.
                    if (!extractResult.Success || !extractResult.DiskVerificationPassed)
                    {
                        var sumErr = extractResult.ErrorMessage;
                        if (extractResult.FailedEntries.Count > 0)
                        {
                            var det = string.Join("; ", extractResult.FailedEntries.Take(5));
                            sumErr = string.IsNullOrWhiteSpace(sumErr) ? det : $"{sumErr} ({det})";
                        }

                        throw new InvalidOperationException(sumErr ?? _uiLanguageService.T("restore.zip.extract.failed", "ZIP çıkarma başarısız."));
                    }

                    newPath = subFolder;
                }
                else
                {
                    await RunRestoreUiAsync(() =>
                    {
                        LiveRestoreStatusText = _uiLanguageService.T("restore.operation.extractOne", "Dosya hedef klasöre çıkarılıyor…");
                    });
                    // Non-archive entries are restored on a thread-pool thread. The returned path
                    // is what the history record stores.
                    newPath = await Task.Run(() => RestoreEntry(restoreEntry, restoreTarget));
                }

                AddRestoreHistoryRecord(entry, newPath, _uiLanguageService.T("restore.history.status.success", "Başarılı"));
                successCount++;
            }
            catch (OperationCanceledException ocex)
            {
                // A cancel during an item is recorded and shown, then break ends the loop.
                // failedCount is not raised, so this item and all later ones count as skipped.
                // With five items, two done and a cancel on the third, skipped is 5 - 2 - 0 = 3.
                // The summary is still shown.
                anyFailure = true;
                lastErr = ocex.Message;
                AddRestoreHistoryRecord(entry, "-", string.Format(_uiLanguageService.T("restore.history.status.cancelledWithMessage", "İptal: {0}"), ocex.Message));
                await RunRestoreUiAsync(() =>
                {
                    LiveRestoreStatusText = _uiLanguageService.T("restore.item.cancelled", "Bu yedek iptal edildi (sonraki geçerliyse işleme devam edilebilir).");
                    RestoreProgressBar.IsIndeterminate = false;
                });
                LocalizedMessageBox.ShowRaw(
                    string.Format(_uiLanguageService.T("restore.operation.errorFriendlyPerItem", "“{0}” geri yüklenirken bir sorun oluştu.") , entry.BackupName) + "\n\n" + ocex.Message,
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                break;
            }
            catch (Exception ex)
            {
                // Any other error counts as a failure for this item only, and the loop moves on to
                // the next backup.
                anyFailure = true;
                failedCount++;
                lastErr = ex.Message;
                AddRestoreHistoryRecord(entry, "-", string.Format(_uiLanguageService.T("restore.history.status.errorWithMessage", "Hata: {0}") , ex.Message));
                await RunRestoreUiAsync(() =>
                {
                    LiveRestoreStatusText = _uiLanguageService.T("restore.item.failed", "Bu öğede hata oluştu (sonraki varsa işlem devam edilebilir).");
                    RestoreProgressBar.IsIndeterminate = false;
                });
                LocalizedMessageBox.ShowRaw(
                    string.Format(_uiLanguageService.T("restore.operation.errorFriendlyPerItem", "“{0}” geri yüklenirken bir sorun oluştu."), entry.BackupName) + "\n\n" + ex.Message,
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            }
            // Math.Max keeps the count at zero or above. Skipped covers items never reached after
            // a per-item cancel.
            var skippedCount = Math.Max(0, total - successCount - failedCount);

            await RunRestoreUiAsync(() =>
            {
                SkippedCount = skippedCount;
                LiveRestoreStatusText = _uiLanguageService.T("restore.operation.finalizing", "Geri yükleme tamamlandı. Sonuç özeti hazırlanıyor…");
            });

            // Without any failure the full-success text shows the total. Otherwise the partial
            // text shows successes out of the total.
            LocalizedMessageBox.Show(
                anyFailure
                    ? string.Format(_uiLanguageService.T("restore.operation.fileRestorePartialSummary", "Geri yükleme bitti; bazı öğeler başarısız veya atlandı.\nBaşarılı: {0} / Toplam: {1}\nHedef: {2}"),
                        successCount, total, restoreTarget)
                    : string.Format(_uiLanguageService.T("restore.operation.fileRestoreFullSuccessSummary", "Geri yükleme başarıyla tamamlandı.\n\nToplam: {0} yedek → {1}"),
                        total, restoreTarget),
                "Backup",
                MessageBoxButton.OK,
                anyFailure ? MessageBoxImage.Warning : MessageBoxImage.Information);
            // Explorer opens the target only when at least one item succeeded.
            if (successCount > 0)
                TryOpenFolderInExplorer(restoreTarget);
        }
        catch (OperationCanceledException)
        {
            // This catch handles cancels raised outside the per-item try, such as the check
            // between items. No summary or history is produced for those items.
            Log.Information("[Restore] Cancelled between items.");
        }
        finally
        {
            // The UI teardown runs before the global activity is popped, on success, failure and
            // cancel alike.
            await TeardownRestoreOperationUiAsync(true);
            globalUi.Pop("restore");
        }
    }
}
