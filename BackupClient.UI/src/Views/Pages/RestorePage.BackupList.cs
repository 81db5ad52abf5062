/*
 * Builds and filters the restore page's backup list. ScanBackupFiles walks a folder tree and
 * appends matching files to _allBackups. RefreshBackupList applies the search, extension, kind and
 * date filters, records the surviving keys in _visibleBackupKeys, and rebuilds LstBackups as one
 * Expander per group, newest group first. Selection lives in _selectedBackups across rebuilds, and
 * every change of it updates the count line and calls
 * TryPopulateRestoreSqlConnectionFromSelection. The filter and checkbox handlers all go back
 * through RefreshBackupList, so the visible list is always rebuilt from _allBackups instead of
 * being edited in place.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BackupClient.Core.Configuration;
using BackupClient.Core.Restore;
using Shared.Contracts.Models;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Input;

namespace BackupClient.UI.Views.Pages
{
    public partial class RestorePage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Appends one BackupEntry to _allBackups for each qualifying file under root, at any
        /// depth. Exceptions from the directory enumeration are not caught here, so they reach the
        /// caller.
        /// </summary>
        private void ScanBackupFiles(string root)
        {
            // Extensions are compared ignoring case, so "DATA.BAK" qualifies as well as
            // "data.bak".
            var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".abk", ".bak", ".mdf", ".ldf", ".trn", ".zip", ".7z", ".rar", ".sql"
            };

            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(file);
                // The separator on both sides means only a whole directory segment matches:
                // "\Dosya\x.txt" counts, but "\MyDosya\x.txt" or a file named "Dosya" does not.
                var inDosya = file.Contains($"{Path.DirectorySeparatorChar}Dosya{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                              || file.Contains($"{Path.DirectorySeparatorChar}Klasor{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
                var inSql = file.Contains($"{Path.DirectorySeparatorChar}SQL{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);

                // A file is kept if any one of the three tests passes, so any file inside a SQL,
                // Dosya or Klasor directory is listed whatever its extension.
                if (!extensions.Contains(ext) && !inDosya && !inSql)
                    continue;

                var fi = new FileInfo(file);
                var contentKind = RestoreBackupDisplayHelper.InferContentKindTag(file, fi.Name, ext, null);
                // The order of the checks decides the type. The inferred content kind comes first,
                // then the Klasor/Dosya category, then the extension. Example: a ".bak" file whose
                // kind is neither sql nor outlook, but which IsPathInCategory places under Dosya,
                // becomes "Dosya", because the category test runs before the extension test.
                var backupType = string.Equals(contentKind, "sql", StringComparison.OrdinalIgnoreCase)
                    ? "SQL"
                    : string.Equals(contentKind, "outlook", StringComparison.OrdinalIgnoreCase)
                        ? "Dosya"
                        : IsPathInCategory(file, "Klasor") || IsPathInCategory(file, "Dosya")
                            ? "Dosya"
                            : ext.Equals(".bak", StringComparison.OrdinalIgnoreCase) || ext.Equals(".mdf", StringComparison.OrdinalIgnoreCase) ||
                              ext.Equals(".ldf", StringComparison.OrdinalIgnoreCase) || ext.Equals(".trn", StringComparison.OrdinalIgnoreCase) ||
                              ext.Equals(".sql", StringComparison.OrdinalIgnoreCase)
                                ? "SQL"
                                : "Dosya";

                // TryGetFriendlyBackupName gets no metadata here, only the file name.
                var friendly = RestoreBackupDisplayHelper.TryGetFriendlyBackupName(null, fi.Name);
                // Key is the full path as enumerated; selection and visibility are tracked by this
                // key.
                _allBackups.Add(new BackupEntry
                {
                    Key = file,
                    BackupName = fi.Name,
                    FriendlyBackupName = friendly,
                    ContentKindTag = contentKind,
                    RawFileSizeBytes = fi.Length,
                    SourcePath = fi.DirectoryName ?? root,
                    SourceFullPath = fi.FullName,
                    Size = FormatSize(fi.Length),
                    BackupDate = fi.LastWriteTime.ToString("dd/MM/yyyy HH:mm"),
                    BackupDateTime = fi.LastWriteTime,
                    Extension = ext,
                    BackupType = backupType,
                    IsDirectory = false
                });
            }
        }

        /// <summary>
        /// Returns only the calendar day of the picker's selection, or null when the picker is
        /// missing or empty, which disables that end of the date filter.
        /// </summary>
        private static DateOnly? GetPickerDateOnly(DatePicker? picker)
        {
            var d = picker?.SelectedDate;
            return d.HasValue ? DateOnly.FromDateTime(d.Value.Date) : null;
        }

        /// <summary>
        /// Date filters compare local calendar days. A backup written at 23:30 UTC falls on the
        /// next local day in a UTC+3 zone.
        /// </summary>
        private static DateOnly GetBackupLocalDateOnly(BackupEntry b) =>
            DateOnly.FromDateTime(ToLocalWallClock(b.BackupDateTime));

        /// <summary>
        /// Unspecified times are treated as already local, not converted.
        /// </summary>
        private static DateTime ToLocalWallClock(DateTime dt) => dt.Kind switch
        {
            DateTimeKind.Utc => dt.ToLocalTime(),
            DateTimeKind.Local => dt,
            _ => DateTime.SpecifyKind(dt, DateTimeKind.Local)
        };

        /// <summary>
        /// Rebuilds the whole visible list from _allBackups. It returns early while the named
        /// controls are still null, which lets the filter handlers call it safely before the page's
        /// controls exist.
        /// </summary>
        private void RefreshBackupList()
        {
            if (LstBackups == null || TxtBackupCount == null)
                return;

            var filter = TxtBackupSearch?.Text?.Trim() ?? string.Empty;
            var extFilter = TxtExtensionFilter?.Text?.Trim() ?? string.Empty;
            var dateFromDay = GetPickerDateOnly(DpDateFrom);
            var dateToDay = GetPickerDateOnly(DpDateTo);
            // A missing item or tag becomes "all". "all", and any tag other than sql, file,
            // outlook or unknown, matches no branch below, so no kind filter is applied.
            var kindTag = (CmbBackupTypeFilter?.SelectedItem as ComboBoxItem)?.Tag as string;
            var kindKey = (kindTag ?? "all").Trim().ToLowerInvariant();

            var filtered = _allBackups.AsEnumerable();
            if (!string.IsNullOrEmpty(filter))
            {
                // The date text is matched with a case-sensitive ordinal Contains against the
                // "dd/MM/yyyy HH:mm" string, so typing "05/" finds entries from the fifth day or
                // fifth month.
                filtered = filtered.Where(b =>
                    b.BackupName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(b.FriendlyBackupName) && b.FriendlyBackupName.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                    b.SourcePath.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    b.BackupType.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    b.BackupDate.Contains(filter));
            }

            if (!string.IsNullOrWhiteSpace(extFilter))
            {
                // Users may type the extension with or without the dot: "bak" and ".bak" both
                // become ".bak".
                var normalized = extFilter.StartsWith('.') ? extFilter : "." + extFilter;
                filtered = filtered.Where(b => b.Extension.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            }

            if (string.Equals(kindKey, "sql", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(IsSqlRestoreCandidate);
            else if (string.Equals(kindKey, "file", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(b => !IsSqlRestoreCandidate(b) && !string.Equals(b.ContentKindTag, "outlook", StringComparison.OrdinalIgnoreCase));
            else if (string.Equals(kindKey, "outlook", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(b => string.Equals(b.ContentKindTag, "outlook", StringComparison.OrdinalIgnoreCase));
            else if (string.Equals(kindKey, "unknown", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(b => string.Equals(b.ContentKindTag, "unknown", StringComparison.OrdinalIgnoreCase));

            // Both bounds are inclusive. With From and To set to the same day, only that local
            // day's backups remain.
            if (dateFromDay.HasValue)
                filtered = filtered.Where(b => GetBackupLocalDateOnly(b) >= dateFromDay.Value);
            if (dateToDay.HasValue)
                filtered = filtered.Where(b => GetBackupLocalDateOnly(b) <= dateToDay.Value);

            // Sorting before grouping matters. GroupBy keeps the source order inside each group,
            // so every group lists its newest entry first, and groupItems[0] below is that newest
            // entry.
            var ordered = filtered.OrderByDescending(b => b.BackupDateTime).ToList();
            // _visibleBackupKeys is refilled on every rebuild; Select All, Deselect All and the
            // count line read it.
            _visibleBackupKeys.Clear();
            foreach (var b in ordered)
                _visibleBackupKeys.Add(b.Key);

            LstBackups.Items.Clear();
            var groups = ordered
                .GroupBy(ResolveBackupGroupKey)
                .OrderByDescending(g => g.Max(x => x.BackupDateTime))
                .ToList();

            foreach (var group in groups)
            {
                var groupItems = group.ToList();
                // The group checkbox shows checked only when every entry in the group is selected;
                // a partly selected group shows unchecked.
                var allSelected = groupItems.All(x => _selectedBackups.Contains(x.Key));
                var groupDate = groupItems.Max(x => x.BackupDateTime).ToString("dd/MM/yyyy HH:mm:ss");
                var groupHead = groupItems[0];
                // Set titles are used only when the checkbox is on and the newest entry carries
                // both a set id and a non-blank set name; otherwise the title is just the newest
                // time in the group.
                var isSetMode = ChkGroupByBackupSet?.IsChecked == true &&
                                groupHead.BackupSetId.HasValue &&
                                !string.IsNullOrWhiteSpace(groupHead.BackupSetName);
                var groupTitle = isSetMode
                    ? $"{groupHead.BackupSetName} ({groupHead.BackupSetType}) — {groupDate}"
                    : groupDate;

                var sourceKinds = groupItems.Select(ClassifyBackupSource).ToList();
                // One kind is chosen from the group's per-entry kinds so that a single colour and
                // label can represent the whole row.
                var consolidatedKind = ConsolidateSourceKinds(sourceKinds);
                var sourceType = GetSourceKindLabel(consolidatedKind);
                // The first non-blank friendly name in newest-first order labels the group; "-" is
                // used when none exists.
                var backupLabel = groupItems
                    .Select(b => (b.FriendlyBackupName ?? string.Empty).Trim())
                    .FirstOrDefault(x => x.Length > 0) ?? string.Empty;
                var locationVariants = groupItems
                    .Select(GetSourceLocationLabel)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Locations are deduplicated ignoring case. Zero gives "-", one is shown as is,
                // and three distinct folders show the localized multiple-locations text with 3.
                var sourceLocation = locationVariants.Count switch
                {
                    0 => "-",
                    1 => locationVariants[0],
                    _ => string.Format(_uiLanguageService.T("restore.group.multipleLocations", "Çoklu ({0})"), locationVariants.Count)
                };
                if (string.IsNullOrWhiteSpace(backupLabel)) backupLabel = "-";
                var compressedCount = groupItems.Count(IsCompressedBackup);
                string compression;
                // Example: 2 compressed entries out of 5 give the mixed text; 0 give the none
                // text, and 5 of 5 give the yes text.
                if (compressedCount == 0)
                    compression = _uiLanguageService.T("restore.compression.none", "Yok");
                else if (compressedCount == groupItems.Count)
                    compression = _uiLanguageService.T("restore.compression.yes", "Var");
                else
                    compression = _uiLanguageService.T("restore.compression.mixed", "Karışık");

                // Group-level selection checkbox
                var groupCb = new CheckBox
                {
                    IsChecked = allSelected,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = _uiLanguageService.T("restore.group.toggleTooltip", "Bu zamandaki tüm yedekleri seç/kaldır")
                };
                // The handlers are attached after IsChecked is set in the initializer, so building
                // the row does not fire them. Each change edits the selection for the whole group
                // and then rebuilds the list, which replaces this checkbox.
                groupCb.Checked += (_, _) =>
                {
                    foreach (var b in groupItems)
                        _selectedBackups.Add(b.Key);
                    RefreshBackupList();
                    TryPopulateRestoreSqlConnectionFromSelection();
                };
                groupCb.Unchecked += (_, _) =>
                {
                    foreach (var b in groupItems)
                        _selectedBackups.Remove(b.Key);
                    RefreshBackupList();
                    TryPopulateRestoreSqlConnectionFromSelection();
                };

                // ---- Header Grid ----
                var sourceBrush = GetSourceKindBrush(consolidatedKind);
                // Paths longer than 80 characters keep their first 77 and gain "...", which is 80
                // characters in total; the full text stays in the tooltip.
                var backupPathClean = sourceLocation.Length > 80 ? sourceLocation.Substring(0, 77) + "..." : sourceLocation;
                
                var headerGrid = new Grid
                {
                    // Fixed min-widths keep the columns aligned vertically like a data table
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(70), MinWidth = 52 },  // Seç
                        new ColumnDefinition { Width = new GridLength(150), MinWidth = 96 }, // Yedek Tarihi
                        new ColumnDefinition { Width = new GridLength(200), MinWidth = 120 },// Yedek Adı
                        new ColumnDefinition { Width = new GridLength(110), MinWidth = 72 }, // Kaynak türü
                        new ColumnDefinition { Width = new GridLength(100), MinWidth = 64 }, // Sıkıştırma
                        new ColumnDefinition { Width = new GridLength(80), MinWidth = 52 },  // Öğe sayısı
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 } // Konum
                    },
                    Margin = new Thickness(-6, 0, 0, 0) // Offset expander padding so the Date column matches the table header exactly
                };

                // Column 0: selection checkbox
                // Column 1: Yedek Tarihi
                var cellDate = new TextBlock
                {
                    Text = groupTitle,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = sourceBrush,
                    Margin = new Thickness(8, 0, 8, 0),
                    ToolTip = isSetMode
                        ? _uiLanguageService.T("restore.group.setModeTooltip", "Yedek setine göre gruplama: aynı sete ait merkez yedekleri tek satırda; genişleterek tüm dosya satırlarını görün.")
                        : null
                };
                Grid.SetColumn(groupCb, 0);
                Grid.SetColumn(cellDate, 1);
                headerGrid.Children.Add(groupCb);
                headerGrid.Children.Add(cellDate);

                // Column 2: Yedek Adı
                var cellName = new TextBlock
                {
                    Text = backupLabel.Length > 42 ? backupLabel.Substring(0, 39) + "…" : backupLabel,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = sourceBrush,
                    Margin = new Thickness(8, 0, 8, 0),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    ToolTip = backupLabel
                };
                Grid.SetColumn(cellName, 2);
                headerGrid.Children.Add(cellName);

                // Column 3: Kaynak türü
                var distinctKindsInGroup = sourceKinds.Select(k => k).Distinct().Count();
                var cellServer = new TextBlock
                {
                    Text = sourceType,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = sourceBrush,
                    Margin = new Thickness(8, 0, 8, 0),
                    ToolTip = distinctKindsInGroup > 1
                        ? _uiLanguageService.T("restore.group.sourceSummaryTooltip", "Bu grupta birden fazla kaynak konumu var. Özet sütunu tek tür gösterir (öncelik: Servis → FTP → Cloud → Local). Alt öğelerde ayrıntı görünür.")
                        : null
                };
                Grid.SetColumn(cellServer, 3);
                headerGrid.Children.Add(cellServer);

                // Column 4: Sıkıştırma
                var cellKind = new TextBlock
                {
                    Text = compression,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = sourceBrush,
                    Margin = new Thickness(8, 0, 8, 0)
                };
                Grid.SetColumn(cellKind, 4);
                headerGrid.Children.Add(cellKind);

                // Column 5: File count inside group
                var cellSize = new TextBlock
                {
                    Text = groupItems.Count.ToString(CultureInfo.CurrentCulture),
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = sourceBrush,
                    Margin = new Thickness(8, 0, 8, 0),
                    ToolTip = _uiLanguageService.T("restore.group.itemCountTooltip", "Bu gruptaki yedek satırı sayısı")
                };
                Grid.SetColumn(cellSize, 5);
                headerGrid.Children.Add(cellSize);

                // Column 6: Konum
                var cellPath = new TextBlock
                {
                    Text = backupPathClean,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = sourceBrush,
                    Margin = new Thickness(8, 0, 8, 0),
                    ToolTip = sourceLocation
                };
                Grid.SetColumn(cellPath, 6);
                headerGrid.Children.Add(cellPath);

                // This replaces the margin set in the checkbox initializer, so the final left
                // inset is 10.
                groupCb.Margin = new Thickness(10, 0, 8, 0);

                // Groups start collapsed on every rebuild, because a new Expander is created each
                // time. FindResource throws if "TextPrimaryBrush" cannot be resolved.
                var expander = new Expander
                {
                    Header = headerGrid,
                    Margin = new Thickness(4, 4, 4, 4),
                    IsExpanded = false,
                    Foreground = (Brush)FindResource("TextPrimaryBrush"),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                };

                var contentPanel = new StackPanel { Margin = new Thickness(12, 6, 0, 0) };

                // These lists are not an exact partition. An entry for which both IsSqlItem and
                // IsFolderItem are true appears in both the SQL and folder sections, and the file
                // section takes only entries that match neither.
                var sqlItems = groupItems.Where(x => IsSqlItem(x)).ToList();
                var folderItems = groupItems.Where(x => IsFolderItem(x)).ToList();
                var fileItems = groupItems.Where(x => !IsSqlItem(x) && !IsFolderItem(x)).ToList();

                AddCategorySection(contentPanel, _uiLanguageService.T("restore.category.sql", "SQL"), sqlItems);
                AddCategorySection(contentPanel, _uiLanguageService.T("restore.category.folder", "Klasör"), folderItems);
                AddCategorySection(contentPanel, _uiLanguageService.T("restore.category.file", "Dosya"), fileItems);

                expander.Content = contentPanel;
                LstBackups.Items.Add(expander);
            }

            UpdateBackupCountLine();
        }

        /// <summary>
        /// Handles per-entry checkboxes whose Tag holds the entry key. Only the selection and the
        /// count line change, with no rebuild. The SQL connection refresh runs even when the sender
        /// is not such a checkbox.
        /// </summary>
        private void Backup_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb && cb.Tag is string key)
            {
                if (cb.IsChecked == true)
                    _selectedBackups.Add(key);
                else
                    _selectedBackups.Remove(key);
                UpdateBackupCount();
            }

            TryPopulateRestoreSqlConnectionFromSelection();
        }

        private void UpdateBackupCount()
        {
            UpdateBackupCountLine();
        }

        /// <summary>
        /// The count line shows the visible count from the last rebuild, the total scanned or
        /// loaded count, and the selection count, which can include entries hidden by the current
        /// filters.
        /// </summary>
        private void UpdateBackupCountLine()
        {
            if (TxtBackupCount == null)
                return;
            var visible = _visibleBackupKeys.Count;
            var template = _uiLanguageService.T("restore.list.countLine", "Gösterilen: {0} / Toplam: {1} — Seçili: {2}");
            TxtBackupCount.Text = string.Format(template, visible, _allBackups.Count, _selectedBackups.Count);
        }

        private void TxtBackupSearch_TextChanged(object sender, TextChangedEventArgs e) => RefreshBackupList();

        private void ChkGroupByBackupSet_Changed(object sender, RoutedEventArgs e) => RefreshBackupList();

        private void BackupFilter_Changed(object sender, RoutedEventArgs e) => RefreshBackupList();

        /// <summary>
        /// Only currently visible entries are added. Selections hidden by filters are kept, and the
        /// rebuild updates the checkboxes.
        /// </summary>
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var key in _visibleBackupKeys)
                _selectedBackups.Add(key);
            RefreshBackupList();
            TryPopulateRestoreSqlConnectionFromSelection();
        }

        /// <summary>
        /// Only visible entries are removed, so entries selected before filtering and now hidden
        /// stay selected.
        /// </summary>
        private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var key in _visibleBackupKeys)
                _selectedBackups.Remove(key);
            RefreshBackupList();
            TryPopulateRestoreSqlConnectionFromSelection();
        }

        /// <summary>
        /// The disk load finishes before the remote load starts, and the message appears only after
        /// both have completed.
        /// </summary>
        private async void BtnRefreshBackups_Click(object sender, RoutedEventArgs e)
        {
            LoadBackupsFromDisk();
            await LoadBackupsFromRemoteAsync();
            LocalizedMessageBox.Show("Yedek listesi güncellendi.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
