/*
 * Copies one file that another process may keep open. It opens the source for reading with
 * ReadWrite and Delete sharing, so an existing writer does not block the read. Each attempt runs
 * the synchronous copy on the thread pool. Lock-related IOExceptions and
 * UnauthorizedAccessException lead to a retry after a fixed delay, while other exceptions
 * propagate at once. When all attempts fail, an IOException is thrown that wraps the last error.
 */
namespace BackupClient.UI.Services;

/// <summary>
/// Outlook PST ve OST gibi başka işlemlerce açık tutulabilen dosyaları yedeklemede
/// <see cref="FileAccess.Read"/> ve <see cref="FileShare.ReadWrite"/> ile okuyup, kilitlenmede yeniden deneyerek kopyalar.
/// </summary>
public static class OutlookDataFileCopyHelper
{
    private const int DefaultMaxAttempts = 5;
    private const int DefaultDelayMs = 1000;

    public static async Task CopyWithSharingAndRetryAsync(
        string sourcePath,
        string destPath,
        CancellationToken cancellationToken = default,
        int maxAttempts = DefaultMaxAttempts,
        int delayBetweenAttemptsMs = DefaultDelayMs,
        Action<string>? logRetry = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("Kaynak yol boş olamaz.", nameof(sourcePath));
        if (string.IsNullOrWhiteSpace(destPath))
            throw new ArgumentException("Hedef yol boş olamaz.", nameof(destPath));

        Exception? last = null;
        // If maxAttempts is 0 or less, the loop never runs and the final IOException is thrown
        // with a null inner exception.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The token only prevents a task that has not started yet; a copy already in
                // progress runs to completion.
                await Task.Run(() => CopyOnceWithSharedRead(sourcePath, destPath), cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (IOException ex) when (ShouldRetryIOException(ex))
            {
                last = ex;
                // There is no log or delay after the last failure. With the defaults, that means
                // five tries, four retry messages and about four seconds of waiting.
                if (attempt >= maxAttempts) break;
                logRetry?.Invoke(
                    $"  ↻ Kilit/geçici erişim; tekrar deneniyor ({attempt}/{maxAttempts}): {Path.GetFileName(sourcePath)}");
                // Cancelling during this wait throws TaskCanceledException instead of the final
                // IOException.
                await Task.Delay(delayBetweenAttemptsMs, cancellationToken).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException ex)
            {
                last = ex;
                if (attempt >= maxAttempts) break;
                logRetry?.Invoke(
                    $"  ↻ Erişim reddedildi; tekrar deneniyor ({attempt}/{maxAttempts}): {Path.GetFileName(sourcePath)}");
                await Task.Delay(delayBetweenAttemptsMs, cancellationToken).ConfigureAwait(false);
            }
        }

        throw new IOException($"Dosya kopyalanamadı ({maxAttempts} deneme): {sourcePath}", last);
    }

    private static void CopyOnceWithSharedRead(string sourcePath, string destPath)
    {
        var destDir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrWhiteSpace(destDir))
            Directory.CreateDirectory(destDir);

        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // FileMode.Create truncates any existing destination, so each retry starts again from an
        // empty file.
        using var dest = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(dest);
    }

    private static bool ShouldRetryIOException(IOException ex)
    {
        // Two HResult values are checked first. Otherwise the message text is matched in English
        // and Turkish wording, so localized messages also qualify for a retry.
        var hr = (uint)ex.HResult;
        if (hr is 0x80070020u or 0x80070021u)
            return true;

        var msg = ex.Message ?? string.Empty;
        if (msg.Contains("being used by another process", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("another process", StringComparison.OrdinalIgnoreCase)
            && msg.Contains("file", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("başka bir işlem", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
