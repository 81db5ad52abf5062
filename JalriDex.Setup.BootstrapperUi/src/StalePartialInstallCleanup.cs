namespace JalriDex.Setup.BootstrapperUi;

using System.IO;
using JalriDex.UninstallForceCleanup;
using Shared.Contracts;

/// <summary>
/// Kayıtlı bir kurulum görünmediği halde ürün veri klasörü kalmışsa yarım kalmış kurulum izlerini saptar
/// ve istenirse bunları temizler.
/// </summary>
internal static class StalePartialInstallCleanup
{
    /// <summary>True when product data root exists but execution probe sees no registered install.</summary>
    public static bool HasStaleArtifacts()
    {
        // A registered install means the data folder is expected, not a leftover.
        if (ExistingInstallationProbe.IsLikelyInstalled(out _))
            return false;

        try
        {
            return Directory.Exists(JalriDexEnvironment.ProgramDataRoot());
        }
        catch
        {
            // An unreadable path counts as no leftovers, so cleanup is never offered from an
            // error.
            return false;
        }
    }

    /// <summary>Best-effort full teardown of services, files and registry entries of the product.</summary>
    public static void RunForceCleanupBestEffort(Action<string> log)
    {
        // Every option is on; this removes services, files and registry data of the product, not
        // just the stale folder.
        UninstallForceCleanup.Run(new UninstallForceCleanupOptions(Log: log));
    }
}
