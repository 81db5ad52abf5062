/*
 * Handles the settings page's backup options, the scrolling and section layout, and the test of
 * the SQL restore UNC fallback path. The backup mode and performance profile handlers take the
 * ClientConfiguration from App.ServiceProvider, change it, write it to disk at once with
 * SaveClientConfig and set _isDirty. While _suppressDirtyTracking is set, these handlers and the
 * dirty-tracking handlers do nothing. The UNC test button passes file-system delegates and a SQL
 * Server probe to SqlUncFallbackPathTester, writes the outcome to a restore log, and shows it on a
 * colored badge and in a message box. The section expanders work as an accordion, and their scroll
 * adjustments wait on the dispatcher until layout is done.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Linq;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using BackupClient.UI.Services;
using Serilog;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// SettingsPage.xaml etkileşim mantığı
/// </summary>
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// The four looks of the UNC test badge; SetUncTestBadgeState turns each one into a background,
    /// a border and a label.
    /// </summary>
    private enum UncTestBadgeState
    {
        Idle,
        Success,
        Partial,
        Failed
    }

    /// <summary>
    /// Makes a click on the vertical scrollbar's track page the viewer up or down. It finds the
    /// scrollbar under the pointer and compares the value at the pointer with the scrollbar's
    /// current value.
    /// </summary>
    private void ScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer) return;
        var hitTest = VisualTreeHelper.HitTest(scrollViewer, e.GetPosition(scrollViewer));
        if (hitTest?.VisualHit is not DependencyObject hit) return;

        // FindVisualParent starts at the hit element's parent, so the search always goes upward
        // from the visual that was actually hit.
        var scrollBar = FindVisualParent<System.Windows.Controls.Primitives.ScrollBar>(hit);
        if (scrollBar == null || scrollBar.Orientation != System.Windows.Controls.Orientation.Vertical) return;

        var pointerPosition = e.GetPosition(scrollBar);
        var track = scrollBar.Track;
        if (track == null) return;

        // ValueFromPoint turns the pointer position on the track into a value in the scrollbar's
        // range. For example, with Value 300 and the pointer at 120, the viewer pages up.
        var pointerValue = track.ValueFromPoint(pointerPosition);
        var currentValue = scrollBar.Value;
        // Equal values fall through: nothing scrolls and the event stays unhandled, so normal
        // processing goes on.
        if (pointerValue < currentValue)
        {
            scrollViewer.PageUp();
            e.Handled = true;
        }
        else if (pointerValue > currentValue)
        {
            scrollViewer.PageDown();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks up the visual tree one level per call and returns the nearest ancestor of type T, or
    /// null once the root is passed; the child itself is never returned.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
        if (parent == null)
            return null;

        if (parent is T typed)
            return typed;

        return FindVisualParent<T>(parent);
    }

    /// <summary>
    /// Yedekleme modu değiştiğinde uygula
    /// </summary>
    private void BackupMode_Changed(object sender, RoutedEventArgs e)
    {
        try
        {
            // While dirty tracking is suppressed, a radio change is ignored completely: nothing is
            // saved and the page is not marked dirty.
            if (_suppressDirtyTracking) return;
            if (App.ServiceProvider == null) return;

            var config = App.ServiceProvider.GetRequiredService<Shared.Contracts.Models.ClientConfiguration>();
            // A missing or unchecked RbAsync gives false, which means synchronous mode.
            config.UseAsyncBackup = RbAsync?.IsChecked == true;
            UpdateBackupModeDescription();

            // Kaydet
            SaveClientConfig(config);
            // The mode is already on disk, but the page is still marked dirty, so the page-level
            // save still treats it as a pending change.
            _isDirty = true;

            _logger?.Information("Yedekleme modu değiştirildi: {Mode}", 
                config.UseAsyncBackup ? "Asenkron" : "Senkron");
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the radio state and the saved file can then differ.
            _logger?.Error(ex, "Yedekleme modu kaydedilirken hata");
        }
    }

    /// <summary>
    /// Only refreshes the hint with the default font of the chosen theme; this handler neither
    /// saves nor sets _isDirty.
    /// </summary>
    private void CmbUiTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDirtyTracking) return;
        var theme = GetSelectedTheme();
        if (TxtThemeHint != null)
            TxtThemeHint.Text = string.Format(LocalizedMessageBox.L("Aktif font: {0}"),
                BackupClient.UI.Services.ThemeManager.DefaultFontForTheme(theme));
    }

    /// <summary>
    /// Yedekleme modunu yükle
    /// </summary>
    private void LoadBackupMode()
    {
        try
        {
            // The null-forgiving access assumes the container exists; if it is null, the exception
            // is caught and logged below.
            var config = App.ServiceProvider!.GetRequiredService<Shared.Contracts.Models.ClientConfiguration>();
            if (config.UseAsyncBackup)
                RbAsync.IsChecked = true;
            else
                RbSync.IsChecked = true;

            UpdateBackupModeDescription();
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Yedekleme modu yüklenirken hata");
        }
    }

    private void UpdateBackupModeDescription()
    {
        // Returns when the text block has not been assigned yet, so it is harmless to call early.
        if (TxtBackupModeDescription == null) return;

        TxtBackupModeDescription.Text = RbAsync.IsChecked == true
            ? LocalizedMessageBox.L("Asenkron: Kaynaklar paralel işlenir, daha hızlıdır.")
            : LocalizedMessageBox.L("Senkron: Kaynaklar sırayla işlenir, daha stabil/logik ilerler.");
    }

    private void CmbBackupPerformanceProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDirtyTracking) return;
        try
        {
            if (App.ServiceProvider == null) return;
            var config = App.ServiceProvider.GetRequiredService<Shared.Contracts.Models.ClientConfiguration>();
            // The profile string is saved as returned, and the description is then refreshed from
            // the same getter.
            config.BackupPerformanceProfile = GetSelectedBackupPerformanceProfile();
            UpdateBackupPerformanceDescription();
            SaveClientConfig(config);
            _isDirty = true;
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Yedekleme performans profili kaydedilirken hata");
        }
    }

    private void UpdateBackupPerformanceDescription()
    {
        if (TxtBackupPerformanceDescription == null) return;
        var profile = GetSelectedBackupPerformanceProfile();
        // Only "Normal" and "LowImpact" have their own text; any other value, "Balanced" included,
        // gets the balanced description.
        TxtBackupPerformanceDescription.Text = profile switch
        {
            "Normal" => LocalizedMessageBox.L("Normal: CPU/IO önceliği yüksek, en hızlı yedekleme. Aktif kullanımda sistem daha fazla hissedilir."),
            "LowImpact" => LocalizedMessageBox.L("Düşük Etki: İşlem önceliği düşürülür, paralellik azaltılır. Bilgisayar kullanımını en çok korur."),
            _ => LocalizedMessageBox.L("Dengeli: Hız ve sistem kullanılabilirliği arasında önerilen denge.")
        };
        if (TxtBackupPerformanceEstimate != null)
        {
            TxtBackupPerformanceEstimate.Text = profile switch
            {
                "Normal" => LocalizedMessageBox.L("Tahmini etki: Süre en kısa, ancak bilgisayarda yavaşlama daha belirgin olabilir."),
                "LowImpact" => LocalizedMessageBox.L("Tahmini etki: Süre uzar, ancak kullanıcı tarafında donma/yavaşlama en düşük seviyede olur."),
                _ => LocalizedMessageBox.L("Tahmini etki: Süre ve sistem akıcılığı arasında genellikle en dengeli sonuç.")
            };
        }
        // The recommended badge needs exactly "Balanced", so an unknown profile shows the balanced
        // text without the badge.
        if (BdgPerformanceRecommended != null)
            BdgPerformanceRecommended.Visibility = profile == "Balanced" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the fallback UNC label, button and tooltips through UiLanguageService keys, each with a
    /// default text, and resets the badge to Idle.
    /// </summary>
    private void ApplySqlRestoreFallbackLocalization()
    {
        if (TxtSqlRestoreFallbackPathLabel != null)
            TxtSqlRestoreFallbackPathLabel.Text = _uiLanguageService.T("settings.sqlRestoreFallback.pathLabel", "SQL Restore UNC Fallback Path:");
        if (BtnTestSqlRestoreFallbackUncPath != null)
        {
            BtnTestSqlRestoreFallbackUncPath.Content = _uiLanguageService.T("settings.sqlRestoreFallback.testConnection", "Test Connection");
            BtnTestSqlRestoreFallbackUncPath.ToolTip = _uiLanguageService.T("settings.sqlRestoreFallback.testConnectionTooltip", "Test UNC fallback path access");
        }
        if (TxtSqlRestoreFallbackUncPath != null)
            TxtSqlRestoreFallbackUncPath.ToolTip = _uiLanguageService.T("settings.sqlRestoreFallback.pathHint", "\\\\SQL-SERVER\\BackupPlatform");
        if (TxtSqlRestoreFallbackUncBadge != null && BdgSqlRestoreFallbackUncTest != null)
            SetUncTestBadgeState(UncTestBadgeState.Idle);
    }

    /// <summary>
    /// Each call creates new brushes and sets the label text; it returns without effect if either
    /// element is missing.
    /// </summary>
    private void SetUncTestBadgeState(UncTestBadgeState state)
    {
        if (BdgSqlRestoreFallbackUncTest == null || TxtSqlRestoreFallbackUncBadge == null) return;
        switch (state)
        {
            case UncTestBadgeState.Success:
                BdgSqlRestoreFallbackUncTest.Background = new SolidColorBrush(Color.FromRgb(32, 122, 72));
                BdgSqlRestoreFallbackUncTest.BorderBrush = new SolidColorBrush(Color.FromRgb(58, 156, 101));
                TxtSqlRestoreFallbackUncBadge.Text = _uiLanguageService.T("settings.sqlRestoreFallback.badge.success", "Başarılı");
                break;
            case UncTestBadgeState.Partial:
                BdgSqlRestoreFallbackUncTest.Background = new SolidColorBrush(Color.FromRgb(154, 119, 36));
                BdgSqlRestoreFallbackUncTest.BorderBrush = new SolidColorBrush(Color.FromRgb(195, 149, 47));
                TxtSqlRestoreFallbackUncBadge.Text = _uiLanguageService.T("settings.sqlRestoreFallback.badge.partial", "Kısmi başarılı");
                break;
            case UncTestBadgeState.Failed:
                BdgSqlRestoreFallbackUncTest.Background = new SolidColorBrush(Color.FromRgb(146, 48, 48));
                BdgSqlRestoreFallbackUncTest.BorderBrush = new SolidColorBrush(Color.FromRgb(186, 67, 67));
                TxtSqlRestoreFallbackUncBadge.Text = _uiLanguageService.T("settings.sqlRestoreFallback.badge.failed", "Başarısız");
                break;
            default:
                BdgSqlRestoreFallbackUncTest.Background = new SolidColorBrush(Color.FromRgb(92, 103, 115));
                BdgSqlRestoreFallbackUncTest.BorderBrush = new SolidColorBrush(Color.FromRgb(122, 135, 150));
                TxtSqlRestoreFallbackUncBadge.Text = _uiLanguageService.T("settings.sqlRestoreFallback.badge.idle", "Henüz test edilmedi");
                break;
        }
    }

    /// <summary>
    /// Adds one line, stamped with local time, to Logs/restore_operations.log under the app data
    /// root, and creates the folder if needed. Every exception is swallowed, so logging cannot
    /// interrupt a test.
    /// </summary>
    private static void AppendSqlRestoreLog(string message)
    {
        try
        {
            var logPath = Path.Combine(Shared.Contracts.Models.AbClientPaths.AppDataAbRoot(), "Logs", "restore_operations.log");
            var dir = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | [SQL-RESTORE] {message}{Environment.NewLine}");
        }
        catch
        {
            // best-effort
        }
    }

    private static string BuildSqlConnectionStringForProbe(Shared.Contracts.Models.SqlBackupConfig sqlCfg)
    {
        // A port that does not parse (null, empty or text) becomes 1433. For example, ServerName "
        // db1 " with Port "" gives the data source "db1,1433".
        var port = int.TryParse(sqlCfg.Port, out var p) ? p : 1433;
        // Connects to master with an 8-second connect timeout; no user database is needed for this
        // probe.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = $"{(sqlCfg.ServerName ?? string.Empty).Trim()},{port}",
            InitialCatalog = "master",
            TrustServerCertificate = true,
            ConnectTimeout = 8
        };
        if (sqlCfg.UseSqlAuth)
        {
            // The stored password is unprotected just for this connection; a null result becomes
            // an empty password.
            var pass = BackupClient.Core.Sql.SqlConnectionPasswordVault.Unprotect(sqlCfg.SqlPasswordProtected) ?? string.Empty;
            b.IntegratedSecurity = false;
            b.UserID = sqlCfg.SqlUser ?? string.Empty;
            b.Password = pass;
        }
        else
        {
            b.IntegratedSecurity = true;
        }
        return b.ConnectionString;
    }

    /// <summary>
    /// Asks SQL Server whether it can see a file. checkedBySql is true only when the query ran,
    /// visible is true only when the server reports that the file exists, and detail is null only
    /// when it is visible.
    /// </summary>
    private static async Task<(bool checkedBySql, bool visible, string? detail)> TrySqlProbeFileVisibilityAsync(
        Shared.Contracts.Models.ClientConfiguration config,
        string testFilePath,
        CancellationToken ct)
    {
        // Uses the first SQL backup entry that has a non-blank server name; without one, the
        // result is "not checked" rather than "not visible".
        var sql = config.SqlBackups.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.ServerName));
        if (sql == null)
            return (false, false, "SQL doğrulaması yapılamadı (tanımlı SQL bağlantısı yok).");

        try
        {
            var cs = BuildSqlConnectionStringForProbe(sql);
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync(ct);
            // xp_fileexist returns three integer flags; INSERT EXEC stores them in a table
            // variable so that FileExists can be read as one scalar. The check runs on the server,
            // so it reflects what SQL Server can see, not what this client can see.
            await using var cmd = new SqlCommand(
                "DECLARE @t TABLE (FileExists int, IsDirectory int, ParentExists int);\r\n" +
                "INSERT INTO @t EXEC master.dbo.xp_fileexist @path;\r\n" +
                "SELECT TOP (1) FileExists FROM @t;", conn);
            // The path is sent as a parameter, not spliced into the SQL text.
            cmd.Parameters.AddWithValue("@path", testFilePath);
            cmd.CommandTimeout = 10;
            var scalar = await cmd.ExecuteScalarAsync(ct);
            // A null scalar, meaning no row, counts as not visible.
            var exists = Convert.ToInt32(scalar ?? 0) == 1;
            return (true, exists, exists ? null : "SQL Server test dosyasını göremedi.");
        }
        catch (Exception ex)
        {
            // Any failure (connection, login, timeout) is reported as unchecked, so the caller can
            // tell "unknown" apart from "SQL Server cannot see it".
            return (false, false, "SQL doğrulaması yapılamadı: " + ex.Message);
        }
    }

    private async void BtnTestSqlRestoreFallbackUncPath_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the button's caption so the finally block can restore it.
        var original = BtnTestSqlRestoreFallbackUncPath.Content?.ToString() ?? string.Empty;
        try
        {
            // Disabling the button keeps a second test from starting while this one is awaited.
            BtnTestSqlRestoreFallbackUncPath.IsEnabled = false;
            BtnTestSqlRestoreFallbackUncPath.Content = _uiLanguageService.T("settings.sqlRestoreFallback.testing", "Testing...");
            TxtSqlRestoreFallbackUncTestStatus.Text = _uiLanguageService.T("settings.sqlRestoreFallback.testingStatus", "Test ediliyor...");
            SetUncTestBadgeState(UncTestBadgeState.Idle);

            var testPath = (TxtSqlRestoreFallbackUncPath.Text ?? string.Empty).Trim();
            AppendSqlRestoreLog("testing UNC fallback path");

            var cfg = App.ServiceProvider!.GetRequiredService<Shared.Contracts.Models.ClientConfiguration>();
            // The tester gets all its I/O as delegates. Deleting a file that does not exist is a
            // no-op, test names are the first 10 hex characters of a dash-free GUID, and log lines
            // go to AppendSqlRestoreLog. The SQL probe cannot be cancelled; only its 8-second
            // connect timeout and 10-second command timeout limit it.
            var probe = await BackupClient.Core.Restore.SqlUncFallbackPathTester.TestAsync(
                testPath,
                Directory.Exists,
                dir =>
                {
                    Directory.CreateDirectory(dir);
                    return Task.CompletedTask;
                },
                (p, b) => File.WriteAllBytesAsync(p, b),
                p => File.ReadAllBytesAsync(p),
                path =>
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    return Task.CompletedTask;
                },
                path => TrySqlProbeFileVisibilityAsync(cfg, path, CancellationToken.None),
                () => Guid.NewGuid().ToString("N")[..10],
                AppendSqlRestoreLog);

            // Only the listed reason codes produce a write-result log line; any other code logs
            // nothing here.
            if (probe.ReasonCode == "invalid_unc_format")
                AppendSqlRestoreLog("UNC path format invalid");
            if (probe.ReasonCode == "ok")
                AppendSqlRestoreLog("UNC write test success");
            else if (probe.ReasonCode is "access_denied" or "path_not_found" or "io_error" or "write_read_failed")
                AppendSqlRestoreLog("UNC write test fail");
            // The SQL visibility result is logged as success, fail or unknown; if the check did
            // not run and is not marked unknown, nothing is logged.
            if (probe.SqlVisibilityChecked && probe.SqlVisible)
                AppendSqlRestoreLog("UNC SQL visibility test success");
            else if (probe.SqlVisibilityChecked && !probe.SqlVisible)
                AppendSqlRestoreLog("UNC SQL visibility test fail");
            else if (probe.SqlVisibilityUnknown)
                AppendSqlRestoreLog("UNC SQL visibility test unknown");
            if (probe.CleanupFailed)
                AppendSqlRestoreLog("UNC test cleanup fail");

            // Full success wins over partial, and anything else is failure; partial and failure
            // results add any Detail after a blank line.
            if (probe.IsSuccess)
            {
                TxtSqlRestoreFallbackUncTestStatus.Text = _uiLanguageService.T(
                    "settings.sqlRestoreFallback.result.success",
                    "UNC yolu erişilebilir. Control Center yazabiliyor ve SQL Server yolu görebiliyor.");
                SetUncTestBadgeState(UncTestBadgeState.Success);
                LocalizedMessageBox.Show(TxtSqlRestoreFallbackUncTestStatus.Text, "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (probe.IsPartial)
            {
                var text = _uiLanguageService.T(
                    "settings.sqlRestoreFallback.result.partial",
                    "Control Center bu yola yazabiliyor ancak SQL Server tarafından doğrulama yapılamadı. Restore sırasında SQL Server servis hesabı izinleri ayrıca gerekebilir.");
                if (!string.IsNullOrWhiteSpace(probe.Detail))
                    text += $"\n\n{probe.Detail}";
                TxtSqlRestoreFallbackUncTestStatus.Text = text;
                SetUncTestBadgeState(UncTestBadgeState.Partial);
                LocalizedMessageBox.Show(text, "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                var text = _uiLanguageService.T("settings.sqlRestoreFallback.result.fail", "UNC yolu kullanılamıyor.");
                if (!string.IsNullOrWhiteSpace(probe.Detail))
                    text += $"\n\n{probe.Detail}";
                TxtSqlRestoreFallbackUncTestStatus.Text = text;
                SetUncTestBadgeState(UncTestBadgeState.Failed);
                LocalizedMessageBox.Show(text, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // An unexpected exception shows the failure text together with the exception message
            // and sets the badge to Failed.
            TxtSqlRestoreFallbackUncTestStatus.Text = _uiLanguageService.T("settings.sqlRestoreFallback.result.fail", "UNC yolu kullanılamıyor.");
            SetUncTestBadgeState(UncTestBadgeState.Failed);
            LocalizedMessageBox.ShowRaw($"{TxtSqlRestoreFallbackUncTestStatus.Text}\n\n{ex.Message}", "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, so the button always gets its caption back and is enabled again.
            BtnTestSqlRestoreFallbackUncPath.Content = original;
            BtnTestSqlRestoreFallbackUncPath.IsEnabled = true;
        }
    }

    /// <summary>
    /// Client konfigürasyonunu kaydet
    /// </summary>
    private static void SaveClientConfig(Shared.Contracts.Models.ClientConfiguration config)
    {
        // Creates the folder if needed, writes the indented JSON over the existing file, then
        // passes the same JSON text to ClientPathsLayout.TryMirrorClientConfigJson. Exceptions
        // reach the caller, and the handlers above catch them.
        var configPath = Shared.Contracts.Models.AbClientPaths.ClientConfigPath();
        var dir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        var json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(configPath, json);
        BackupClient.Core.Configuration.ClientPathsLayout.TryMirrorClientConfigJson(json);
    }

    /// <summary>
    /// Runs the Save button handler with a synthetic event and returns true only if _isDirty is
    /// clear once that handler returns.
    /// </summary>
    public bool TrySaveChanges()
    {
        // Panelden çıkmadan önce ayarları sessizce kaydet ve sonucu döndür.
        BtnSaveSettings_Click(this, new RoutedEventArgs());
        return !_isDirty;
    }

    private void OnAnyEditorChanged(object sender, RoutedEventArgs e)
    {
        // Any routed editor change sets _isDirty, except while tracking is suppressed and except
        // for Expander header toggles.
        if (_suppressDirtyTracking) return;
        // Expander başlığına tıklayınca Toggle event'i parametre bazlı gelebilir;
        // bunu gerçek bir ayar değişikliği saymayalım.
        if (e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton toggle &&
            FindVisualParent<Expander>(toggle) != null)
        {
            return;
        }
        _isDirty = true;
    }

    /// <summary>
    /// Only selection changes that come from a ComboBox set _isDirty; SelectionChanged events
    /// bubbling up from other selectors are ignored.
    /// </summary>
    private void OnAnySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDirtyTracking) return;
        if (e.OriginalSource is ComboBox)
            _isDirty = true;
    }

    /// <summary>
    /// Accordion behavior: when one of the five main sections opens, the others close, and after
    /// layout the opened section is scrolled near the top.
    /// </summary>
    private void SettingsSection_Expanded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Expander expanded || SettingsScrollViewer == null)
            return;

        var all = new[]
        {
            ExpGeneralSettings,
            ExpLogSettings,
            ExpEmailSettings,
            ExpCertificateSettings,
            ExpApiSettings
        };

        foreach (var s in all)
        {
            if (s != null && !ReferenceEquals(s, expanded))
                s.IsExpanded = false;
        }

        // Two nested dispatches, first at Render priority and then at Loaded priority, put off
        // measuring until the expanded content has been laid out. Measuring earlier would use the
        // section's old position.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var expandedTopInViewport = expanded
                        .TransformToAncestor(SettingsScrollViewer)
                        .Transform(new Point(0, 0))
                        .Y;
                    // Açılan bölüm üstteki menü/overlay'in arkasında kalmasın.
                    var minTopPadding = 8.0;
                    // For example, offset 400 with the section top at 150 in the viewport gives
                    // 542. Offset 20 with the top at -30 gives -18, which is clamped to 0.
                    var targetOffset = Math.Max(0, SettingsScrollViewer.VerticalOffset + expandedTopInViewport - minTopPadding);
                    SettingsScrollViewer.ScrollToVerticalOffset(targetOffset);
                }
                catch
                {
                    // Layout henüz tamamlanmadığında ölçüm hatası sessizce yutulur.
                }

                try
                {
                    // Localization is applied again to the opened section's elements after layout;
                    // if the service is missing nothing happens, and any error is ignored.
                    var liveLoc = App.ServiceProvider?.GetService(typeof(UiLanguageService)) as UiLanguageService;
                    if (liveLoc != null)
                        UiAutoLocalizer.ApplyToElement(expanded, liveLoc);
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    private void ExpSyncAsyncInfo_Expanded(object? sender, RoutedEventArgs e)
    {
        // Marks the nested expander's event as handled so it does not reach the section handler,
        // then scrolls down only as far as needed to show its bottom plus 20 pixels.
        if (sender is not Expander expanded || SettingsScrollViewer == null)
            return;

        // Nested expander Expanded event'inin üst bölüm expander'larını yanlışlıkla kapatmasını engelle.
        e.Handled = true;

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var expandedTopInViewport = expanded
                        .TransformToAncestor(SettingsScrollViewer)
                        .Transform(new Point(0, 0))
                        .Y;
                    // The bottom is converted to content coordinates so it can be compared with
                    // the bottom of the viewport.
                    var expandedBottomAbsolute = SettingsScrollViewer.VerticalOffset + expandedTopInViewport + expanded.ActualHeight;
                    var viewportBottom = SettingsScrollViewer.VerticalOffset + SettingsScrollViewer.ViewportHeight;

                    // İçerik alttan kesiliyorsa, kesilen miktar kadar aşağı kaydır.
                    const double bottomBreathingRoom = 20;
                    // For example, with offset 100, top 300, height 350 and viewport 600: the
                    // bottom is 750 and the viewport ends at 700, so the overflow of 70 scrolls to
                    // 170. A negative overflow never scrolls the view up.
                    var overflow = (expandedBottomAbsolute + bottomBreathingRoom) - viewportBottom;
                    if (overflow > 0)
                    {
                        var target = SettingsScrollViewer.VerticalOffset + overflow;
                        SettingsScrollViewer.ScrollToVerticalOffset(target);
                    }
                }
                catch
                {
                    // Layout geçişlerinde ölçüm hatası olursa yut.
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }), System.Windows.Threading.DispatcherPriority.Render);
    }
}
