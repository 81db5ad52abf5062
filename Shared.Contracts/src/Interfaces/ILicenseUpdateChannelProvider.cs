namespace Shared.Contracts.Interfaces;

/// <summary>
/// Uygulama şablonuna göre güncelleme kanal URL'si (appsettings ağırlıklı / Control Center API ağırlıklı vb.).
/// </summary>
public interface ILicenseUpdateChannelProvider
{
    /// <summary>Son ekran URL'si; boşsa <c>null</c> veya <see cref="string.Empty"/>.</summary>
    string? GetResolvedUpdateFeed();
}
