namespace Shared.Contracts;

/// <summary>
/// Control Center product version from MSI {Major}.{Minor}.{Build} (MSI Build carries Build×1000+Revision).
/// </summary>
public static class ControlCenterReleaseVersion
{
    public static string Display(Version version)
    {
        // Math.Max turns an undefined component (-1), as in 1.1, into 0.
        if (version >= new Version(1, 0, 10, 1))
            return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}.{Math.Max(0, version.Revision):000}";

        return version.ToString();
    }

    public static Version FromMsiVersion(Version version)
    {
        // A 1.0 version whose Build is below 10000 is returned unchanged and not split.
        if (version.Major > 1 || (version.Major == 1 && version.Minor > 0) || version.Build >= 10000)
            return new Version(version.Major, version.Minor, version.Build / 1000, version.Build % 1000);

        return version;
    }
}
