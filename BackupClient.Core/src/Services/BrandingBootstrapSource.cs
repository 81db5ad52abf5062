/*
 * Where branding was loaded from at startup: fallback, cache, locked cache, or server.
 */
namespace BackupClient.Core.Services;

public enum BrandingBootstrapSource
{
    Fallback,
    Cache,
    CacheLocked,
    Server,
}
