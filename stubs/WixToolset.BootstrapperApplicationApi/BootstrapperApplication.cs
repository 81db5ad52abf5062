// Stand-in for the installer engine's managed API (WixToolset.BootstrapperApplicationApi): only the
// members the setup UI calls. It installs nothing.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>Base class of a managed bootstrapper application; the engine raises its events.</summary>
public abstract class BootstrapperApplication
{
    /// <summary>Raised on an engine thread when detection ends.</summary>
    public event EventHandler<DetectCompleteEventArgs>? DetectComplete;

    /// <summary>Raised on an engine thread when planning ends.</summary>
    public event EventHandler<PlanCompleteEventArgs>? PlanComplete;

    /// <summary>Raised on an engine thread when applying ends.</summary>
    public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

    /// <summary>Called once with the engine and the command line before <see cref="Run"/>.</summary>
    protected virtual void OnCreate(CreateEventArgs args)
    {
    }

    /// <summary>Runs the application; the bundle ends once it has called <see cref="IEngine.Quit"/>.</summary>
    protected abstract void Run();

    internal void CreateFromEngine(CreateEventArgs args) => OnCreate(args);

    internal void RunFromEngine() => Run();

    internal void RaiseDetectComplete(int status) => DetectComplete?.Invoke(this, new DetectCompleteEventArgs(status));

    internal void RaisePlanComplete(int status) => PlanComplete?.Invoke(this, new PlanCompleteEventArgs(status));

    internal void RaiseApplyComplete(int status) => ApplyComplete?.Invoke(this, new ApplyCompleteEventArgs(status));
}

public sealed class CreateEventArgs(IEngine engine, IBootstrapperCommand command) : EventArgs
{
    public IEngine Engine { get; } = engine;
    public IBootstrapperCommand Command { get; } = command;
}

/// <summary>Status is an HRESULT: 0 or above is success.</summary>
public sealed class DetectCompleteEventArgs(int status) : EventArgs
{
    public int Status { get; } = status;
}

public sealed class PlanCompleteEventArgs(int status) : EventArgs
{
    public int Status { get; } = status;
}

public sealed class ApplyCompleteEventArgs(int status) : EventArgs
{
    public int Status { get; } = status;
}
