/*
 * Shows a WPF page that checks which SQL Server databases of a chosen backup profile have changed
 * since their last backup. It lists the results in a filterable grid and lets the user export them
 * or narrow the profile to the databases awaiting backup. On Loaded it binds the grid to the
 * default collection view over _rows and fills the profile combo from the client configuration. An
 * analysis runs either locally through the analyzer with a progress reporter, or on a remote agent
 * over TCP. Either way the result replaces _rows, is kept in _lastResult, and drives the KPI
 * counters and bars. _analyzeCts is shared by the analyse and cancel buttons, and every search or
 * filter change rebuilds the view's predicate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BackupClient.Core.Sql;
using BackupClient.SqlBackup;
using BackupClient.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Shared.Contracts;
using Shared.Contracts.Models;
using Serilog;

namespace BackupClient.UI.Views.Pages;

public partial class SqlDatabaseActivityPage : UserControl
{
    /// <summary>
    /// Logger with a fixed source context, so remote-analysis start events can be filtered apart
    /// from other log entries.
    /// </summary>
    private static readonly ILogger ActivityRemoteLog = Log.ForContext("SourceContext", "SqlDatabase.ActivityAnalysis.Remote");

    /// <summary>
    /// Backing list for the grid; it is replaced wholesale after each successful analysis and is
    /// what CSV export writes out.
    /// </summary>
    private readonly ObservableCollection<SqlDatabaseActivityRow> _rows = new();
    /// <summary>
    /// Default view over _rows; it stays null until Loaded, so filter events that arrive earlier
    /// are ignored by ApplyFilter.
    /// </summary>
    private ICollectionView? _view;
    /// <summary>
    /// Result of the last successful analysis; the backup-list button reads its rows, not the
    /// filtered grid.
    /// </summary>
    private SqlDatabaseActivityAnalysisResult? _lastResult;
    /// <summary>
    /// Token source for the running analysis; it is replaced at the start of each run and cancelled
    /// by the cancel button.
    /// </summary>
    private CancellationTokenSource? _analyzeCts;

    public SqlDatabaseActivityPage()
    {
        InitializeComponent();
        // Grid binding and profile loading wait for Loaded rather than running in the constructor.
        Loaded += SqlDatabaseActivityPage_Loaded;
    }

    private void SqlDatabaseActivityPage_Loaded(object sender, RoutedEventArgs e)
    {
        // GetDefaultView returns the same view for the same collection, so the predicate set in
        // ApplyFilter controls what the grid shows.
        _view = CollectionViewSource.GetDefaultView(_rows);
        GridResults.ItemsSource = _view;
        ReloadProfiles();
        // Runs after _view is assigned, because ApplyFilter does nothing while the view is null.
        ApplyFilter();
    }

    private void ReloadProfiles()
    {
        var cfg = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        // A null profile list becomes an empty list, so the combo never gets a null source.
        CmbSqlProfile.ItemsSource = cfg.SqlBackups ?? new List<SqlBackupConfig>();
        // Picks the first profile only when nothing is selected, so a reload keeps an existing
        // choice.
        if (CmbSqlProfile.Items.Count > 0 && CmbSqlProfile.SelectedIndex < 0)
            CmbSqlProfile.SelectedIndex = 0;
    }

    private SqlBackupConfig? GetSelectedProfile()
    {
        return CmbSqlProfile.SelectedItem as SqlBackupConfig;
    }

    /// <summary>
    /// Returns the machine part of ServerName, which is used as the agent address. Example:
    /// "DBHOST\INST" gives "DBHOST", while "DBHOST" alone is returned unchanged. A value starting
    /// with a backslash has slash 0 and is returned whole. A blank value gives an empty string,
    /// which the remote analysis rejects.
    /// </summary>
    private static string ResolveAgentHostFromProfile(SqlBackupConfig profile)
    {
        var s = profile.ServerName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var slash = s.IndexOf('\\');
        if (slash <= 0) return s;
        return s[..slash];
    }

    /// <summary>
    /// Candidate count used only for the start log entry; -1 marks it unknown when resolution
    /// throws or when All mode resolves no names, rather than reporting zero.
    /// </summary>
    private static int CountCandidateDatabasesPreview(SqlBackupConfig profile)
    {
        try
        {
            var names = SqlBackupDatabaseNameResolver.Resolve(profile);
            if (profile.DatabaseSelectionMode == SqlBackupSelectionMode.All && names.Count == 0)
                return -1;
            return names.Count;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Resolves the agent host, builds the request from the profile and its connection string, logs
    /// the start, and sends the request to the agent. A failed response becomes an exception; a
    /// successful one is mapped to the same result type the local analyzer returns.
    /// </summary>
    private static async Task<SqlDatabaseActivityAnalysisResult> AnalyzeViaRemoteAgentAsync(SqlBackupConfig profile, CancellationToken ct)
    {
        var host = ResolveAgentHostFromProfile(profile);
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException(
                "Remote Agent bilgisayarı çözümlenemedi. Profildeki «Sunucu Adı» alanına Agent’ın çalıştığı makinenin adını veya IP adresini yazın (SQL örneği HOST\\INSTANCE ise ana bilgisayar adı Agent adresi olarak kullanılır).");

        var connectionString = SqlBackupConnectionStringHelper.Resolve(profile);
        // A GUID in "N" format (32 hex digits, no dashes); it is sent in the request and written
        // to the start log entry.
        var requestId = Guid.NewGuid().ToString("N");
        // System databases are always excluded, and the agent gets fixed limits of 8 parallel
        // workers and 600 seconds. The list properties are copied with ToList, so the request
        // holds its own lists.
        var dto = new SqlDatabaseActivityAnalyzeRequestDto
        {
            RequestId = requestId,
            SqlTarget = profile.ServerName.Trim(),
            ConnectionString = connectionString,
            ProfileName = profile.Name,
            ServerName = profile.ServerName.Trim(),
            UseSqlAuth = profile.UseSqlAuth,
            SqlUser = profile.SqlUser,
            IncludeSystemDatabases = false,
            DatabaseSelectionMode = profile.DatabaseSelectionMode,
            DatabaseStates = profile.DatabaseStates?.ToList(),
            Databases = profile.Databases?.ToList(),
            MaxParallelism = 8,
            TimeoutSeconds = 600
        };

        var candidateCount = CountCandidateDatabasesPreview(profile);
        ActivityRemoteLog.Information(
            "SqlDatabase.ActivityAnalysis.Remote.Start AgentHost={AgentHost} SqlTarget={SqlTarget} RequestId={RequestId} DatabaseCountCandidate={Count}",
            host,
            dto.SqlTarget,
            requestId,
            candidateCount);

        // The profile's own agent port is used when positive, otherwise the default remote agent
        // port; either one then goes through the port normaliser.
        var port = JalriDexEnvironment.NormalizeRemoteAgentListenPort(
            profile.SqlClientAgentPort > 0 ? profile.SqlClientAgentPort : JalriDexEnvironment.RemoteAgentTcpPort);
        var response = await SqlDatabaseActivityRemoteAgentClient.SendAnalyzeAsync(host, port, profile.SqlClientAgentAuth, dto, ct)
            .ConfigureAwait(false);
        // On failure, the agent's user message, or a generic text when it is blank, becomes the
        // exception message. The caller masks that message again and shows it.
        if (!response.Success)
        {
            // Technical detail is masked and appended on its own line only when present.
            var extra = string.IsNullOrWhiteSpace(response.TechnicalDetail) ? string.Empty : "\n" + SqlSensitiveLogMask.Mask(response.TechnicalDetail);
            throw new InvalidOperationException((string.IsNullOrWhiteSpace(response.UserMessage) ? "Remote Agent analiz başarısız." : response.UserMessage) + extra);
        }

        return MapRemoteToAnalysisResult(response);
    }

    /// <summary>
    /// Uses the agent's summary counts when a summary is present; Total falls back to the row count
    /// when there is no summary.
    /// </summary>
    private static SqlDatabaseActivityAnalysisResult MapRemoteToAnalysisResult(SqlDatabaseActivityAnalyzeResponseDto dto)
    {
        var rows = dto.Rows ?? new List<SqlDatabaseActivityRow>();
        var s = dto.Summary;
        var r = new SqlDatabaseActivityAnalysisResult
        {
            Rows = rows,
            Total = s?.Total ?? rows.Count,
            ActiveChanged = s?.ActiveChanged ?? 0,
            NoChange = s?.NoChange ?? 0,
            NeverBackedUp = s?.NeverBackedUp ?? 0,
            FullDue = s?.FullDue ?? 0,
            Error = s?.Error ?? 0,
            DurationMs = s?.DurationMs ?? 0
        };
        // Without a summary every count but Total would be 0, so they are counted from the rows.
        // Example: decisions ActiveChanged, ActiveChanged, Error give ActiveChanged 2 and Error 1,
        // with Total 3. Decisions outside the switch add to Total only.
        if (s == null && rows.Count > 0)
        {
            r.ActiveChanged = r.NoChange = r.NeverBackedUp = r.FullDue = r.Error = 0;
            foreach (var row in rows)
            {
                switch (row.Decision)
                {
                    case SqlDatabaseActivityDecision.ActiveChanged: r.ActiveChanged++; break;
                    case SqlDatabaseActivityDecision.NoChange: r.NoChange++; break;
                    case SqlDatabaseActivityDecision.NeverBackedUp: r.NeverBackedUp++; break;
                    case SqlDatabaseActivityDecision.FullDue: r.FullDue++; break;
                    case SqlDatabaseActivityDecision.Error: r.Error++; break;
                }
            }

            r.Total = rows.Count;
        }

        return r;
    }

    /// <summary>
    /// Profiles in MDF-copy or script-export mode are rejected; any other profile, local or remote
    /// agent, can be analysed.
    /// </summary>
    private static bool CanAnalyzeProfile(SqlBackupConfig p)
    {
        return !p.UseMdfBackup && !p.UseSqlScriptExport;
    }

    /// <summary>
    /// Only re-filters the grid; the rows and _lastResult of the previous profile stay until a new
    /// analysis runs.
    /// </summary>
    private void CmbSqlProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private async void BtnAnalyze_Click(object sender, RoutedEventArgs e)
    {
        var profile = GetSelectedProfile();
        if (profile == null)
        {
            LocalizedMessageBox.Show("Önce bir SQL yedekleme profili seçin.", "SQL aktivite", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!CanAnalyzeProfile(profile))
        {
            LocalizedMessageBox.Show(
                "Bu profil için analiz MDF veya script dışa aktarma modunda desteklenmez. Doğrudan SQL (.bak) veya Remote Agent profili seçin.",
                "SQL aktivite", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Any earlier token source is cancelled and disposed before a fresh one is made for this
        // run.
        _analyzeCts?.Cancel();
        _analyzeCts?.Dispose();
        _analyzeCts = new CancellationTokenSource();

        BtnAnalyze.IsEnabled = false;
        BtnCancel.IsEnabled = true;
        ProgressAnalyze.Visibility = Visibility.Visible;
        ProgressAnalyze.IsIndeterminate = false;
        ProgressAnalyze.Value = 0;
        ProgressAnalyze.Maximum = 100;
        TxtProgress.Text = "Analiz başlatılıyor...";

        // Turns (index, total) reports into a percentage. Example: Idx 3 of Total 12 sets the bar
        // to 25 and the text to "3 / 12". A Total of 0 leaves the bar at 0 with generic text.
        var sw = new Progress<(int Idx, int Total)>(p =>
        {
            Dispatcher.Invoke(() =>
            {
                ProgressAnalyze.Maximum = 100;
                ProgressAnalyze.Value = p.Total > 0 ? 100.0 * p.Idx / p.Total : 0;
                TxtProgress.Text = p.Total > 0 ? $"İşleniyor: {p.Idx} / {p.Total}" : "İşleniyor...";
            });
        });

        try
        {
            SqlDatabaseActivityAnalysisResult result;
            // The remote call reports no per-database progress, so the bar is indeterminate while
            // it runs and is switched back afterwards.
            if (profile.UseRemoteAgent)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    ProgressAnalyze.IsIndeterminate = true;
                    TxtProgress.Text = "Agent analiz yapıyor...";
                });
                result = await AnalyzeViaRemoteAgentAsync(profile, _analyzeCts.Token);
                await Dispatcher.InvokeAsync(() => { ProgressAnalyze.IsIndeterminate = false; });
            }
            else
            {
                // Local path: the analyzer gets the progress reporter, a parallelism of 8 and this
                // run's token.
                var sql = new SqlBackupService(null);
                result = await SqlDatabaseActivityAnalyzer.AnalyzeAsync(profile, sql, sw, 8, _analyzeCts.Token);
            }

            // Stores the result, replaces the rows, updates the KPIs and reapplies the current
            // filter, all on the UI thread.
            Dispatcher.Invoke(() =>
            {
                _lastResult = result;
                _rows.Clear();
                foreach (var row in result.Rows) _rows.Add(row);
                UpdateKpis(result);
                ApplyFilter();
                TxtProgress.Text = $"Tamamlandı ({result.DurationMs} ms)";
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation only changes the status text; the grid keeps whatever rows it had.
            TxtProgress.Text = "İptal edildi.";
        }
        catch (Exception ex)
        {
            // The exception message is masked before it is shown.
            var raw = SqlSensitiveLogMask.Mask(ex.Message);
            LocalizedMessageBox.ShowRaw($"Analiz hatası:\n{raw}", "SQL aktivite", MessageBoxButton.OK, MessageBoxImage.Error);
            TxtProgress.Text = "Hata.";
        }
        finally
        {
            // Runs after success, cancellation or error, restoring the buttons and hiding the
            // progress bar.
            BtnAnalyze.IsEnabled = true;
            BtnCancel.IsEnabled = false;
            ProgressAnalyze.IsIndeterminate = false;
            ProgressAnalyze.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the token; the analyse handler's catch and finally blocks reset the UI.
        _analyzeCts?.Cancel();
        TxtProgress.Text = "İptal istendi...";
    }

    private void BtnBackupActive_Click(object sender, RoutedEventArgs e)
    {
        var profile = GetSelectedProfile();
        if (profile == null || _lastResult == null)
        {
            LocalizedMessageBox.Show("Önce başarılı bir analiz çalıştırın.", "SQL aktivite", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Pending means ActiveChanged, NeverBackedUp or FullDue, taken from all rows of the last
        // result regardless of the grid filter. Names that differ only in case collapse to one
        // entry.
        var names = _lastResult.Rows
            .Where(r => r.Decision is SqlDatabaseActivityDecision.ActiveChanged or SqlDatabaseActivityDecision.NeverBackedUp
                or SqlDatabaseActivityDecision.FullDue)
            .Select(r => r.DatabaseName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0)
        {
            LocalizedMessageBox.Show("Yedek bekleyen veritabanı yok.", "SQL aktivite", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var q =
            $"Bu işlem profilin veritabanı listesini analiz sonucuna göre güncelleyecektir. " +
            $"'{profile.Name}' profili «Seçili DB'ler» moduna alınacak ve {names.Count} veritabanı listeye yazılacak. Ayarlar diske kaydedilsin mi?";
        var ask = LocalizedMessageBox.Show(q, "SQL aktivite", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ask != MessageBoxResult.Yes) return;

        var cfg = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
        // Looks up the profile by case-insensitive name in the configuration instance that gets
        // saved, so the edit lands on that instance.
        var target = cfg.SqlBackups.FirstOrDefault(x =>
            string.Equals(x.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
            LocalizedMessageBox.Show("Profil bulunamadı.", "SQL aktivite", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The profile switches to Selected mode with exactly the pending names as its database
        // list.
        target.DatabaseSelectionMode = SqlBackupSelectionMode.Selected;
        target.Databases = names;
        try
        {
            var svc = App.ServiceProvider.GetRequiredService<BackupClient.Core.Services.ConfigurationService>();
            svc.SaveConfiguration(cfg);
            LocalizedMessageBox.Show("Kaydedildi. Sunucular veya Zamanlayıcıdan yedek çalıştırabilirsiniz.", "SQL aktivite",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw($"Kayıt hatası:\n{ex.Message}", "SQL aktivite", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
        {
            LocalizedMessageBox.Show("Dışa aktarılacak satır yok.", "SQL aktivite", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The default file name is stamped with local time.
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = $"sql-activity-{DateTime.Now:yyyyMMdd-HHmmss}.csv" };
        if (dlg.ShowDialog() != true) return;

        var sb = new StringBuilder();
        // Semicolon-separated, with every field wrapped in quotes and inner quotes doubled by Csv.
        // Dates use the round-trip "O" format. Size uses invariant culture, so the decimal point
        // is always '.', and a null size gives an empty field.
        sb.AppendLine("DatabaseName;LastKnownModifyDateUtc;LastBackupTimeUtc;LastBackupType;Decision;Reason;SizeMb;Status");
        foreach (var r in _rows)
        {
            sb.AppendLine(
                $"\"{Csv(r.DatabaseName)}\";\"{r.LastKnownModifyDate:O}\";\"{r.LastBackupTimeUtc:O}\";\"{Csv(r.LastBackupType)}\";\"{r.LastDecision}\";\"{Csv(r.LastDecisionReason)}\";\"{r.EstimatedSizeMb?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""}\";\"{Csv(r.LastBackupStatus)}\"");
        }

        try
        {
            // Writes UTF-8 with a byte order mark.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LocalizedMessageBox.ShowRaw($"Kayıt hatası:\n{ex.Message}", "SQL aktivite", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        LocalizedMessageBox.Show($"Kaydedildi:\n{dlg.FileName}", "SQL aktivite", MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Doubles embedded quotes for a quoted CSV field, e.g. a"b becomes a""b; null becomes an empty
    /// string.
    /// </summary>
    internal static string Csv(string? s) => (s ?? string.Empty).Replace("\"", "\"\"");

    /// <summary>
    /// Opens the folder holding the selection-state JSON in the shell, trying to create the folder
    /// first when it is missing.
    /// </summary>
    private void BtnOpenState_Click(object sender, RoutedEventArgs e)
    {
        var path = System.IO.Path.GetDirectoryName(JalriDexEnvironment.SqlBackupSelectionStateJsonPath());
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            try
            {
                Directory.CreateDirectory(path!);
            }
            catch
            {
                LocalizedMessageBox.Show("Klasör oluşturulamadı.", "SQL aktivite", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void CmbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Rebuilds the predicate from the current search text and filter tag, then refreshes the view.
    /// Example: search "sales" with tag Pending keeps rows whose name contains "sales" in any case
    /// and whose decision is pending. A missing or unknown tag shows every decision.
    /// </summary>
    private void ApplyFilter()
    {
        if (_view == null) return;
        // Null-conditional access covers controls that are not yet available when a change event
        // fires.
        var search = TxtSearch?.Text?.Trim() ?? string.Empty;
        var filterTag = (CmbFilter?.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";
        _view.Filter = o =>
        {
            if (o is not SqlDatabaseActivityRow row) return false;
            if (!string.IsNullOrEmpty(search) && row.DatabaseName.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            return filterTag switch
            {
                "Pending" => row.Decision is SqlDatabaseActivityDecision.ActiveChanged or SqlDatabaseActivityDecision.NeverBackedUp
                    or SqlDatabaseActivityDecision.FullDue,
                "Skip" => row.Decision == SqlDatabaseActivityDecision.NoChange,
                "Errors" => row.Decision == SqlDatabaseActivityDecision.Error,
                _ => true
            };
        };
        _view.Refresh();
    }

    /// <summary>
    /// Pending is the sum of ActiveChanged, NeverBackedUp and FullDue, which matches the grid's
    /// Pending filter.
    /// </summary>
    private void UpdateKpis(SqlDatabaseActivityAnalysisResult r)
    {
        var pending = r.ActiveChanged + r.NeverBackedUp + r.FullDue;
        TxtKpiTotal.Text = r.Total.ToString();
        TxtKpiActive.Text = r.ActiveChanged.ToString();
        TxtKpiPending.Text = pending.ToString();
        TxtKpiSkip.Text = r.NoChange.ToString();
        TxtKpiError.Text = r.Error.ToString();

        // Dividing by at least 1 makes an empty result show 0% instead of NaN. Example: Total 40,
        // pending 10, NoChange 28 and Error 2 give 25%, 70% and 5%, rounded to whole numbers by
        // F0.
        var t = Math.Max(1, r.Total);
        var pPend = 100.0 * pending / t;
        var pSkip = 100.0 * r.NoChange / t;
        var pErr = 100.0 * r.Error / t;
        BarPending.Value = pPend;
        BarSkip.Value = pSkip;
        BarError.Value = pErr;
        TxtBarPendingPct.Text = $"{pPend:F0}%";
        TxtBarSkipPct.Text = $"{pSkip:F0}%";
        TxtBarErrorPct.Text = $"{pErr:F0}%";
    }
}
