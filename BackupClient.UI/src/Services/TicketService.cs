using Shared.Contracts.DTOs;
using Shared.Contracts.Interfaces;

namespace BackupClient.UI.Services;

/// <summary>
/// Yardım sayfasındaki destek talepleri: bu istemcinin taleplerini listeler ve yeni talep açar.
/// İstekleri <see cref="IBackupApiClient"/> gönderir (ayarlardaki API sunucuları, sonra sunucu listesi).
/// </summary>
public sealed class TicketService
{
    private readonly IBackupApiClient _apiClient;

    public TicketService(IBackupApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public Task<SupportTicketListResponse> GetClientTicketsAsync(string clientId, CancellationToken ct = default)
        => _apiClient.GetSupportTicketsAsync(clientId, ct);

    public Task<SupportTicketOperationResponse> CreateTicketAsync(CreateSupportTicketRequest request, CancellationToken ct = default)
        => _apiClient.CreateSupportTicketAsync(request, ct);
}
