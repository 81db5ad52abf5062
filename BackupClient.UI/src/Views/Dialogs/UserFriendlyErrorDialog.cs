using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using Serilog;

namespace BackupClient.UI.Views.Dialogs;

/// <summary>
/// Yedekleme veya eşitleme sırasında yakalanan hatayı kullanıcıya anlaşılır bir açıklama ve kısa
/// teknik ayrıntıyla gösterir.
/// </summary>
public static class UserFriendlyErrorDialog
{
    /// <param name="translate">Key and Turkish fallback to the text in the current UI language.</param>
    public static void ShowForBackupOrSyncException(Window? owner, Exception ex, Func<string, string, string> translate)
    {
        // Wrappers (a single-item aggregate, reflection) give way to the exception they carry.
        var cause = ex;
        while (cause is AggregateException { InnerExceptions.Count: 1 } or TargetInvocationException && cause.InnerException != null)
            cause = cause.InnerException!;

        // More specific types come first: the not-found exceptions derive from IOException and
        // TaskCanceledException from OperationCanceledException.
        var (key, fallback) = cause switch
        {
            UnauthorizedAccessException => ("error.friendly.accessDenied", "Dosya veya klasöre erişim izni yok. Hesabın okuma/yazma izinlerini kontrol edin."),
            DirectoryNotFoundException or FileNotFoundException => ("error.friendly.pathNotFound", "Kaynak veya hedef yol bulunamadı. Yolun hâlâ var olduğunu kontrol edin."),
            IOException => ("error.friendly.io", "Dosya okunamadı veya yazılamadı; dosya kullanımda ya da disk dolu olabilir."),
            HttpRequestException or SocketException => ("error.friendly.network", "Hedef sunucuya bağlanılamadı. Ağ bağlantısını ve sunucu adresini kontrol edin."),
            TimeoutException or TaskCanceledException => ("error.friendly.timeout", "İşlem zaman aşımına uğradı. Bağlantıyı kontrol edip tekrar deneyin."),
            OperationCanceledException => ("error.friendly.cancelled", "İşlem iptal edildi."),
            _ => ("error.friendly.generic", "Yedekleme veya eşitleme tamamlanamadı.")
        };

        Log.Warning(ex, "Yedekleme/eşitleme hatası kullanıcıya gösterildi: {Kind}", key);
        var detail = string.IsNullOrWhiteSpace(cause.Message) ? cause.GetType().Name : cause.Message.Trim();
        var message = translate(key, fallback) + "\n\n" + translate("error.friendly.detail", "Ayrıntı:") + " " + detail;
        var title = translate("error.friendly.title", "İşlem tamamlanamadı");
        if (owner != null)
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        else
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
