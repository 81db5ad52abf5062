// Stand-in for the installer engine's managed API (WixToolset.BootstrapperApplicationApi): only the
// members the setup UI calls. It installs nothing.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>Level of a message written to the engine log.</summary>
public enum LogLevel
{
    Standard,
}

/// <summary>Action the bundle was started for, or the action the application plans.</summary>
public enum LaunchAction
{
    Unknown,
    Uninstall,
    Install,
    Repair,
}
