using BackupClient.Core.Services;
using Serilog;

namespace BackupClient.UI.Services;

/// <summary>
/// Güncelleme kontrolü ağ hatasında kullanıcının onayıyla Control Center giden (outbound)
/// güvenlik duvarı kuralını bu süreçten oluşturur; yönetici yetkisi yoksa sonuç bunu bildirir.
/// </summary>
public static class UpdateCheckFirewallInteraction
{
    public static FirewallEnsureResult TryEnsureFromUiProcess()
    {
        var result = FirewallOutboundRuleEnsure.EnsureControlCenterOutboundRuleConformant();
        Log.Information("UpdateCheck.FirewallEnsure.FromUi Result={Result}", result);
        return result;
    }
}
