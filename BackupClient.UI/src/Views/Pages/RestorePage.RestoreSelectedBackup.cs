/*
 * Restores the backups the user picked on the restore page, either into a SQL Server database or
 * as files under a target folder, depending on the selected restore target. The SQL path first
 * takes a shared concurrency gate and opens the progress shell. It then tries to grant the SQL
 * Server service account access to the scratch folders and handles each backup in turn: resolve it
 * locally, unpack or stage the .bak, check readiness and disk space, optionally take and verify an
 * overwrite safety backup, then restore. The file path copies each picked backup under the target
 * folder. Both paths record a history entry per item, keep a global activity indicator pushed for
 * their duration, and tear down the progress UI in finally blocks.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BackupClient.Core.Restore;
using BackupClient.Core.Sql;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Models;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace BackupClient.UI.Views.Pages;

public partial class RestorePage : UserControl
{
    /// <summary>
    /// Validates the selection, then runs the branch matching the selected restore target; a target
    /// value that matches no case does nothing after the shared checks.
    /// </summary>
    private async Task RestoreSelectedBackupAsync()
    {
        // Keeps only catalogue entries whose Key is in the selected set, ordered by source path so
        // items are processed in a stable order; the file-system branch below restores
        // PickedRestoreBackups instead and uses this list only for these up-front checks.
        var selectedList = _allBackups.Where(x => _selectedBackups.Contains(x.Key)).OrderBy(x => x.SourceFullPath).ToList();
        // An empty selection stops here for every target, even though the file-system branch has
        // its own picked-list check further down.
        if (selectedList.Count == 0)
        {
            LocalizedMessageBox.Show("Geri yüklenecek yedek seçilmedi.", "Backup", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The path-restore check runs before the target switch, so it also blocks a SQL restore
        // while the path option is checked.
        if (PathRadio.IsChecked == true)
        {
            // Directory entries always pass; a file entry fails unless its BackupName ends in .bak
            // or .sql, compared case-insensitively. For example "db.BAK" passes, while "db.zip" or
            // a name with no extension is reported as invalid.
            var invalidTarget = selectedList.FirstOrDefault(x =>
                !x.IsDirectory
                && !Path.GetExtension(x.BackupName).Equals(".bak", StringComparison.OrdinalIgnoreCase)
                && !Path.GetExtension(x.BackupName).Equals(".sql", StringComparison.OrdinalIgnoreCase));
            // An empty target path gets the same warning as an unsupported file type.
            if (invalidTarget != null || string.IsNullOrWhiteSpace(TxtRestorePath.Text))
            {
                LocalizedMessageBox.Show("Path restore yalnızca .bak veya .sql dosyaları için desteklidir.", "Backup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        switch (MainWindowViewModel.SelectedRestoreTarget)
        {
            case "SQL Database":
            {
                Log.Information("[Restore] Mode: SQL Database");
                AppendSqlRestoreDiagLine("[Restore] Mode: SQL Database");
                // Each validation failure in this case uses break, which leaves the switch before
                // any UI indicator is pushed, so nothing needs undoing.
                if (string.IsNullOrWhiteSpace(TxtSqlServer.Text))
                {
                    LocalizedMessageBox.Show("SQL Server/IP alanı boş bırakılamaz.", "Backup", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
                }

                // An empty or non-numeric port falls back to the default SQL Server port rather
                // than failing; for example "abc" gives 1433.
                if (!int.TryParse(TxtSqlPort.Text, out var port))
                    port = 1433;

                var useSqlAuth = RbSqlAuth.IsChecked == true;
                // Username and password are normalised to empty strings so the connection builder
                // never receives null; with Windows authentication they are passed along but not
                // checked.
                var user = TxtSqlUsername.Text?.Trim() ?? string.Empty;
                var pass = PwdSqlPassword.Password ?? string.Empty;
                if (useSqlAuth && string.IsNullOrWhiteSpace(user))
                {
                    LocalizedMessageBox.Show("SQL Auth seçiliyse kullanıcı adı girilmelidir.", "Backup",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                }

                var connectionString = BuildSqlConnectionString(
                    TxtSqlServer.Text.Trim(),
                    port,
                    useSqlAuth,
                    user,
                    pass);

                // Only the dated-new radio selects DatedNewDatabase; if that control is null or
                // unchecked the restore overwrites the existing database.
                var sqlRestoreMode = RbSqlBakRestoreDatedNew?.IsChecked == true
                    ? SqlBakRestoreTargetMode.DatedNewDatabase
                    : SqlBakRestoreTargetMode.OverwriteExisting;

                // Starts as true, but every later use also requires OverwriteExisting mode, so for
                // a dated-new restore no safety backup is taken.
                var skipOverwriteSafetyBackup = true;
                if (sqlRestoreMode == SqlBakRestoreTargetMode.OverwriteExisting)
                {
                    // A declined confirmation leaves the switch before anything is started. When
                    // the out value is true, the safety backup runs before each overwrite; when it
                    // is false, the step is skipped and only this diagnostic line records it.
                    if (!TryGetSqlOverwriteConfirmation(out skipOverwriteSafetyBackup))
                        break;
                    if (!skipOverwriteSafetyBackup)
                        AppendSqlRestoreDiagLine("overwrite safety backup skipped by user");
                }

                // A missing config yields false for the extended ACL flag and an empty fallback
                // path, which disables the UNC safety-backup fallback below.
                var cfgForAcl = LoadClientConfig();
                var allowExtendedScratchAcl = cfgForAcl?.SqlRestoreAllowExtendedAcl == true;
                var fallbackNetworkPath = (cfgForAcl?.SqlRestore?.FallbackNetworkPath ?? string.Empty).Trim();

                var total = selectedList.Count;

                // The activity entry is pushed under the key "restore" and popped in the outermost
                // finally, so it is removed even when the gate wait or any restore step throws.
                var uiPushSql = App.ServiceProvider.GetRequiredService<GlobalUiActivityService>();
                uiPushSql.Push("restore", _uiLanguageService.T("status.restoreRunning", "Geri yükleme çalışıyor..."),
                    "AccentWarningBrush");
                var sqlAnyFailure = false;
                string? sqlLastErr = null;
                try
                {
                    // The gate is awaited inside the try whose finally pops the activity entry,
                    // but before the try whose finally releases the gate, so Release runs only
                    // after a successful wait.
                    await SqlRestoreConcurrencyGate.WaitAsync();
                    try
                    {
                        // The progress shell is started on the UI thread, either directly or
                        // through the dispatcher when this continuation runs elsewhere.
                        if (Dispatcher.CheckAccess())
                            BeginRestoreOperationShell(true, total);
                        else
                            await Dispatcher.InvokeAsync(() => BeginRestoreOperationShell(true, total));

                        // The scratch folder must exist before the ACL helper tries to grant the
                        // SQL Server service account rights on it.
                        SqlRestoreArchiveHelper.EnsureScratchDirectoryExists(AppendSqlRestoreDiagLine);

                        SqlRestoreAclGrantResult? restoreAclResult = null;
                        // This connection is used only to find the service account and grant
                        // scratch access; it is disposed before the per-item loop, which opens its
                        // own connections.
                        await using (var connAcl = new SqlConnection(connectionString))
                        {
                            await connAcl.OpenAsync();
                            restoreAclResult = await SqlRestoreTempAclHelper.EnsureReadAclOnScratchRootAsync(
                                connAcl,
                                allowExtendedScratchAcl,
                                AppendSqlRestoreDiagLine);

                            // A failed grant only warns, showing the error, the service account (a
                            // dash when unknown) and the scratch folder; the restore still
                            // continues, and a later step may fail if SQL Server cannot read the
                            // files.
                            if (!restoreAclResult.Success)
                            {
                                var scratchFail = SqlRestoreArchiveHelper.GetScratchRoot();
                                var svcLine = string.IsNullOrWhiteSpace(restoreAclResult.ServiceAccountUsed)
                                    ? "—"
                                    : restoreAclResult.ServiceAccountUsed;
                                LocalizedMessageBox.ShowRaw(
                                    string.Format(
                                        _uiLanguageService.T("restore.sql.acl.failedBody",
                                            "SQL restore scratch klasörüne otomatik izin verilemedi.\n\nAyrıntı: {0}\n\nBu klasöre okuma izni verilmesi gereken hesap (mümkünse): {1}\nKlasör: {2}\n\nControl Center yönetici olarak çalışmıyorsa otomatik ACL başarısız olabilir. SQL Server hizmet hesabına bu klasör için Read, Read & Execute ve List folder contents izinlerini manuel verin."),
                                        restoreAclResult.ErrorMessage ?? string.Empty,
                                        svcLine,
                                        scratchFail),
                                    _uiLanguageService.T("restore.sql.acl.failedTitle", "SQL restore — izin uyarısı"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                            }
                            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                                     && !string.IsNullOrWhiteSpace(restoreAclResult.ServiceAccountUsed))
                            {
                                // Best effort, Windows only and only when a service account was
                                // found: creates the fixed SafeRestore folder and grants it the
                                // same rights as the scratch folder. Any exception is written to
                                // the diagnostic log and ignored.
                                try
                                {
                                    var snapParent = "C:\\BackupPlatform\\SafeRestore";
                                    Directory.CreateDirectory(snapParent);
                                    var snapRequested =
                                        SqlRestoreTempAclHelper.ResolveScratchDirectoryRights(allowExtendedScratchAcl);
                                    SqlRestoreTempAclHelper.TryGrantReadAclToAccount(
                                        snapParent,
                                        restoreAclResult.ServiceAccountUsed!,
                                        snapRequested,
                                        AppendSqlRestoreDiagLine);
                                }
                                catch (Exception ex)
                                {
                                    AppendSqlRestoreDiagLine("SafeRestore ACL best-effort failed: " + ex.Message);
                                }
                            }

                            // When overwrite safety backups will run, the safety-backup root is
                            // prepared ahead of time and the service account gets the rights named
                            // by SqlOverwriteSafetyBackupDirectoryRights; failures are logged and
                            // ignored like the step above.
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                                && sqlRestoreMode == SqlBakRestoreTargetMode.OverwriteExisting
                                && skipOverwriteSafetyBackup
                                && !string.IsNullOrWhiteSpace(restoreAclResult.ServiceAccountUsed))
                            {
                                try
                                {
                                    var rootForSqlAcl =
                                        SqlOverwriteSafetyBackupHelper
                                            .GetRootPath();
                                    Directory.CreateDirectory(rootForSqlAcl);
                                    var sqlAclReq = SqlRestoreTempAclHelper.SqlOverwriteSafetyBackupDirectoryRights;
                                    SqlRestoreTempAclHelper.TryGrantReadAclToAccount(
                                        rootForSqlAcl,
                                        restoreAclResult.ServiceAccountUsed!,
                                        sqlAclReq,
                                        AppendSqlRestoreDiagLine);
                                }
                                catch (Exception ex)
                                {
                                    AppendSqlRestoreDiagLine(
                                        "SQL overwrite safety root ACL best-effort failed: " + ex.Message);
                                }
                            }
                        }


                        // A blank service account becomes null so the diagnostics object carries
                        // no empty account name.
                        var aclDiag = string.IsNullOrWhiteSpace(restoreAclResult?.ServiceAccountUsed)
                            ? null
                            : restoreAclResult.ServiceAccountUsed;
                        var backupDiag = new SqlRestoreBakDiagnostics(aclDiag,
                            SqlRestoreArchiveHelper.GetScratchRoot());

                        // Items that end neither as success nor as failure are reported as skipped
                        // in the summary; this covers disk-space refusals, cancellation and items
                        // never reached after a break.
                        var sqlSuccessCount = 0;
                        var sqlFailedCount = 0;
                        for (var i = 0; i < selectedList.Count; i++)
                        {
                            // This call sits outside the per-item try, so a cancellation seen here
                            // is not written to history; it leaves the loop and the summary,
                            // running only the teardown, gate release and activity pop.
                            ThrowIfRestoreCancelled();
                            var backup = selectedList[i];
                            await RunRestoreUiAsync(() =>
                            {
                                // Shows a one-based counter; for the first of three items this
                                // reads "1/3: " followed by the backup name.
                                _restorePathStatus = $"{i + 1}/{selectedList.Count}: {backup.BackupName}";
                                RestorePathStatusChanged?.Invoke();
                                UpdateRestoreOperationSummaryUi();
                            });

                            // Per-item state is declared outside the try so the catch blocks can
                            // log it and the finally block can clean up based on it.
                            string? zipExtractWork = null;
                            bool perItemSucceeded = false;
                            BackupEntry? sqlWorkEntry = null;
                            string? overwriteSafetyBackupPath = null;
                            try
                            {
                                await RunRestoreUiAsync(() => { RestoreProgressSegmentCommand(); });
                                // The local source path may differ from the catalogue path; the
                                // entry is built from it at once so a failure in verification
                                // still logs a real path.
                                var sqlSourcePath = await ResolveLocalBackupPathAsync(backup, true, GetRestoreCancellationToken());
                                AppendSqlRestoreDiagLine("SQL restore local source path (after download if remote): " +
                                                         sqlSourcePath);
                                sqlWorkEntry = CreateSqlWorkEntry(backup, sqlSourcePath);
                                await VerifyRestoreSourceAsync(backup, sqlSourcePath);
                                // ZIP sources are unpacked into a fresh folder with a GUID name
                                // under the scratch root, so parallel or repeated items never
                                // share an extraction folder.
                                if (string.Equals(Path.GetExtension(sqlSourcePath), ".zip", StringComparison.OrdinalIgnoreCase))
                                {
                                    Log.Information("[Restore] Searching for .bak inside archive...");
                                    AppendSqlRestoreDiagLine("[Restore] Searching for .bak inside archive...");
                                    await RunRestoreUiAsync(() => { RestorePathSegmentCommand(); });
                                    SqlRestoreArchiveHelper.EnsureScratchDirectoryExists(AppendSqlZipRestoreLine);
                                    var scratch = AbClientPaths.SqlRestoreScratchRoot();
                                    zipExtractWork = Path.Combine(scratch, Guid.NewGuid().ToString("N"));
                                    Directory.CreateDirectory(zipExtractWork);
                                    AppendSqlZipRestoreLine("ZIP extract started (SQL): " + sqlSourcePath + " → " +
                                                            zipExtractWork);
                                    string bakPath;
                                    try
                                    {
                                        bakPath = SqlRestoreArchiveHelper.ExtractLargestBakFromZipToDirectory(
                                            sqlSourcePath, zipExtractWork, AppendSqlZipRestoreLine);
                                    }
                                    catch (InvalidOperationException ex) when (ex.Message.Contains(".bak",
                                                                                   StringComparison.OrdinalIgnoreCase))
                                    {
                                        Log.Warning("[Restore] SQL restore requested but no .bak found in archive");
                                        AppendSqlRestoreDiagLine(
                                            "[Restore] SQL restore requested but no .bak found in archive");
                                        throw new InvalidOperationException(
                                            "ZIP içinde SQL yedeği (.bak) bulunamadı");
                                    }

                                    AppendSqlZipRestoreLine("ZIP extract finished; SQL RESTORE using .bak: " + bakPath);
                                    // The largest .bak taken from the archive is then staged on
                                    // the SQL scratch area, and the work entry is repointed to
                                    // that staged copy.
                                    var restoreBakPath = await SqlRestoreArchiveHelper
                                        .EnsureBakFileOnSqlScratchAsync(bakPath, AppendSqlRestoreDiagLine,
                                            GetRestoreCancellationToken());
                                    sqlWorkEntry = CreateSqlWorkEntry(backup, restoreBakPath);
                                }
                                else if (string.Equals(Path.GetExtension(sqlSourcePath), ".bak",
                                             StringComparison.OrdinalIgnoreCase))
                                {
                                    // A plain .bak source is staged on the scratch area the same
                                    // way a .bak taken from a ZIP would be.
                                    var restoreBakPath = await SqlRestoreArchiveHelper
                                        .EnsureBakFileOnSqlScratchAsync(sqlSourcePath, AppendSqlRestoreDiagLine,
                                            GetRestoreCancellationToken());
                                    sqlWorkEntry = CreateSqlWorkEntry(backup, restoreBakPath);
                                }
                                else if (!string.Equals(Path.GetExtension(sqlSourcePath), ".sql",
                                             StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidOperationException(
                                        "SQL restore için yalnızca .bak, .sql veya .bak içeren .zip desteklenir.");

                                // Readiness, disk-space and safety-backup steps apply only to .bak
                                // work files; .sql scripts skip this whole block.
                                if (string.Equals(Path.GetExtension(sqlWorkEntry.SourceFullPath), ".bak",
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    // The validation progress point is a named phase constant when
                                    // a safety backup will follow, otherwise the midpoint 0.5.
                                    var bakValidateProgressFraction =
                                        sqlRestoreMode == SqlBakRestoreTargetMode.OverwriteExisting && skipOverwriteSafetyBackup
                                            ? RestorePhaseSqlBakValidateWhenOverwriteSafety
                                            : 0.5;

                                    await RunRestoreUiAsync(() =>
                                    {
                                        RestoreProgressCommand(bakValidateProgressFraction, true);
                                    });

                                    await using (var connBak = new SqlConnection(connectionString))
                                    {
                                        await connBak.OpenAsync(GetRestoreCancellationToken());

                                        // The helper checks that SQL Server can read the staged
                                        // .bak and may hand back a different path, such as a local
                                        // fallback copy.
                                        var readinessResult = await SqlRestoreBakReadinessHelper
                                            .EnsureBakReadableBySqlServerOrFallbackAsync(
                                                connBak,
                                                sqlWorkEntry.SourceFullPath,
                                                backupDiag,
                                                AppendSqlRestoreDiagLine,
                                                GetRestoreCancellationToken());

                                        var bakCandidatePath = readinessResult.Path;
                                        // The entry is rebuilt when a fallback copy was used or
                                        // the returned path differs, ignoring case, so later steps
                                        // and cleanup act on the file SQL Server will actually
                                        // read.
                                        if (readinessResult.UsedLocalFallbackCopy ||
                                            !string.Equals(bakCandidatePath, sqlWorkEntry.SourceFullPath,
                                                StringComparison.OrdinalIgnoreCase))
                                        {
                                            sqlWorkEntry = CreateSqlWorkEntry(backup, bakCandidatePath);
                                        }

                                        var diskProbePath = sqlWorkEntry.SourceFullPath;
                                        // The disk check is probed with the current work file
                                        // path; when it fails, the user may still continue, and
                                        // only a Yes answer proceeds.
                                        if (!SqlRestoreDiskSpaceHelper.TryCheckDiskSpace(diskProbePath, 1.15,
                                                SqlRestoreDiskSpaceHelper.DefaultExtraReservedBytes,
                                                out _, out _, out _, out var diskSpaceMessage))
                                        {
                                            if (LocalizedMessageBox.ShowRaw(
                                                    $"{diskSpaceMessage}\n\nYine de devam etmek istiyor musunuz?",
                                                    "Backup", MessageBoxButton.YesNo,
                                                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                                            {
                                                // A refusal records a cancelled history entry and
                                                // continues with the next item; the finally still
                                                // runs, but without a success flag no temp files are
                                                // removed and neither counter changes.
                                                AddRestoreHistoryRecord(backup, "-", "İptal: disk alanı uyarısı");
                                                continue;
                                            }
                                        }

                                        if (sqlRestoreMode == SqlBakRestoreTargetMode.OverwriteExisting &&
                                            skipOverwriteSafetyBackup)
                                        {
                                            AppendSqlRestoreDiagLine("overwrite safety backup requested");
                                            await RunRestoreUiAsync(() =>
                                            {
                                                RestoreProgressCommand(RestorePhaseSqlSafetyBackupRemote, true);
                                            });
                                            await using (var connSafety =
                                                         new SqlConnection(connectionString))
                                            {
                                                await connSafety.OpenAsync(GetRestoreCancellationToken());
                                                var resolvedDbName =
                                                    await ResolveSourceDatabaseNameAsync(connSafety, sqlWorkEntry,
                                                        GetRestoreCancellationToken());
                                                // The database name read from the backup is
                                                // sanitised to at most 128 characters before it
                                                // names the backup and its folders.
                                                var dbSafe =
                                                    SqlBakRestoreHelper.SanitizeDbIdentifier(resolvedDbName,
                                                        128);
                                                // One timestamp is shared by the local and UNC
                                                // attempts so both build their session paths from
                                                // the same time.
                                                var swStamp = DateTime.Now;
                                                var (sessionDirSafety, safetyFilePathPrimary) =
                                                    SqlOverwriteSafetyBackupHelper
                                                        .BuildSessionPaths(dbSafe, swStamp);

                                                var dataSourceText = connSafety.DataSource;
                                                // Whether the instance looks remote only shapes the
                                                // wording of the failure message built below.
                                                var isRemoteSqlServer =
                                                    IsLikelyRemoteSqlDataSource(dataSourceText);

                                                // These flags record how each attempt ended so that
                                                // a single user message can be built after both
                                                // attempts.
                                                var safetyFailureKind = SqlSafetyBackupFailureKind.GeneralSql;
                                                var safetyErrTextPrimary = string.Empty;
                                                var primaryFailed = false;
                                                var uncAttemptFailed = false;
                                                string? localSafetyErrText = null;
                                                string? lastSafetyFullPath = null;

                                                // The local attempt writes into the session folder
                                                // built by BuildSessionPaths; lastSafetyFullPath
                                                // tracks the file of the latest attempt so later
                                                // verification and logs refer to it.
                                                AppendSqlRestoreDiagLine("safety backup attempt (local)");
                                                try
                                                {
                                                    Directory.CreateDirectory(sessionDirSafety);
                                                    lastSafetyFullPath = safetyFilePathPrimary;

                                                    AppendSqlRestoreDiagLine(
                                                        "safety backup path: " + safetyFilePathPrimary);

                                                    await SqlOverwriteSafetyBackupHelper
                                                        .ExecuteSafetyBackupToDiskAsync(
                                                            connSafety,
                                                            dbSafe,
                                                            safetyFilePathPrimary,
                                                            msg => { AppendSqlRestoreDiagLine(msg); },
                                                            GetRestoreCancellationToken());
                                                }
                                                catch (Exception exPrimary)
                                                {
                                                    primaryFailed = true;
                                                    localSafetyErrText = exPrimary.Message;
                                                    safetyFailureKind =
                                                        ClassifySqlSafetyBackupFailure(exPrimary.Message);
                                                    safetyErrTextPrimary = exPrimary.Message;

                                                    AppendSqlRestoreDiagLine(
                                                        "local backup failed: " + exPrimary.Message);
                                                }

                                                // The UNC attempt runs only when the local one
                                                // failed and a fallback network path is configured;
                                                // if it succeeds, primaryFailed is cleared.
                                                if (primaryFailed && !string.IsNullOrWhiteSpace(fallbackNetworkPath))
                                                {
                                                    AppendSqlRestoreDiagLine("fallback UNC attempt: " +
                                                                             fallbackNetworkPath);
                                                    var (sessionDirUnc, safetyFilePathUnc) =
                                                        SqlOverwriteSafetyBackupHelper
                                                            .BuildSessionPathsUnderRoot(fallbackNetworkPath, dbSafe, swStamp);
                                                    try
                                                    {
                                                        Directory.CreateDirectory(sessionDirUnc);
                                                        lastSafetyFullPath = safetyFilePathUnc;

                                                        AppendSqlRestoreDiagLine("safety backup path: " +
                                                                                 safetyFilePathUnc);

                                                        await SqlOverwriteSafetyBackupHelper
                                                            .ExecuteSafetyBackupToDiskAsync(connSafety, dbSafe,
                                                                safetyFilePathUnc, msg =>
                                                                {
                                                                    AppendSqlRestoreDiagLine(
                                                                        msg);
                                                                }, GetRestoreCancellationToken());

                                                        primaryFailed = false; // Backup succeeded with UNC.
                                                    }
                                                    catch (Exception exUnc)
                                                    {
                                                        uncAttemptFailed = true;
                                                        safetyFailureKind =
                                                            ClassifySqlSafetyBackupFailure(exUnc.Message);
                                                        safetyErrTextPrimary = exUnc.Message;

                                                        AppendSqlRestoreDiagLine(
                                                            "UNC backup failed: " + exUnc.Message);
                                                    }
                                                }

                                                // Still true here means the local attempt failed and
                                                // either no fallback was configured or the UNC
                                                // attempt failed too; the item is aborted before
                                                // anything is overwritten.
                                                if (primaryFailed)
                                                {
                                                    // safetyErrTextPrimary holds the most recent
                                                    // failure, so the local text is used only when that
                                                    // is blank.
                                                    var shownErrRaw = string.IsNullOrWhiteSpace(safetyErrTextPrimary)
                                                        ? localSafetyErrText
                                                        : safetyErrTextPrimary;
                                                    var (sqlFriendlyShort, shortNoPath) =
                                                        BuildSqlSafetyBackupFailureMessages(
                                                            safetyFailureKind, isRemoteSqlServer,
                                                            primaryFailed,
                                                            uncAttemptFailed,
                                                            !string.IsNullOrWhiteSpace(fallbackNetworkPath),
                                                            fallbackNetworkPath, shownErrRaw);
                                                    AppendSqlRestoreDiagLine(
                                                        $"safety backup failed; restore aborted | path={(lastSafetyFullPath ?? safetyFilePathPrimary)} | sql_instance={connSafety.DataSource} | error={shownErrRaw ?? "(empty)"}");

                                                    await RunRestoreUiAsync(() =>
                                                    {
                                                        RestoreProgressCommand(0.0, false);
                                                    });
                                                    // The thrown exception reaches the generic catch
                                                    // below, where TryGetSqlSafetyBackupErrorMessages
                                                    // supplies the short and detailed texts and the
                                                    // dialog uses the safety-backup title.
                                                    throw CreateSqlSafetyBackupFailureException(
                                                        sqlFriendlyShort, shortNoPath, null);
                                                }

                                                AppendSqlRestoreDiagLine("safety backup completed");

                                                await RunRestoreUiAsync(() =>
                                                {
                                                    RestoreProgressCommand(
                                                        RestorePhaseSqlSafetyBackupRemoteCompleted, true);
                                                });

                                                // Verification targets the file actually written,
                                                // either the UNC copy or the local one, before the
                                                // database is overwritten.
                                                string? verifySafetyErr;
                                                (bool SafetyVerifyOk, string? VerifyMessage) safetyVerifyResult =
                                                    await SqlBakRestoreHelper.TryVerifyOnlyAsync(
                                                        connSafety, lastSafetyFullPath ?? safetyFilePathPrimary,
                                                        GetRestoreCancellationToken());
                                                // A backup that was written but fails verification
                                                // also aborts the item; both attempt flags are
                                                // passed as false because the write itself
                                                // succeeded.
                                                if (!safetyVerifyResult.SafetyVerifyOk)
                                                {
                                                    verifySafetyErr = safetyVerifyResult.VerifyMessage;
                                                    safetyFailureKind =
                                                        ClassifySqlSafetyBackupFailure(verifySafetyErr!);
                                                    var (sqlFriendlyShort, shortNoPath) =
                                                        BuildSqlSafetyBackupFailureMessages(
                                                            safetyFailureKind, isRemoteSqlServer,
                                                            false,
                                                            false,
                                                            !string.IsNullOrWhiteSpace(fallbackNetworkPath),
                                                            fallbackNetworkPath, verifySafetyErr);
                                                    AppendSqlRestoreDiagLine(
                                                        $"safety backup failed; restore aborted | path={lastSafetyFullPath ?? safetyFilePathPrimary} | sql_instance={connSafety.DataSource} | error={verifySafetyErr ?? "(empty)"}");

                                                    await RunRestoreUiAsync(() =>
                                                    {
                                                        RestoreProgressCommand(0.0, false);
                                                    });
                                                    throw CreateSqlSafetyBackupFailureException(
                                                        sqlFriendlyShort, shortNoPath,
                                                        string.IsNullOrWhiteSpace(verifySafetyErr)
                                                            ? null
                                                            : new Exception(verifySafetyErr));
                                                }

                                                AppendSqlRestoreDiagLine("safety backup verify completed");
                                                // The path is kept only after verification succeeds,
                                                // so the history entry names a safety backup only
                                                // when a verified one exists.
                                                overwriteSafetyBackupPath =
                                                    lastSafetyFullPath ?? safetyFilePathPrimary;

                                                await RunRestoreUiAsync(() =>
                                                {
                                                    RestoreProgressCommand(RestorePhaseSqlSafetyBackupVerified,
                                                        true);
                                                });
                                            }
                                        }
                                    }
                                }

                                // The restore itself runs with whatever entry the steps above
                                // settled on: the original .sql, a staged .bak or a fallback copy.
                                await RunRestoreUiAsync(
                                    () => { RestoreProgressCommand(RestorePhaseSqlStartRestore, true); });
                                var resultMessage = await RestoreSqlBackupAsync(sqlWorkEntry,
                                    connectionString, sqlRestoreMode, GetRestoreCancellationToken());
                                // On success the history status also carries the safety-backup
                                // path when one was taken; otherwise it is the plain success text.
                                var successHistoryStatus = overwriteSafetyBackupPath is not null
                                    ? string.Format(_uiLanguageService.T("restore.sql.overwriteSafetyHistoryOk", "{0} — Overwrite öncesi yerel güvenlik yedeği: {1}"), _uiLanguageService.T("restore.history.status.success", "Başarılı"), overwriteSafetyBackupPath)
                                    : _uiLanguageService.T("restore.history.status.success", "Başarılı");
                                AddRestoreHistoryRecord(backup, resultMessage, successHistoryStatus);
                                perItemSucceeded = true;
                                sqlSuccessCount++;
                            }
                            catch (OperationCanceledException ocex)
                            {
                                sqlAnyFailure = true;
                                sqlLastErr = ocex.Message;
                                AppendSqlRestoreDiagLine(
                                    $"SQL restore temp left in place for diagnosis (success={perItemSucceeded}). ZIP work dir: {zipExtractWork ?? "—"}; .bak path: {sqlWorkEntry?.SourceFullPath ?? "—"}");
                                AddRestoreHistoryRecord(backup, "-", "İptal: " + ocex.Message);
                                await RunRestoreUiAsync(() =>
                                {
                                    RestoreProgressCommand(0.0, false);
                                });
                                LocalizedMessageBox.ShowRaw(
                                    string.Format(_uiLanguageService.T("restore.operation.errorFriendlyPerItem", "“{0}” geri yüklenirken bir sorun oluştu."), backup.BackupName) +
                                    "\n\n" + ocex.Message,
                                    "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                            catch (Exception ex)
                            {
                                sqlAnyFailure = true;
                                sqlFailedCount++;
                                var isSafetyBackupFailure = TryGetSqlSafetyBackupErrorMessages(ex, out var shortMessage,
                                    out var detailedMessage);
                                var shownErr = isSafetyBackupFailure ? shortMessage : ex.Message;
                                var historyErr = isSafetyBackupFailure ? detailedMessage : ex.Message;
                                sqlLastErr = shownErr;
                                AppendSqlRestoreDiagLine(
                                    $"SQL restore temp left in place for diagnosis (success={perItemSucceeded}). ZIP work dir: {zipExtractWork ?? "—"}; .bak path: {sqlWorkEntry?.SourceFullPath ?? "—"}");
                                AddRestoreHistoryRecord(backup, "-", "Hata: " + shownErr);
                                await RunRestoreUiAsync(() =>
                                {
                                    RestoreProgressCommand(0.0, false);
                                });
                                var perFail = string.Format(_uiLanguageService.T("restore.operation.errorFriendlyPerItem", "“{0}” geri yüklenirken bir sorun oluştu."), backup.BackupName)
                                              + "\n\n" + historyErr;
                                LocalizedMessageBox.ShowRaw(
                                    isSafetyBackupFailure ? historyErr : perFail,
                                    isSafetyBackupFailure
                                        ? _uiLanguageService.T("restore.sql.safetyBackupDialogTitle", "Güvenlik yedeği alınamadı")
                                        : "Backup",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            finally
                            {
                                // Cleanup runs only after a successful restore; failed or
                                // cancelled items keep their staging and extraction folders, as
                                // the diagnostic line in each catch states.
                                if (perItemSucceeded && sqlWorkEntry is not null)
                                {
                                    if (string.Equals(Path.GetExtension(sqlWorkEntry.SourceFullPath), ".bak",
                                            StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Staging cleanup is keyed off the final .bak path, which
                                        // may be a staged or fallback copy rather than the source.
                                        SqlRestoreArchiveHelper.TryDeleteSqlRestoreStagingFolder(
                                            sqlWorkEntry.SourceFullPath,
                                            AppendSqlRestoreDiagLine);
                                    }

                                    // The GUID extraction folder of a ZIP source is deleted
                                    // recursively; a delete failure is logged and never fails the
                                    // restored item.
                                    if (!string.IsNullOrWhiteSpace(zipExtractWork) &&
                                        Directory.Exists(zipExtractWork))
                                        try
                                        {
                                            Directory.Delete(zipExtractWork, true);
                                            AppendSqlZipRestoreLine("Geçici klasör silindi: " + zipExtractWork);
                                        }
                                        catch (Exception ex)
                                        {
                                            AppendSqlZipRestoreLine("Geçici klasör silinemedi (" + zipExtractWork +
                                                                    "): " + ex.Message);
                                        }
                                }
                            }
                        }

                        // Clamped at zero; for example 5 selected with 3 succeeded and 1 failed
                        // gives 1 skipped, such as a disk-space refusal or a cancellation.
                        var sqlSkippedCount =
                            Math.Max(0, total - sqlSuccessCount - sqlFailedCount);

                        await RunRestoreUiAsync(() => { UpdateRestoreOperationSummaryUi(); });
                        // Any failure or cancellation selects the partial summary; the
                        // full-success text appears only when every processed item restored,
                        // although refused items can still show as skipped in the counts.
                        if (sqlAnyFailure)
                            LocalizedMessageBox.Show(
                                string
                                    .Format(_uiLanguageService.T("restore.operation.sqlRestorePartialSummary", "SQL geri yükleme bitti; bazı dosyalar başarısız veya atlandı.\n{0}\nToplam seçilen: {1}"), FormatRestoreOutcomeSummary(sqlSuccessCount, sqlFailedCount, sqlSkippedCount),
                                        total),
                                "Backup",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        else
                            LocalizedMessageBox.Show(
                                string
                                    .Format(
                                        _uiLanguageService.T("restore.operation.sqlRestoreFullSuccessSummary",
                                            "SQL geri yükleme tamamlandı.\n{0}\nİşlenen dosya: {1}"), FormatRestoreOutcomeSummary(sqlSuccessCount, sqlFailedCount, sqlSkippedCount), total),
                                "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    finally
                    {
                        // The progress UI is torn down before the gate is released, so the next
                        // SQL restore cannot start while this shell is still shown.
                        await TeardownRestoreOperationUiAsync(true);
                        SqlRestoreConcurrencyGate.Release();
                    }
                }
                finally
                {
                    uiPushSql.Pop("restore");
                }

                break;
            }
            // File-system and other targets restore the backups in PickedRestoreBackups into the
            // target folder; this branch does not use the SQL gate.
            case "File System":
            case "Other":
            {
                if (string.IsNullOrWhiteSpace(TxtRestorePath.Text))
                {
                    LocalizedMessageBox.Show("Lütfen hedef restore klasörünü giriniz.", "Backup",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                }

                // An empty picked list stops here even when catalogue entries were selected above.
                if (PickedRestoreBackups.Count == 0)
                {
                    LocalizedMessageBox.Show(
                        "Önce «Sunucudan yedek seç» ile yedeği seçin, sonra geri yükleyin.",
                        "Backup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    break;
                }

                // The picked list and target text are copied once, so changes made in the UI
                // during the loop do not affect this run.
                var selBackups = PickedRestoreBackups.ToList();
                var targetRoot = TxtRestorePath.Text;
                var totalPath = selBackups.Count;

                var uiPushPath = App.ServiceProvider.GetRequiredService<GlobalUiActivityService>();
                uiPushPath.Push("restore", _uiLanguageService.T("status.restorePath", "Yedek dosyaya geri yükleniyor..."),
                    "AccentWarningBrush");
                try
                {
                    BeginRestoreOperationShell(true, totalPath);

                    for (var i = 0; i < selBackups.Count; i++)
                    {
                        // As in the SQL branch, a cancellation thrown here bypasses the per-item
                        // handlers and skips the final message, running only the teardown finally.
                        ThrowIfRestoreCancelled();
                        var backup = selBackups[i];
                        await RunRestoreUiAsync(() =>
                        {
                            _restorePathStatus = $"{i + 1}/{selBackups.Count}: {backup.BackupName}";
                            RestorePathStatusChanged?.Invoke();
                            UpdateRestoreOperationSummaryUi();
                        });

                        var perItem = false;
                        try
                        {
                            // The target file path is derived from the target root and the backup
                            // name, and its parent folder is created before extraction starts.
                            var targetPath = BuildRestoreTargetFilePath(targetRoot, backup.BackupName);
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                            await RunRestoreUiAsync(() => { RestoreProgressSegmentCommand(); });
                            await RestoreArchiveFromRestoreEntryAsync(backup, targetPath, GetRestoreCancellationToken());
                            // The success status names both the application data root and the
                            // quoted full target path.
                            var successPath = string.Format(_uiLanguageService.T("restore.history.pathStatusSuccess", "Başarılı — veri klasörü: {0} — tam hedef: {1}"), AbClientPaths.AppDataAbRoot(), FormatDisplayPathQuoted(targetPath));
                            AddRestoreHistoryRecord(backup, $"Hedef Klasör: {targetRoot}", successPath);
                            perItem = true;
                        }
                        catch (OperationCanceledException)
                        {
                            AddRestoreHistoryRecord(backup, $"Hedef Klasör: {targetRoot}",
                                string.Format(_uiLanguageService.T("restore.history.cancelledWithMessage", "İptal: {0}"), _uiLanguageService.T("restore.user.cancelled", "Kullanıcı tarafından iptal edildi.")));
                            await RunRestoreUiAsync(() =>
                            {
                                RestoreProgressCommand(0.0, false);
                            });
                            break;
                        }
                        catch (Exception ex)
                        {
                            AddRestoreHistoryRecord(backup, $"Hedef Klasör: {targetRoot}",
                                string.Format(_uiLanguageService.T("restore.history.statusError", "Hata: {0}"), ex.Message));
                            MessageBox.Show(
                                string.Format(_uiLanguageService.T("restore.operation.errorFriendlyPerItem", "“{0}” geri yüklenirken bir sorun oluştu."), backup.BackupName) +
                                "\n\n" + ex.Message,
                                "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                            await RunRestoreUiAsync(() =>
                            {
                                RestoreProgressCommand(0.0, false);
                            });
                        }
                        finally
                        {
                            // The path segment advances only for items that restored successfully.
                            if (perItem)
                                await RunRestoreUiAsync(() => { RestorePathSegmentCommand(); });
                        }
                    }

                    await RunRestoreUiAsync(() => { UpdateRestoreOperationSummaryUi(); });
                    // This closing message is shown whenever the loop ends normally, including
                    // after a cancellation break or per-item errors.
                    MessageBox.Show("Seçilen restore işlemi başlatıldı.", "Backup", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                finally
                {
                    // Teardown and the activity pop run even when ThrowIfRestoreCancelled throws
                    // out of the loop.
                    await TeardownRestoreOperationUiAsync(true);
                    uiPushPath.Pop("restore");
                }

                break;
            }
        }
    }
}
