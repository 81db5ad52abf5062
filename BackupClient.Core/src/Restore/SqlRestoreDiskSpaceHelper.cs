/*
 * Checks before a .bak restore that the drive holding the backup has enough free space, with the
 * need computed as ceiling(size × multiplier) plus a reserve. Every failure, including exceptions,
 * comes back as false plus a Turkish message, with the out values filled as far as the check got.
 * UNC roots are queried through kernel32 GetDiskFreeSpaceEx and local roots through DriveInfo.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace BackupClient.Core.Restore;

/// <summary>
/// <c>.bak</c> geri yüklemesi öncesi, yedek dosyasının boyutuna göre sürücüde yeterli boş alan kontrolü.
/// </summary>
public static class SqlRestoreDiskSpaceHelper
{
    /// <summary>
    /// 512 MiB, i.e. 536,870,912 bytes.
    /// </summary>
    public static long DefaultExtraReservedBytes => 512L * 1024 * 1024;

    public static bool TryCheckDiskSpace(string bakFilePath, double sizeMultiplier, long extraReservedBytes, out long bakSizeBytes, out long requiredBytes, out long freeBytes, out string? message)
    {
        bakSizeBytes = 0;
        requiredBytes = 0;
        freeBytes = 0;
        message = null;

        if (string.IsNullOrWhiteSpace(bakFilePath))
        {
            message = "Yedek dosya yolu boş.";
            return false;
        }

        try
        {
            var info = new FileInfo(bakFilePath);
            if (!info.Exists)
            {
                message = "Yedek dosyası bulunamadı: " + bakFilePath;
                return false;
            }

            bakSizeBytes = info.Length;
            // For a 10 GiB file (10,737,418,240 bytes), a multiplier of 1.5 and the default
            // reserve: 16,106,127,360 + 536,870,912 = 16,642,998,272 bytes are required.
            requiredBytes = (long)Math.Ceiling(bakSizeBytes * sizeMultiplier) + extraReservedBytes;

            // The root is taken from the backup file's own full path, e.g. "C:\" or
            // "\\server\share".
            var root = Path.GetPathRoot(Path.GetFullPath(bakFilePath));
            if (string.IsNullOrWhiteSpace(root))
            {
                message = "Sürücü kökü çözülemedi.";
                return false;
            }

            if (root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // GetDiskFreeSpaceEx needs a trailing backslash when given a UNC share root.
                var uncRoot = root.EndsWith('\\') ? root : root + "\\";
                if (!GetDiskFreeSpaceEx(uncRoot, out var available, out _, out _))
                {
                    message = "Sürücü hazır değil: " + root;
                    return false;
                }

                // Bytes available to the calling user are clamped to long.MaxValue when converted
                // from ulong.
                freeBytes = (long)Math.Min(available, (ulong)long.MaxValue);
            }
            else
            {
                var drive = new DriveInfo(root);
                if (!drive.IsReady)
                {
                    message = "Sürücü hazır değil: " + root;
                    return false;
                }

                freeBytes = drive.AvailableFreeSpace;
            }
            // Free space exactly equal to the requirement passes.
            if (freeBytes < requiredBytes)
            {
                message =
                    $"Yetersiz disk alanı. Gerekli yaklaşık: {FormatMb(requiredBytes)} MB (yedek {FormatMb(bakSizeBytes)} MB + güvenlik payı). " +
                    $"Kullanılabilir: {FormatMb(freeBytes)} MB. Sürücü: {root}";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            message = "Disk alanı kontrolü başarısız: " + ex.Message;
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

    /// <summary>
    /// Bytes are shown as MiB with up to two decimals in the current culture, e.g. 536870912 gives
    /// "512".
    /// </summary>
    private static string FormatMb(long bytes) =>
        (bytes / (1024.0 * 1024.0)).ToString("0.##", CultureInfo.CurrentCulture);
}
