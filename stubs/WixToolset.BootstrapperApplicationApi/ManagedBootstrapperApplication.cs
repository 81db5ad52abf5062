// Stand-in for the installer engine's managed API (WixToolset.BootstrapperApplicationApi): only the
// members the setup UI calls. It installs nothing: it plays the engine's part from its own state.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>Entry point that hands the application to the engine.</summary>
public static class ManagedBootstrapperApplication
{
    /// <summary>
    /// Creates the engine for this process's command line, gives it to the application, runs the
    /// application and returns once the application has called <see cref="IEngine.Quit"/>.
    /// </summary>
    public static void Run(BootstrapperApplication application)
    {
        var engine = new StandInEngine(application, Environment.GetCommandLineArgs().Skip(1));
        application.CreateFromEngine(new CreateEventArgs(engine, engine));
        application.RunFromEngine();
        engine.WaitForQuit();
    }
}
