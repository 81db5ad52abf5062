/*
 * Holds the bindable state of the live server backup dialog: header text, two progress bars, a
 * capped log and four ordered stage rows. Initialize must run first; it resets the run clock and
 * rebuilds the rows, whose positions are the indexes FinalizeStageState uses. Progress reports map
 * their counters into fixed bands of the overall bar, SQL items into 10–64 and file transfer into
 * 82–99. FinalizeAllStages settles rows still active or pending when the run ends.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using BackupClient.UI;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BackupClient.UI.ViewModels;

/// <summary>
/// Canlı sunucu yedeği diyaloğu — yerel adımlar + FTP yükleme; animasyon ve log ile.
/// </summary>
public partial class ServerBackupProgressViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on lines kept in LogText; older lines beyond it are dropped.
    /// </summary>
    private const int MaxUiLogLines = 350;
    /// <summary>
    /// Lines currently in LogText; trimming assumes it matches the text.
    /// </summary>
    private int _uiLogLineCount;

    [ObservableProperty]
    private string _headerPrimary = "";

    [ObservableProperty]
    private string _flowSubtitle = "";

    /// <summary>Veritabanı / disk sayıları.</summary>
    [ObservableProperty]
    private string _summaryText = "";

    [ObservableProperty]
    private string _activeDetail = "";

    [ObservableProperty]
    private string _ellipsisSuffix = "";

    [ObservableProperty]
    private string _rotatingHint = "";

    [ObservableProperty]
    private double _overallProgress;

    [ObservableProperty]
    private bool _isOverallIndeterminate = true;

    [ObservableProperty]
    private string _logText = "";

    [ObservableProperty]
    private string _logPathText = "";

    [ObservableProperty]
    private Visibility _logPathVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private bool _okEnabled;

    [ObservableProperty]
    private bool _openLogEnabled;

    [ObservableProperty]
    private Brush _activeDetailBrush = Brushes.White;

    /// <summary>Örn. "İlerleme: 1.234 / 5.678 (%21,7)".</summary>
    [ObservableProperty]
    private string _transferCounterText = "";

    public ObservableCollection<BackupStageRowVm> Stages { get; } = new();

    [ObservableProperty]
    private Visibility _uploadDetailVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private double _uploadProgress;

    [ObservableProperty]
    private bool _isUploadIndeterminate;

    [ObservableProperty]
    private string _uploadDetail = "";

    /// <summary>Run time shown when the run ends, measured from <see cref="Initialize"/>.</summary>
    [ObservableProperty]
    private string _runtimeElapsedText = "";

    /// <summary>
    /// Reset by Initialize, so elapsed time covers only the current run.
    /// </summary>
    private DateTime _startedUtc = DateTime.UtcNow;

    public void ShowUploadDetail(bool show) => UploadDetailVisibility = show ? Visibility.Visible : Visibility.Collapsed;

    public void NotifyRuntimeElapsed()
    {
        // Hours appear only from one hour up: 75 min 5 s gives "Süre: 01:15:05", and 125 s gives
        // "Süre: 02:05".
        var span = DateTime.UtcNow - _startedUtc;
        RuntimeElapsedText = span.TotalHours >= 1
            ? $"Süre: {(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}"
            : $"Süre: {(int)span.TotalMinutes:00}:{span.Seconds:00}";
    }

    /// <summary>
    /// Closes a stage by its place in the order: "Error" marks it failed; "Stopped" skips it unless
    /// it had already completed.
    /// </summary>
    public void FinalizeStageState(int stageIndex, string state)
    {
        // Out-of-range indexes are ignored, and any state other than Error or Stopped leaves the
        // row unchanged.
        if (stageIndex < 0 || stageIndex >= Stages.Count)
            return;
        var st = Stages[stageIndex];
        if (string.Equals(state, "Error", StringComparison.OrdinalIgnoreCase))
            st.State = BackupStageUiState.Failed;
        else if (string.Equals(state, "Stopped", StringComparison.OrdinalIgnoreCase) && st.State != BackupStageUiState.Completed)
            st.State = BackupStageUiState.Skipped;
    }

    public void ReportFileTransferProgress(int done, int total, string phaseLabel)
    {
        // With a total, done 50 of 200 shows 25.0% and sets the overall bar to 82 + 17 × 0.25 =
        // 86.25. Without a total, only a count is shown and the bar is left alone.
        if (total > 0)
        {
            var pct = done * 100.0 / total;
            TransferCounterText = $"{phaseLabel}: {done:N0} / {total:N0} (%{pct:F1})";
            OverallProgress = Math.Min(99, 82 + 17.0 * done / total);
            IsOverallIndeterminate = false;
        }
        else if (done > 0)
        {
            TransferCounterText = $"{phaseLabel}: {done:N0} dosya";
        }
    }

    public void ClearTransferCounter() => TransferCounterText = "";

    public void Initialize(
        string headerPrimary,
        string summaryText,
        string prepareTitle,
        string backupTitle,
        string zipTitle,
        string uploadTitle)
    {
        _startedUtc = DateTime.UtcNow;
        HeaderPrimary = headerPrimary;
        SummaryText = summaryText;
        FlowSubtitle = "";
        // Keys must match the names StageOrder knows, and this order fixes the indexes
        // FinalizeStageState expects.
        Stages.Clear();
        Stages.Add(new BackupStageRowVm("prepare", "⚙", prepareTitle));
        Stages.Add(new BackupStageRowVm("backup", "🗄", backupTitle));
        Stages.Add(new BackupStageRowVm("zip", "🧱", zipTitle));
        Stages.Add(new BackupStageRowVm("upload", "☁", uploadTitle));
        EnterStage("prepare");
    }

    /// <summary>
    /// Case-insensitive; an unknown key yields null, which SetStageState and MarkStageFailed
    /// ignore.
    /// </summary>
    public BackupStageRowVm? FindStage(string key)
        => Stages.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));

    public void SetStageState(string key, BackupStageUiState state)
    {
        var st = FindStage(key);
        if (st != null)
            st.State = state;
    }

    /// <summary>Belirtilen aşamayı aktif yap; daha önceki aşamaları tamamlandı, sonrakileri bekliyor bırak.</summary>
    public void EnterStage(string key)
    {
        var target = StageOrder(key);
        foreach (var s in Stages)
        {
            // Skipped and Failed rows keep their state. For EnterStage("zip"), prepare and backup
            // become Completed, zip Active, upload Pending.
            if (s.State is BackupStageUiState.Skipped or BackupStageUiState.Failed)
                continue;
            var o = StageOrder(s.Key);
            if (o < target)
                s.State = BackupStageUiState.Completed;
            else if (o == target)
                s.State = BackupStageUiState.Active;
            else
                s.State = BackupStageUiState.Pending;
        }
    }

    /// <summary>
    /// Unknown keys fall back to 0, so entering an unrecognised stage acts like entering prepare.
    /// </summary>
    private static int StageOrder(string key)
    {
        return key.ToLowerInvariant() switch
        {
            "prepare" => 0,
            "backup" => 1,
            "zip" => 2,
            "upload" => 3,
            _ => 0
        };
    }

    public void ReportSqlItemProgress(int oneBasedIndex, int total)
    {
        if (total <= 0)
            return;
        // Maps items into the 10–62 band, with 64 as a ceiling: item 3 of 4 gives 10 + 39 = 49.
        OverallProgress = Math.Min(64, 10 + 52.0 * oneBasedIndex / total);
    }

    public void FinalizeAllStages(bool hadErrors, bool zipUsed, bool uploadAttempted)
    {
        foreach (var st in Stages)
        {
            if (st.State != BackupStageUiState.Active)
                continue;
            st.State = hadErrors ? BackupStageUiState.Failed : BackupStageUiState.Completed;
        }

        // Unreached stages are all skipped after an error; otherwise zip and upload are skipped
        // when unused or not attempted, and the rest count as completed.
        foreach (var st in Stages)
        {
            if (st.State != BackupStageUiState.Pending)
                continue;
            if (hadErrors)
                st.State = BackupStageUiState.Skipped;
            else if (string.Equals(st.Key, "zip", StringComparison.OrdinalIgnoreCase) && !zipUsed)
                st.State = BackupStageUiState.Skipped;
            else if (string.Equals(st.Key, "upload", StringComparison.OrdinalIgnoreCase) && !uploadAttempted)
                st.State = BackupStageUiState.Skipped;
            else
                st.State = BackupStageUiState.Completed;
        }
    }

    public void MarkStageFailed(string key)
    {
        var st = FindStage(key);
        if (st != null)
            st.State = BackupStageUiState.Failed;
    }

    public void AppendLog(string line) => AppendLogLines(new[] { line });

    public void AppendLogLines(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
            return;
        foreach (var line in lines)
        {
            LogText += line + "\n";
            _uiLogLineCount++;
        }

        TrimUiLogIfNeeded();
        OnPropertyChanged(nameof(LogText));
    }

    private void TrimUiLogIfNeeded()
    {
        if (_uiLogLineCount <= MaxUiLogLines)
            return;
        // Steps past one newline per surplus line: with 352 lines, idx ends after the second
        // newline and the last 350 remain.
        var removeLines = _uiLogLineCount - MaxUiLogLines;
        var idx = 0;
        for (var i = 0; i < removeLines; i++)
        {
            var nl = LogText.IndexOf('\n', idx);
            // Too few newlines means count and text disagree, so both are cleared.
            if (nl < 0)
            {
                LogText = string.Empty;
                _uiLogLineCount = 0;
                return;
            }
            idx = nl + 1;
        }

        if (idx > 0)
        {
            LogText = LogText.Substring(idx);
            _uiLogLineCount = MaxUiLogLines;
        }
    }

    public void SetActiveDetailBrush(Brush brush) => ActiveDetailBrush = brush;

    /// <summary>
    /// Any value outside the cycle restarts at empty.
    /// </summary>
    public void CycleEllipsis() =>
        EllipsisSuffix = EllipsisSuffix switch { "" => ".", "." => "..", ".." => "...", _ => "" };

    public void CycleRotatingHint(string[] hints)
    {
        if (hints.Length == 0)
            return;
        // Wraps after the last hint; if the current hint is absent, IndexOf gives −1 and the first
        // hint is chosen.
        var idx = (Array.IndexOf(hints, RotatingHint) + 1 + hints.Length) % hints.Length;
        RotatingHint = hints[idx];
    }
}
