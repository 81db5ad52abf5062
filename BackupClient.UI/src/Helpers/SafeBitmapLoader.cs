/*
 * Loads images for the WPF UI from pack URIs or file paths into frozen BitmapSource objects. Icon
 * files take a separate route: System.Drawing picks a 48-pixel image from the .ico, saves it as
 * PNG into memory, and WPF decodes that PNG. Other images are decoded fully at load time, so no
 * stream or file handle is needed afterwards. Failures are logged at Debug level and reported as
 * false or null instead of being thrown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Serilog;

namespace BackupClient.UI.Helpers;

/// <summary>
/// Loads UI bitmaps from file paths or pack URIs.
/// .ico files are decoded through <see cref="System.Drawing.Icon"/> at a preferred size and converted to PNG.
/// </summary>
public static class SafeBitmapLoader
{
    private static readonly ILogger Logger = Serilog.Log.ForContext(typeof(SafeBitmapLoader));

    /// <summary>
    /// Tries absolute or relative file paths, or a pack URI string (caller may pass <c>pack://application:,,,/...</c>).
    /// </summary>
    public static bool TryLoadBitmapSource(string? pathOrPackUri, [NotNullWhen(true)] out BitmapSource? bitmap)
    {
        // bitmap stays null whenever the method returns false, including for blank input.
        bitmap = null;
        if (string.IsNullOrWhiteSpace(pathOrPackUri))
            return false;

        var s = pathOrPackUri.Trim();

        try
        {
            // Any string starting with "pack:" is treated as a resource URI and never as a file
            // path; everything else goes through the file branch.
            if (s.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
            {
                if (s.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                {
                    bitmap = LoadStandaloneIcoFromPackUri(s, 48);
                    return bitmap is not null;
                }

                Uri uri = new(s, UriKind.Absolute);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = uri;
                // OnLoad decodes the whole image during EndInit, and IgnoreImageCache makes WPF
                // reread the resource instead of reusing a cached image for the same URI.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bi.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                bi.Freeze();
                bitmap = bi;
                return true;
            }

            // Relative paths are resolved against the process's current directory.
            var fullPath = Path.GetFullPath(s);
            if (!File.Exists(fullPath))
            {
                Logger.Debug("SafeBitmapLoader: file missing {Path}", fullPath);
                return false;
            }

            if (fullPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            {
                bitmap = LoadStandaloneIcoBitmapSource(fullPath, 48);
                return bitmap is not null;
            }

            // Read the file into memory so no file handle stays open after decoding.
            var buffer = File.ReadAllBytes(fullPath);
            using var memory = new MemoryStream(buffer, writable: false);
            // OnLoad decodes the frame before the MemoryStream is disposed at the end of this
            // block, so the frame stays usable after the stream is gone.
            var frame = BitmapFrame.Create(
                memory,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            frame.Freeze();
            bitmap = frame;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "SafeBitmapLoader: decode failed for {Path}", s);
            return false;
        }
    }

    private static BitmapSource? LoadStandaloneIcoFromPackUri(string packUri, int preferredPx = 48)
    {
        try
        {
            var sri = System.Windows.Application.GetResourceStream(new Uri(packUri, UriKind.Absolute));
            // A null resource info or stream ends the load with null.
            using var stream = sri?.Stream;
            if (stream is null)
                return null;

            // Copying the resource into a MemoryStream gives Icon a seekable stream rewound to its
            // start.
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            // The requested size selects the closest image stored in the icon file, 48 by 48
            // unless a caller passes another size.
            using var icon = new System.Drawing.Icon(copy, preferredPx, preferredPx);
            using var bmp = icon.ToBitmap();
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = ms;
            // The PNG stream is disposed when the method returns, which is why the bitmap must be
            // fully decoded here with OnLoad.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "SafeBitmapLoader: pack ICO decode failed for {Path}", packUri);
            return null;
        }
    }

    private static BitmapSource? LoadStandaloneIcoBitmapSource(string path, int preferredPx = 48)
    {
        try
        {
            // Same conversion as the pack-URI version, except System.Drawing reads the icon
            // straight from the file path.
            using var icon = new System.Drawing.Icon(path, preferredPx, preferredPx);
            using var bmp = icon.ToBitmap();
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = ms;
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "SafeBitmapLoader: ICO decode failed for {Path}", path);
            return null;
        }
    }
}
