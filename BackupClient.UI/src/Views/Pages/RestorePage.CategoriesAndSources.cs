/*
 * Builds the restore page's collapsible category lists of backup rows, and sorts each backup by
 * origin (service, FTP, cloud or local) to pick its colour, label and location text.
 * AddCategorySection turns a category's entries into rows. Each row's checkbox reads and reports
 * selection through the shared _selectedBackups set and Backup_CheckChanged. Each row is tinted
 * through the source-kind helpers. Other helpers decide from tags, path segments and file
 * extensions whether an entry is SQL, a folder item or compressed. The SQL restore-mode handlers
 * show or hide the SQL panels and prefill the server and port when the selected SQL backups agree
 * on one configured server.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BackupClient.Core;
using BackupClient.Core.Restore;
using BackupClient.Network;
using Shared.Contracts.Models;
using BackupClient.UI.Services;

namespace BackupClient.UI.Views.Pages
{
    public partial class RestorePage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Adds one collapsible group for a category and returns without adding anything when items
        /// is empty, so empty categories never appear. Rows are ordered by BackupDateTime, newest
        /// first. Each row's checkbox starts checked if the entry Key is already in
        /// _selectedBackups, so rebuilding a section keeps earlier selections visible.
        /// </summary>
        private void AddCategorySection(System.Windows.Controls.Panel parent, string title, List<BackupEntry> items)
        {
            if (items.Count == 0)
                return;
            // The section starts collapsed, so the header starts with "+" and the count of
            // entries, e.g. "+ SQL (3)".
            System.Windows.Controls.Expander expander = new()
            {
                Header = $"+ {title} ({items.Count})",
                Margin = new System.Windows.Thickness(0, 2, 0, 2),
                IsExpanded = false,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush")
            };
            // The header's leading sign tracks the expanded state. Each handler swaps the first
            // character and keeps the rest, so "+ SQL (3)" becomes "- SQL (3)" on expand and back
            // again on collapse. A header that does not start with the expected sign is left
            // unchanged.
            expander.Expanded += delegate
            {
                if (expander.Header is string text && text.StartsWith("+"))
                {
                    expander.Header = "- " + text.Substring(1).Trim();
                }
            };
            expander.Collapsed += delegate
            {
                if (expander.Header is string text && text.StartsWith("-"))
                {
                    expander.Header = "+ " + text.Substring(1).Trim();
                }
            };
            System.Windows.Controls.StackPanel panel = new() { Margin = new System.Windows.Thickness(12, 4, 0, 0) };
            // Labels are resolved once per section rather than per row; the second argument is the
            // fallback text handed to the language service.
            string sourceLabel = _uiLanguageService.T("restore.row.source", "Kaynak");
            string compressionLabel = _uiLanguageService.T("restore.row.compression", "Sıkıştırma");
            foreach (BackupEntry entry in items.OrderByDescending((BackupEntry x) => x.BackupDateTime))
            {
                BackupSourceKind sourceKind = ClassifyBackupSource(entry);
                System.Windows.Media.Brush sourceBrush = GetSourceKindBrush(sourceKind);
                string sourceText = GetSourceKindLabel(sourceKind);
                string sourceLocationText = GetSourceLocationLabel(entry);
                string compressionText = GetCompressionLabel(entry);
                // Location text longer than 80 characters is cut to its first 77 plus "...",
                // giving exactly 80; a 100-character path shows 77 characters and the ellipsis.
                // The untruncated text still goes into the checkbox tooltip.
                string sourceShortText = ((sourceLocationText.Length <= 80) ? sourceLocationText : (sourceLocationText.Substring(0, 77) + "..."));
                // Small square marker coloured by source kind with a translucent white outline;
                // its background is reset by UpdateRowVisualState further down.
                System.Windows.Controls.Border srcMarker = new()
                {
                    Width = 10.0,
                    Height = 10.0,
                    CornerRadius = new System.Windows.CornerRadius(2.0),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(180, byte.MaxValue, byte.MaxValue, byte.MaxValue)),
                    BorderThickness = new System.Windows.Thickness(1.0),
                    Background = GetSourceKindBrush(sourceKind),
                    Margin = new System.Windows.Thickness(0, 0, 6, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                string saasPluginSummary = FormatServiceJobDetailSuffix(entry);
                // A blank friendly name shows as "-" so the first line of the name cell is never
                // empty.
                string displayName = (string.IsNullOrWhiteSpace(entry.FriendlyBackupName) ? "-" : entry.FriendlyBackupName);
                System.Windows.Controls.TextBlock friendlyNameTb = new()
                {
                    Text = displayName,
                    Foreground = sourceBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 2.0),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    ToolTip = displayName,
                    FontWeight = System.Windows.FontWeights.SemiBold
                };
                System.Windows.Controls.TextBlock nameSz = new()
                {
                    Text = entry.BackupName + "   |   " + entry.Size,
                    Foreground = sourceBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    FontSize = 11.0,
                    Opacity = 0.92,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    ToolTip = (entry.BackupName + " (" + entry.Size + ")")
                };
                System.Windows.Controls.StackPanel nameStack = new()
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Margin = new System.Windows.Thickness(8, 0, 8, 0)
                };
                nameStack.Children.Add(friendlyNameTb);
                nameStack.Children.Add(nameSz);
                // Shows the preformatted BackupDate text, while row ordering above uses
                // BackupDateTime.
                System.Windows.Controls.TextBlock dateTb = new()
                {
                    Text = entry.BackupDate,
                    Foreground = sourceBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 8, 0),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    ToolTip = entry.BackupDate
                };
                System.Windows.Controls.Grid line = new();
                // The cells below are placed in columns 0 through 6 of this grid, and its columns
                // are set up by AddRestoreDetailRowColumns.
                AddRestoreDetailRowColumns(line);
                var leftCells = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                leftCells.Children.Add(srcMarker);
                // The entry Key stored in Tag identifies the backup behind this checkbox; the
                // checked state is seeded from _selectedBackups.
                System.Windows.Controls.CheckBox checkBox = new()
                {
                    Tag = entry.Key,
                    FontSize = 12.0,
                    Margin = new System.Windows.Thickness(2.0, 0.0, 8.0, 0.0),
                    IsChecked = _selectedBackups.Contains(entry.Key),
                    Foreground = sourceBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                leftCells.Children.Add(checkBox);
                System.Windows.Controls.Grid.SetColumn(leftCells, 0);
                System.Windows.Controls.Grid.SetColumn(dateTb, 1);
                System.Windows.Controls.Grid.SetColumn(nameStack, 2);
                System.Windows.Controls.TextBlock sourceTb = new()
                {
                    Text = sourceText,
                    Foreground = sourceBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 8, 0),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    ToolTip = sourceText
                };
                System.Windows.Controls.Grid.SetColumn(sourceTb, 3);
                System.Windows.Controls.TextBlock compTb = new()
                {
                    Text = compressionText,
                    Foreground = sourceBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 8, 0)
                };
                System.Windows.Controls.Grid.SetColumn(compTb, 4);
                System.Windows.Controls.TextBlock itemsTb = new()
                {
                    Text = GetBackupItemCountDisplay(entry),
                    Foreground = sourceBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 8, 0)
                };
                System.Windows.Controls.Grid.SetColumn(itemsTb, 5);
                // Shows the shortened location. For service entries with two or more endpoints,
                // the tooltip lists every endpoint instead.
                System.Windows.Controls.TextBlock locationTb = new()
                {
                    Text = sourceShortText,
                    Foreground = sourceBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 8, 0),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    ToolTip = BuildServiceLocationTooltip(entry, sourceLocationText)
                };
                System.Windows.Controls.Grid.SetColumn(locationTb, 6);
                line.Children.Add(leftCells);
                line.Children.Add(dateTb);
                line.Children.Add(nameStack);
                line.Children.Add(sourceTb);
                line.Children.Add(compTb);
                line.Children.Add(itemsTb);
                line.Children.Add(locationTb);
                // The checkbox tooltip combines name, size, the localised source and compression
                // labels, the full untruncated location and the service job summary suffix.
                checkBox.ToolTip = entry.BackupName + " | " + entry.Size + " | " + sourceLabel + ": " + sourceText + " (" + sourceLocationText + ") | " + compressionLabel + ": " + compressionText + saasPluginSummary;
                // The row is created with the unselected tint; the call to UpdateRowVisualState
                // right after applies the real state.
                System.Windows.Controls.Border rowBorder = new()
                {
                    Background = GetSourceKindBackground(sourceKind, isSelected: false),
                    Padding = new System.Windows.Thickness(4.0, 3.0, 4.0, 3.0),
                    Margin = new System.Windows.Thickness(0.0, 1.0, 0.0, 1.0),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, byte.MaxValue, byte.MaxValue, byte.MaxValue)),
                    BorderThickness = new System.Windows.Thickness(1.0),
                    Child = line
                };
                // Local function that recolours the row. Selected rows use background alpha 110
                // instead of 55. The marker colour depends only on the kind: solid white for
                // service, FTP and cloud, and the kind's own brush otherwise.
                void UpdateRowVisualState(bool isSelected)
                {
                    rowBorder.Background = GetSourceKindBackground(sourceKind, isSelected);
                    srcMarker.Background = ((sourceKind is BackupSourceKind.Service or BackupSourceKind.Ftp or BackupSourceKind.Cloud) ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, byte.MaxValue, byte.MaxValue, byte.MaxValue)) : GetSourceKindBrush(sourceKind));
                }
                // Applied once before any handler is wired, because setting IsChecked in the
                // initializer raised no event; without this, pre-checked rows would look
                // unselected.
                UpdateRowVisualState(checkBox.IsChecked == true);
                // The visual handlers are attached before Backup_CheckChanged, so each check
                // change recolours the row first and then reports the selection.
                checkBox.Checked += delegate
                {
                    UpdateRowVisualState(isSelected: true);
                };
                checkBox.Unchecked += delegate
                {
                    UpdateRowVisualState(isSelected: false);
                };
                checkBox.Checked += Backup_CheckChanged;
                checkBox.Unchecked += Backup_CheckChanged;
                // Clicking the row toggles the checkbox, which raises Checked or Unchecked and so
                // runs both the visual update and Backup_CheckChanged. A null IsChecked counts as
                // unchecked and becomes true.
                rowBorder.MouseLeftButtonUp += delegate (object _, System.Windows.Input.MouseButtonEventArgs _)
                {
                    checkBox.IsChecked = !(checkBox.IsChecked == true);
                };
                panel.Children.Add(rowBorder);
            }
            // The section is attached to the parent only after all its rows are built.
            expander.Content = panel;
            parent.Children.Add(expander);
        }

        /// <summary>
        /// An entry counts as SQL if any one of three markers says so: content tag "sql", a SQL
        /// backup-set type per RestoreModeDecisionEngine, or backup type "SQL". All string checks
        /// ignore case.
        /// </summary>
        private static bool IsSqlItem(BackupEntry entry)
        {
            return string.Equals(entry.ContentKindTag, "sql", StringComparison.OrdinalIgnoreCase)
                || RestoreModeDecisionEngine.IsSqlBackupSetType(entry.BackupSetType)
                || string.Equals(entry.BackupType, "SQL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The primary endpoint is added first, then the alternates, trimmed and deduplicated
        /// case-insensitively, with blanks skipped. The final order comes from
        /// OrderEndpointsPreferred, so the primary is not guaranteed to stay first.
        /// </summary>
        private static List<string> BuildServiceDownloadBaseUrls(BackupEntry entry)
        {
            var bases = new List<string>();
            if (!string.IsNullOrWhiteSpace(entry.RemoteEndpoint))
                bases.Add(entry.RemoteEndpoint.Trim());
            foreach (var alt in entry.AlternateServiceEndpoints)
            {
                if (!string.IsNullOrWhiteSpace(alt) && !bases.Contains(alt.Trim(), StringComparer.OrdinalIgnoreCase))
                    bases.Add(alt.Trim());
            }

            return RestoreBackupDisplayHelper.OrderEndpointsPreferred(bases).ToList();
        }

        /// <summary>
        /// Only service entries with two or more endpoints get a multi-line tooltip, one endpoint
        /// per line; every other entry gets the given summary unchanged.
        /// </summary>
        private static string BuildServiceLocationTooltip(BackupEntry entry, string summary)
        {
            if (!string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase))
                return summary;
            var bases = BuildServiceDownloadBaseUrls(entry);
            if (bases.Count <= 1)
                return summary;
            return string.Join("\n", bases);
        }

        /// <summary>
        /// SQL tags decide first. Otherwise the file extension decides, taken from BackupName, or
        /// from SourceFullPath when the name has no extension.
        /// </summary>
        private static bool IsSqlRestoreCandidate(BackupEntry entry)
        {
            if (IsSqlItem(entry))
            {
                return true;
            }
            string ext = Path.GetExtension(entry.BackupName);
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = Path.GetExtension(entry.SourceFullPath);
            }
            return SqlRestoreArchiveHelper.IsSupportedSqlRestoreInputExtension(ext);
        }
        /// <summary>
        /// An entry is a folder item when its remote path, full source path or source path contains
        /// a "Klasor" segment.
        /// </summary>
        private static bool IsFolderItem(BackupEntry entry)
        {
            if (IsPathInCategory(entry.RemotePath, "Klasor") ||
                IsPathInCategory(entry.SourceFullPath, "Klasor") ||
                IsPathInCategory(entry.SourcePath, "Klasor"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Matching is by whole path segments and ignores case, after backslashes become slashes
        /// and outer slashes are trimmed. \Klasor\a.txt becomes "Klasor/a.txt" and matches,
        /// "x/Klasor/y" matches, and "Klasor" alone matches. "Klasor2/a" does not match, and
        /// neither does "x/Klasor", which only ends with the segment.
        /// </summary>
        private static bool IsPathInCategory(string path, string category)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(category))
                return false;

            // Normalize paths (backslash -> forward slash)
            string normalized = path.Replace('\\', '/').Trim('/');
            string normalizedCategory = category.Replace('\\', '/').Trim('/');

            // Check if path starts with category followed by '/'
            if (normalized.StartsWith(normalizedCategory + "/", StringComparison.OrdinalIgnoreCase))
                return true;

            // Check if path contains /category/ (for deeper nested paths)
            if (normalized.Contains("/" + normalizedCategory + "/", StringComparison.OrdinalIgnoreCase))
                return true;

            // Check if path exactly equals category
            if (normalized.Equals(normalizedCategory, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
        // Arşiv açılamadı (ya da archiver yoksa) uyarı göster
        private static void ShowArchiveExtractionWarning(string archivePath)
        {
            // Dispatcher.Invoke runs the message box on the UI thread, so the method can be called
            // from background restore work. Nothing is shown when there is no current Application,
            // and any exception from showing the box is swallowed so the caller carries on. The
            // text is fixed Turkish rather than going through the language service.
            try
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    LocalizedMessageBox.Show(
                        "Sıkıştırılmış arşiv otomatik açılamadı (7-Zip/WinRAR bulunamadı veya çalışmadı).\n\n" +
                        $"Arşiv dosyası hedefe olduğu gibi kopyalandı:\n{Path.GetFileName(archivePath)}\n\n" +
                        $"Arşivi manuel açabilirsiniz.",
                        "Arşiv Açma Uyarısı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                });
            }
            catch { }
        }
        /// <summary>
        /// Remote entries are classified by RemoteProvider first. A remote entry with an
        /// unrecognised provider falls through to the path checks below, as do local entries.
        /// </summary>
        private static BackupSourceKind ClassifyBackupSource(BackupEntry entry)
        {
            if (entry.IsRemote)
            {
                if (string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase))
                {
                    return BackupSourceKind.Service;
                }
                if (string.Equals(entry.RemoteProvider, "FTP", StringComparison.OrdinalIgnoreCase))
                {
                    return BackupSourceKind.Ftp;
                }
                if (string.Equals(entry.RemoteProvider, "Cloud", StringComparison.OrdinalIgnoreCase) ||
                    IsApiCloudProvider(entry.RemoteProvider) ||
                    string.Equals(entry.RemoteProvider, "GoogleDrive", StringComparison.OrdinalIgnoreCase))
                {
                    return BackupSourceKind.Cloud;
                }
            }
            // A blank path gives Local. Otherwise slashes are normalised to backslashes and tested
            // in order: the C:\BackupStorage\ prefix gives Service, an ftp or ftps folder gives
            // FTP, and an onedrive, google drive, googledrive or cloud folder gives Cloud.
            // "D:/sync/OneDrive/db.bak" becomes "D:\sync\OneDrive\db.bak" and is Cloud. Folder
            // names must be whole segments.
            string source = entry.SourceFullPath;
            if (string.IsNullOrWhiteSpace(source))
            {
                return BackupSourceKind.Local;
            }
            string normalized = source.Replace('/', '\\');
            if (normalized.StartsWith("C:\\BackupStorage\\", StringComparison.OrdinalIgnoreCase))
            {
                return BackupSourceKind.Service;
            }
            if (normalized.Contains("\\ftp\\", StringComparison.OrdinalIgnoreCase) || normalized.Contains("\\ftps\\", StringComparison.OrdinalIgnoreCase))
            {
                return BackupSourceKind.Ftp;
            }
            if (normalized.Contains("\\onedrive\\", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("\\google drive\\", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("\\googledrive\\", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("\\cloud\\", StringComparison.OrdinalIgnoreCase))
            {
                return BackupSourceKind.Cloud;
            }
            return BackupSourceKind.Local;
        }

        /// <summary>
        /// One RGB colour per kind, with Local and any unmatched kind sharing the default. A new
        /// brush is created on every call. GetSourceKindBackground uses the same RGB values, so
        /// text and row tint match.
        /// </summary>
        private static System.Windows.Media.Brush GetSourceKindBrush(BackupSourceKind kind)
        {
            System.Windows.Media.Brush brush;
            switch (kind)
            {
                case BackupSourceKind.Service:
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7));
                    break;
                case BackupSourceKind.Ftp:
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 138, 101));
                    break;
                case BackupSourceKind.Cloud:
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(129, 199, 132));
                    break;
                default:
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 195, 247));
                    break;
            }
            return brush;
        }

        private static System.Windows.Media.Brush GetSourceKindBackground(BackupSourceKind kind, bool isSelected)
        {
            // Unselected rows get alpha 55 and selected rows 110, roughly twice as opaque, over
            // the same kind colour.
            byte alpha = ((!isSelected) ? ((byte)55) : ((byte)110));
            System.Windows.Media.Brush brush;
            switch (kind)
            {
                case BackupSourceKind.Service:
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 255, 193, 7));
                    break;
                case BackupSourceKind.Ftp:
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 255, 138, 101));
                    break;
                case BackupSourceKind.Cloud:
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 129, 199, 132));
                    break;
                default:
                    brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 79, 195, 247));
                    break;
            }
            return brush;
        }

        /// <summary>
        /// Localised display name for a kind; any unmatched kind gets the Local label.
        /// </summary>
        private string GetSourceKindLabel(BackupSourceKind kind)
        {
            string result = kind switch
            {
                BackupSourceKind.Service => _uiLanguageService.T("restore.source.service", "Servis"),
                BackupSourceKind.Ftp => _uiLanguageService.T("restore.source.ftp", "FTP"),
                BackupSourceKind.Cloud => _uiLanguageService.T("restore.source.cloud", "Cloud"),
                _ => _uiLanguageService.T("restore.source.local", "Local"),
            };
            return result;
        }

        /// <summary>
        /// Reduces several kinds to one. No kinds gives Local, and a single distinct kind is
        /// returned as is. Mixtures resolve by priority: Service, then FTP, then Cloud, so {Local,
        /// Cloud} gives Cloud and {Ftp, Service, Local} gives Service.
        /// </summary>
        private static BackupSourceKind ConsolidateSourceKinds(IEnumerable<BackupSourceKind> kinds)
        {
            HashSet<BackupSourceKind> distinct = new(kinds);
            if (distinct.Count == 0)
            {
                return BackupSourceKind.Local;
            }

            if (distinct.Count == 1)
            {
                return distinct.First();
            }

            if (distinct.Contains(BackupSourceKind.Service))
            {
                return BackupSourceKind.Service;
            }
            if (distinct.Contains(BackupSourceKind.Ftp))
            {
                return BackupSourceKind.Ftp;
            }
            if (distinct.Contains(BackupSourceKind.Cloud))
            {
                return BackupSourceKind.Cloud;
            }
            return BackupSourceKind.Local;
        }

        /// <summary>
        /// Localised yes/no label driven by IsCompressedBackup.
        /// </summary>
        private string GetCompressionLabel(BackupEntry entry)
        {
            if (!IsCompressedBackup(entry))
            {
                return _uiLanguageService.T("restore.compression.none", "Yok");
            }
            return _uiLanguageService.T("restore.compression.yes", "Var");
        }
        /// <summary>
        /// Builds the short location text for each provider. For Service, the primary endpoint
        /// comes first, followed by the alternates in preferred order that are not already present,
        /// ignoring case. A primary plus two new alternates gives "primary (+2)", and with no
        /// endpoints the result is "Service".
        /// </summary>
        private static string GetSourceLocationLabel(BackupEntry entry)
        {
            if (string.Equals(entry.RemoteProvider, "Service", StringComparison.OrdinalIgnoreCase))
            {
                var bases = new List<string>();
                if (!string.IsNullOrWhiteSpace(entry.RemoteEndpoint))
                    bases.Add(entry.RemoteEndpoint.Trim());
                foreach (var alt in RestoreBackupDisplayHelper.OrderEndpointsPreferred(entry.AlternateServiceEndpoints))
                {
                    if (!bases.Contains(alt, StringComparer.OrdinalIgnoreCase))
                        bases.Add(alt);
                }

                if (bases.Count == 0)
                {
                    return "Service";
                }
                if (bases.Count == 1)
                {
                    return bases[0];
                }
                return $"{bases[0]} (+{bases.Count - 1})";
            }
            if (string.Equals(entry.RemoteProvider, "FTP", StringComparison.OrdinalIgnoreCase))
            {
                // FTP shows host, a space, then path, and uses "FTP" as the host when the endpoint
                // is blank; host "h" and path "/b" give "h /b".
                string ftpHost = (string.IsNullOrWhiteSpace(entry.RemoteEndpoint) ? "FTP" : entry.RemoteEndpoint);
                string ftpPath = ((!string.IsNullOrWhiteSpace(entry.RemotePath)) ? (" " + entry.RemotePath) : string.Empty);
                return (ftpHost + ftpPath).Trim();
            }
            if (string.Equals(entry.RemoteProvider, "Cloud", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(entry.RemotePath))
                {
                    return entry.RemotePath;
                }
                return "Cloud";
            }
            // Google Drive shows the remote path, or the backup name when that is blank, with the
            // endpoint inserted between the label and the path when present.
            if (string.Equals(entry.RemoteProvider, "GoogleDrive", StringComparison.OrdinalIgnoreCase))
            {
                string pathPart = (string.IsNullOrWhiteSpace(entry.RemotePath) ? entry.BackupName : entry.RemotePath);
                if (!string.IsNullOrWhiteSpace(entry.RemoteEndpoint))
                {
                    return "Google Drive · " + entry.RemoteEndpoint + " · " + pathPart;
                } 
                return "Google Drive · " + pathPart;
            }
            // Any other provider falls back to SourcePath, then SourceFullPath, then "-".
            if (!string.IsNullOrWhiteSpace(entry.SourcePath))
            {
                return entry.SourcePath;
            }
            if (!string.IsNullOrWhiteSpace(entry.SourceFullPath))
            {
                return entry.SourceFullPath;
            }
            return "-";
        }
        /// <summary>
        /// The extension comes from BackupName, then SourceFullPath, then RemotePath, stopping at
        /// the first non-blank one. The entry counts as compressed for .zip, .rar, .7z, .gz, .tgz
        /// or .abk in any case, so "db.tar.gz" counts through ".gz".
        /// </summary>
        private static bool IsCompressedBackup(BackupEntry entry)
        {
            string ext = Path.GetExtension(entry.BackupName);
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = Path.GetExtension(entry.SourceFullPath);
            }
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = Path.GetExtension(entry.RemotePath ?? string.Empty);
            }
            return ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) || ext.Equals(".rar", StringComparison.OrdinalIgnoreCase) || ext.Equals(".7z", StringComparison.OrdinalIgnoreCase) || ext.Equals(".gz", StringComparison.OrdinalIgnoreCase) || ext.Equals(".tgz", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".abk", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The null guard lets the handler return quietly if it fires before these named controls
        /// are assigned, as radio-button events can during XAML initialisation.
        /// </summary>
        private void RestoreMode_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (PnlSqlRestore == null || TxtRestoreTarget == null)
            {
                return;
            }
            // SQL mode shows the SQL panel and disables the file target box. The view model's
            // SelectedRestoreTarget is set to match, and then the server fields may be prefilled.
            PnlSqlRestore.Visibility = ((RbRestoreSqlMode.IsChecked != true) ? Visibility.Collapsed : Visibility.Visible);
            TxtRestoreTarget.IsEnabled = RbRestoreSqlMode.IsChecked != true;
            ViewModels.MainWindowViewModel.SelectedRestoreTarget = RbRestoreSqlMode.IsChecked == true ? "SQL Database" : "File System";
            TryPopulateRestoreSqlConnectionFromSelection();
        }
        private void SqlAuthMode_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateSqlAuthUi();
        }
        /// <summary>
        /// The credential inputs appear only when SQL authentication is chosen; a missing RbSqlAuth
        /// counts as not chosen.
        /// </summary>
        private void UpdateSqlAuthUi()
        {
            if (PnlSqlAuthInputs == null)
            {
                return;
            }
            PnlSqlAuthInputs.Visibility = ((RbSqlAuth?.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed);
        }
        /// <summary>
        /// Finds the SQL job config for an entry by BackupSetName first, then FriendlyBackupName.
        /// For each name, an exact job-name match (trimmed, ignoring case) beats a match on the
        /// grouping display name. Returns null for a missing config, an empty SqlBackups list, or
        /// no match on either name.
        /// </summary>
        private static SqlBackupConfig? FindSqlBackupConfigForRestoreEntry(ClientConfiguration config, BackupEntry entry)
        {
            var sqlBackups = config?.SqlBackups;
            if (sqlBackups == null || sqlBackups.Count == 0)
            {
                return null;
            }
            return FindByName(entry.BackupSetName) ?? FindByName(entry.FriendlyBackupName);

            SqlBackupConfig? FindByName(string? name)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return null;
                }
                string n = name.Trim();
                SqlBackupConfig? exact = sqlBackups.FirstOrDefault(c => (c.JobName ?? string.Empty).Trim().Equals(n, StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                {
                    return exact;
                }
                return sqlBackups.FirstOrDefault(c =>
                {
                    string g = RestoreBackupDisplayHelper.GetGroupingDisplayName(c);
                    return g.Trim().Equals(n, StringComparison.OrdinalIgnoreCase);
                });
            }
        }
        /// <summary>
        /// Server and port are filled only when no restore is running, SQL mode is on, and the
        /// selected SQL entries resolve to exactly one (server, port) pair with a non-blank server.
        /// Otherwise the fields are left alone, so a mixed selection never overwrites what the user
        /// typed. Any exception is swallowed.
        /// </summary>
        private void TryPopulateRestoreSqlConnectionFromSelection()
        {
            try
            {
                if (_restoreOperationUi.IsRestoring)
                {
                    return;
                }
                if (RbRestoreSqlMode?.IsChecked != true)
                {
                    return;
                }
                if (TxtSqlServer == null || TxtSqlPort == null)
                {
                    return;
                }
                // Selection is matched by Key against _selectedBackups. Entries with no matching
                // config are skipped rather than counted as conflicting.
                List<BackupEntry> sqlSelected = _allBackups.Where(delegate (BackupEntry b)
                {
                    return _selectedBackups.Contains(b.Key) && IsSqlRestoreCandidate(b);
                }).ToList();
                if (sqlSelected.Count == 0)
                {
                    return;
                }
                ClientConfiguration clientConfiguration = LoadClientConfig();
                List<SqlBackupConfig> considered = new();
                foreach (BackupEntry entry in sqlSelected)
                {
                    var cfg = FindSqlBackupConfigForRestoreEntry(clientConfiguration, entry);
                    if (cfg != null)
                        considered.Add(cfg);
                }

                if (considered.Count == 0)
                    return;

                var distinctTuples = considered
                    .Select(c =>
                    {
                        string s = (c.ServerName ?? string.Empty).Trim();
                        // A blank port becomes 1433 before comparison, so jobs on "srv" with ports
                        // "" and "1433" collapse to one pair and fill 1433. Tuple Distinct
                        // compares strings with case, so "SRV" and "srv" count as two servers and
                        // nothing is filled.
                        string p = string.IsNullOrWhiteSpace(c.Port) ? "1433" : c.Port.Trim();
                        return (s, p);
                    })
                    .Distinct()
                    .ToList();
                if (distinctTuples.Count != 1 || string.IsNullOrWhiteSpace(distinctTuples[0].s))
                {
                    return;
                }
                TxtSqlServer.Text = distinctTuples[0].s;
                TxtSqlPort.Text = distinctTuples[0].p;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Prefers the window hosting this page if it is visible, then the application's main
        /// window if that is visible, and otherwise returns null, so a dialog is never handed a
        /// hidden owner.
        /// </summary>
        private Window? GetSqlRestoreDialogOwnerWindow()
        {
            Window? window = Window.GetWindow(this);
            if (window != null && window.IsVisible)
            {
                return window;
            }
            Window? main = Application.Current?.MainWindow;
            if (main == null || !main.IsVisible)
            {
                return null;
            }
            return main;
        }
    }
}
