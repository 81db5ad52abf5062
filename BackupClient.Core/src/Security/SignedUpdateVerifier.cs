/*
 * Checks a file's Authenticode signature through WinVerifyTrust and throws InvalidDataException
 * unless Windows reports it as valid. Verify copies the file description into unmanaged memory,
 * points the trust data at it, runs a verify call and then a close call on the same data, and
 * frees that memory in every case.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace BackupClient.Core.Security;

/// <summary>
/// İndirilen kurulum dosyasının Authenticode imzasını Windows (WinVerifyTrust) ile doğrular;
/// imzasız veya bozulmuş dosya kurulmadan önce reddedilir.
/// </summary>
public static class SignedUpdateVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// These are the trust data settings: no UI, no revocation checks, a file subject, and the
    /// verify and close state actions.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;

    /// <summary>Throws InvalidDataException when the file carries no valid, trusted signature.</summary>
    public static void Verify(string filePath)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = filePath,
        };
        // The native call takes a pointer to the file info, so the struct is copied into unmanaged
        // memory, and StructureToPtr also allocates a native copy of the path.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
        try
        {
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = WtdStateActionVerify,
            };
            var action = GenericVerifyV2;
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // The close action releases the state that the verify call left in hWVTStateData. It
            // runs before the result is checked, so it happens on success and on failure.
            data.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // Any nonzero result counts as failure, and its code is logged as eight hex digits.
            if (result != 0)
            {
                Log.Error("Update.Signature.Invalid file={File} result=0x{Result:X8}", filePath, result);
                throw new InvalidDataException(
                    $"Güncelleme dosyasının dijital imzası doğrulanamadı (0x{result:X8}); kurulum başlatılmadı.");
            }

            Log.Information("Update.Signature.Verified file={File}", filePath);
        }
        finally
        {
            // DestroyStructure frees the native path string, then FreeHGlobal frees the block.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
