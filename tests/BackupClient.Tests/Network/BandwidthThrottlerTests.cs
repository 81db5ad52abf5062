/*
 * Checks that BandwidthThrottler lets bytes through until a window's budget is used up, makes the
 * next call wait until it is cancelled, and stops throttling once the limit is zero.
 */
using BackupClient.Network.Throttling;
using Xunit;

namespace BackupClient.Tests.Network;

public class BandwidthThrottlerTests
{
    [Fact]
    public async Task Bytes_add_up_in_the_window_and_only_going_over_the_limit_waits()
    {
        var throttler = new BandwidthThrottler(1);
        Assert.True(throttler.ThrottleAsync(600).IsCompletedSuccessfully);
        // With a limit of 1, 600 + 424 = 1024 bytes still complete synchronously, and one more
        // byte must wait.
        Assert.True(throttler.ThrottleAsync(424).IsCompletedSuccessfully);

        using var cts = new CancellationTokenSource();
        var waiting = throttler.ThrottleAsync(1, cts.Token);
        Assert.False(waiting.IsCompleted);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);

        throttler.SetLimit(0);
        Assert.True(throttler.ThrottleAsync(100_000_000).IsCompletedSuccessfully);
    }
}
