using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BackupClient.UI.Views;

/// <summary>
/// Giriş penceresi: e-posta ve şifre <see cref="LoginViewModel"/>'e verilir; giriş ve lisans
/// doğrulaması başarılı olunca panoyu açar.
/// </summary>
public sealed class LoginView : Window
{
    private readonly LoginViewModel _viewModel;
    private readonly PasswordBox _password;

    public LoginView(LoginViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        Title = LocalizedMessageBox.L("Giriş");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var visibility = new BooleanToVisibilityConverter();
        var email = new TextBox { Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(6) };
        email.SetBinding(TextBox.TextProperty, new Binding(nameof(LoginViewModel.Email))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        _password = new PasswordBox { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(6) };
        _password.PasswordChanged += (_, _) => _viewModel.HasPassword = _password.Password.Length > 0;

        var remember = new CheckBox { Content = LocalizedMessageBox.L("Beni hatırla"), Margin = new Thickness(0, 0, 0, 12) };
        remember.Checked += (_, _) => _viewModel.RememberMeForSession = true;
        remember.Unchecked += (_, _) => _viewModel.RememberMeForSession = false;

        var busy = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 8) };
        busy.SetBinding(VisibilityProperty, new Binding(nameof(LoginViewModel.IsBusy)) { Converter = visibility });

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        error.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
        error.SetBinding(TextBlock.TextProperty, new Binding(nameof(LoginViewModel.ErrorMessage)));
        error.SetBinding(VisibilityProperty, new Binding(nameof(LoginViewModel.HasError)) { Converter = visibility });

        var login = new Button { Content = LocalizedMessageBox.L("Giriş Yap"), Padding = new Thickness(16, 7, 16, 7), IsDefault = true };
        login.SetBinding(Button.CommandProperty, new Binding(nameof(LoginViewModel.LoginCommand)));
        login.CommandParameter = _password;

        var offline = new Button { Content = LocalizedMessageBox.L("Yerel modda devam et"), Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(8, 0, 0, 0) };
        offline.SetBinding(Button.CommandProperty, new Binding(nameof(LoginViewModel.ContinueOfflineCommand)));
        offline.SetBinding(VisibilityProperty, new Binding(nameof(LoginViewModel.CanContinueOffline)) { Converter = visibility });
        offline.CommandParameter = _password;

        var openLog = new Button { Content = LocalizedMessageBox.L("Logu Aç"), Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(8, 0, 0, 0) };
        openLog.Click += (_, _) => LoginDiagnostics.TryOpenLastLoginLogOrFolder(_viewModel.LastLoginLogFilePath);

        // BrandingService finds the logo image by this name.
        var logo = new Image { Height = 56, Margin = new Thickness(0, 0, 0, 16) };
        NameScope.SetNameScope(this, new NameScope());
        RegisterName("ImgBrandingLogo", logo);

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                logo,
                new TextBlock { Text = LocalizedMessageBox.L("E-posta"), Margin = new Thickness(0, 0, 0, 4) },
                email,
                new TextBlock { Text = LocalizedMessageBox.L("Şifre"), Margin = new Thickness(0, 0, 0, 4) },
                _password,
                remember,
                busy,
                error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { login, offline, openLog }
                }
            }
        };

        try
        {
            App.ServiceProvider.GetRequiredService<BrandingService>().ApplyToWindow(this);
        }
        catch
        {
            // Marka uygulanamazsa giriş penceresi logosuz açılır.
        }

        _viewModel.LoginSucceeded += OnLoginSucceeded;
        Closed += (_, _) => _viewModel.LoginSucceeded -= OnLoginSucceeded;
        Loaded += (_, _) => email.Focus();
    }

    private void OnLoginSucceeded(object? sender, EventArgs e)
    {
        // The dashboard becomes the main window before this one closes, so the application keeps
        // running.
        _viewModel.LoginSucceeded -= OnLoginSucceeded;
        var dashboard = App.ServiceProvider.GetRequiredService<DashboardView>();
        Application.Current.MainWindow = dashboard;
        dashboard.Show();
        Close();
    }
}
