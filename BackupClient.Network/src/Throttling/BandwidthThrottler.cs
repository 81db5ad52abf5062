/*
 * Limits throughput with a fixed one-second window of counted bytes. Callers call ThrottleAsync
 * before each send with the byte count. Once the window's total passes the per-second budget, the
 * call waits long enough to bring the average back to the limit and then starts a new window. A
 * limit of zero or less disables throttling. SetLimit can change the limit between calls, and
 * GetCurrentSpeedKbps reads the current window's rate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace BackupClient.Network.Throttling;

public sealed class BandwidthThrottler
{
    private int _limitKbps;
    private long _bytesTransferredInWindow;
    private DateTime _windowStart;

    private readonly ILogger _logger = Log.ForContext<BandwidthThrottler>();

    public BandwidthThrottler(int limitKbps = 0)
    {
        _limitKbps = limitKbps;
        _windowStart = DateTime.UtcNow;
    }

    public void SetLimit(int limitKbps)
    {
        _limitKbps = limitKbps;
        _logger.Information("Bant genişliği limiti güncellendi: {Limit} KB/s", limitKbps == 0 ? "Sınırsız" : (object)limitKbps);
    }

    public async Task ThrottleAsync(int bytesToSend, CancellationToken ct = default)
    {
        if (_limitKbps <= 0) return;

        // KB/s is converted to bytes per second with 1024, so a limit of 100 gives 102400.
        long bytesPerSecond = _limitKbps * 1024L;
        var now = DateTime.UtcNow;
        var elapsed = (now - _windowStart).TotalSeconds;

        // A window older than one second is discarded, so the count never carries over idle gaps.
        if (elapsed >= 1.0)
        {
            _bytesTransferredInWindow = 0;
            _windowStart = DateTime.UtcNow;
            elapsed = 0;
        }

        _bytesTransferredInWindow += bytesToSend;

        if (_bytesTransferredInWindow > bytesPerSecond)
        {
            // For example, with a limit of 100, 153600 bytes counted 0.2 s into the window gives a
            // delay of 1.5 − 0.2 = 1.3 s.
            var delayNeeded = (double)_bytesTransferredInWindow / bytesPerSecond - elapsed;
            if (delayNeeded > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(delayNeeded), ct);
                // After waiting, the budget is treated as repaid and counting restarts from zero.
                _bytesTransferredInWindow = 0;
                _windowStart = DateTime.UtcNow;
            }
        }
    }

    public double GetCurrentSpeedKbps()
    {
        var elapsed = (DateTime.UtcNow - _windowStart).TotalSeconds;
        // This guards against dividing by zero right after the window is reset.
        if (elapsed <= 0) return 0;
        return (_bytesTransferredInWindow / 1024.0) / elapsed;
    }
}
