/*
 * Fixed Turkish user-facing messages for a failed update check, including the case where the
 * firewall or network may be blocking it.
 */
namespace BackupClient.Core.Services;

public static class UpdateConnectivityUserMessages
{
    /// <summary>
    /// Lines are joined with '\n', so the message shows as three lines wherever line breaks are
    /// honored.
    /// </summary>
    public const string FirewallOrNetworkBlocked =
        "Güncelleme sunucusuna ulaşılamadı.\n" +
        "Windows Güvenlik Duvarı veya ağ bağlantısı engelliyor olabilir.\n" +
        "Lütfen AJalriDex Control Center için internet erişimine izin verin.";

    public const string FirewallRuleAddedRetryUpdate =
        "Güvenlik duvarı izni eklendi. Lütfen güncelleme kontrolünü tekrar deneyin.";

    public const string GenericUpdateCheckFailed =
        "Güncelleme kontrolü tamamlanamadı. Ayrıntılar günlükte.";
}
