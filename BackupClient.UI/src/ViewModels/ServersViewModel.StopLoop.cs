/*
 * Stops a background loop by cancelling its token source, waiting up to three seconds for the loop
 * task, then disposing the source, with each step's exceptions swallowed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BackupClient.UI.ViewModels
{
    public partial class ServersViewModel : ObservableObject
    {
        private static async Task StopLoopAsync(CancellationTokenSource? cts, Task? loopTask)
        {
            try
            {
                try
                {
                    cts?.Cancel();
                }
                catch { }

                // WhenAny returns at whichever finishes first, so a loop that ignores cancellation
                // is abandoned still running after three seconds.
                if (loopTask != null)
                    await Task.WhenAny(loopTask, Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false);
            }
            catch { }
            finally
            {
                try
                {
                    cts?.Dispose();
                }
                catch { }
            }
        }
    }
}
