namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Kurulum arayüzünün varsayılan lisans ayarları.
/// </summary>
internal static class InstallerUiDefaults
{
    /// <summary>Default license key offered by the installer UI; empty when none is bundled.</summary>
    public const string DefaultLicenseKey = "";

    /// <summary>
    /// Base address for licence calls; the trailing slash keeps relative paths appended rather than
    /// replacing the last segment.
    /// </summary>
    public const string LicenseApiBaseUrl = "https://203.0.113.10:6443/";
}
