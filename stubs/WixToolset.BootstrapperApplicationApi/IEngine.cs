// Stand-in for the installer engine's managed API (WixToolset.BootstrapperApplicationApi): only the
// members the setup UI calls. It installs nothing.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>The engine as the bootstrapper application sees it.</summary>
public interface IEngine
{
    void Log(LogLevel level, string message);

    /// <summary>Value of a bundle variable; empty when the variable is not set.</summary>
    string GetVariableString(string name);

    /// <summary>Value of a version variable in its text form; empty when the variable is not set.</summary>
    string GetVariableVersion(string name);

    /// <summary>Starts detection; the result arrives as <see cref="BootstrapperApplication.DetectComplete"/>.</summary>
    void Detect();

    /// <summary>Plans the action; the result arrives as <see cref="BootstrapperApplication.PlanComplete"/>.</summary>
    void Plan(LaunchAction action);

    /// <summary>Applies the plan; the result arrives as <see cref="BootstrapperApplication.ApplyComplete"/>.</summary>
    void Apply(IntPtr hwndParent);

    /// <summary>Ends the bundle with the given exit code.</summary>
    void Quit(int exitCode);
}

/// <summary>Command line the bundle was started with.</summary>
public interface IBootstrapperCommand
{
    LaunchAction Action { get; }
}
