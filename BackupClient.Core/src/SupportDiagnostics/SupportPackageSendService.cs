/*
 * Builds a support package zip and uploads it through the API client with a masked license key,
 * customer, machine and app details; packages whose upload failed are kept in a pending folder for
 * a later resend. SendAsync builds the package and calls UploadAsync; success deletes the zip,
 * failure moves it into PendingDirectory under a unique name. EnumeratePendingZipFiles lists those
 * zips, and ResendPendingAsync uploads one again, deleting it only after the server reports
 * success. Upload errors other than cancellation by the caller's token become a failed outcome
 * carrying the exception message, so callers get a result rather than an exception.
 */
using System.Text.Json;
using BackupClient.Core.Services;
using Serilog;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Shared.Contracts.Support;

namespace BackupClient.Core.SupportDiagnostics;

/// <summary>
/// Destek paketini oluşturup Control Center sunucusuna yükler. Gönderilemeyen paket yerelde
/// bekleme klasörüne taşınır ve sonraki açılışta yeniden gönderilmek üzere listelenir.
/// </summary>
public sealed class SupportPackageSendService
{
    private readonly IBackupApiClient _api;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Supplies both the builder's settings and the ClientName used in the package and the upload
    /// form.
    /// </summary>
    private readonly ClientConfiguration _config;

    public SupportPackageSendService(IBackupApiClient api, LicenseService licenseService, ClientConfiguration config)
    {
        _api = api;
        _licenseService = licenseService;
        _config = config;
    }

    /// <summary>
    /// Derived on each access from AbClientPaths.AppDataAbRoot(), so MoveToPending and
    /// EnumeratePendingZipFiles use the same folder.
    /// </summary>
    public static string PendingDirectory => Path.Combine(AbClientPaths.AppDataAbRoot(), "SupportPending");

    /// <summary>Packages left by earlier failed sends, oldest first.</summary>
    public static IReadOnlyList<string> EnumeratePendingZipFiles()
    {
        try
        {
            if (!Directory.Exists(PendingDirectory))
                return Array.Empty<string>();
            // Only .zip files directly in the folder are listed, oldest write time first; an IO
            // error is logged and yields an empty list instead of an exception.
            return Directory.EnumerateFiles(PendingDirectory, "*.zip")
                .OrderBy(File.GetLastWriteTimeUtc)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Bekleyen destek paketleri listelenemedi.");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Builds a package with the last <paramref name="logHours"/> hours of logs and uploads it; a
    /// failed upload keeps the package in the pending folder.
    /// </summary>
    public async Task<SupportPackageSendOutcome> SendAsync(
        int logHours,
        SupportPackageSourceType sourceType,
        string appName,
        IProgress<double>? uploadProgress,
        CancellationToken ct)
    {
        // A missing license key becomes an empty string, so the package is still built and
        // uploaded.
        var licenseKey = await _licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false) ?? string.Empty;
        var build = await new SupportPackageBuilder()
            .BuildAsync(_config, sourceType, logHours, licenseKey, string.Empty, _config.ClientName, ct)
            .ConfigureAwait(false);
        // The detected issues travel as JSON in the form.
        var issuesJson = JsonSerializer.Serialize(build.Issues);
        var outcome = await UploadAsync(build.ZipPath, licenseKey, sourceType, appName, issuesJson, uploadProgress, ct).ConfigureAwait(false);
        if (outcome.Success)
        {
            // Deletion happens only after the server reports success; a failed delete is logged at
            // debug level and does not change the outcome.
            TryDelete(build.ZipPath);
            return new SupportPackageSendOutcome
            {
                Success = true,
                TrackingCode = outcome.TrackingCode,
                ServerMessage = outcome.ServerMessage,
                TrimmedForSize = build.TrimmedForSize,
                TrimNote = build.TrimNote
            };
        }

        // If the move fails, LocalPendingZipPath is null and the zip stays where the builder left
        // it.
        var pending = MoveToPending(build.ZipPath);
        return new SupportPackageSendOutcome
        {
            Success = false,
            ServerMessage = outcome.ServerMessage,
            LocalPendingZipPath = pending,
            TrimmedForSize = build.TrimmedForSize,
            TrimNote = build.TrimNote
        };
    }

    /// <summary>Uploads a package from the pending folder again; it is deleted once the server accepts it.</summary>
    public async Task<SupportPackageSendOutcome> ResendPendingAsync(
        string zipPath,
        SupportPackageSourceType sourceType,
        string appName,
        IProgress<double>? uploadProgress,
        CancellationToken ct)
    {
        var licenseKey = await _licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false) ?? string.Empty;
        // A resend sends "[]" because the issue list from the original build is not stored with
        // the pending zip.
        var outcome = await UploadAsync(zipPath, licenseKey, sourceType, appName, "[]", uploadProgress, ct).ConfigureAwait(false);
        if (outcome.Success)
            TryDelete(zipPath);
        return outcome;
    }

    private async Task<SupportPackageSendOutcome> UploadAsync(
        string zipPath,
        string licenseKey,
        SupportPackageSourceType sourceType,
        string appName,
        string issuesJson,
        IProgress<double>? uploadProgress,
        CancellationToken ct)
    {
        var form = new SupportPackageClientUploadForm
        {
            LicenseKeyMasked = SupportPackageSanitizer.MaskLicenseKey(licenseKey),
            CustomerName = _config.ClientName ?? string.Empty,
            MachineName = Environment.MachineName,
            AppName = appName,
            AppVersion = ClientApplicationVersion.GetForUpdateCheckAndDisplay(),
            SourceType = sourceType.ToString(),
            DetectedIssueSummaryJson = issuesJson
        };
        try
        {
            var result = await _api.UploadSupportPackageAsync(zipPath, form, uploadProgress, ct).ConfigureAwait(false);
            // A null result gives Success false and a fixed message in place of the server's.
            Log.Information("SupportPackage.Upload Success={Success} Tracking={Tracking}", result?.Success, result?.TrackingCode);
            return new SupportPackageSendOutcome
            {
                Success = result?.Success == true,
                TrackingCode = result?.TrackingCode,
                ServerMessage = result?.Message ?? "Sunucudan yanıt alınamadı."
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token propagates; an OperationCanceledException from
            // elsewhere, such as an HTTP timeout, falls to the next catch and becomes a failed
            // outcome.
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Destek paketi yüklenemedi: {Zip}", zipPath);
            return new SupportPackageSendOutcome { Success = false, ServerMessage = ex.Message };
        }
    }

    private static string? MoveToPending(string zipPath)
    {
        try
        {
            Directory.CreateDirectory(PendingDirectory);
            // The UTC timestamp plus an N-format GUID keeps names unique even when two packages
            // fail within the same second.
            var target = Path.Combine(PendingDirectory, $"support-package-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
            File.Move(zipPath, target);
            return target;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Destek paketi bekleme klasörüne taşınamadı: {Zip}", zipPath);
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Destek paketi silinemedi: {Zip}", path);
        }
    }
}
