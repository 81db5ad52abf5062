namespace JalriDex.Setup.BootstrapperUi;

/// <summary>How the bootstrapper application was launched.</summary>
internal enum BootstrapperLaunchMode
{
    /// <summary>Fresh installation.</summary>
    FreshInstall = 0,
    /// <summary>Upgrade of an existing installation.</summary>
    Upgrade = 1,
    /// <summary>Repair of an existing installation.</summary>
    Repair = 2,
    /// <summary>Attempt to install an older package over a newer one.</summary>
    DowngradeBlocked = 3,
    /// <summary>Removal of the product.</summary>
    Uninstall = 4,
}
