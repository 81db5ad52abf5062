/*
 * Code-behind for the restore page: the constructor either shows an access-denied panel or seeds
 * the target folder and a 30-day date filter, then loads backups from disk and remote and loads
 * the restore history. A restore run is framed by a UI "shell": BeginRestoreOperationShell creates
 * a fresh cancellation source, disables the action buttons and shows the progress bar.
 * SetRestoreOperationPhase, SetRestoreDetailCounter and SetRestoreOperationFailedForItem update
 * the status while the run is in progress. TeardownRestoreOperationUiAsync restores the idle
 * state, so every Begin should be matched by a Teardown. The Cancel button only signals the shared
 * token, which the restore work polls through ThrowIfRestoreCancelled.
 */
using BackupClient.Core.Restore;
using BackupClient.Core.Sql;
using BackupClient.BackupEngine;
using BackupClient.Network;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BackupClient.UI.Views.Pages
{
    public partial class RestorePage : UserControl
    {
        /// <summary>
        /// Fixed at construction; when false, no backups or history are loaded and the list is not
        /// refreshed on language changes.
        /// </summary>
        private readonly bool _hasRestorePermission;
        /// <summary>
        /// True while a restore operation is running.
        /// </summary>
        public bool IsRestoring => _restoreOperationUi.IsRestoring;

        private void NexusRestore_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally with this page's window as owner, so the handler returns only after
            // the window closes.
            var w = new NexusRestoreWindow();
            w.Owner = Window.GetWindow(this);
            w.ShowDialog();
        }

        private readonly List<BackupEntry> _allBackups = new();
        private readonly HashSet<string> _selectedBackups = new();
        private readonly HashSet<string> _visibleBackupKeys = new();
        private readonly ObservableCollection<RestoreHistoryItem> _restoreHistory = new();
        private readonly UiLanguageService _uiLanguageService;
        /// <summary>
        /// Only changes opacity while the remote-checking hint is visible; each 600 ms tick flips
        /// it between 1.0 and 0.35.
        /// </summary>
        private readonly DispatcherTimer _remoteHintBlinkTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        /// <summary>
        /// Replaced on every BeginRestoreOperationShell, which disposes the previous one; teardown
        /// leaves it in place.
        /// </summary>
        private CancellationTokenSource? _restoreCancellationSource;
        private readonly RestoreOperationUiState _restoreOperationUi = new RestoreOperationUiState();
        private bool _restoreShellEntered;

        /// <summary>
        /// Phase fractions on a 0..1 scale, in ascending order from preparing to done.
        /// </summary>
        private const double RestorePhasePreparing = 0.10;
        private const double RestorePhaseZip = 0.30;
        private const double RestorePhaseVerify = 0.50;
        private const double RestorePhaseRestoreDb = 0.90;
        private const double RestorePhaseDone = 1.0;

        private const double RestorePhaseSqlBakValidateWhenOverwriteSafety = 0.36;

        /// <summary>Şu an üzerine yazılacak DB için güvenlik .bak (İY yedeği) bölgesi.</summary>
        private const double RestorePhaseOverwriteSafetyBackupStart = 0.12;
        /// <summary>
        /// The overwrite-safety window (0.12–0.28, verified by 0.38) sits between Preparing and
        /// Verify, and the SQL .bak validation point 0.36 falls inside it.
        /// </summary>
        private const double RestorePhaseOverwriteSafetyBackupEnd = 0.28;
        private const double RestorePhaseOverwriteSafetyVerifyEnd = 0.38;

        public RestorePage(bool hasRestorePermission = true)
        {
            InitializeComponent();
            _uiLanguageService = App.ServiceProvider.GetRequiredService<UiLanguageService>();
            // Unsubscribed again in RestorePage_Unloaded so the service stops referencing this
            // page.
            _uiLanguageService.LanguageChanged += OnUiLanguageChanged;
            Unloaded += RestorePage_Unloaded;
            _hasRestorePermission = hasRestorePermission;

            _remoteHintBlinkTimer.Tick += (_, _) =>
            {
                if (TxtRemoteCheckingHint == null || TxtRemoteCheckingHint.Visibility != Visibility.Visible)
                    return;

                TxtRemoteCheckingHint.Opacity = TxtRemoteCheckingHint.Opacity >= 1.0 ? 0.35 : 1.0;
            };

            if (!_hasRestorePermission)
            {
                PnlAccessDenied.Visibility = Visibility.Visible;
                PnlRestoreContent.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Null checks guard named XAML elements before use; the restore target defaults to
                // the user's desktop.
                if (TxtRestoreTarget != null)
                {
                    TxtRestoreTarget.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }

                if (DpDateFrom != null)
                {
                    // Default filter covers the last 30 days up to today.
                    DpDateFrom.SelectedDate = DateTime.Today.AddDays(-30);
                }

                if (DpDateTo != null)
                {
                    DpDateTo.SelectedDate = DateTime.Today;
                }

                UpdateSqlAuthUi();
                LoadBackupsFromDisk();
                // Not awaited, so the constructor returns while the remote listing continues.
                LoadBackupsFromRemoteAsync(); // Background — no UI block.
                LoadRestoreHistory();
            }

            // Runs in both branches, so the access-denied panel is localized too.
            ApplyRestorePageLocalization();
        }

        private void OnUiLanguageChanged(object? sender, EventArgs e)
        {
            ApplyRestorePageLocalization();
            if (_hasRestorePermission)
            {
                // Rebuilt so list text follows the new language; skipped without permission
                // because the list was never loaded.
                RefreshBackupList();
            }
        }

        private void RestorePage_Unloaded(object? sender, RoutedEventArgs e)
        {
            _uiLanguageService.LanguageChanged -= OnUiLanguageChanged;
            // Also detaches itself, so this cleanup runs only once.
            Unloaded -= RestorePage_Unloaded;
        }


        /// <summary>
        /// True for text that reads like a progress or finished message: anything containing "(",
        /// "/" and ")", such as the "name (2/5)" detail line, or containing
        /// "tamamlandı"/"completed" in any case.
        /// </summary>
        private static bool LooksLikeRestoreProgressStatus(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Progress text like "7-Zip ile çıkarılıyor... (1/1)".
            if (text.Contains('(') && text.Contains('/') && text.Contains(')'))
            {
                return true;
            }

            if (text.Contains("tamamlandı", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("completed", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private static string TruncateRestoreStatusMessage(string message, int maxLen = 240)
        {
            if (string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }

            // CR and LF become spaces so the message fits one status line; at 240 characters plus
            // "…" the result is at most 241 characters long.
            var singleLine = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return singleLine.Length <= maxLen
                ? singleLine
                : singleLine[..maxLen] + "…";
        }

        /// <summary>
        /// Queues the action on the page's dispatcher at Normal priority; the returned task
        /// completes once the action has run on the UI thread.
        /// </summary>
        private Task RunRestoreUiAsync(Action uiAction) =>
            Dispatcher.InvokeAsync(uiAction, DispatcherPriority.Normal).Task;

        /// <summary>
        /// Tüm öğe sayacını ilerletmek yerine şu ana kadar tamamlanan öğeler + dosya içi faz, toplamın
        /// oranı.
        /// </summary>
        private static double RestoreJobProgressFraction(int indexZero, int total, double inFilePhase01)
        {
            // Guards against division by zero when no items are known.
            if (total <= 0)
            {
                return 0;
            }

            // Both the phase and the result are clamped. For example, item 1 of 4 at half progress
            // gives (1 + 0.5) / 4 = 0.375.
            return Math.Clamp((indexZero + Math.Clamp(inFilePhase01, 0d, 1d)) / total, 0d, 1d);
        }

        /// <param name="totalItemsHint">Operation start: selected item count — progress bar seed.</param>
        private void BeginRestoreOperationShell(bool showSqlDurationHint = false, int? totalItemsHint = null)
        {
            // Disposes the previous run's source before replacing it so that only the current
            // run's token can be cancelled.
            _restoreCancellationSource?.Dispose();
            _restoreCancellationSource = new CancellationTokenSource();

            // Paired with Exit in teardown; IsRestoring reads this state.
            _restoreOperationUi.Enter();
            _restoreShellEntered = true;
            // Totals below 1 are raised to 1 so progress fractions never divide by zero.
            _restoreProgressTotal = Math.Max(1, totalItemsHint ?? 1);
            _restoreProgressItemIndex = -1;
            if (BtnRestoreSelected != null)
            {
                BtnRestoreSelected.IsEnabled = false;
            }

            if (BtnDeletePermanent != null)
            {
                BtnDeletePermanent.IsEnabled = false;
            }

            if (BtnRestoreCancel != null)
            {
                BtnRestoreCancel.Visibility = Visibility.Visible;
                BtnRestoreCancel.Content = _uiLanguageService.T("restore.operation.cancel", "İptal");
                BtnRestoreCancel.IsEnabled = true;
            }

            // Global wait cursor for the whole application, reset to null in teardown.
            Mouse.OverrideCursor = Cursors.Wait;

            if (TxtRestoreOperationStatus != null)
            {
                TxtRestoreOperationStatus.Visibility = Visibility.Visible;
                TxtRestoreOperationStatus.Text = _uiLanguageService.T(
                    "restore.operation.started",
                    "Geri yükleme başlatıldı…");
            }

            if (TxtRestoreSqlHint != null)
            {
                if (showSqlDurationHint)
                {
                    TxtRestoreSqlHint.Visibility = Visibility.Visible;
                    TxtRestoreSqlHint.Text = _uiLanguageService.T(
                        "restore.operation.sqlMayTakeMinutes",
                        "Bu işlem birkaç dakika sürebilir.");
                }
                else
                {
                    TxtRestoreSqlHint.Visibility = Visibility.Collapsed;
                    TxtRestoreSqlHint.Text = string.Empty;
                }
            }

            if (RestoreProgressBar != null)
            {
                RestoreProgressBar.Visibility = Visibility.Visible;
                RestoreProgressBar.IsIndeterminate = false;
                var total = totalItemsHint ?? 1;
                // Seeds the bar at 5% of the first item, e.g. with 3 items (0 + 0.05) / 3 ≈
                // 0.0167, so the bar shows about 1.7%.
                RestoreProgressBar.Value = 100.0 * RestoreJobProgressFraction(0, Math.Max(1, total), 0.05);
            }
        }

        private void BtnRestoreCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cancel only signals the token. Any exception it raises, for example from an
                // already-disposed source, is ignored, so a click cannot crash the page.
                _restoreCancellationSource?.Cancel();
            }
            catch
            {
            }
        }

        private CancellationToken GetRestoreCancellationToken()
        {
            // Before any operation has started, no source exists and the returned token can never
            // be cancelled.
            return _restoreCancellationSource?.Token ?? CancellationToken.None;
        }

        private void ThrowIfRestoreCancelled()
        {
            if (GetRestoreCancellationToken().IsCancellationRequested)
            {
                // Carries the localized text in the exception message, so catch blocks can show it
                // to the user.
                throw new OperationCanceledException(_uiLanguageService.T(
                    "restore.operation.cancelledByUser",
                    "Geri yükleme kullanıcı tarafından iptal edildi."));
            }
        }

        private void SetRestoreOperationPhase(string key, string fallback, bool indeterminate, double? progressFraction01)
        {
            if (TxtRestoreOperationStatus != null)
            {
                TxtRestoreOperationStatus.Visibility = Visibility.Visible;
                TxtRestoreOperationStatus.Text = _uiLanguageService.T(key, fallback);
            }

            if (RestoreProgressBar == null)
            {
                return;
            }

            RestoreProgressBar.Visibility = Visibility.Visible;
            RestoreProgressBar.IsIndeterminate = indeterminate;
            // In indeterminate mode, or with no fraction given, the previous bar value is kept;
            // percentages are clamped to 0..100.
            if (!indeterminate && progressFraction01.HasValue)
            {
                RestoreProgressBar.Value = Math.Clamp(progressFraction01.Value * 100.0, 0, 100);
            }
        }

        private void SetRestoreDetailCounter(string backupName, int indexOneBased, int total)
        {
            if (TxtRestoreProgress == null)
            {
                return;
            }

            // The default format gives lines like "db.bak (2/5)", which
            // LooksLikeRestoreProgressStatus recognizes through its parentheses-and-slash test.
            TxtRestoreProgress.Text = string.Format(
                _uiLanguageService.T("restore.operation.detailLine", "{0} ({1}/{2})"),
                backupName,
                indexOneBased,
                total);
        }

        private void SetRestoreOperationFailedForItem(int indexZero, int total, string backupName, string technicalMessage)
        {
            var friendly = string.Format(
                _uiLanguageService.T("restore.operation.errorFriendlyPerItem", "“{0}” geri yüklenirken bir sorun oluştu."),
                backupName);
            var detail = string.IsNullOrWhiteSpace(technicalMessage)
                ? _uiLanguageService.T("restore.operation.errorUnknown", "Bilinmeyen hata")
                : TruncateRestoreStatusMessage(technicalMessage);
            // Sets the generic failure text and places the bar at 45% of the failed item, e.g.
            // item 2 of 4 gives (2 + 0.45) / 4 = 61.25%.
            SetRestoreOperationPhase(
                "restore.operation.failed",
                "Geri yükleme hata ile sonuçlandı.",
                false,
                RestoreJobProgressFraction(indexZero, Math.Max(1, total), 0.45));
            if (TxtRestoreOperationStatus != null)
            {
                // Overwrites the generic failure text just set, so the status shows the per-item
                // message instead.
                TxtRestoreOperationStatus.Text = friendly;
            }

            if (TxtRestoreProgress != null)
            {
                // The detail area shows the friendly message, a blank line, then the single-line
                // truncated technical text or "unknown error".
                TxtRestoreProgress.Text = friendly + "\n\n" + detail;
            }
        }

        /// <param name="keepDetailLine">True keeps the detail line text after the operation ends.</param>
        private async Task TeardownRestoreOperationUiAsync(bool keepDetailLine)
        {
            _restoreOperationUi.Exit();
            _restoreShellEntered = false;
            if (BtnRestoreSelected != null)
            {
                BtnRestoreSelected.IsEnabled = true;
            }

            if (BtnDeletePermanent != null)
            {
                BtnDeletePermanent.IsEnabled = true;
            }

            if (BtnRestoreCancel != null)
            {
                BtnRestoreCancel.Visibility = Visibility.Collapsed;
                // Hidden but left enabled, so the next BeginRestoreOperationShell starts from a
                // clickable state.
                BtnRestoreCancel.IsEnabled = true;
            }

            Mouse.OverrideCursor = null;

            if (TxtRestoreOperationStatus != null)
            {
                TxtRestoreOperationStatus.Visibility = Visibility.Collapsed;
            }

            if (TxtRestoreSqlHint != null)
            {
                TxtRestoreSqlHint.Visibility = Visibility.Collapsed;
            }

            if (RestoreProgressBar != null)
            {
                RestoreProgressBar.Visibility = Visibility.Collapsed;
            }

            if (TxtRestoreProgress != null)
            {
                // Unlike the other operation elements, the detail line stays visible; it is
                // emptied only when keepDetailLine is false, so an error or summary can stay on
                // screen.
                TxtRestoreProgress.Visibility = Visibility.Visible;
                if (!keepDetailLine)
                {
                    TxtRestoreProgress.Text = string.Empty;
                }
            }
        }

    }
}
