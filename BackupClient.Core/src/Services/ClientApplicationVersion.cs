using System.Diagnostics;
using System.Reflection;

namespace BackupClient.Core.Services;

/// <summary>Güncelleme kontrolünde gönderilen ve ekranda gösterilen istemci sürümü.</summary>
public static class ClientApplicationVersion
{
    /// <summary>
    /// The running executable's product version without build metadata ("1.4.2+abc" gives
    /// "1.4.2"), then its file version, then the entry assembly version. Throws
    /// FileNotFoundException when the executable file is gone.
    /// </summary>
    public static string GetForUpdateCheckAndDisplay()
    {
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exe))
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            var product = StripMetadata(info.ProductVersion);
            if (!string.IsNullOrEmpty(product))
                return product;
            var file = StripMetadata(info.FileVersion);
            if (!string.IsNullOrEmpty(file))
                return file;
        }

        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static string? StripMetadata(string? raw)
    {
        var t = raw?.Trim();
        if (string.IsNullOrEmpty(t))
            return null;
        var plus = t.IndexOf('+');
        return (plus >= 0 ? t[..plus] : t).Trim();
    }
}
