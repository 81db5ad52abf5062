/*
 * Code-behind for the dashboard page that switches two uniform grids between a single row and a
 * single column by page width. Layout is applied on the first Loaded and again on every size
 * change. The first load also sets a localized legend prefix.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;

namespace BackupClient.UI.Views.Pages;

public partial class DashboardPage : UserControl
{
    /// <summary>
    /// Width in device-independent pixels below which the grids stack vertically.
    /// </summary>
    private const double ResponsiveBreakpoint = 1024.0;

    public DashboardPage()
    {
        InitializeComponent();
        Loaded += DashboardPage_Loaded;
        SizeChanged += DashboardPage_OnSizeChanged;
    }

    private void DashboardPage_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        double width = this.ActualWidth;
        // ActualWidth is zero before the first layout pass, so no grid is changed until a real
        // width exists.
        if (width <= 0) return;

        // For example, a width of 900 stacks the hero cells into 4 rows by 1 column, while 1024 or
        // more lays them out as 1 row by 4 columns.
        bool isNarrow = width < ResponsiveBreakpoint;

        if (CcHeroUniformGrid != null)
        {
            if (isNarrow)
            {
                CcHeroUniformGrid.Rows = 4;
                CcHeroUniformGrid.Columns = 1;
            }
            else
            {
                CcHeroUniformGrid.Rows = 1;
                CcHeroUniformGrid.Columns = 4;
            }
        }

        if (CcTriadUniformGrid != null)
        {
            if (isNarrow)
            {
                CcTriadUniformGrid.Rows = 3;
                CcTriadUniformGrid.Columns = 1;
            }
            else
            {
                CcTriadUniformGrid.Rows = 1;
                CcTriadUniformGrid.Columns = 3;
            }
        }
    }

    private void DashboardPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the page is put back into a visual tree, so unhooking keeps
        // this body to the first load only.
        Loaded -= DashboardPage_Loaded;
        ApplyResponsiveLayout();
        try
        {
            if (TxtDashboardJobsOutcomeLegendPrefix == null)
                return;
            var ui = App.ServiceProvider?.GetService(typeof(UiLanguageService)) as UiLanguageService;
            // The Turkish literal is used both when the service lacks a translation and when no
            // language service is registered.
            TxtDashboardJobsOutcomeLegendPrefix.Text = ui?.T("dashboard.jobs.legendOutcomePrefix", "Sonuç:") ?? "Sonuç:";
        }
        catch { }
    }
}
