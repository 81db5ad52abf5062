/*
 * Abstracts one backup destination, configured through InitializeAsync with a string key/value
 * map. Upload, download and connection tests report success as a bool, with optional long-valued
 * progress.
 */
using Shared.Contracts.Enums;

namespace Shared.Contracts.Interfaces;

public interface IBackupProvider
{
    BackupDestinationType DestinationType { get; }
    Task<bool> UploadFileAsync(string localFilePath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default);
    Task<bool> DownloadFileAsync(string remotePath, string localFilePath, IProgress<long>? progress = null, CancellationToken ct = default);
    Task<bool> TestConnectionAsync(CancellationToken ct = default);
    Task InitializeAsync(Dictionary<string, string> configuration, CancellationToken ct = default);
    Task DisposeAsync();
}
