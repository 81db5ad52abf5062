/*
 * Declares every asynchronous call the client makes to the remote backup API. It covers
 * authentication, the backup authorize, chunk, complete and status calls, restore, updates, the
 * license lifecycle, concurrency slots, branding, support tickets, file share links and support
 * package upload. Each method takes a CancellationToken that defaults to none. Most results are
 * nullable, so callers must handle null separately from a populated response. A few calls return
 * non-nullable types, such as the concurrency reserve, support ticket and share reactivation
 * calls. The interface enforces no order between calls, so any required sequence is kept by
 * callers and implementations.
 */
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;

namespace Shared.Contracts.Interfaces;

public interface IBackupApiClient
{
    Task<AuthenticationResponse?> AuthenticateAsync(AuthenticationRequest request, CancellationToken ct = default);
    Task<bool> ChangePasswordAsync(ChangePasswordRequest request, CancellationToken ct = default);
    Task<BackupAuthorizationResponse?> AuthorizeBackupAsync(BackupAuthorizationRequest request, CancellationToken ct = default);
    /// <summary>
    /// Chunk metadata and the raw bytes are passed as separate arguments, so the byte array is not
    /// part of the request object.
    /// </summary>
    Task<ChunkUploadResponse?> UploadChunkAsync(ChunkUploadRequest metadata, byte[] chunkData, CancellationToken ct = default);
    Task<BackupCompleteResponse?> CompleteBackupAsync(BackupCompleteRequest request, CancellationToken ct = default);
    Task<BackupStatusResponse?> GetBackupStatusAsync(string backupJobId, CancellationToken ct = default);
    Task<RestoreResponse?> RequestRestoreAsync(RestoreRequest request, CancellationToken ct = default);
    Task<UpdateCheckResponse?> CheckForUpdatesAsync(UpdateCheckRequest request, CancellationToken ct = default);
    Task<LicenseActivationResponse?> ActivateLicenseAsync(LicenseActivationRequest request, CancellationToken ct = default);
    /// <summary>
    /// forceRefresh comes after ct, so a caller asking for a refresh must name the argument or pass
    /// ct explicitly; when omitted it is false.
    /// </summary>
    Task<LicenseValidationResponse?> ValidateLicenseAsync(LicenseValidationRequest request, CancellationToken ct = default, bool forceRefresh = false);
    Task<LicenseDeactivateResponse?> DeactivateLicenseAsync(LicenseDeactivateRequest request, CancellationToken ct = default);
    Task<LicenseRecoveryResponse?> RecoverLicenseAsync(LicenseRecoveryRequest request, CancellationToken ct = default);
    Task<ResolveLicenseTokenResponse?> ResolveLicenseTokenAsync(ResolveLicenseTokenRequest request, CancellationToken ct = default);
    Task<ClientRegistrationResponse?> RegisterClientAsync(ClientRegistrationRequest request, CancellationToken ct = default);
    Task<Shared.Contracts.DTOs.ClientBrandingDto?> GetClientBrandingAsync(string licenseKey, CancellationToken ct = default);
    /// <summary>
    /// The logo is looked up by license key and an integer version, and it comes back as raw bytes
    /// or null.
    /// </summary>
    Task<byte[]?> DownloadClientBrandingLogoAsync(string licenseKey, int version, CancellationToken ct = default);

    /// <summary>Lisans ile Control Center'dan müşterinin efektif özelliklerini alır.</summary>
    Task<Shared.Contracts.DTOs.ClientLicenseProfileDto?> GetClientLicenseProfileAsync(string licenseKey, CancellationToken ct = default, bool forceRefresh = false);

    /// <summary>Sunucu tarafında paralel iş sayısı; eşzamanlı limit aşımında istemci silent retry yapar.</summary>
    Task<Shared.Contracts.DTOs.ClientConcurrencyReserveResponse> ReserveLicenseConcurrencyAsync(Shared.Contracts.DTOs.ClientConcurrencyReserveRequest request, CancellationToken ct = default);

    /// <summary>
    /// Release returns a plain Task with no result, so a failure can only surface as an exception.
    /// </summary>
    Task ReleaseLicenseConcurrencyAsync(Shared.Contracts.DTOs.ClientConcurrencyReleaseRequest request, CancellationToken ct = default);

    /// <summary>
    /// Aktif slottaki iş için TTL'i yeniler; HTTP 200 ile boolean body (<see cref="bool"/>) <c>false</c> ise yarış/unknown jobId vb.
    /// ağ/HTTP arızasında <c>false</c> yerine istisna fırlatılır — heartbeat tarafı log ve iptal.
    /// </summary>
    Task<bool> TouchLicenseConcurrencyJobAsync(Shared.Contracts.DTOs.ClientConcurrencyTouchRequest request, CancellationToken ct = default);

    /// <summary>
    /// Müşteriye atanmış kalıcı sunucu limitlerini döndürür (<c>Clients.BackupAgentLimit</c> +
    /// <c>Clients.BackupConcurrencyLimit</c>).
    /// Detay ekranından her açılışta okunur. <see langword="null"/> döndürülürse çağıran
    /// "Erişilemiyor" gösterip yenile/değişimi uzak bırakır.
    /// </summary>
    Task<Shared.Contracts.DTOs.ClientLimitSummaryDto?> GetLicenseClientLimitSummaryAsync(
        string licenseKey, CancellationToken ct = default);

    /// <summary>
    /// Unlike most calls above, the ticket calls return non-nullable responses, so callers are not
    /// expected to null-check them.
    /// </summary>
    Task<SupportTicketOperationResponse> CreateSupportTicketAsync(CreateSupportTicketRequest request, CancellationToken ct = default);
    Task<SupportTicketListResponse> GetSupportTicketsAsync(string clientId, CancellationToken ct = default);
    /// <summary>
    /// Unlike the call above, this one takes no client id, so the request carries no client filter.
    /// </summary>
    Task<SupportTicketListResponse> GetAllSupportTicketsAsync(CancellationToken ct = default);
    Task<SupportTicketOperationResponse> RespondSupportTicketAsync(UpdateSupportTicketResponseRequest request, CancellationToken ct = default);

    Task<Shared.Contracts.DTOs.CreateFileShareLinkResponse?> CreateFileShareLinkAsync(Guid fileId, Shared.Contracts.DTOs.CreateFileShareLinkRequest request, CancellationToken ct = default);
    Task<Shared.Contracts.DTOs.FileShareLinksResponse?> GetFileShareLinksAsync(string clientId, CancellationToken ct = default);
    /// <summary>
    /// Revoking needs both the share id and the client id, and it reports only a bool outcome.
    /// </summary>
    Task<bool> RevokeFileShareLinkAsync(Guid shareId, string clientId, CancellationToken ct = default);
    Task<Shared.Contracts.DTOs.ReactivateFileShareLinkResponse> ReactivateFileShareLinkAsync(Guid shareId, Shared.Contracts.DTOs.ReactivateFileShareLinkRequest request, CancellationToken ct = default);
    /// <summary>
    /// Verification is keyed by a string token rather than a share id.
    /// </summary>
    Task<Shared.Contracts.DTOs.FileShareCodeVerifyResponse?> VerifyFileShareCodeAsync(string token, Shared.Contracts.DTOs.FileShareCodeVerifyRequest request, CancellationToken ct = default);

    /// <summary>
    /// Destek paketi <c>.zip</c> dosyasını meta verisiyle birlikte Control Center'a yükler.
    /// </summary>
    /// <param name="uploadProgress">0–1 yükleme ilerlemesi; null olabilir.</param>
    Task<Shared.Contracts.Support.SupportPackageUploadResultDto?> UploadSupportPackageAsync(
        string zipFilePath,
        Shared.Contracts.Support.SupportPackageClientUploadForm form,
        IProgress<double>? uploadProgress,
        CancellationToken ct = default);
}
