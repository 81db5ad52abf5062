/*
 * Restores SQL Server backups chosen on the restore page, one entry at a time, over a connection
 * to the master database. Full .bak files, full plus differential .bak chains, and .sql scripts
 * are supported. RunSqlRestoreAsync filters out entries whose files are missing, builds one
 * connection string and passes each remaining entry to RestoreSqlBackupAsync, then shows a
 * per-entry summary. RestoreSqlBackupAsync works out a source name from the backup header, the
 * script text or the file name, then overwrites that database or creates a new one. If a restore
 * that created a new database fails, that database is dropped. TryGetSqlOverwriteConfirmation is a
 * separate modal dialog that asks the user to solve a small sum before an overwrite and to choose
 * whether to take a local safety backup.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BackupClient.BackupEngine;
using BackupClient.Core;
using BackupClient.Core.Sql;
using BackupClient.Security;
using BackupClient.SqlBackup;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Serilog;
using Shared.Security;
using BackupClient.UI.Services;

namespace BackupClient.UI.Views.Pages;

public partial class RestorePage
{
    /// <summary>
    /// Builds the confirmation window in code and returns true only when the user enters the
    /// correct sum and confirms. The out value starts as true and changes to the checkbox state
    /// only after a confirmed answer.
    /// </summary>
    private bool TryGetSqlOverwriteConfirmation(out bool takeLocalSafetyBackupBeforeOverwrite)
    {
        takeLocalSafetyBackupBeforeOverwrite = true;
        bool acceptSafetyBackup = true;
        // Next's upper bound is exclusive, so each operand is 5 to 15 and the expected answer is
        // 10 to 30. For example, 7 and 12 give 19.
        int num1 = Random.Shared.Next(5, 16);
        int num2 = Random.Shared.Next(5, 16);
        int expected = num1 + num2;
        var win = new Window
        {
            Title = _uiLanguageService.T("restore.sql.overwriteConfirmTitle", "Üzerine yazma onayı"),
            Width = 640,
            MinWidth = 560,
            MinHeight = 460,
            Height = 520,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(22, 30, 72))
        };
        // With an owner window the dialog stays modal over the page and centres on it; without one
        // it centres on the screen.
        var owner = GetSqlRestoreDialogOwnerWindow();
        if (owner is not null)
        {
            win.Owner = owner;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var panel = new StackPanel {Margin = new Thickness(0, 8, 0, 0)};
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(90, 180, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 80, 80)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(20, 8, 20, 14),
            Padding = new Thickness(16, 14, 16, 14),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var tb = new TextBlock
        {
            Text = _uiLanguageService.T("restore.sql.overwriteConfirmAttention", "DİKKAT"),
            FontSize = 36,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 55, 55)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        border.Child = tb;
        panel.Children.Add(border);
        panel.Children.Add(new TextBlock
        {
            Text = _uiLanguageService.T("restore.sql.overwriteConfirmBody",
                "Mevcut veritabanının üzerine yazmayı seçtiniz. Bu işlem, hedef veritabanındaki mevcut verilerin üzerine yazılmasına ve geri alınamaz veri kaybına yol açabilir.\n\nDevam etmek için aşağıdaki işlemin sonucunu girin:"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24, 4, 24, 14),
            Foreground = new SolidColorBrush(Color.FromRgb(229, 241, 255)),
            FontSize = 14,
            LineHeight = 22
        });
        // Formatting uses the invariant culture, so the numbers never get culture-specific digits.
        // Each translated template must keep both {0} and {1}.
        panel.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.InvariantCulture, _uiLanguageService.T("restore.sql.overwriteConfirmMath", "{0} + {1} = ?"), num1, num2),
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(160, 210, 255)),
            Margin = new Thickness(24, 0, 24, 10)
        });
        var answerBox = new TextBox
        {
            Margin = new Thickness(24, 0, 24, 6),
            FontSize = 18,
            Padding = new Thickness(10, 8, 10, 8),
            MinHeight = 40
        };
        panel.Children.Add(answerBox);
        var errLbl = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 170, 170)),
            Margin = new Thickness(24, 0, 24, 10),
            FontSize = 13
        };
        panel.Children.Add(errLbl);
        var chkSafety = new CheckBox
        {
            IsChecked = true,
            Margin = new Thickness(24, 6, 24, 4),
            Foreground = new SolidColorBrush(Color.FromRgb(229, 241, 255)),
            FontSize = 14,
            Content = _uiLanguageService.T("restore.sql.overwriteSafetyBackupCheckbox",
                "Back up the current database locally before overwrite")
        };
        panel.Children.Add(chkSafety);
        panel.Children.Add(new TextBlock
        {
            Text = _uiLanguageService.T("restore.sql.overwriteSafetyBackupHint",
                "This safety backup is stored only on this computer and is not uploaded to service/FTP/cloud targets."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(42, 0, 24, 8),
            Foreground = new SolidColorBrush(Color.FromRgb(180, 195, 220)),
            FontSize = 12,
            LineHeight = 18
        });
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 12, 24, 22)
        };
        var cancel = new Button
        {
            Content = _uiLanguageService.T("restore.sql.overwriteConfirmCancel", "Vazgeç"),
            Padding = new Thickness(22, 10, 22, 10),
            Margin = new Thickness(0, 0, 12, 0),
            MinWidth = 120,
            FontSize = 14
        };
        var ok = new Button
        {
            Content = _uiLanguageService.T("restore.sql.overwriteConfirmOk", "Devam"),
            Padding = new Thickness(22, 10, 22, 10),
            MinWidth = 120,
            FontSize = 14,
            IsDefault = true
        };
        // The answer is trimmed before parsing, so " 19 " counts as 19. A wrong or non-numeric
        // answer closes the dialog with false, the same as Cancel, and the checkbox is not read.
        ok.Click += (_, _) =>
        {
            if (!int.TryParse(answerBox.Text?.Trim(), out int entered) || entered != expected)
            {
                win.DialogResult = false;
                return;
            }

            acceptSafetyBackup = chkSafety.IsChecked == true;

            win.DialogResult = true;
        };
        cancel.Click += (_, _) => win.DialogResult = false;
        // Enter in the answer box raises the OK click directly, so the check runs the same way as
        // when the button is pressed.
        answerBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        };
        win.Loaded += (_, _) => answerBox.Focus();
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);
        win.Content = panel;
        // ShowDialog returns true only when the OK handler sets DialogResult to true. Closing the
        // window from the title bar also returns false here.
        if (win.ShowDialog() != true)
        {
            return false;
        }

        // The out value is written only on the confirmed path; after a cancel the caller still
        // sees the default of true.
        takeLocalSafetyBackupBeforeOverwrite = acceptSafetyBackup;
        return true;
    }

    /// <summary>
    /// Restores every selected entry in order against one shared connection string. A failure on
    /// one entry is logged and recorded but does not stop the entries after it.
    /// </summary>
    private async Task RunSqlRestoreAsync(List<BackupEntry> selectedList)
    {
        var (loadedEntries, missingEntries) = SplitMissingEntries(selectedList);

        // When some files are missing the user decides whether to continue with only the found
        // ones. Answering No ends the run before any connection is made.
        if (missingEntries.Count > 0)
        {
            var missingNamesSql = string.Join(Environment.NewLine, missingEntries.Select(e => $"• {e.BackupName}"));
            var proceedSql = LocalizedMessageBox.ShowRaw(
                string.Format(_uiLanguageService.T("restore.sql.missingFilesBody",
                    "{0} adet seçili .bak/.sql dosyası bulunamadı. Sadece bulunan dosyalar yüklenecek;{1}{1}{2}{1}{1}Devam edilsin mi?"),
                    missingEntries.Count, Environment.NewLine, missingNamesSql),
                _uiLanguageService.T("restore.sql.missingFilesTitle", "Eksik yedek dosyaları"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
            if (!proceedSql)
            {
                SetRestoreLoadState(_uiLanguageService.T("restore.sql.loadCancelled", "Yükleme iptal edildi."));
                return;
            }
        }

        // Reached when the selection is empty or every entry is missing and the user chose to
        // continue.
        if (loadedEntries.Count == 0)
        {
            SetRestoreLoadState(_uiLanguageService.T("restore.sql.noLoadableFiles", "Yüklenecek geçerli SQL yedeği bulunamadı."), isError: true);
            return;
        }

        SetRestoreLoadState(_uiLanguageService.T("restore.sql.connecting", "Veritabanı sunucusuna bağlanılıyor..."));
        // The connection string targets master and is shared by all entries; RestoreSqlBackupAsync
        // opens its own connection from it for each entry.
        var (server, port) = ResolveSqlServerConnectionTarget();
        bool useSqlAuth = RbSqlAuth.IsChecked == true;

        string masterConnectionString = BuildSqlConnectionString(server, port, useSqlAuth, TxtSqlUsername.Text.Trim(), PwdSqlPassword.Password);
        SetRestoreLoadState(string.Format(CultureInfo.CurrentCulture,
            _uiLanguageService.T("restore.sql.yuklenyor", "Geri yükleniyor: 0 / {0}"),
            loadedEntries.Count));
        // The target mode is read once before the loop and applies to every .bak entry. The .sql
        // path ignores it.
        SqlBakRestoreTargetMode bakTargetMode = RbSqlBakRestoreDatedNew.IsChecked == true
            ? SqlBakRestoreTargetMode.DatedNewDatabase
            : SqlBakRestoreTargetMode.OverwriteExisting;

        var allSqlResults = new List<string>();
        foreach (var entry in loadedEntries)
        {
            try
            {
                var createdDatabase = await RestoreSqlBackupAsync(entry, masterConnectionString, bakTargetMode);
                allSqlResults.Add(string.Format(CultureInfo.CurrentCulture,
                    _uiLanguageService.T("restore.sql.createdNamed", "Oluşturuldu: {0} ({1})"),
                    createdDatabase, entry.BackupName));
                _restoreOperationLogs.Info($"SQL restore başarılı: {entry.SourceFullPath} -> {createdDatabase}");
            }
            catch (Exception ex)
            {
                allSqlResults.Add(string.Format(CultureInfo.CurrentCulture,
                    _uiLanguageService.T("restore.sql.failedNamed", "Başarısız: {0} ({1})"),
                    entry.BackupName, ex.Message));
                _restoreOperationLogs.Error($"SQL restore hatası: {entry.SourceFullPath}", ex);
            }
        }

        // Successes are counted by the translated "created" prefix, so in every language the
        // createdNamed template must begin with the createdPrefix text. For example, three results
        // with two starting with the prefix give 2 successes and 1 failure.
        var okCount = allSqlResults.Count(x => x.StartsWith(_uiLanguageService.T("restore.sql.createdPrefix", "Oluşturuldu"), StringComparison.CurrentCulture));
        var failCount = allSqlResults.Count - okCount;
        SetRestoreLoadState(string.Format(CultureInfo.CurrentCulture,
            _uiLanguageService.T("restore.sql.doneSummary", "Tamamlandı. Başarılı: {0}, Hatalı: {1}"),
            okCount, failCount));

        var resultMessage = string.Join(Environment.NewLine, allSqlResults);
        _restoreOperationLogs.Info($"SQL restore özet: başarılı={okCount}, hatalı={failCount}");

        LocalizedMessageBox.ShowRaw(
            resultMessage,
            _uiLanguageService.T("restore.sql.resultTitle", "SQL Restore Sonucu"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Keeps the input order in both lists. Remote entries always count as loaded without a file
    /// check; a local entry counts as loaded when a file or a directory exists at its path.
    /// </summary>
    private static (List<BackupEntry> LoadedEntries, List<BackupEntry> MissingEntries) SplitMissingEntries(List<BackupEntry> selectedList)
    {
        var loadedEntries = new List<BackupEntry>();
        var missingEntries = new List<BackupEntry>();
        foreach (var entry in selectedList)
        {
            if (entry.IsRemote || File.Exists(entry.SourceFullPath) || Directory.Exists(entry.SourceFullPath))
            {
                loadedEntries.Add(entry);
            }
            else
            {
                missingEntries.Add(entry);
            }
        }

        return (loadedEntries, missingEntries);
    }

    /// <summary>
    /// Builds a connection string to master on the given server and port, for example
    /// "localhost,1433". Restores and CREATE DATABASE must run from outside the target database,
    /// which is why master is used.
    /// </summary>
    private static string BuildSqlConnectionString(string server, int port, bool useSqlAuth, string username, string password)
    {
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = $"{server},{port}",
            InitialCatalog = "master",
            TrustServerCertificate = true,
            ConnectTimeout = 30
        };

        // With SQL authentication the user name and password go into the string; with integrated
        // security both are left out.
        if (useSqlAuth)
        {
            csb.IntegratedSecurity = false;
            csb.UserID = username;
            csb.Password = password;
        }
        else
        {
            csb.IntegratedSecurity = true;
        }

        return csb.ConnectionString;
    }

    /// <summary>
    /// Restores one entry and returns the name of the database it wrote to. Files other than .bak
    /// or .sql are rejected before any connection is opened.
    /// </summary>
    private async Task<string> RestoreSqlBackupAsync(BackupEntry entry, string masterConnectionString, SqlBakRestoreTargetMode bakTargetMode, CancellationToken ct = default)
    {
        var ext = Path.GetExtension(entry.SourceFullPath);
        if (!ext.Equals(".bak", StringComparison.OrdinalIgnoreCase) &&
            !ext.Equals(".sql", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("SQL restore yalnızca .bak ve .sql dosyaları için destekleniyor.");
        }

        await using var connection = new SqlConnection(masterConnectionString);
        await connection.OpenAsync(ct);

        // The source name decides the overwrite target. The name from
        // BuildNextRestoreDatabaseNameAsync is used for every newly created database.
        var sourceDatabaseName = await ResolveSourceDatabaseNameAsync(connection, entry, ct);
        var databaseName = await BuildNextRestoreDatabaseNameAsync(connection, sourceDatabaseName, ct);
        // Marks whether the catch block may drop databaseName. It is set just before the statement
        // that creates that database, so failures during header reads, verification or the
        // overwrite branch never trigger a drop.
        bool creationAttempted = false;
        try
        {
            if (ext.Equals(".bak", StringComparison.OrdinalIgnoreCase))
            {
        string fullPath = entry.SourceFullPath;
        string? differentialPath = null;
        // The media must hold exactly one backup set: no rows and more than one row both throw.
        await using (var header = new SqlCommand("RESTORE HEADERONLY FROM DISK = N'" +
                                                 EscapeSqlLiteral(entry.SourceFullPath) + "';", connection) { CommandTimeout = 300 })
        {
            await using var reader = await header.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct)) throw new InvalidDataException("SQL yedek başlığı boş.");
            // In RESTORE HEADERONLY output, BackupType 1 is a full database backup and 5 is a
            // differential one.
            var backupType = Convert.ToInt32(reader["BackupType"]);
            if (await reader.ReadAsync(ct)) throw new InvalidDataException("Birden fazla yedek seti içeren medya desteklenmiyor.");

            if (backupType == 5)
            {
                // For a differential, the user picks the full base on the UI dispatcher. The SQL
                // Server service reads that path, not this process, so the file must be reachable
                // from the server. Cancelling throws OperationCanceledException, and the chosen
                // base goes through VerifyRestoreSourceAsync.
                var picker = new OpenFileDialog
                {
                    Title = "Bu fark yedeğinin TAM (.bak) taban yedeğini seçin — SQL Server bu dosyayı okuyabilmelidir",
                    Filter = "SQL tam yedeği (*.bak)|*.bak",
                    CheckFileExists = true,
                    Multiselect = false
                };
                var selected = await Dispatcher.InvokeAsync(() => picker.ShowDialog());
                if (selected != true) throw new OperationCanceledException("Fark yedeği için tam taban seçimi iptal edildi.");
                fullPath = picker.FileName;
                differentialPath = entry.SourceFullPath;
                await VerifyRestoreSourceAsync(new BackupEntry { SourceFullPath = fullPath, BackupName = Path.GetFileName(fullPath) }, fullPath);
            }
            else if (backupType != 1)
            {
                throw new InvalidOperationException("Bu ekranda tam yedek veya tam + fark yedeği geri yüklenir; işlem günlüğü zincirini SQL Server araçlarıyla uygulayın.");
            }
        }

        // The chain is validated first, then RESTORE VERIFYONLY runs on the full file and, if
        // present, the differential file. Each step may take up to 7200 seconds.
        await SqlBackupEngine.ValidateRestoreChainAsync(connection, fullPath, differentialPath, ct);
        foreach (var verifyPath in new[] { fullPath, differentialPath }.Where(path => path is not null))
        {
            await using var verify = new SqlCommand("RESTORE VERIFYONLY FROM DISK = N'" + EscapeSqlLiteral(verifyPath!) + "';", connection) { CommandTimeout = 7200 };
            await verify.ExecuteNonQueryAsync(ct);
        }
        // Overwrite mode accepts only a single full backup and restores it WITH REPLACE onto the
        // sanitised source name, capped at 128 characters. The four system databases are refused.
        // It returns targetDb, and creationAttempted stays false, so a failure here never drops
        // the existing database.
        if (bakTargetMode == SqlBakRestoreTargetMode.OverwriteExisting)
        {
            if (differentialPath is not null)
                throw new InvalidOperationException("Tam + fark zinciri için yeni veritabanına geri yükleme seçin; mevcut veritabanı değiştirilmedi.");
            var targetDb = SqlBakRestoreHelper.SanitizeDbIdentifier(sourceDatabaseName, 128);
            if (targetDb.Equals("master", StringComparison.OrdinalIgnoreCase) || targetDb.Equals("model", StringComparison.OrdinalIgnoreCase) || targetDb.Equals("msdb", StringComparison.OrdinalIgnoreCase) || targetDb.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Sistem veritabanlarının üzerine yazılamaz.");
            await using var replace = new SqlCommand($"RESTORE DATABASE {SqlBakRestoreHelper.BracketQuotedIdentifier(targetDb)} FROM DISK = N'{EscapeSqlLiteral(fullPath)}' WITH RECOVERY, REPLACE;", connection) { CommandTimeout = 7200 };
            await replace.ExecuteNonQueryAsync(ct);
            return targetDb;
        }

        // New databases go into the instance's default data and log folders. A NULL log path falls
        // back to the data path, and both must be non-blank.
        string dataRoot, logRoot;
        await using (var dbPaths = new SqlCommand("SELECT CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultDataPath')), CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultLogPath'));", connection))
        {
            await using var result = await dbPaths.ExecuteReaderAsync(ct);
            if (!await result.ReadAsync(ct)) throw new InvalidOperationException("SQL hedef veri dizinleri okunamadı.");
            dataRoot = result.IsDBNull(0) ? "" : result.GetString(0);
            logRoot = result.IsDBNull(1) ? dataRoot : result.GetString(1);
        }
        if (string.IsNullOrWhiteSpace(dataRoot) || string.IsNullOrWhiteSpace(logRoot)) throw new InvalidOperationException("SQL Server varsayılan veri/log dizinlerini bildirmedi. Sunucu ayarlarını doğrulayın.");
        // The same runId and fileDestinations dictionary are passed to both relocation calls, so
        // the differential's MOVE list is built on the state the full backup's call left behind.
        var runId = Guid.NewGuid().ToString("N");
        var fileDestinations = new Dictionary<long, string>();
        Task<List<string>> MakeRelocationsAsync(string path, bool differential) => MakeRelocationAsync(
            connection, path, dataRoot, logRoot, runId, fileDestinations, differential, ct);
        var fullMoves = await MakeRelocationsAsync(fullPath, false);
        if (fullMoves.Count == 0) throw new InvalidDataException("SQL yedeği dosya listesi boş.");
        var differentialMoves = differentialPath is null
            ? new List<string>()
            : await MakeRelocationsAsync(differentialPath, true);
        // When a differential follows, the full restore uses NORECOVERY so the database stays in
        // the restoring state and can accept the differential, which then finishes WITH RECOVERY.
        // Without a differential the full restore recovers at once.
        var recovery = differentialPath is null ? "RECOVERY" : "NORECOVERY";
        var restore = $"RESTORE DATABASE [{databaseName}] FROM DISK = N'{EscapeSqlLiteral(fullPath)}' WITH {recovery}, " + string.Join(", ", fullMoves) + ";";
        creationAttempted = true;
        await using (var run = new SqlCommand(restore, connection) { CommandTimeout = 7200 })
        {
            await run.ExecuteNonQueryAsync(ct);
        }
        if (differentialPath is not null)
        {
            // MOVE clauses are appended only when the differential produced any, so the statement
            // never ends with a dangling comma.
            var movePart = differentialMoves.Count == 0 ? "" : ", " + string.Join(", ", differentialMoves);
            await using var run = new SqlCommand($"RESTORE DATABASE [{databaseName}] FROM DISK = N'{EscapeSqlLiteral(differentialPath)}' WITH RECOVERY{movePart};", connection) { CommandTimeout = 7200 };
            await run.ExecuteNonQueryAsync(ct);
        }
            }
            else
            {
        // The script is parsed into batches before the database is created, so a parse failure
        // leaves nothing to clean up.
        var scriptContent = await File.ReadAllTextAsync(entry.SourceFullPath, ct);
        IReadOnlyList<string> batches = SqlScriptExportFormat.ParseBatches(scriptContent);
        creationAttempted = true;
        await using (var createDb = new SqlCommand("CREATE DATABASE [" + databaseName + "];", connection))
        {
            await createDb.ExecuteNonQueryAsync(ct);
        }

        // Pooling is off, so disposing this connection closes the session to the new database. A
        // pooled session left open would keep the database in use when the catch block tries to
        // drop it.
        var targetConnBuilder = new SqlConnectionStringBuilder(masterConnectionString)
        {
            InitialCatalog = databaseName,
            Pooling = false
        };
        await using var targetConnection = new SqlConnection(targetConnBuilder.ConnectionString);
        await targetConnection.OpenAsync(ct);

        // Batches run in order. The first one that fails skips the rest and leads to the catch,
        // which drops the new database.
        foreach (var batch in batches)
        {
            await using var command = new SqlCommand(batch, targetConnection) { CommandTimeout = 7200 };
            await command.ExecuteNonQueryAsync(ct);
        }
            }

        return databaseName;
        }
        catch (Exception restoreError)
        {
            // Cleanup uses a fresh connection and CancellationToken.None, so a cancelled or broken
            // restore connection does not prevent the drop. DB_ID is checked first, so a database
            // that was never created is not an error. If the drop fails, an AggregateException
            // carries both errors; otherwise the original exception is rethrown with its stack
            // trace.
            if (creationAttempted)
            {
                try
                {
                    await using var cleanup = new SqlConnection(masterConnectionString);
                    await cleanup.OpenAsync();
                    await using var drop = new SqlCommand("IF DB_ID(@name) IS NOT NULL DROP DATABASE [" + databaseName + "];", cleanup) { CommandTimeout = 60 };
                    drop.Parameters.AddWithValue("@name", databaseName);
                    await drop.ExecuteNonQueryAsync(CancellationToken.None);
                }
                catch (Exception cleanupEx)
                {
                    throw new AggregateException("Geri yükleme başarısız; yalnızca yeni '" + databaseName + "' hedefi otomatik temizlenemedi. SQL yöneticisi bu hedefi kontrol etmelidir.", restoreError, cleanupEx);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Any error while reading the header or the script is swallowed, and a blank or unusable name
    /// falls through to the file-name fallback. Every candidate passes through
    /// BuildSafeSqlIdentifier.
    /// </summary>
    private static async Task<string> ResolveSourceDatabaseNameAsync(SqlConnection connection, BackupEntry entry, CancellationToken ct = default)
    {
        var ext = Path.GetExtension(entry.SourceFullPath);
        if (ext.Equals(".bak", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var query = "RESTORE HEADERONLY FROM DISK = N'" + EscapeSqlLiteral(entry.SourceFullPath) + "';";
                await using var cmd = new SqlCommand(query, connection) { CommandTimeout = 300 };
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                if (await reader.ReadAsync(ct))
                {
                    var dbName = reader["DatabaseName"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(dbName))
                    {
                        var safeHeaderName = BuildSafeSqlIdentifier(dbName);
                        if (!string.IsNullOrWhiteSpace(safeHeaderName))
                        {
                            return safeHeaderName;
                        }
                    }
                }
            }
            catch
            {
            }
        }
        else if (ext.Equals(".sql", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var content = File.ReadAllText(entry.SourceFullPath);
                // Only the first CREATE DATABASE in the file is used, and the name may contain
                // letters, digits, underscores and hyphens, with optional brackets. For example,
                // "CREATE DATABASE [Sales]" yields Sales. A USE statement is tried only when there
                // is no usable CREATE match.
                var matchCreate = Regex.Match(content, @"CREATE\s+DATABASE\s+\[?(?<db>[A-Za-z0-9_\-]+)\]?", RegexOptions.IgnoreCase);
                if (matchCreate.Success)
                {
                    var safeScriptName = BuildSafeSqlIdentifier(matchCreate.Groups["db"].Value);
                    if (!string.IsNullOrWhiteSpace(safeScriptName))
                    {
                        return safeScriptName;
                    }
                }

                var matchUse = Regex.Match(content, @"USE\s+\[?(?<db>[A-Za-z0-9_\-]+)\]?", RegexOptions.IgnoreCase);
                if (matchUse.Success)
                {
                    var safeUseName = BuildSafeSqlIdentifier(matchUse.Groups["db"].Value);
                    if (!string.IsNullOrWhiteSpace(safeUseName))
                    {
                        return safeUseName;
                    }
                }
            }
            catch
            {
            }
        }

        return InferDatabaseNameFromBackupFileName(entry.BackupName, entry.SourceFullPath);
    }

    /// <summary>
    /// Takes the backup name, or the path when the backup name is blank, and strips known suffixes
    /// in three passes. For example, "Sales_12345678_123456_full" loses "_full" in the second pass
    /// and the 8+6 digit stamp in the third, leaving "Sales"; "Sales_diff_12345678_123456" is
    /// removed whole in the first pass.
    /// </summary>
    private static string InferDatabaseNameFromBackupFileName(string backupName, string sourceFullPath)
    {
        var sourceName = string.IsNullOrWhiteSpace(backupName)
            ? Path.GetFileNameWithoutExtension(sourceFullPath)
            : Path.GetFileNameWithoutExtension(backupName);

        var cleanName = Regex.Replace(sourceName, @"_(full|diff|log|transaction)_\d{8}_\d{6}$", string.Empty, RegexOptions.IgnoreCase);
        cleanName = Regex.Replace(cleanName, @"_(full|diff|log|transaction)$", string.Empty, RegexOptions.IgnoreCase);
        cleanName = Regex.Replace(cleanName, @"_\d{8}_\d{6}$", string.Empty, RegexOptions.IgnoreCase);
        var safeName = BuildSafeSqlIdentifier(cleanName);

        // Falls back to a fixed name when nothing usable remains after cleaning.
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "RestoreDb";
        }

        return safeName;
    }
}
