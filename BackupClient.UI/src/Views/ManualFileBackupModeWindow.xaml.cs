/*
 * Shows a modal choice for a manual file backup on a target that uses an incremental set, and
 * hands the pick back through Choice and DialogResult. The constructor loads the XAML, fills every
 * label from localized keys with built-in fallbacks, tries to apply branding and then positions
 * the window. Each button handler sets Choice before DialogResult, because assigning DialogResult
 * closes the dialog and ends ShowDialog.
 */
using System.Windows;
using BackupClient.UI.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BackupClient.UI.Views;

public partial class ManualFileBackupModeWindow : Window
{
    /// <summary>
    /// Starts as Cancelled, so a dialog closed without any button, for example from the title bar,
    /// reads as a cancel.
    /// </summary>
    public ManualBackupPromptHelper.IncrementalPromptResult Choice { get; private set; }
        = ManualBackupPromptHelper.IncrementalPromptResult.Cancelled;

    public ManualFileBackupModeWindow(UiLanguageService ui)
    {
        InitializeComponent();
        // Texts are applied after InitializeComponent because the named controls exist only once
        // the XAML has loaded.
        ApplyTexts(ui);
        TryApplyBrandingChrome();
        WindowOwnerHelper.AssignSafeOwnerOrCenter(this);
    }

    private void TryApplyBrandingChrome()
    {
        // Any failure here, including a missing service registration, is swallowed so branding can
        // never stop the dialog from opening.
        try { App.ServiceProvider.GetRequiredService<BrandingService>().ApplyToWindow(this); }
        catch { /* XAML varsayılanı kullanılır */ }
    }

    private void ApplyTexts(UiLanguageService ui)
    {
        Title = ui.T("backup.manual.incrementalPrompt.title", "Dosya yedekleme modu");
        // The heading reuses the resolved title, so one key drives both.
        TxtHeading.Text = Title;
        TxtIntro.Text = ui.T("backup.manual.incrementalPrompt.intro",
            "Bu hedefte artımlı dosya yedekleme seti kullanılıyor. Nasıl devam edilsin?");

        TxtIncTitle.Text = ui.T("backup.manual.incrementalPrompt.cardInc.title", "Artımlı (önerilen)");
        TxtIncDesc.Text = ui.T("backup.manual.incrementalPrompt.cardInc.desc",
            "Mümkünse önceki yedek oturumuyla eşleştirilir; değişmeyen dosyalar önceki oturumdan alınır.");

        TxtFullTitle.Text = ui.T("backup.manual.incrementalPrompt.cardFull.title", "Tam kaynak kopyası");
        TxtFullDesc.Text = ui.T("backup.manual.incrementalPrompt.cardFull.desc",
            "Tüm dosyalar bu sefer kaynaktan baştan kopyalanır (baseline kullanılmaz).");

        BtnCancel.Content = ui.T("backup.manual.incrementalPrompt.cancel", "Vazgeç");
    }

    private void BtnIncremental_Click(object sender, RoutedEventArgs e)
    {
        Choice = ManualBackupPromptHelper.IncrementalPromptResult.UseIncrementalWhenPossible;
        DialogResult = true;
    }

    private void BtnFull_Click(object sender, RoutedEventArgs e)
    {
        Choice = ManualBackupPromptHelper.IncrementalPromptResult.ForceFullFromSource;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = ManualBackupPromptHelper.IncrementalPromptResult.Cancelled;
        DialogResult = false;
    }
}
