using Shared.Contracts;
using WixToolset.BootstrapperApplicationApi;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>Bu bilgisayarda ürünün kayıtlı bir kurulumu var mı: Control Center EXE'si veya Kaldır kaydındaki sürüm.</summary>
internal static class ExistingInstallationProbe
{
    /// <param name="evidence">Kurulumu gösteren iz (EXE yolu veya kayıttaki sürüm); yoksa boş.</param>
    public static bool IsLikelyInstalled(out string evidence)
    {
        var exe = TechnicalProductPathResolver.TryFindInstalledControlCenterExe();
        if (!string.IsNullOrWhiteSpace(exe))
        {
            evidence = exe;
            return true;
        }

        var version = InstallerProductVersionDetect.TryGetInstalledProductVersion();
        evidence = version is null ? "" : "Uninstall registry DisplayVersion=" + version;
        return version is not null;
    }

    /// <summary>
    /// Kurulum kipini seçer: komut kaldırma ise kaldırma; kurulum yoksa yeni kurulum; varsa paket sürümü kurulu
    /// sürümle karşılaştırılır. Kurulu olduğu halde sürümlerden biri okunamıyorsa null (karşılaştırılamaz).
    /// </summary>
    public static BootstrapperLaunchMode? SelectLaunchMode(LaunchAction action, bool installed, Version? running, Version? installedVersion)
    {
        if (action == LaunchAction.Uninstall)
            return BootstrapperLaunchMode.Uninstall;
        if (!installed)
            return BootstrapperLaunchMode.FreshInstall;
        if (running is null || installedVersion is null)
            return null;
        if (running > installedVersion)
            return BootstrapperLaunchMode.Upgrade;
        return running < installedVersion ? BootstrapperLaunchMode.DowngradeBlocked : BootstrapperLaunchMode.Repair;
    }
}
