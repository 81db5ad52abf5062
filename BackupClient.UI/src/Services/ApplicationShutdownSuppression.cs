namespace BackupClient.UI.Services;

/// <summary>
/// Uygulama kendisi kapanırken (ör. dil değişikliği sonrası yeniden başlatma) ana pencerenin
/// "çıkmak istiyor musunuz" sorularını bir kapanış için susturur; ana pencere bayrağı okuyunca sıfırlar.
/// </summary>
public static class ApplicationShutdownSuppression
{
    public static bool SuppressDashboardClosePrompts { get; set; }
}
