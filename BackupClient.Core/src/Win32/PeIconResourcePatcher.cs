using System.Runtime.InteropServices;

namespace Shared.Win32Icons;

/// <summary>
/// .NET single-file apphost (bundle) tespiti ve kabuk simge önbelleği bildirimi. PE simge kaynağına
/// yazım yapılmaz; bundle içeren dosyalar bu sınıfla tanınıp korunur.
/// </summary>
public static class PeIconResourcePatcher
{
    /// <summary>
    /// The marker the .NET apphost carries right after the 8-byte bundle header offset; the offset
    /// is zero in a plain apphost and points into the appended bundle in a single-file one.
    /// </summary>
    private static readonly byte[] BundleSignature =
    {
        0x8b, 0x12, 0x02, 0xb9, 0x6a, 0x61, 0x20, 0x38, 0x72, 0x7b, 0x93, 0x02, 0x14, 0xd7, 0xa0, 0x32,
        0x13, 0xf5, 0xb9, 0xe6, 0xef, 0xae, 0x33, 0x18, 0xee, 0x3b, 0x2d, 0xce, 0x24, 0xb3, 0x6a, 0xae,
    };

    private const int ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0;

    /// <summary>False when the file is missing, unreadable or a plain (non-bundle) executable.</summary>
    public static bool HasNetSingleFileBundleTail(string exePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return false;
            var bytes = File.ReadAllBytes(exePath);
            var at = bytes.AsSpan().IndexOf(BundleSignature);
            if (at < 8)
                return false;
            var headerOffset = BitConverter.ToInt64(bytes, at - 8);
            return headerOffset > 0 && headerOffset < bytes.Length;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the file still ends with exactly the bytes captured before a write.</summary>
    public static bool VerifySingleFilePayloadIntact(string exePath, byte[] tailBefore)
    {
        try
        {
            if (tailBefore is null || tailBefore.Length == 0 || !File.Exists(exePath))
                return false;
            using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.Length < tailBefore.Length)
                return false;
            fs.Seek(-tailBefore.Length, SeekOrigin.End);
            var tailNow = new byte[tailBefore.Length];
            fs.ReadExactly(tailNow);
            return tailNow.AsSpan().SequenceEqual(tailBefore);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Asks Explorer to reload file-type icons; ignored where shell32 is unavailable.</summary>
    public static void NotifyShellIconsChanged()
    {
        try
        {
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Serilog.Log.Debug(ex, "Kabuk simge bildirimi gönderilemedi.");
        }
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
}
