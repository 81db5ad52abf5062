/*
 * A password-change window bound to a view model. The button handler sends both password boxes to
 * the view model and disables the button while that call runs. If the view model reports an error,
 * the handler scrolls the error text into view. When the view model raises its success event, the
 * window unsubscribes, opens the dashboard window taken from the service provider and closes
 * itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BackupClient.UI.Views;

public partial class ChangePasswordView : Window
{
    private readonly ChangePasswordViewModel _viewModel;

    public ChangePasswordView(ChangePasswordViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        try
        {
            // Any failure while applying branding is swallowed, so the window still opens with its
            // default look.
            App.ServiceProvider.GetRequiredService<Services.BrandingService>().ApplyToWindow(this);
        }
        catch
        {
        }
        _viewModel.PasswordChangedSucceeded += OnPasswordChanged;
    }

    private async void BtnChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button changeButton) return;

        // Falls back to the injected view model if DataContext has been replaced with something
        // else.
        var viewModel = DataContext as ChangePasswordViewModel ?? _viewModel;
        changeButton.IsEnabled = false;
        try
        {
            await viewModel.SubmitAsync(TxtOldPassword.Password, TxtNewPassword.Password);

            if (viewModel.HasError)
            {
                // Queued at Background priority so pending binding and layout updates for the
                // error text run before it is scrolled into view.
                await Dispatcher.InvokeAsync(() =>
                {
                    TxtChangePasswordError?.BringIntoView();
                }, DispatcherPriority.Background);
            }
        }
        finally
        {
            changeButton.IsEnabled = true;
        }
    }

    private void OnPasswordChanged(object? sender, EventArgs e)
    {
        // Unsubscribing first means a later success event cannot open a second dashboard, and the
        // view model stops holding a reference to this closed window.
        _viewModel.PasswordChangedSucceeded -= OnPasswordChanged;
        var dashboard = App.ServiceProvider.GetRequiredService<DashboardView>();
        dashboard.Show();
        Close();
    }
}
