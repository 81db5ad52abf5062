/*
 * Builds entirely in code a window that lists the given backup job records. The heading is used as
 * the window title and again, with the record count, as the title line. A footer holds a button
 * that opens the selected record's log and a close button. When the list is empty, a centred
 * message takes the place of the grid and no selection handling is wired, so the log button stays
 * disabled. Otherwise the log button is enabled only while the selected record has a non-blank log
 * path. Clicking it passes that record to the supplied command once CanExecute allows it.
 */
using System.Windows;
using System.Windows.Controls;
using BackupClient.UI.ViewModels;
using System.Windows.Input;

namespace BackupClient.UI.Views;

public sealed class DashboardJobsWindow : Window
{
    public DashboardJobsWindow(
        string heading,
        IReadOnlyList<BackupJobItem> jobs,
        ICommand openLog)
    {
        Title = heading;
        Width = 1100;
        Height = 580;
        MinWidth = 720;
        MinHeight = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Brushes are set as dynamic resource references, so later changes to these resource keys
        // restyle the window.
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");

        var root = new DockPanel
        {
            Margin = new Thickness(16)
        };

        var title = new TextBlock
        {
            Text = $"{heading} — {jobs.Count} kayıt",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // The title and footer are docked before the body is added, because the DockPanel's last
        // child fills whatever space remains.
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };

        // Starts disabled; only the grid's selection handler can enable it.
        var log = new Button
        {
            Content = "Seçili kaydın logunu aç",
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 12, 0),
            IsEnabled = false
        };
        // IsCancel lets the Escape key activate this button, which closes the window.
        var close = new Button
        {
            Content = "Kapat",
            Padding = new Thickness(16, 7, 16, 7),
            IsCancel = true
        };
        close.Click += (_, _) => Close();
        footer.Children.Add(log);
        footer.Children.Add(close);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // With no records, the message becomes the last child and fills the centre, and the method
        // returns before creating the grid.
        if (jobs.Count == 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = "Bu tarih ve sonuç için kayıt bulunmuyor.",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            Content = root;
            return;
        }

        // Columns are declared explicitly rather than generated, and single selection matches the
        // handlers' use of SelectedItem.
        var grid = new DataGrid
        {
            ItemsSource = jobs,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true
        };
        grid.SetResourceReference(StyleProperty, "DarkDataGridStyle");

        // Binding paths come from nameof, so renaming a BackupJobItem property updates the
        // matching column path at compile time.
        foreach (var column in new[]
        {
            new DataGridTextColumn { Header = "Tarih / Saat", Binding = new System.Windows.Data.Binding(nameof(BackupJobItem.Date)), Width = 155 },
            new DataGridTextColumn { Header = "İş / Yedekleme Seti", Binding = new System.Windows.Data.Binding(nameof(BackupJobItem.SetName)), Width = 190 },
            new DataGridTextColumn { Header = "Tür", Binding = new System.Windows.Data.Binding(nameof(BackupJobItem.JobType)), Width = 95 },
            new DataGridTextColumn { Header = "Kaynak", Binding = new System.Windows.Data.Binding(nameof(BackupJobItem.Source)), Width = 200 },
            new DataGridTextColumn { Header = "Hedef", Binding = new System.Windows.Data.Binding(nameof(BackupJobItem.Target)), Width = 200 },
            new DataGridTextColumn { Header = "Sonuç", Binding = new System.Windows.Data.Binding(nameof(BackupJobItem.Status)), Width = 130 },
            new DataGridTextColumn { Header = "Boyut", Binding = new System.Windows.Data.Binding(nameof(BackupJobItem.Size)), Width = 95 }
        })
        {
            grid.Columns.Add(column);
        }

        grid.SelectionChanged += (_, _) =>
        {
            // A row whose LogFilePath is null, empty or only spaces leaves the button disabled,
            // and clearing the selection disables it again.
            log.IsEnabled = grid.SelectedItem is BackupJobItem job && !string.IsNullOrWhiteSpace(job.LogFilePath);
        };
        log.Click += (_, _) =>
        {
            // The selection is checked again at click time, and the command's own CanExecute can
            // still refuse a record the button allowed.
            if (grid.SelectedItem is BackupJobItem job && openLog.CanExecute(job))
            {
                openLog.Execute(job);
            }
        };

        // Added last so the grid fills the space between the title and the footer.
        root.Children.Add(grid);
        Content = root;
    }
}
