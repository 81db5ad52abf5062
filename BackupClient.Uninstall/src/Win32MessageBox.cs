/*
 * Shows native Windows message boxes through user32's MessageBoxW, with no UI framework. An
 * exception from the call is logged and never passed to the caller.
 */
using System.Runtime.InteropServices;

namespace BackupClient.Uninstall;

/// <summary>user32 MessageBoxW; kullanıcı arayüzü çerçevesi olmadan sonuç / onay iletişim kutusu.</summary>
internal static class Win32MessageBox
{
    /// <summary>
    /// Win32 MB_* flag values; they are OR-ed into one type argument.
    /// </summary>
    private const uint MbOk = 0x0;
    private const uint MbYesNo = 0x4;
    private const uint MbIconError = 0x10;
    private const uint MbIconQuestion = 0x20;
    private const uint MbIconInformation = 0x40;
    private const uint MbDefButton2 = 0x100;
    private const uint MbSetForeground = 0x10000;
    private const int IdYes = 6;

    public static void Show(string text, string caption, bool isError)
    {
        try
        {
            // A zero owner handle leaves the box without a parent window, and MbSetForeground
            // brings it in front of other windows.
            MessageBoxW(IntPtr.Zero, text, caption, MbOk | MbSetForeground | (isError ? MbIconError : MbIconInformation));
        }
        catch (Exception ex)
        {
            UninstallRunLog.Warning("İleti kutusu gösterilemedi: " + text, ex);
        }
    }

    /// <summary>
    /// When no box can be shown (no desktop, not Windows) the default button's answer is returned.
    /// </summary>
    public static bool ShowYesNo(string text, string caption, bool defaultToNo)
    {
        try
        {
            // MbDefButton2 makes "No" the button that Enter chooses.
            var type = MbYesNo | MbIconQuestion | MbSetForeground | (defaultToNo ? MbDefButton2 : 0);
            // Any return value other than IdYes, including closing the box, counts as No.
            return MessageBoxW(IntPtr.Zero, text, caption, type) == IdYes;
        }
        catch (Exception ex)
        {
            UninstallRunLog.Warning("Onay kutusu gösterilemedi; varsayılan yanıt kullanıldı.", ex);
            // Returns true when Yes is the default button and false when No is.
            return !defaultToNo;
        }
    }

    /// <summary>
    /// ExactSpelling binds to the W entry point itself; CharSet.Unicode marshals the strings as
    /// UTF-16.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
