namespace BackupClient.UI.Views;

/// <summary>
/// Lisans / cihaz sorunu diyaloğunun sonucu.
/// </summary>
public enum LicenseIssueDialogResult
{
    /// <summary>
    /// Dismissed means the dialog closed without the local license being cleared.
    /// </summary>
    Dismissed,
    ClearedLocalLicense
}
