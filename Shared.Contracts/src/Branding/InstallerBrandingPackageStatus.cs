namespace Shared.Contracts.Branding;

/// <summary>
/// Stable codes for installer preflight dropdown/readiness copy (Control Center; never expose raw paths).
/// </summary>
public static class InstallerBrandingPackageStatus
{
    /// <summary>
    /// These strings are stable codes shown in the Control Center; renaming one breaks readers that
    /// match on the text.
    /// </summary>
    public const string Ready = "Ready";
    public const string MissingLogo = "MissingLogo";
    public const string MissingIcon = "MissingIcon";
    public const string Incomplete = "Incomplete";
    /// <summary>
    /// <c>branding.json</c> present but <c>generated-branding-block.json</c> missing — customer block not card-generated yet.
    /// </summary>
    public const string NotGenerated = "NotGenerated";
    public const string FolderNotCreated = "FolderNotCreated";
    public const string RepoMissing = "RepoMissing";
    public const string InvalidPackageId = "InvalidPackageId";
}
