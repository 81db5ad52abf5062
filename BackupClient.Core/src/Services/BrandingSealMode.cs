/*
 * Tells branding sealing during a session refresh apart from an explicit activation.
 */
namespace BackupClient.Core.Services;

public enum BrandingSealMode
{
    SessionBrandingRefresh,

    ExplicitActivation,
}
