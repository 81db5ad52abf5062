/*
 * Checks enrollment input after trimming, with null counted as empty: license key 8–200
 * characters, device name 1–120. It returns the first error code, or null when both pass.
 */
namespace BackupClient.Network.Nexus;

public static class NexusEnrollmentValidation
{
    public static string? ErrorCode(string? licenseKey,string? deviceName)
    {
        var licenseLength=licenseKey?.Trim().Length??0;
        if(licenseLength==0)return "LICENSE_KEY_REQUIRED";
        if(licenseLength<8||licenseLength>200)return "LICENSE_KEY_LENGTH_INVALID";
        var deviceNameLength=deviceName?.Trim().Length??0;
        if(deviceNameLength<1||deviceNameLength>120)return "DEVICE_NAME_INVALID";
        return null;
    }
}
