/*
 * Two environment-level checks: Serilog setup must write events to a file in the client log
 * folder, and MSI product discovery must return nothing on a machine with no products installed.
 */
using JalriDex.UninstallForceCleanup;
using Serilog;
using Shared.Logging;
using Xunit;

namespace BackupClient.Tests.Foundation;

public class LoggingAndMsiTests
{
    [Fact]
    public void Logging_setup_writes_an_event_into_the_client_log_folder()
    {
        // A random suffix makes the file pattern match only this run's log.
        var app = "TestApp" + Guid.NewGuid().ToString("N")[..8];
        var dir = ClientLogPath.GetLogDirectory();

        SerilogConfigurator.Initialize(app, dir);
        Log.Information("deneme olayı {Marker}", app);
        // Closing and flushing releases the file and writes out buffered events before the file is
        // read.
        Log.CloseAndFlush();

        var file = Directory.GetFiles(dir, app + "-*.log").Single();
        try
        {
            Assert.Contains("deneme olayı", File.ReadAllText(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Msi_discovery_finds_no_product_when_nothing_is_installed()
    {
        Assert.Empty(MsiProductCodeDiscovery.EnumerateAllProductCodeGuids());
    }
}
