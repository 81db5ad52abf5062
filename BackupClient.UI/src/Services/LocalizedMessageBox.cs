/*
 * Shows WPF message boxes whose Turkish source text and title are first translated through the UI
 * language service from the app's service provider. Every public method resolves an owner with
 * ResolveOwner, translates with L and funnels into ShowCore. ShowRaw skips translating only the
 * message, and the Format variants translate the format string before inserting arguments.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace BackupClient.UI.Services;

/// <summary>
/// Teknik kaynak metinler Türkçe ile yazılır; UiLanguageService.TranslateLiteral ile çevrilip MessageBox'a verilir,
/// servis erişilemezse kaynak metin doğrudan gösterilir.
/// </summary>
public static class LocalizedMessageBox
{
    /// <summary>
    /// Logger tagged with this class as source context, used when translation fails.
    /// </summary>
    private static readonly ILogger _log = Log.ForContext(typeof(LocalizedMessageBox));

    public static string L(string turkishSource)
    {
        // Null becomes empty and empty is returned unchanged, so neither triggers a service
        // lookup.
        if (string.IsNullOrEmpty(turkishSource)) return turkishSource ?? string.Empty;
        try
        {
            var sp = App.ServiceProvider;
            // Before the service provider exists, the untranslated text is used.
            if (sp == null) return turkishSource;
            // GetRequiredService throws when the service is not registered. That and any
            // translation error land in the catch below, so the dialog still appears with the
            // source text.
            return sp.GetRequiredService<UiLanguageService>().TranslateLiteral(turkishSource);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "LocalizedMessageBox.L: çeviri veya servis erişimi başarısız, kaynak metin kullanılıyor.");
            return turkishSource;
        }
    }

    private static Window? ResolveOwner()
    {
        var app = Application.Current;
        // Etkin pencere varsa sahip pencere olarak kullan,
        // yoksa uygulamanın ana penceresini kullan.
        var owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        // Null when there is no Application or no window, in which case ShowCore uses the
        // ownerless overload.
        return owner ?? app?.MainWindow;
    }

    private static MessageBoxResult ShowCore(Window? owner, string message, string title, MessageBoxButton button, MessageBoxImage icon) =>
        owner != null
            ? MessageBox.Show(owner, message, title, button, icon)
            : MessageBox.Show(message, title, button, icon);

    /// <summary>Türkçe kaynak metni ve başlığı, yerelleştirme edildikten sonra gösteri.</summary>
    public static MessageBoxResult Show(string messageTurkish, string titleTurkish = "Backup", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None) =>
        ShowCore(ResolveOwner(), L(messageTurkish), L(titleTurkish), button, icon);

    public static MessageBoxResult ShowYesNo(string messageTurkish, string titleTurkish = "Backup", MessageBoxImage icon = MessageBoxImage.Question) =>
        ShowCore(ResolveOwner(), L(messageTurkish), L(titleTurkish), MessageBoxButton.YesNo, icon);

    /// <summary>Zaten yerelleştirilmiş metinler (TranslateLiteral veya benzeri sarmalayıcı) için çeviri'yi atlar.</summary>
    public static MessageBoxResult ShowRaw(string message, string titleTurkish = "Backup", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None) =>
        ShowCore(ResolveOwner(), message, L(titleTurkish), button, icon);

    /// <summary>
    /// With no arguments string.Format is skipped, so braces in the translated text are shown
    /// literally instead of raising FormatException; for example "Use {0}" stays as written.
    /// </summary>
    public static MessageBoxResult ShowFormat(string formatTurkish, string titleTurkish, params object[] args) =>
        ShowCore(ResolveOwner(), args.Length > 0 ? string.Format(L(formatTurkish), args) : L(formatTurkish), L(titleTurkish), MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult ShowFormat(string formatTurkish, string titleTurkish, MessageBoxButton button, MessageBoxImage icon, params object[] args) =>
        ShowCore(ResolveOwner(), args.Length > 0 ? string.Format(L(formatTurkish), args) : L(formatTurkish), L(titleTurkish), button, icon);

    /// <summary>
    /// Always formats, so literal braces in the translated text must be doubled even when no
    /// arguments are passed.
    /// </summary>
    public static MessageBoxResult ShowYesNoFormat(string formatTurkish, string titleTurkish, params object[] args) =>
        ShowCore(ResolveOwner(), string.Format(L(formatTurkish), args), L(titleTurkish), MessageBoxButton.YesNo, MessageBoxImage.Question);
}
