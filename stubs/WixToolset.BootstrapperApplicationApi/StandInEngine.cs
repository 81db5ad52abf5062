// Stand-in for the installer engine's managed API (WixToolset.BootstrapperApplicationApi): only the
// members the setup UI calls. It installs nothing: detect, plan and apply are answered from the
// engine's own state, on a worker thread, as the real engine answers from its own thread, so the
// application's whole flow runs; no package is installed or removed.
using System.Reflection;

namespace WixToolset.BootstrapperApplicationApi;

internal sealed class StandInEngine : IEngine, IBootstrapperCommand
{
    private const int EInvalidState = unchecked((int)0x8007139F);

    private readonly BootstrapperApplication _application;
    private readonly Dictionary<string, string> _variables = new(StringComparer.OrdinalIgnoreCase);
    private readonly ManualResetEventSlim _quit = new(false);
    private readonly object _gate = new();
    private readonly string _logPath;
    private bool _detected;
    private LaunchAction _planned = LaunchAction.Unknown;

    public StandInEngine(BootstrapperApplication application, IEnumerable<string> args)
    {
        _application = application;
        Action = LaunchAction.Install;
        // As with Burn, /uninstall picks the action and NAME=value sets a bundle variable.
        foreach (var arg in args)
        {
            if (arg.TrimStart('/', '-').Equals("uninstall", StringComparison.OrdinalIgnoreCase))
                Action = LaunchAction.Uninstall;
            else if (!arg.StartsWith('/') && !arg.StartsWith('-') && arg.IndexOf('=') > 0)
                _variables[arg[..arg.IndexOf('=')]] = arg[(arg.IndexOf('=') + 1)..];
        }

        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        if (version is not null)
            _variables.TryAdd("WixBundleVersion", version.ToString());
        _logPath = Path.Combine(Path.GetTempPath(), "JalriDex_Setup_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
    }

    public LaunchAction Action { get; }

    public void Log(LogLevel level, string message)
    {
        lock (_gate)
        {
            try
            {
                File.AppendAllText(_logPath, $"[{DateTime.Now:HH:mm:ss}] {level}: {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // The log is best effort, as the engine's own log.
            }
        }
    }

    public string GetVariableString(string name)
    {
        lock (_gate)
            return _variables.TryGetValue(name, out var v) ? v : "";
    }

    public string GetVariableVersion(string name)
    {
        var v = GetVariableString(name);
        return Version.TryParse(v, out _) ? v : "";
    }

    public void Detect() => Answer(() =>
    {
        lock (_gate)
            _detected = true;
        _application.RaiseDetectComplete(0);
    });

    public void Plan(LaunchAction action) => Answer(() =>
    {
        int status;
        lock (_gate)
        {
            // Planning needs a finished detection and a known action.
            status = _detected && action != LaunchAction.Unknown
                ? 0
                : EInvalidState;
            _planned = status == 0 ? action : LaunchAction.Unknown;
        }

        Log(LogLevel.Standard, "Plan " + action + " status=" + status);
        _application.RaisePlanComplete(status);
    });

    public void Apply(IntPtr hwndParent) => Answer(() =>
    {
        int status;
        lock (_gate)
        {
            status = _planned == LaunchAction.Unknown ? EInvalidState : 0;
            _planned = LaunchAction.Unknown;
        }

        Log(LogLevel.Standard, "Apply status=" + status + " (stand-in engine: no package to install or remove)");
        _application.RaiseApplyComplete(status);
    });

    public void Quit(int exitCode)
    {
        Log(LogLevel.Standard, "Quit exitCode=" + exitCode);
        _quit.Set();
    }

    internal void WaitForQuit() => _quit.Wait();

    private static void Answer(Action raise) => ThreadPool.QueueUserWorkItem(_ => raise());
}
