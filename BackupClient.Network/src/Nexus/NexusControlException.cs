namespace BackupClient.Network.Nexus;

/// <summary>
/// A refusal from the Nexus client or server, carrying a closed error code; the message is the
/// user-facing text for that code.
/// </summary>
public sealed class NexusControlException : Exception
{
    public string Code { get; }

    public NexusControlException(string code) : base(Describe(code)) => Code = code;

    public static string Describe(string code) => code switch
    {
        "LICENSE_KEY_REQUIRED" => "Lisans anahtarı gerekli.",
        "LICENSE_KEY_LENGTH_INVALID" => "Lisans anahtarının uzunluğu geçersiz.",
        "DEVICE_NAME_INVALID" => "Cihaz adı geçersiz.",
        "HTTPS_ORIGIN_REQUIRED" => "Lisans sunucusu adresi yalnızca https kökü olmalıdır.",
        "INVALID_TRUST_FILE" => "Bağlantı dosyası geçersiz. Nexus panelinden yeniden indirin.",
        "EXISTING_CONNECTION_DIFFERENT_AUTHORITY" => "Bu cihaz başka bir Nexus kuruluşuna bağlı. Önce mevcut bağlantıyı kapatın.",
        "INVALID_SIGNATURE" => "Nexus yapılandırmasının imzası doğrulanamadı.",
        "INVALID_CONFIGURATION" or "MISSING_CONFIGURATION" => "Nexus yapılandırması geçersiz.",
        "CONFIGURATION_BINDING_MISMATCH" => "Nexus yapılandırması bu cihaza veya kuruluşa ait değil.",
        "CONFIGURATION_EXPIRED_OR_ROLLED_BACK" => "Nexus yapılandırmasının süresi dolmuş veya eski bir sürüm gönderilmiş.",
        "INVALID_RESPONSE" or "RESPONSE_TOO_LARGE" => "Lisans sunucusunun yanıtı geçersiz.",
        "CONTROL_REJECTED" => "Lisans sunucusu isteği reddetti.",
        "INVALID_EVENT" => "İşlem bildirimi geçersiz.",
        "EVENT_QUEUE_FULL" => "Gönderilmeyi bekleyen bildirim kuyruğu dolu.",
        "INVALID_EVENT_RECEIPT" => "Lisans sunucusunun bildirim onayı geçersiz.",
        "NEXUS_DISABLED" => "Nexus bağlantısı etkin değil.",
        "NEXUS_LICENSE_UNAVAILABLE" => "Nexus lisansı doğrulanamadı.",
        "STORAGE_AUTHORITY_EXPIRED" => "Depolama yetkisinin süresi doldu. Nexus ile yeniden eşitleyin.",
        "NODE_NOT_ASSIGNED" => "Depolama hedefi bu cihaza atanmamış.",
        "STORAGE_NOT_ENABLED" => "Depolama hedefi bu cihaz için etkin değil.",
        "INVALID_STORAGE_TARGET" => "Depolama isteği geçersiz.",
        "NO_WRITABLE_STORAGE_ASSIGNMENT" => "Yazılabilir bir depolama ataması yok.",
        "NO_READABLE_STORAGE_ASSIGNMENT" => "Okunabilir bir depolama ataması yok.",
        _ => "Nexus isteği reddedildi: " + code
    };
}
