/*
 * Handles the settings page's save, whole-configuration JSON export and import, and server
 * snapshot upload, restore and flush, all acting on the ClientConfiguration resolved from
 * App.ServiceProvider. Every handler re-resolves that configuration and changes its properties
 * rather than swapping the object. Saving first passes an update-guard check, then copies form
 * controls onto the configuration, checks any certificate path and persists. Import and server
 * restore follow one order: overwrite the resolved configuration, save it locally, reload the form
 * and reapply the theme. Each path that finishes successfully clears _isDirty, and sync actions
 * call RefreshSettingsSyncStatusUi so the status line matches the snapshot service.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupClient.UI.Services;
using BackupClient.SqlBackup;
using BackupClient.UI.Views;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Models;
using Shared.Contracts.DTOs;
using System.Text.Json;
using BackupClient.Core.Services;

namespace BackupClient.UI.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Writes every form value onto the shared configuration before the certificate check runs.
        /// A return on a certificate problem therefore skips SaveClientConfig, but the values
        /// already written stay on the in-memory instance.
        /// </summary>
        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // When a required update is active the guard has already shown its dialog, so the
            // handler stops without touching the configuration.
            if (!EnsureUpdateGuardAllowsCriticalAction())
            {
                return;
            }

            try
            {
                // This is the same resolved instance the import, restore and sync handlers use, so
                // the assignments below are visible to them at once.
                var config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                // Used only in the log message after saving; SaveClientConfig decides the write
                // target itself.
                var configPath = Shared.Contracts.Models.AbClientPaths.ClientConfigPath();

                config.LogLevel = GetSelectedLogLevel();
                config.UiTheme = GetSelectedTheme();
                // The font is not picked separately; it always follows the selected theme.
                config.UiFontFamily = ThemeManager.DefaultFontForTheme(config.UiTheme);
                config.ApiEndpointServers = ParseApiServerListText(TxtApiServerList.Text);
                // Only an explicit unchecked state turns fan-out off; an indeterminate (null)
                // checkbox counts as enabled.
                config.SendTicketToAllApiServers = ChkTicketFanoutAll.IsChecked != false;
                // Here null counts as unchecked, so async mode needs an explicit check.
                config.UseAsyncBackup = RbAsync.IsChecked == true;
                config.BackupPerformanceProfile = GetSelectedBackupPerformanceProfile();
                // Text that does not parse leaves the previous MaxParallelUploads unchanged. A
                // parsed value is clamped, so 0 becomes 1 and 40 becomes 16.
                if (int.TryParse(TxtMaxParallelUploads.Text?.Trim(), out var maxParallelUploads))
                {
                    config.MaxParallelUploads = Math.Clamp(maxParallelUploads, 1, 16);
                }

                config.AutoDeleteLocalBackupsEnabled = ChkAutoDeleteLocalBackups.IsChecked == true;
                config.AutoDeleteLocalBackupsAfterDays = ParseRetentionDaysOrDefault(TxtAutoDeleteLocalDays.Text, 60);
                config.AutoDeleteServiceBackupsEnabled = ChkAutoDeleteServiceBackups.IsChecked == true;
                config.AutoDeleteServiceBackupsAfterDays = ParseRetentionDaysOrDefault(TxtAutoDeleteServiceDays.Text, 60);
                config.AutoDeleteFtpBackupsEnabled = ChkAutoDeleteFtpBackups.IsChecked == true;
                config.AutoDeleteFtpBackupsAfterDays = ParseRetentionDaysOrDefault(TxtAutoDeleteFtpDays.Text, 60);
                // Creates the restore settings object when the loaded configuration has none, so
                // the path assignment cannot hit null. Null text is stored as an empty string.
                config.SqlRestore ??= new SqlRestoreSettings();
                config.SqlRestore.FallbackNetworkPath = (TxtSqlRestoreFallbackUncPath.Text ?? string.Empty).Trim();
                // Geriye dönük uyumluluk alanlarını da güncel tut.
                config.AutoDeleteBackupsEnabled =
                    config.AutoDeleteLocalBackupsEnabled ||
                    config.AutoDeleteServiceBackupsEnabled ||
                    config.AutoDeleteFtpBackupsEnabled;
                // The legacy single day count is the smallest positive value among the three
                // per-target counts, whichever targets are enabled. For example 30, 0 and 90 give
                // 30, and if none is positive the result is 60.
                config.AutoDeleteBackupsAfterDays = Enumerable
                    .Where(
                        new[]
                        {
                            config.AutoDeleteLocalBackupsAfterDays,
                            config.AutoDeleteServiceBackupsAfterDays,
                            config.AutoDeleteFtpBackupsAfterDays
                        },
                        delegate(int x)
                        {
                            // Drops zero and negative counts so they cannot become the minimum.
                            return x > 0;
                        })
                    .DefaultIfEmpty(60)
                    .Min();

                // Sertifika yolu işlenmesi ve doğrulanması
                var certPath = TxtClientCert.Text?.Trim();
                // A non-blank path is validated and assigned; a blank one takes the else branch
                // and clears the stored path.
                if (!string.IsNullOrWhiteSpace(certPath))
                {
                    // Dosya var mı kontrol et
                    if (!File.Exists(certPath))
                    {
                        LocalizedMessageBox.Show(
                            $"Sertifika dosyası bulunamadı:\n{certPath}\n\nLütfen dosya yolunu kontrol edin.",
                            "Sertifika Hatası",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // Sertifika geçerli mi kontrol et
                    try
                    {
                        // Loads the file with an empty password only as a test. A
                        // password-protected or unreadable file throws, and the catch below
                        // cancels the save.
                        var testCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                            certPath,
                            string.Empty,
                            System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.DefaultKeySet);

                        // Logging the subject confirms which certificate was accepted.
                        _logger?.Information("Sertifika doğrulandı: {Path}, Konu: {Subject}",
                            certPath, testCert.Subject);
                    }
                    catch (Exception certEx)
                    {
                        var certErrorMsg = $"Sertifika yüklenemedi:\n{certPath}\n\nHata: {certEx.Message}";
                        // The hint depends only on the exception text containing either word, so
                        // whether it appears depends on the language of the runtime's message.
                        if (certEx.Message.Contains("password") || certEx.Message.Contains("şifre"))
                        {
                            certErrorMsg += "\n\nNot: Bu sertifika şifre korumalı olabilir. Şifreli sertifikalar şu anda desteklenmemektedir.";
                        }

                        LocalizedMessageBox.ShowRaw(certErrorMsg, "Sertifika Doğrulama Hatası",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // İlk sunucu bağlantısının sertifika yolunu güncelle
                    var firstServer = config.Servers.FirstOrDefault();
                    // With an empty server list, a default entry is created pointing to localhost
                    // on the API HTTPS port, with TLS on and this certificate.
                    if (firstServer == null)
                    {
                        // Hiç sunucu yoksa yeni bir tane oluştur
                        firstServer = new ServerConnection
                        {
                            Name = "Default",
                            Host = "localhost",
                            Port = JalriDexEnvironment.ApiHttpsListenPort,
                            UseTls = true,
                            CertificatePath = certPath
                        };
                        config.Servers.Add(firstServer);
                    }
                    else
                    {
                        firstServer.CertificatePath = certPath;
                        // Sertifika yolu girilmişse TLS'i otomatik aktif et
                        if (!firstServer.UseTls)
                        {
                            // A certificate path forces TLS on for an existing server; it is never
                            // switched off here.
                            firstServer.UseTls = true;
                        }
                    }
                }
                else
                {
                    // Sertifika yolu boş ise, mevcut sertifika yollarını temizle
                    var firstServer = config.Servers.FirstOrDefault();
                    if (firstServer != null)
                    {
                        // Clearing the path leaves UseTls as it was and touches only the first
                        // server.
                        firstServer.CertificatePath = null;
                    }
                }

                // Reached only after any certificate has loaded, so a rejected certificate path is
                // never persisted.
                SaveClientConfig(config);
                _logger?.Information("Ayarlar kaydedildi: {Path}", configPath);

                // The summary repeats the saved values so the user can check what was actually
                // stored, including clamped and defaulted numbers.
                var resultMsg = $"Ayarlar başarıyla kaydedildi.";
                if (!string.IsNullOrWhiteSpace(certPath))
                {
                    resultMsg += $"\n\nSertifika yolu: {certPath}";
                }
                resultMsg += $"\n\nLog Seviyesi: {config.LogLevel}";
                resultMsg += $"\nAPI Sunucu Sayısı: {config.ApiEndpointServers.Count}";
                resultMsg += $"\nTicket fan-out: {(config.SendTicketToAllApiServers ? "Tüm sunucular" : "İlk başarılı sunucu")}";
                resultMsg += $"\nYedekleme modu: {(config.UseAsyncBackup ? "Asenkron" : "Senkron")}";
                resultMsg += $"\nPerformans profili: {config.BackupPerformanceProfile}";
                // Shown as at least 1 even if the stored value is lower.
                resultMsg += $"\nAsenkron paralellik: {Math.Max(1, config.MaxParallelUploads)}";
                resultMsg += $"\nLocal retention: {(config.AutoDeleteLocalBackupsEnabled ? $"Açık ({config.AutoDeleteLocalBackupsAfterDays} gün)" : "Kapalı")}";
                resultMsg += $"\nServis retention (Backup Server): {(config.AutoDeleteServiceBackupsEnabled ? $"Açık ({config.AutoDeleteServiceBackupsAfterDays} gün)" : "Kapalı")}";
                resultMsg += $"\nFTP retention: {(config.AutoDeleteFtpBackupsEnabled ? $"Açık ({config.AutoDeleteFtpBackupsAfterDays} gün)" : "Kapalı")}";
                resultMsg += $"\nTema: {config.UiTheme} ({config.UiFontFamily})";

                LocalizedMessageBox.Show(resultMsg, "Ayarlar Kaydedildi",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // The new theme is applied only after the save has succeeded. The snapshot push is
                // started without awaiting, so its result and any fault are not handled here.
                ThemeManager.ApplyFromConfiguration(config);
                _ = ClientSettingsSnapshotService.PushSnapshotAsync(config);

                // Cleared only on success; any exception leaves the page marked as changed.
                _isDirty = false;
            }
            catch (Exception ex)
            {
                // The exception type name is added to the dialog because messages from file or
                // certificate APIs can be vague.
                _logger?.Error(ex, "Ayarlar kaydetme hatası");
                LocalizedMessageBox.Show(
                    $"Ayarlar kaydedilirken hata oluştu:\n\n{ex.Message}\n\nDetay: {ex.GetType().Name}",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true when the update policy permits critical work. Otherwise it shows a modal
        /// UpdateRequiredWindow and returns false. GetService may return null, which the policy
        /// call receives as is. Any exception during the check makes the method return true, so the
        /// action goes ahead.
        /// </summary>
        private bool EnsureUpdateGuardAllowsCriticalAction()
        {
            try
            {
                var guard = App.ServiceProvider.GetService<IGlobalUpdateGuard>();
                if (UpdateGuardNavigationPolicy.CanRunCriticalOperation(guard))
                {
                    return true;
                }

                Log.Warning("[Update] navigation blocked because required update is active");

                var current = guard?.Current;
                // When the guard has no current response, one is built that marks the update as
                // required with a fixed message key, so the window still has content.
                if (current == null)
                {
                    current = new UpdateCheckResponse
                    {
                        IsUpdateRequired = true,
                        MessageKey = "update.policy.requiredMessage"
                    };
                }

                var updateService = App.ServiceProvider.GetRequiredService<AutoUpdateService>();
                var languageService = App.ServiceProvider.GetRequiredService<UiLanguageService>();
                var dialog = new UpdateRequiredWindow(current, updateService, languageService);
                // Blocks until the window closes; the result is false whatever the user does in
                // it.
                dialog.ShowDialog();
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Serializes the whole resolved configuration with default System.Text.Json naming,
        /// indented. The suggested file name carries the local time as yyyyMMdd-HHmmss, and
        /// cancelling the dialog returns silently.
        /// </summary>
        private void BtnExportAllSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                var dialog = new SaveFileDialog
                {
                    Title = "Tüm ayarları dışa aktar",
                    Filter = "JSON dosyası (*.json)|*.json",
                    FileName = $"jalridex-all-settings-{DateTime.Now:yyyyMMdd-HHmmss}.json"
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(dialog.FileName, json);
                LocalizedMessageBox.Show("Tüm ayarlar dışa aktarıldı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.ShowRaw("Dışa aktarma başarısız: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnImportAllSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Tüm ayarları içe aktar",
                    Filter = "JSON dosyası (*.json)|*.json|Tüm dosyalar (*.*)|*.*"
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                var json = File.ReadAllText(dialog.FileName);
                // Uses the same default options as export, so property names must match exactly. A
                // file containing the JSON literal null yields null; malformed JSON throws and is
                // reported by the catch.
                var imported = JsonSerializer.Deserialize<ClientConfiguration>(json);
                if (imported == null)
                {
                    LocalizedMessageBox.Show("Dosyadan geçerli ayar okunamadı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var cfg = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                // The imported object is never used after this: the resolved cfg is what gets
                // saved, reloaded into the form and themed.
                ClientSettingsSnapshotService.OverwriteInPlace(cfg, imported);
                // When local saving fails the handler stops before reloading the form, although
                // cfg already holds the imported values.
                if (!ClientSettingsSnapshotService.SaveLocal(cfg, out var error))
                {
                    LocalizedMessageBox.ShowRaw("Ayarlar kaydedilemedi: " + error, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The form is refilled from cfg so the controls show the imported values; then
                // theme and server snapshot follow, with the push not awaited.
                LoadCurrentSettings();
                LoadBackupMode();
                ThemeManager.ApplyFromConfiguration(cfg);
                _ = ClientSettingsSnapshotService.PushSnapshotAsync(cfg);
                LocalizedMessageBox.Show("Tüm ayarlar içe aktarıldı. Değişiklikler uygulandı.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                _isDirty = false;
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.ShowRaw("İçe aktarma başarısız: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The status line is refreshed before the message appears, so it already reflects the push
        /// result. The success flag chooses both the title and the icon.
        /// </summary>
        private async void BtnUploadAllSettingsToServer_Click(object sender, RoutedEventArgs e)
        {
            var (success, message) = await ClientSettingsSnapshotService.PushSnapshotAsync(
                App.ServiceProvider.GetRequiredService<ClientConfiguration>());
            RefreshSettingsSyncStatusUi();
            LocalizedMessageBox.Show(message, success ? "Backup" : "Uyarı",
                MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Pulls the server snapshot, applies it to the resolved configuration, saves it and
        /// reloads the page. Unlike import, it does not push a snapshot back afterwards.
        /// </summary>
        private async void BtnRestoreAllSettingsFromServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                var (success, snapshot, message) = await ClientSettingsSnapshotService.PullSnapshotAsync(config);
                // A reported success with no snapshot is treated as a failure, so nothing is
                // overwritten.
                if (!success || snapshot == null)
                {
                    LocalizedMessageBox.ShowRaw(message, "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                ClientSettingsSnapshotService.OverwriteInPlace(config, snapshot);
                if (!ClientSettingsSnapshotService.SaveLocal(config, out var error))
                {
                    LocalizedMessageBox.ShowRaw("Sunucudan alınan ayarlar kaydedilemedi: " + error, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LoadCurrentSettings();
                LoadBackupMode();
                ThemeManager.ApplyFromConfiguration(config);
                RefreshSettingsSyncStatusUi();
                _isDirty = false;
                LocalizedMessageBox.Show("Sunucudaki tüm client ayarları geri yüklendi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.ShowRaw("Sunucudan geri yükleme başarısız: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                RefreshSettingsSyncStatusUi();
            }
        }

        /// <summary>
        /// Returns at once when any of the three controls is null, so calls made before they exist
        /// do nothing. Otherwise it builds one two-line status from the sync state and pending
        /// certificate changes and enables buttons to match.
        /// </summary>
        private void RefreshSettingsSyncStatusUi()
        {
            if (TxtSettingsSyncStatus == null || BtnFlushPendingSettingsSnapshot == null || BtnApproveServerCertChange == null)
            {
                return;
            }

            try
            {
                Func<string, string> L = LocalizedMessageBox.L;
                var state = ClientSettingsSnapshotService.GetSyncState();
                // Offline uses the amber brush and online the green one; the catch below reuses
                // the amber colour for read failures.
                var modeText = state.IsOfflineMode ? L("Offline (Önbellek Modu)") : L("Online (Senkron)");
                var modeBrush = state.IsOfflineMode
                    ? new SolidColorBrush(Color.FromRgb(255, 189, 89))
                    : new SolidColorBrush(Color.FromRgb(122, 230, 172));

                // The stored UTC timestamp is converted to local time before formatting.
                var lastSyncText = state.LastSuccessfulSyncAtUtc.HasValue
                    ? state.LastSuccessfulSyncAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")
                    : L("Henüz yok");

                // A snapshot id of zero or less is shown as none.
                var snapshotText = state.LastKnownSnapshotId > 0
                    ? $"#{state.LastKnownSnapshotId}"
                    : L("Yok");

                var pendingText = state.PendingCount > 0
                    ? string.Format(L("{0} bekleyen değişiklik"), state.PendingCount)
                    : L("0 bekleyen değişiklik");

                var conflictText = state.ConflictDetected
                    ? string.Format(L("Var ({0})"), string.IsNullOrWhiteSpace(state.LastConflictMessage) ? L("Detay yok") : state.LastConflictMessage)
                    : L("Yok");

                var pendingCerts = ClientSettingsSnapshotService.GetPendingServerCertificateChanges();
                var hasPendingCerts = pendingCerts.Count > 0;
                var certApprovalText = hasPendingCerts
                    ? string.Format(L("{0} kayıt"), pendingCerts.Count)
                    : L("Yok");

                var lastErrorRaw = string.IsNullOrWhiteSpace(state.LastSyncError) ? "-" : state.LastSyncError;
                // Errors longer than 80 characters are cut for the status line, and the full text
                // goes to the tooltip only in that case.
                var lastErrorShort = TruncateForStatus(lastErrorRaw, 80);

                TxtSettingsSyncStatus.Foreground = modeBrush;
                TxtSettingsSyncStatus.Text = string.Format(
                    L("Durum: {0} | Son Senkron: {1} | Snapshot: {2} | Bekleyen: {3}\nÇakışma: {4} | Sertifika Onayı: {5} | Son Hata: {6}"),
                    modeText,
                    lastSyncText,
                    snapshotText,
                    pendingText,
                    conflictText,
                    certApprovalText,
                    lastErrorShort);
                TxtSettingsSyncStatus.ToolTip = lastErrorRaw.Length > 80 ? lastErrorRaw : null;
                // Flushing is offered only while changes are pending.
                BtnFlushPendingSettingsSnapshot.IsEnabled = state.PendingCount > 0;
                BtnFlushPendingSettingsSnapshot.ToolTip = state.PendingCount > 0
                    ? L("Bekleyen değişiklikler sunucuya gönderilecek.")
                    : L("Bekleyen değişiklik olmadığı için pasif.");
                BtnApproveServerCertChange.IsEnabled = hasPendingCerts;
            }
            catch (Exception ex)
            {
                // When the state cannot be read, manual flushing is left enabled so pending data
                // can still be sent, and certificate approval is disabled.
                Func<string, string> L = LocalizedMessageBox.L;
                TxtSettingsSyncStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 189, 89));
                TxtSettingsSyncStatus.Text = string.Format(L("Senkron durumu okunamadı: {0}"), ex.Message);
                TxtSettingsSyncStatus.ToolTip = ex.Message;
                BtnFlushPendingSettingsSnapshot.IsEnabled = true;
                BtnFlushPendingSettingsSnapshot.ToolTip = L("Durum okunamadığı için manuel gönderime izin verildi.");
                BtnApproveServerCertChange.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns blank values and values within the limit unchanged. Longer values keep maxLength
        /// minus 3 characters plus an ellipsis, so 100 characters with a limit of 80 become 77 plus
        /// "...", exactly 80. The Math.Max guard keeps a limit below 3 from producing a negative
        /// length; a limit of 2 yields just "...".
        /// </summary>
        private static string TruncateForStatus(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
            {
                return value;
            }

            return value.Substring(0, Math.Max(0, maxLength - 3)) + "...";
        }

        /// <summary>
        /// Disables the clicked button and shows progress text while BootstrapAsync runs. Failures
        /// are only logged. The finally block always redraws the status and re-enables the button,
        /// restoring its old content or a default label when the content was blank.
        /// </summary>
        private async void BtnRefreshSettingsSyncStatus_Click(object sender, RoutedEventArgs e)
        {
            string? oldButtonContent = null;
            try
            {
                if (sender is Button btn)
                {
                    btn.IsEnabled = false;
                    // Non-string content is kept only as its ToString text, so the restored label
                    // is plain text.
                    oldButtonContent = btn.Content?.ToString();
                    btn.Content = LocalizedMessageBox.L("↻ Yenileniyor...");
                }

                TxtSettingsSyncStatus.Text = LocalizedMessageBox.L("Senkron durumu yenileniyor...");
                var config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                await ClientSettingsSnapshotService.BootstrapAsync(config);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Ayarlar senkron durumu yenileme sırasında hata oluştu.");
            }
            finally
            {
                RefreshSettingsSyncStatusUi();
                if (sender is Button localBtn)
                {
                    localBtn.IsEnabled = true;
                    localBtn.Content = string.IsNullOrWhiteSpace(oldButtonContent)
                        ? LocalizedMessageBox.L("↻ Yenile")
                        : oldButtonContent;
                }
            }
        }

        /// <summary>
        /// Asks the snapshot service to send pending changes, then redraws the status on both the
        /// normal and the exception path before the message appears.
        /// </summary>
        private async void BtnFlushPendingSettingsSnapshot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var config = App.ServiceProvider.GetRequiredService<ClientConfiguration>();
                var (success, message) = await ClientSettingsSnapshotService.TryFlushPendingSnapshotAsync(config);
                RefreshSettingsSyncStatusUi();
                LocalizedMessageBox.Show(message, success ? "Backup" : "Uyarı",
                    MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                RefreshSettingsSyncStatusUi();
                LocalizedMessageBox.ShowRaw("Pending gönderimi başarısız: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
