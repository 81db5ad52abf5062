/*
 * Window built in code that registers this device with a licensing server. The user picks a JSON
 * connection file, which LoadTrustFile checks and keeps in _trust, enters the license key, and
 * presses connect. Connect, refresh and disable all go through Run, which calls the client and
 * passes the result to Display for the status and target texts. The shared _busy flag, set by
 * SetBusy, disables the inputs and makes the handlers return early, so only one client call runs
 * at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BackupClient.Network.Nexus;
using BackupClient.UI.Services;

namespace BackupClient.UI.Views;

/// <summary>Zennenor Nexus bağlantı dosyası ve depolama sunucusu atamalarını okuyan sade pencere.</summary>
public sealed class NexusConnectionWindow : Window
{
    private readonly TextBlock _status;
    private readonly TextBlock _targets;
    private readonly TextBlock _selectedFile;
    private readonly TextBlock _keyLength;
    /// <summary>
    /// Capped at 1024 characters, and cleared only after a successful configure call.
    /// </summary>
    private readonly PasswordBox _license;
    private readonly Button _import;
    private readonly NexusControlClient _client;
    /// <summary>
    /// Set around every client call, including the cached read on load, and checked at the start of
    /// LoadTrustFile, Connect_Click and Run.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null until a file passes ValidateTrust; reset to null whenever a load fails.
    /// </summary>
    private NexusTrust? _trust;
    /// <summary>
    /// Holds the three action buttons added by AddButton, so SetBusy can disable them together.
    /// </summary>
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal };

    /// <summary>
    /// The parameterless constructor uses the shared integration client; the internal one accepts
    /// any client.
    /// </summary>
    public NexusConnectionWindow() : this(NexusIntegrationService.Client) { }

    internal NexusConnectionWindow(NexusControlClient client)
    {
        _client = client;
        Title = "Zennenor Nexus bağlantısı";
        Width = 670; Height = 540; MinWidth = 520; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Assigned inside the initializer so its click handler can be attached once the tree is
        // built.
        Button restore;
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new StackPanel { Margin = new Thickness(24), Children =
        {
            new TextBlock { Text = "Zennenor Nexus", FontSize = 23, FontWeight=FontWeights.SemiBold },
            new TextBlock { Text = "Nexus panelinden indirilen bağlantı dosyasıyla bu cihazı kaydedin. Lisans, kota ve atanmış depolama sunucuları buradan alınır.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,10,0,16) },
            new TextBlock { Text = LocalizedMessageBox.L("1. Bağlantı dosyasını seçin. 2. Tam lisans anahtarını girin. 3. Bağlan düğmesine basın."), TextWrapping=TextWrapping.Wrap, Margin = new Thickness(0,0,0,10) },
            (_import = new Button { Content = LocalizedMessageBox.L("Bağlantı dosyasını seç"), HorizontalAlignment=HorizontalAlignment.Left, Padding=new Thickness(12,7,12,7) }) ,
            (_selectedFile = new TextBlock { Text = LocalizedMessageBox.L("Henüz bağlantı dosyası seçilmedi."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,6,0,0) }),
            new TextBlock { Text="Nexus JalriDex lisans anahtarı", Margin=new Thickness(0,14,0,0) },
            (_license = new PasswordBox { Margin = new Thickness(0,5,0,6), Padding=new Thickness(8), MaxLength=1024, Foreground=System.Windows.Media.Brushes.Black, Background=System.Windows.Media.Brushes.White }),
            (_keyLength = new TextBlock { Text = "", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,8) }),
            (restore = new Button { Content="Depolamadaki yedekler ve geri yükleme", Padding=new Thickness(12,7,12,7), Margin = new Thickness(0,10,0,0) }),
            _buttons,
            (_status = new TextBlock { Text="", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,14,0,8) }),
            (_targets = new TextBlock { Text="", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,8) }),
            new TextBlock { Text="JalriDex depolaması isteğe bağlıdır. Kendi sunucunuzu, FTP/FTPS alanınızı veya yerel diskinizi kullanabilirsiniz. Nexus mevcut hedef seçiminizi değiştirmez.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,10,0,0) },
            new TextBlock { Text="Sunucu ataması mevcut yedek dosyalarını taşımaz. Satın alma ve yenileme işlemleri jalridex.net üzerinden yapılır.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,14,0,0) }
        }}};
        _import.Click += Import_Click;
        AddButton("Bağlan", Connect_Click);
        AddButton("Bilgileri yenile", Refresh_Click);
        AddButton("Bağlantıyı kapat", Disable_Click);
        restore.Click += (_, _) => new NexusRestoreWindow { Owner = this }.ShowDialog();
        // Called once up front so the count reads 0 before any typing.
        UpdateKeyLength();

        // On load, shows whatever the client has cached. Any exception is replaced with a "no
        // connection info yet" message, and busy is held meanwhile so no button can start a second
        // call.
        Loaded += async (_, _) => { SetBusy(true); try { Display(await _client.ReadCachedAsync()); } catch { _status.Text = LocalizedMessageBox.L("Bağlantı bilgisi henüz bulunmuyor."); } finally { SetBusy(false); } };
        _license.PasswordChanged += (_, _) =>
        {
            UpdateKeyLength();
        };
    }

    private void UpdateKeyLength()
        => _keyLength.Text = string.Format(LocalizedMessageBox.L("Girilen anahtar: {0} karakter (baş ve sondaki boşluklar sayılmaz)."), _license.Password.Trim().Length);

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // The restore button is outside _buttons, so it stays usable while busy.
        _buttons.IsEnabled = !busy;
        _import.IsEnabled = !busy;
        _license.IsEnabled = !busy;
    }

    private void AddButton(string text, RoutedEventHandler handler)
    {
        var b = new Button { Content = text, Padding = new Thickness(12,7,12,7), Margin = new Thickness(0,0,8,0) };
        b.Click += handler;
        _buttons.Children.Add(b);
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Nexus bağlantı dosyası (*.json)|*.json", CheckFileExists = true };
        // Cancelling the file dialog leaves any earlier valid _trust in place.
        if (dialog.ShowDialog(this) != true) return;
        LoadTrustFile(dialog.FileName);
    }

    private void LoadTrustFile(string path)
    {
        if (_busy) return;
        try
        {
            // Files over 8 KiB (8192 bytes) are rejected before reading. The throw lands in the
            // catch below, like any parse or validation failure.
            if (new FileInfo(path).Length > 8 * 1024) throw new InvalidOperationException();
            // A JSON null literal deserializes to null and is treated as invalid too.
            var trust = JsonSerializer.Deserialize<NexusTrust>(File.ReadAllText(path), NexusProtocol.Json) ?? throw new InvalidOperationException();
            NexusProtocol.ValidateTrust(trust);
            _trust = trust;
            _selectedFile.Text = string.Format(LocalizedMessageBox.L("Seçilen dosya: {0}"), Path.GetFileName(path)) + "\n" +
                                 string.Format(LocalizedMessageBox.L("Lisans sunucusu: {0} — Kuruluş: {1}"), trust.Issuer, trust.TenantSlug);
            _status.Text = LocalizedMessageBox.L("Dosya doğrulandı. Tam lisans anahtarınızı girip Bağlan düğmesine basın.");
        }
        catch
        {
            // Clearing the trust forces the user to pick a valid file again before connecting.
            _trust = null;
            _selectedFile.Text = LocalizedMessageBox.L("Geçerli bir bağlantı dosyası seçilmedi.");
            _status.Text = LocalizedMessageBox.L("Bağlantı dosyası okunamadı veya geçersiz. Nexus panelinden yeniden indirin.");
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_trust is null)
        {
            _status.Text = LocalizedMessageBox.L("Önce bağlantı dosyasını seçin.");
            return;
        }
        // Key and trust are captured before any await, so the request uses the values present at
        // the click.
        var licenseKey = _license.Password;
        var trust = _trust;
        // Local check before any network call. A non-null code is turned into a message, and focus
        // returns to the key box.
        var validationError = NexusEnrollmentValidation.ErrorCode(licenseKey, Environment.MachineName);
        if (validationError is not null)
        {
            _status.Text = LocalizedMessageBox.L(NexusControlException.Describe(validationError));
            _license.Focus();
            return;
        }

        await Run(async () =>
        {
            var result = await _client.ConfigureAsync(trust, licenseKey, Environment.MachineName);
            // Reached only if ConfigureAsync returns; on an exception the key stays in the box for
            // a retry.
            _license.Clear();
            return result;
        });
    }
    /// <summary>
    /// Uses the same Run path as connect, so the busy guard and error handling are identical.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await Run(() => _client.SynchronizeAsync());
    private async void Disable_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Bu cihazın Nexus ile bilgi eşitlemesi kapatılsın mı?", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // DisableAsync yields no result, so one is constructed here for Display to render.
        await Run(async () => { await _client.DisableAsync(); return new NexusSyncResult(false,false,false,"Nexus bağlantısı kapatıldı.",null); });
    }

    private async Task Run(Func<Task<NexusSyncResult>> action)
    {
        // Returns silently if a call is already in progress.
        if (_busy) return;
        SetBusy(true);
        _status.Text = LocalizedMessageBox.L("Lisans sunucusuyla iletişim kuruluyor…");
        // A NexusControlException shows its own localized message, and any other exception shows a
        // generic one. Both clear the target list, and finally always re-enables the controls.
        try { Display(await action()); }
        catch (NexusControlException ex) { _status.Text = LocalizedMessageBox.L(ex.Message); _targets.Text = ""; }
        catch { _status.Text = "Nexus bağlantısı tamamlanamadı. Ağ bağlantısını ve bağlantı dosyasını kontrol edin."; _targets.Text = ""; }
        finally { SetBusy(false); }
    }

    private void Display(NexusSyncResult result)
    {
        // When the result is not enabled, its message is ignored in favour of fixed guidance text.
        _status.Text = result.Enabled
            ? LocalizedMessageBox.L(result.Message)
            : LocalizedMessageBox.L("Bağlantı etkin değil. Önce dosyayı seçip lisans anahtarını girin ve Bağlan düğmesine basın. Bilgileri yenile ilk bağlantıyı kurmaz.");
        var cfg = result.Configuration;
        // With no configuration the target list is emptied. The role "primary" is labelled as the
        // main server and any other role as a previous backup location. QuotaBytes is a string
        // parsed as decimal and divided by 10^9, so "2500000000" shows 2.5 GB, and "0.##" drops
        // trailing zeros, so "5000000000" shows 5.
        _targets.Text = cfg is null ? "" : "Yapılandırma sürümü: " + cfg.ConfigVersion + "\n" + (cfg.StorageTargets.Length == 0
            ? "Nexus'ta henüz depolama sunucusu atanmamış."
            : string.Join("\n", cfg.StorageTargets.Select(t => t.Name + ": " + t.Endpoint + " (" + (t.Role == "primary" ? "ana sunucu" : "önceki yedek konumu") + ")"))) +
            "\nKota: " + (decimal.Parse(cfg.QuotaBytes) / 1_000_000_000m).ToString("0.##") + " GB";
    }
}
