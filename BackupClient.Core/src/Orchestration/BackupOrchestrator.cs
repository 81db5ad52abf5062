/*
 * Keeps the orchestrator's constructor, progress event and result types, but ExecuteBackupAsync
 * performs no transfer. Each call logs an error, raises ProgressChanged once with that message,
 * and returns a Failed BackupResult for the given set.
 */
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Contracts.Interfaces;

namespace BackupClient.Core.Orchestration;

/// <summary>
/// Eski aktarım akışının yerini tutan sınıf; çağrıldığında yalnızca hata kaydı ve başarısız sonuç üretir.
/// </summary>
public sealed class BackupOrchestrator
{
    private readonly IBackupApiClient _apiClient;
    private readonly IEncryptionService _encryptionService;
    private readonly IIntegrityService _integrityService;
    private readonly ICompressionService _compressionService;
    private readonly INotificationService? _notificationService;
    private readonly ILogger _logger = Log.ForContext<BackupOrchestrator>();

    /// <summary>
    /// Raised once per ExecuteBackupAsync call with only Message set. Percentage and byte counts
    /// stay at zero.
    /// </summary>
    public event EventHandler<BackupProgressEventArgs>? ProgressChanged;

    public BackupOrchestrator(
        IBackupApiClient apiClient,
        IEncryptionService encryptionService,
        IIntegrityService integrityService,
        ICompressionService compressionService,
        INotificationService? notificationService)
    {
        _apiClient = apiClient;
        _encryptionService = encryptionService;
        _integrityService = integrityService;
        _compressionService = compressionService;
        _notificationService = notificationService;
    }

    /// <summary>
    /// Eski aktarım motoru kaldırıldığı için hata kaydı atar ve başarısız sonuç döner.
    /// </summary>
    public async Task<BackupResult> ExecuteBackupAsync(
        BackupSetConfig backupSet,
        ClientConfiguration config,
        CancellationToken ct = default)
    {
        // A token already cancelled makes the call throw OperationCanceledException instead of
        // returning a Failed result.
        ct.ThrowIfCancellationRequested();

        const string msg = "Eski BackupOrchestrator aktarım motoru kaldırıldı. " +
            "Zamanlanmış yedekler Control Center headless motoruyla çalıştırılmalıdır.";
        _logger.Error("{Message}", msg);
        ProgressChanged?.Invoke(this, new BackupProgressEventArgs { Message = msg });
        // Keeps the async signature; the method completes without awaiting any real work.
        await Task.CompletedTask;
        // TotalFiles and TotalSize stay 0. CompletedAt takes the UTC time at which this object is
        // created.
        return new BackupResult
        {
            BackupSetName = backupSet.Name,
            Status = BackupJobStatus.Failed,
            Message = msg
        };
    }

    /// <summary>
    /// Does nothing; ExecuteBackupAsync keeps no state that a cancel could stop.
    /// </summary>
    public void Cancel()
    {
    }
}

/// <summary>
/// Progress payload with init-only properties; only Message is set by the orchestrator shown here.
/// </summary>
public sealed class BackupProgressEventArgs : EventArgs
{
    public double Percentage { get; init; }
    public string Message { get; init; } = string.Empty;
    public long BytesTransferred { get; init; }
    public long TotalBytes { get; init; }
    public double TransferSpeedKbps { get; init; }
}

/// <summary>
/// CompletedAt defaults to the UTC creation time, not to the time any work finished.
/// </summary>
public sealed class BackupResult
{
    public string BackupSetName { get; set; } = string.Empty;
    public BackupJobStatus Status { get; set; }
    public string? Message { get; set; }
    public int TotalFiles { get; set; }
    public long TotalSize { get; set; }
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
}
