using System.Windows;

namespace BackupClient.UI.Services;

/// <summary>
/// Pencere <see cref="Window.Owner"/> atarken WPF'in InvalidOperationException fırlatmasını önler.
/// </summary>
public static class WindowOwnerHelper
{
    /// <summary>Görünür ve yüklenmiş başka bir pencereyi sahip yapar; bulunamazsa veya atama başarısız olursa ekranı ortalar.</summary>
    public static void AssignSafeOwnerOrCenter(Window window)
    {
        // Takes the first visible, loaded window other than the target. Owning a window that has
        // never been shown makes WPF throw.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w != window && w.IsVisible && w.IsLoaded);
        if (owner == null)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }

        try
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        catch (InvalidOperationException)
        {
            // Owner can still throw, for example when the candidate is the target's own child. The
            // dialog then centers on the screen.
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
