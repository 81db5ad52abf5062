/*
 * Entry point that logs the process id and thread apartment, then runs the WiX managed
 * bootstrapper loop.
 */
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Threading;
using WixToolset.BootstrapperApplicationApi;

namespace JalriDex.Setup.BootstrapperUi;

internal static class Program
{
    [SupportedOSPlatform("windows7.0")]
    private static int Main()
    {
        BootstrapperTrace.Write($"Program.Main pid={Environment.ProcessId} apartment={Thread.CurrentThread.GetApartmentState()}");
        // Blocks until the bootstrapper application finishes.
        ManagedBootstrapperApplication.Run(new BackupPlatformBootstrapperApplication());
        return 0;
    }
}
