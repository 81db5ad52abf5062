/*
 * Builds the settings page's whole control tree in code: a scroll viewer around a vertical stack
 * of expanders for general, log, e-mail, certificate and API settings, followed by sync status
 * text and action buttons. Controls that are reached later are stored in internal fields, which
 * stay null until InitializeComponent runs. Event handlers are attached as each control is
 * created. Three small helpers create a control, wire its events, append it to a panel and return
 * it.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Shared.Contracts;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;
using Microsoft.Win32;
using BackupClient.Core.Services;
using BackupClient.Security;
using BackupClient.UI.Services;
using WpfApplication = System.Windows.Application;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfButton = System.Windows.Controls.Button;
using WpfBorder = System.Windows.Controls.Border;
using WpfBrush = System.Windows.Media.Brush;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfWindow = System.Windows.Window;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace BackupClient.UI.Views.Pages
{
    public partial class SettingsPage : System.Windows.Controls.UserControl
    {
        internal WpfScrollViewer SettingsScrollViewer;
        internal Expander ExpGeneralSettings;
        internal WpfTextBox TxtMaxParallelUploads;
        internal WpfRadioButton RbSync;
        internal WpfRadioButton RbAsync;
        internal WpfTextBlock TxtBackupModeDescription;
        internal WpfComboBox CmbBackupPerformanceProfile;
        internal WpfBorder BdgPerformanceRecommended;
        internal WpfTextBlock TxtBackupPerformanceEstimate;
        internal WpfTextBlock TxtBackupPerformanceDescription;
        internal System.Windows.Controls.CheckBox ChkAutoDeleteLocalBackups;
        internal WpfTextBox TxtAutoDeleteLocalDays;
        internal System.Windows.Controls.CheckBox ChkAutoDeleteServiceBackups;
        internal WpfTextBox TxtAutoDeleteServiceDays;
        internal System.Windows.Controls.CheckBox ChkAutoDeleteFtpBackups;
        internal WpfTextBox TxtAutoDeleteFtpDays;
        internal WpfTextBlock TxtRetentionSummary;
        internal WpfTextBlock TxtSqlRestoreFallbackPathLabel;
        internal WpfTextBox TxtSqlRestoreFallbackUncPath;
        internal WpfButton BtnTestSqlRestoreFallbackUncPath;
        internal WpfBorder BdgSqlRestoreFallbackUncTest;
        internal WpfTextBlock TxtSqlRestoreFallbackUncBadge;
        internal WpfTextBlock TxtSqlRestoreFallbackUncTestStatus;
        internal WpfComboBox CmbUiTheme;
        internal WpfTextBlock TxtThemeHint;
        internal Expander ExpSyncAsyncInfo;
        internal Expander ExpLogSettings;
        internal WpfRadioButton RbLogFull;
        internal WpfRadioButton RbLogInfo;
        internal WpfRadioButton RbLogWarning;
        internal WpfRadioButton RbLogError;
        internal WpfTextBlock TxtLogFolder;
        internal Expander ExpEmailSettings;
        internal Expander ExpCertificateSettings;
        internal WpfTextBox TxtClientCert;
        internal WpfTextBox TxtServerCertDownloaded;
        internal WpfButton BtnDownloadServerCert;
        internal WpfTextBlock TxtServerCertMeta;
        internal Expander ExpApiSettings;
        internal WpfTextBox TxtApiServerList;
        internal System.Windows.Controls.ListBox LstApiServers;
        internal WpfTextBox TxtManualServerName;
        internal WpfTextBox TxtManualServerHost;
        internal WpfTextBox TxtManualServerPort;
        internal System.Windows.Controls.CheckBox ChkManualServerTls;
        internal System.Windows.Controls.CheckBox ChkTicketFanoutAll;
        internal WpfTextBlock TxtSettingsSyncStatus;
        internal WpfButton BtnRefreshSettingsSyncStatus;
        internal WpfButton BtnFlushPendingSettingsSnapshot;
        internal WpfButton BtnApproveServerCertChange;

        /// <summary>
        /// The order of Children.Add calls sets the top-to-bottom order inside each StackPanel.
        /// Handlers are attached before later fields are assigned. Setting a control's state inside
        /// this method would therefore fire its handler while those fields are still null.
        /// </summary>
        private void InitializeComponent()
        {
            var root = new StackPanel();
            SettingsScrollViewer = new WpfScrollViewer { Content = root };
            SettingsScrollViewer.PreviewMouseLeftButtonDown += ScrollViewer_PreviewMouseLeftButtonDown;

            AddButton(root, NexusConnection_Click);

            // General settings
            var generalPanel = new StackPanel();
            ExpGeneralSettings = new Expander { Content = generalPanel };
            ExpGeneralSettings.Expanded += SettingsSection_Expanded;
            root.Children.Add(ExpGeneralSettings);

            TxtMaxParallelUploads = new WpfTextBox();
            generalPanel.Children.Add(TxtMaxParallelUploads);

            var backupModePanel = new StackPanel();
            RbSync = new WpfRadioButton();
            RbSync.Checked += BackupMode_Changed;
            backupModePanel.Children.Add(RbSync);
            RbAsync = new WpfRadioButton();
            RbAsync.Checked += BackupMode_Changed;
            backupModePanel.Children.Add(RbAsync);
            generalPanel.Children.Add(backupModePanel);

            TxtBackupModeDescription = new WpfTextBlock();
            generalPanel.Children.Add(TxtBackupModeDescription);

            CmbBackupPerformanceProfile = new WpfComboBox();
            CmbBackupPerformanceProfile.SelectionChanged += CmbBackupPerformanceProfile_SelectionChanged;
            generalPanel.Children.Add(CmbBackupPerformanceProfile);

            BdgPerformanceRecommended = new WpfBorder();
            generalPanel.Children.Add(BdgPerformanceRecommended);
            TxtBackupPerformanceEstimate = new WpfTextBlock();
            generalPanel.Children.Add(TxtBackupPerformanceEstimate);
            TxtBackupPerformanceDescription = new WpfTextBlock();
            generalPanel.Children.Add(TxtBackupPerformanceDescription);

            ChkAutoDeleteLocalBackups = AddRetentionCheckBox(generalPanel);
            TxtAutoDeleteLocalDays = AddRetentionDaysBox(generalPanel);
            ChkAutoDeleteServiceBackups = AddRetentionCheckBox(generalPanel);
            TxtAutoDeleteServiceDays = AddRetentionDaysBox(generalPanel);
            ChkAutoDeleteFtpBackups = AddRetentionCheckBox(generalPanel);
            TxtAutoDeleteFtpDays = AddRetentionDaysBox(generalPanel);

            TxtRetentionSummary = new WpfTextBlock();
            generalPanel.Children.Add(TxtRetentionSummary);

            TxtSqlRestoreFallbackPathLabel = new WpfTextBlock();
            generalPanel.Children.Add(TxtSqlRestoreFallbackPathLabel);
            TxtSqlRestoreFallbackUncPath = new WpfTextBox();
            generalPanel.Children.Add(TxtSqlRestoreFallbackUncPath);
            BtnTestSqlRestoreFallbackUncPath = AddButton(generalPanel, BtnTestSqlRestoreFallbackUncPath_Click);

            TxtSqlRestoreFallbackUncBadge = new WpfTextBlock();
            BdgSqlRestoreFallbackUncTest = new WpfBorder { Child = TxtSqlRestoreFallbackUncBadge };
            generalPanel.Children.Add(BdgSqlRestoreFallbackUncTest);
            TxtSqlRestoreFallbackUncTestStatus = new WpfTextBlock();
            generalPanel.Children.Add(TxtSqlRestoreFallbackUncTestStatus);

            CmbUiTheme = new WpfComboBox();
            CmbUiTheme.SelectionChanged += CmbUiTheme_SelectionChanged;
            generalPanel.Children.Add(CmbUiTheme);
            TxtThemeHint = new WpfTextBlock();
            generalPanel.Children.Add(TxtThemeHint);

            ExpSyncAsyncInfo = new Expander();
            ExpSyncAsyncInfo.Expanded += ExpSyncAsyncInfo_Expanded;
            generalPanel.Children.Add(ExpSyncAsyncInfo);

            // Log settings
            var logPanel = new StackPanel();
            ExpLogSettings = new Expander { Content = logPanel };
            ExpLogSettings.Expanded += SettingsSection_Expanded;
            root.Children.Add(ExpLogSettings);

            var logLevelPanel = new StackPanel();
            RbLogFull = new WpfRadioButton();
            logLevelPanel.Children.Add(RbLogFull);
            RbLogInfo = new WpfRadioButton();
            logLevelPanel.Children.Add(RbLogInfo);
            RbLogWarning = new WpfRadioButton();
            logLevelPanel.Children.Add(RbLogWarning);
            RbLogError = new WpfRadioButton();
            logLevelPanel.Children.Add(RbLogError);
            logPanel.Children.Add(logLevelPanel);

            TxtLogFolder = new WpfTextBlock();
            logPanel.Children.Add(TxtLogFolder);
            AddButton(logPanel, BtnOpenLogFolder_Click);
            AddButton(logPanel, BtnSendLogs_Click);

            // E-mail settings
            ExpEmailSettings = new Expander();
            ExpEmailSettings.Expanded += SettingsSection_Expanded;
            root.Children.Add(ExpEmailSettings);

            // Certificate settings
            var certificatePanel = new StackPanel();
            ExpCertificateSettings = new Expander { Content = certificatePanel };
            ExpCertificateSettings.Expanded += SettingsSection_Expanded;
            root.Children.Add(ExpCertificateSettings);

            TxtClientCert = new WpfTextBox();
            certificatePanel.Children.Add(TxtClientCert);
            AddButton(certificatePanel, BtnBrowseCert_Click);
            TxtServerCertDownloaded = new WpfTextBox();
            certificatePanel.Children.Add(TxtServerCertDownloaded);
            BtnDownloadServerCert = AddButton(certificatePanel, BtnDownloadServerCert_Click);
            TxtServerCertMeta = new WpfTextBlock();
            certificatePanel.Children.Add(TxtServerCertMeta);

            // API settings
            var apiPanel = new StackPanel();
            ExpApiSettings = new Expander { Content = apiPanel };
            ExpApiSettings.Expanded += SettingsSection_Expanded;
            root.Children.Add(ExpApiSettings);

            TxtApiServerList = new WpfTextBox();
            apiPanel.Children.Add(TxtApiServerList);
            LstApiServers = new System.Windows.Controls.ListBox();
            apiPanel.Children.Add(LstApiServers);
            AddButton(apiPanel, BtnRemoveSelectedApiServer_Click);
            AddButton(apiPanel, BtnMoveApiServerUp_Click);
            AddButton(apiPanel, BtnMoveApiServerDown_Click);

            TxtManualServerName = new WpfTextBox();
            apiPanel.Children.Add(TxtManualServerName);
            TxtManualServerHost = new WpfTextBox();
            apiPanel.Children.Add(TxtManualServerHost);
            TxtManualServerPort = new WpfTextBox();
            apiPanel.Children.Add(TxtManualServerPort);
            ChkManualServerTls = new System.Windows.Controls.CheckBox();
            apiPanel.Children.Add(ChkManualServerTls);
            ChkTicketFanoutAll = new System.Windows.Controls.CheckBox();
            apiPanel.Children.Add(ChkTicketFanoutAll);

            AddButton(apiPanel, BtnSyncApiServers_Click);
            AddButton(apiPanel, BtnApiHealthCheck_Click);
            AddButton(apiPanel, BtnAddManualApiServer_Click);

            // Settings synchronisation
            TxtSettingsSyncStatus = new WpfTextBlock();
            root.Children.Add(TxtSettingsSyncStatus);

            AddButton(root, BtnSaveSettings_Click);
            AddButton(root, BtnUploadAllSettingsToServer_Click);
            AddButton(root, BtnRestoreAllSettingsFromServer_Click);
            AddButton(root, BtnExportAllSettings_Click);
            AddButton(root, BtnImportAllSettings_Click);
            BtnRefreshSettingsSyncStatus = AddButton(root, BtnRefreshSettingsSyncStatus_Click);
            BtnFlushPendingSettingsSnapshot = AddButton(root, BtnFlushPendingSettingsSnapshot_Click);
            BtnApproveServerCertChange = AddButton(root, BtnApproveServerCertChange_Click);

            Content = SettingsScrollViewer;
        }

        /// <summary>
        /// Returns the button so the caller can keep it in a field, or ignore it when the button
        /// needs no later access.
        /// </summary>
        private static WpfButton AddButton(System.Windows.Controls.Panel panel, RoutedEventHandler handler)
        {
            var button = new WpfButton();
            button.Click += handler;
            panel.Children.Add(button);
            return button;
        }

        private System.Windows.Controls.CheckBox AddRetentionCheckBox(System.Windows.Controls.Panel panel)
        {
            var checkBox = new System.Windows.Controls.CheckBox();
            // Both events are wired so that checking and unchecking each run the handler.
            checkBox.Checked += RetentionSummaryInput_Changed;
            checkBox.Unchecked += RetentionSummaryInput_Changed;
            panel.Children.Add(checkBox);
            return checkBox;
        }

        private WpfTextBox AddRetentionDaysBox(System.Windows.Controls.Panel panel)
        {
            var textBox = new WpfTextBox();
            // TextChanged fires on every edit, so the handler runs once per keystroke.
            textBox.TextChanged += RetentionSummaryInput_Changed;
            panel.Children.Add(textBox);
            return textBox;
        }
    }
}
