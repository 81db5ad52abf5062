/*
 * Holds two built-in tables of user-facing bootstrapper text, one Turkish and one English, keyed
 * by dotted resource names. Each table is built once by its factory method when the class is first
 * used, and it is exposed through a static field. Callers look up a key in one of these tables,
 * and some values need arguments filled in before display. Because the fields expose the live
 * dictionaries, anything written into them is seen by every later reader in the process.
 */
using System;
using System.Collections.Generic;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Embedded fallback strings for the bootstrapper UI (Turkish and English).
/// </summary>
internal static class InstallerBootstrapperDefaults
{
    /// <summary>
    /// Builds the Turkish table as a new dictionary on every call. The OrdinalIgnoreCase comparer
    /// compares keys byte-wise, ignoring case, without culture rules. Lookups therefore do not
    /// depend on the machine's culture, and keys that differ only in case count as the same entry.
    /// Entries use indexer initializers rather than Add. A repeated key overwrites the earlier
    /// value instead of throwing, so the last value wins and type initialization does not fail.
    /// Values containing {0} or {1} are composite-format templates, and the caller must pass
    /// matching arguments.
    /// </summary>
    private static Dictionary<string, string> CreateTr() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["installer.bootstrapper.windowTitle"] = "JalriDex Kurulumu",
        ["installer.bootstrapper.productTitle"] = "JalriDex Kurulumu",
        ["installer.bootstrapper.headerSubtitle"] = "Kurulum başlamadan önce lisansınız doğrulanır.",
        ["installer.bootstrapper.welcomeTitle"] = "Hoş geldiniz",
        ["installer.bootstrapper.welcomeBody"] = "Kuruluma devam etmek için lisans doğrulaması yapılacaktır.",
        ["installer.bootstrapper.onlineInfoTitle"] = "Online aktivasyon",
        ["installer.bootstrapper.onlineInfoBody"] = "Lisansınızı doğrulamak için internet bağlantısı gerekir.",
        ["installer.bootstrapper.bannerNoInternet"] = "İnternet bağlantısı algılanamadı. Çevrimdışı aktivasyon kullanabilirsiniz.",
        ["installer.bootstrapper.bannerServerUnreachable"] = "Sunucuya ulaşılamadı. Çevrimdışı aktivasyonu kullanabilirsiniz.",
        ["installer.bootstrapper.fieldApiUrl"] = "Kontrol düzlemi / API kök URL",
        ["installer.bootstrapper.fieldApiExample"] = "Örnek: https://203.0.113.10:6443/",
        ["installer.bootstrapper.fieldLicenseKey"] = "Lisans anahtarı",
        ["installer.bootstrapper.fieldLicenseKeyHint"] = "Lisans anahtarınızı girin.",
        ["installer.bootstrapper.btnVerifyOnline"] = "Aktivasyonu doğrula",
        ["installer.bootstrapper.linkUseOfflineIfNoInternet"] = "İnternet yoksa çevrimdışı aktivasyon kullanın",
        ["installer.bootstrapper.linkAdvancedOfflineActivation"] = "Gelişmiş Çevrimdışı Aktivasyon",
        ["installer.bootstrapper.offlineSectionTitle"] = "Çevrimdışı aktivasyon",
        ["installer.bootstrapper.offlineSectionBody"] = "Kontrol düzlemine erişilemediğinde veya tamamen çevrimdışı ortamda bu yöntemi kullanın.",
        ["installer.bootstrapper.offlineSectionBodyServerUnreachable"] = "Çevrimiçi aktivasyon sunucusuna ulaşılamadı. Lisansınızı aşağıdan çevrimdışı doğrulayabilirsiniz.",
        ["installer.bootstrapper.offlineWireLabel"] = "Çevrimdışı aktivasyon kodu",
        ["installer.bootstrapper.btnVerifyOffline"] = "Çevrimdışı doğrula",
        ["installer.bootstrapper.summaryTitle"] = "Özet",
        ["installer.bootstrapper.footerTlsNote"] = "Lisans doğrulama işlemi güvenli bağlantı ile yapılır.",
        ["installer.bootstrapper.footerDetailLink"] = "Detay",
        ["installer.bootstrapper.btnBack"] = "Geri",
        ["installer.bootstrapper.btnNext"] = "İleri",
        ["installer.bootstrapper.btnShowSummary"] = "Özeti göster",
        ["installer.bootstrapper.btnContinueInstall"] = "Kuruluma devam et",
        ["installer.bootstrapper.btnCancel"] = "İptal",
        ["installer.bootstrapper.btnUninstallStart"] = "Kaldırmayı başlat",
        ["installer.bootstrapper.tooltipToggleKey"] = "Göster / gizle",
        ["installer.bootstrapper.repairTitle"] = "Mevcut kurulum",
        ["installer.bootstrapper.repairInfoFromCache"] =
            "Mevcut lisans bulundu (ProgramData). Güncelleme veya onarım için doğrudan kuruluma devam edebilirsiniz.",
        ["installer.bootstrapper.upgradeInfoNewerVersion"] =
            "ProgramData üzerindeki lisans özeti okundu. Yeni sürüme güncellerken mevcut lisans ve ayarlarınız korunur. Devam etmek için aşağıdaki düğmeyi seçin.",
        ["installer.bootstrapper.sameVersionMaintenanceInfo"] =
            "Bu bilgisayarda aynı sürüm kurulu. Onarım için devam edebilir veya Denetim Masası üzerinden kaldırabilirsiniz.",
        ["installer.bootstrapper.repairExpanderChangeLicense"] = "Gelişmiş: lisansı değiştir",
        ["installer.bootstrapper.repairCheckboxShowLicense"] = "Lisans ekranını tekrar göster",
        ["installer.bootstrapper.changeLicenseAfterInstallInfo"] =
            "Yükseltme mevcut lisansınızı ve ayarlarınızı korur. Lisans değişikliği, kurulumdan sonra uygulamanın Nexus bağlantısı ekranında yapılır. Aşağıdaki seçeneği işaretleyip kurulum sonunda JalriDex’ı başlatabilirsiniz.",
        ["installer.bootstrapper.openLicenseAfterInstall"] = "JalriDex açıldığında lisans bağlantısı ekranını göster",
        ["installer.bootstrapper.statusApiAndKeyRequired"] = "API URL ve lisans anahtarı gerekli.",
        ["installer.bootstrapper.statusServerUnreachable"] = "Sunucuya ulaşılamadı.",
        ["installer.bootstrapper.statusConnectionFailedUser"] = "Sunucuya ulaşılamadı. Adres, port veya güvenlik duvarını kontrol edin.",
        ["installer.bootstrapper.statusHttpRequestFailedUser"] = "Sunucuya ulaşılamadı. Sertifika veya ağ hatası olabilir.",
        ["installer.bootstrapper.statusHttpError"] = "Sunucu yanıtı alınamadı (HTTP {0}).",
        ["installer.bootstrapper.statusOnlineOk"] = "Çevrimiçi doğrulama başarılı.",
        ["installer.bootstrapper.statusUnexpectedError"] = "Çevrimiçi doğrulama sırasında beklenmeyen bir hata oluştu.",
        ["installer.bootstrapper.statusOfflineOk"] = "Çevrimdışı doğrulama başarılı.",
        ["installer.bootstrapper.statusOfflineError"] = "Çevrimdışı doğrulama sırasında hata oluştu.",
        ["installer.bootstrapper.statusPackagesChecking"] = "Paketler denetleniyor…",
        ["installer.bootstrapper.statusUninstallPreparing"] = "Kaldırma hazırlanıyor…",
        ["installer.bootstrapper.statusDetectFailed"] = "Algılama başarısız (0x{0}).",
        ["installer.bootstrapper.statusPlanFailed"] = "Planlama başarısız (0x{0}).",
        ["installer.bootstrapper.statusPlanApplying"] = "Kurulum uygulanıyor…",
        ["installer.bootstrapper.statusPlanApplyingBody"] =
            "Dosyalar kopyalanıyor, Windows hizmeti başlatılıyor ve gerekirse önceki sürüm sessizce kaldırılıyor. Disk hızına ve güvenlik yazılımına bağlı olarak bu aşama uzun sürebilir; ilerleme çubuğu hareket etmeyebilir. Lütfen pencereyi kapatmayın. Çok uzun sürüyorsa: Windows yeniden başlatma bekliyorsa önce yeniden başlatın; antivirüsün büyük EXE taraması geciktirebilir. Teşhis için %LOCALAPPDATA%\\JalriDex\\Logs içindeki bootstrapper-ui-*.log (son satırlar) ve C:\\ProgramData\\JalriDex\\Logs\\Setup altındaki MSI kurulum günlüğüne bakın.",
        ["installer.bootstrapper.statusPlanning"] = "Kurulum planlanıyor…",
        ["installer.bootstrapper.uninstallFooter"] = "Kaldırma modu: lisans adımı atlanıyor.",
        ["installer.bootstrapper.msgDetailTitle"] = "Ayrıntı",
        ["installer.bootstrapper.msgAppTitle"] = "JalriDex",
        ["installer.bootstrapper.msgConfirmCancelInstall"] =
            "Kurulum devam ediyor. İptal etmek istediğinize emin misiniz?",
        ["installer.bootstrapper.licenseHintNeedVerify"] =
            "Önce lisansı doğrulayın (çevrimiçi veya çevrimdışı doğrulama).",
        ["installer.bootstrapper.licenseHintVerifyOnlineFirst"] =
            "Önce lisansı çevrimiçi aktivasyon ile doğrulayın; gerekirse alttaki bağlantıyla çevrimdışı modu açın.",
        ["installer.bootstrapper.brandingPackageMissingInSetup"] =
            "Bu lisans için gerekli bayi paketi setup içinde bulunamadı.",
        ["installer.bootstrapper.repairBrandingNotAvailable"] =
            "Mevcut lisans için bayi marka paketi setup içinde bulunamadı.",
        ["installer.bootstrapper.licenseBrandingPackageIdEmpty"] = "Lisansın BrandingPackageId alanı boş.",
        ["installer.bootstrapper.brandingPackageFolderMissing"] =
            "Setup içinde BrandingPackages/{0} klasörü yok.",
        ["installer.bootstrapper.brandingPackageIncomplete"] =
            "Setup içinde BrandingPackages/{0} var ancak branding.json / logo.png / app.ico (veya logo.ico) eksik.",
        ["installer.bootstrapper.brandingPackageIdInvalidSyntax"] =
            "BrandingPackageId geçersiz: yalnızca küçük harf (ASCII), rakam, tire ve alt çizgi; 2–120 karakter.",
        ["installer.bootstrapper.brandingPackageIdInvalidDefault"] =
            "BrandingPackageId «default» olamaz (yalnızca geliştirici modu).",
        ["installer.bootstrapper.onlineActivationReasonBrandingIdEmpty"] =
            "JalriDex yanıtı geçerli ancak BrandingPackageId boş.",
        ["installer.bootstrapper.onlineActivationReasonBrandingIdInvalid"] =
            "JalriDex yanıtı geçerli ancak BrandingPackageId sözdizimi geçersiz.",
        ["installer.bootstrapper.brandingStageFailed"] =
            "Marka paketi hazırlanamadı: {0}",
        ["installer.bootstrapper.offlineNeedKeyAndWire"] = "Lisans anahtarı ve çevrimdışı kod gerekli.",
        ["installer.bootstrapper.offlinePublicKeyMissing"] = "Çevrimdışı doğrulama için genel anahtar gerekli (gömülü PEM veya JALRIDEX_OFFLINE_PEM).",
        ["installer.bootstrapper.offlineVerifyFailed"] = "Çevrimdışı doğrulama başarısız: {0}",
        ["installer.bootstrapper.offlineBrandingIdMissing"] = "Çevrimdışı pakette BrandingPackageId eksik.",
        ["installer.bootstrapper.brandingPackageIdRequired"] =
            "Sunucu yanıtında BrandingPackageId yok veya boş. Lisans kaydına paket kimliği tanımlanmalı (production). Geliştirici modu: JALRIDEX_SETUP_ALLOW_DEFAULT_BRANDING=1.",
        ["installer.bootstrapper.invalidLicenseFromServer"] = "Lisans geçersiz.",
        ["installer.bootstrapper.licenseRejectedInactive"] =
            "Lisans pasif durumda. Lütfen lisansı aktif edin veya bayinizle iletişime geçin.",
        ["installer.bootstrapper.licenseRejectedExpired"] =
            "Lisansın süresi dolmuş. Lütfen bayinizle iletişime geçin.",
        ["installer.bootstrapper.onlineActivationBpResponseMalformed"] =
            "Sunucu yanıtı JalriDex olarak algılandı ancak çözümlenemedi. Ayrıntılar için «Detay» bağlantısına bakın.",
        ["installer.bootstrapper.onlineActivationBpResponseIncomplete"] =
            "Sunucu yanıtı JalriDex olarak tanındı ancak kurulum için gerekli alanlar eksik. Ayrıntılar için «Detay» bağlantısına bakın.",
        ["installer.bootstrapper.statusActivationServiceNotFoundUser"] =
            "Bu adreste JalriDex aktivasyon servisi bulunamadı. Lütfen API adresini veya port yönlendirmesini kontrol edin.",
        ["installer.bootstrapper.onlineActivationDetailPreamble"] =
            "Çevrimiçi aktivasyon — denenen URL’ler ve sonuçlar (Control Center: POST /api/public/resolve-license; istemci kaydı ayrıca /api/client/register ve /api/license/activate kullanır):",
        ["installer.bootstrapper.onlineActivationDetailUrlLine"] = "Denenen URL: ",
        ["installer.bootstrapper.onlineActivationDetailHttpLine"] = "HTTP durum: ",
        ["installer.bootstrapper.onlineActivationDetailBpLine"] = "JalriDex yanıtı: ",
        ["installer.bootstrapper.onlineActivationDetailReasonLine"] = "Sebep: ",
        ["installer.bootstrapper.onlineActivationDetailBodyLine"] = "Gövde (özet): ",
        ["installer.bootstrapper.onlineActivationReasonTransport"] =
            "Bağlantı/transport hatası: ",
        ["installer.bootstrapper.onlineActivationReasonBpErrorNoFallback"] =
            "Sunucu JalriDex JSON hatası döndü; başka porta geçilmiyor.",
        ["installer.bootstrapper.onlineActivationReasonHttpNotBp"] =
            "HTTP hata ve gövde JalriDex resolve-license şemasında değil; sıradaki adres denenecek.",
        ["installer.bootstrapper.onlineActivationReason200NotBp"] =
            "HTTP 200 ancak gövde JalriDex resolve-license şemasında değil (muhtemelen yanlış servis veya proxy).",
        ["installer.bootstrapper.onlineActivationReason443NotBpExtra"] =
            "443 üzerinde JalriDex aktivasyon API’si bulunamadı (yanıt tanınmadı).",
        ["installer.bootstrapper.onlineActivationReasonDeserializeNull"] =
            "JalriDex benzeri JSON algılandı ancak çözümlenemedi.",
        ["installer.bootstrapper.onlineActivationReasonInvalidLicense"] =
            "JalriDex yanıtı: lisans geçersiz veya reddedildi.",
        ["installer.bootstrapper.onlineActivationReasonMissingIdentity"] =
            "JalriDex yanıtı geçerli görünüyor ancak bayi/marka/maskeli anahtar alanları eksik; adres güvenilir değil.",
        ["installer.bootstrapper.onlineActivationReasonOk"] =
            "JalriDex resolve-license başarılı.",
        ["installer.bootstrapper.statusCheckingConnection"] = "Bağlantı denetleniyor…",
        ["installer.bootstrapper.summaryDealer"] = "Bayi: {0}",
        ["installer.bootstrapper.summaryCustomer"] = "Müşteri: {0}",
        ["installer.bootstrapper.summaryPackage"] = "Paket: {0}",
        ["installer.bootstrapper.summaryBrandingId"] = "BrandingPackageId: {0}",
        ["installer.bootstrapper.summaryLicenseType"] = "Lisans tipi: {0}",
        ["installer.bootstrapper.summaryModeOnline"] = "Aktivasyon: çevrimiçi",
        ["installer.bootstrapper.summaryModeOffline"] = "Aktivasyon: çevrimdışı",
        ["installer.bootstrapper.summaryQuota"] = "Kota: istemci {0}, depolama {1} GB",
        ["installer.bootstrapper.summaryModules"] = "Modüller: SQL Mirror={0}, bulut={1}",
        ["installer.bootstrapper.summaryModuleOn"] = "açık",
        ["installer.bootstrapper.summaryModuleOff"] = "kapalı",
        ["installer.bootstrapper.summaryDash"] = "—",
        ["installer.bootstrapper.summaryDefaultBrandingWarning"] =
            "Bu lisans için özel bayi paketi bulunamadı, default paket kullanılıyor.",
        ["installer.bootstrapper.btnFinish"] = "Bitir",
        ["installer.bootstrapper.btnRetryInstall"] = "Yeniden dene",
        ["installer.bootstrapper.btnClose"] = "Kapat",
        ["installer.bootstrapper.chkLaunchControlCenter"] = "JalriDex'u şimdi başlat",
        ["installer.bootstrapper.installCompletedTitle"] = "Kurulum tamamlandı",
        ["installer.bootstrapper.installCompletedBody"] = "JalriDex başarıyla kuruldu.",
        ["installer.bootstrapper.installFailedTitle"] = "Kurulum tamamlanamadı",
        ["installer.bootstrapper.installFailedBody"] =
            "Kurulum sırasında bir hata oluştu. Ayrıntılar için «Detay» bağlantısına bakın veya yeniden deneyin.",
        ["installer.bootstrapper.installFailedDetail"] = "Apply çıkış kodu: {0}",
        ["installer.bootstrapper.statusInstallCompleted"] = "Kurulum tamamlandı.",
        ["installer.bootstrapper.statusInstallFailed"] = "Kurulum tamamlanamadı.",
        ["installer.bootstrapper.blockedAlreadyInstalledTitle"] = "JalriDex zaten yüklü",
        ["installer.bootstrapper.blockedAlreadyInstalledBody"] =
            "Bu bilgisayarda JalriDex kurulu görünüyor. Yeni kurulum yapmadan önce mevcut sürümü Denetim Masası > Programlar'dan kaldırmanız gerekir.",
        ["installer.bootstrapper.staleInstallPromptTitle"] = "Yarım kalmış kurulum",
        ["installer.bootstrapper.staleInstallPromptBody"] =
            "Eski veya yarım kalmış JalriDex Kurulumu bulundu (ProgramData kalıntısı). Temizleyip devam edilsin mi?",
        ["installer.bootstrapper.blockedDowngradeTitle"] = "Daha eski sürüm kurulamaz",
        ["installer.bootstrapper.blockedDowngradeBody"] =
            "Çalıştırdığınız kurulum paketi, bilgisayarda yüklü sürümden daha eski. Geri sürüm (downgrade) desteklenmiyor.",
        ["installer.bootstrapper.blockedDowngradeTail"] =
            "Kurulum paketi bilgisayarda yüklü sürümden daha eski olduğu için işlem durduruldu.",
        ["installer.bootstrapper.upgradeBlockedNoLicenseTitle"] =
            "Güncelleme için lisans bilgisi gerekli",
        ["installer.bootstrapper.upgradeBlockedNoLicenseBody"] =
            "ProgramData altında geçerli license.json / lisans özeti bulunamadı. «Temizle ve yeniden kur» ile kalıntıları silip lisans girişine geçebilirsiniz; Control Center hâlâ yüklüyse önce onu kaldırın.",
        ["installer.bootstrapper.btnCleanReinstall"] = "Temizle ve yeniden kur",
        ["installer.bootstrapper.cleanReinstallPromptTitle"] = "Yeniden kurulum",
        ["installer.bootstrapper.cleanReinstallPromptBody"] =
            "Eski kurulum kalıntıları (ProgramData ve kayıt defteri) temizlenecek, ardından lisans giriş ekranı açılacak.\r\n\r\nDevam edilsin mi?",
        ["installer.bootstrapper.btnOpenProgramsAndFeatures"] = "Programlar ve Özellikler'i aç",
        ["installer.bootstrapper.blockedMaintenanceTitle"] = "Bu kurulum aracıyla devam edilemiyor",
        ["installer.bootstrapper.blockedMaintenanceBody"] =
            "Onarım veya bu EXE üzerinden bakım modu desteklenmiyor. Kaldırma veya değişiklik için Denetim Masası > Programlar ve Özellikler'i kullanın.",
        ["installer.bootstrapper.uninstallConfirmTitle"] = "JalriDex kaldırılıyor",
        ["installer.bootstrapper.uninstallConfirmBody"] = "Ürün bilgisayarınızdan kaldırılacaktır. Devam etmek için «Kaldırmayı başlat» seçin.",
        ["installer.bootstrapper.uninstallCompletedTitle"] = "Kaldırma tamamlandı",
        ["installer.bootstrapper.uninstallCompletedBody"] = "JalriDex kaldırıldı.",
        ["installer.bootstrapper.uninstallFailedTitle"] = "Kaldırma tamamlanamadı",
        ["installer.bootstrapper.uninstallFailedBody"] =
            "Kaldırma sırasında bir hata oluştu. Ayrıntılar için «Detay» bağlantısına bakın.",
        ["installer.bootstrapper.statusUninstallCompleted"] = "Kaldırma tamamlandı.",
        ["installer.bootstrapper.statusUninstallFailed"] = "Kaldırma tamamlanamadı.",
        ["installer.bootstrapper.uninstallCleanupCompletedRestart"] =
            "JalriDex kaldırma/temizlik tamamlandı. Yeniden başlatmanız önerilir.",
    };

    /// <summary>
    /// Builds the English table the same way as the Turkish one, with the same case-insensitive
    /// comparer and the last-value-wins indexer initializers. Templates here also need arguments.
    /// For example, the quota entry formatted with 5 and 100 gives "Quota: clients 5, storage 100
    /// GB". The detail-line prefixes end in a trailing space so that a value can be appended
    /// directly. A "\r\n\r\n" inside a value produces a blank line between paragraphs in a message
    /// box. A doubled backslash in source yields a single backslash in the displayed path.
    /// </summary>
    private static Dictionary<string, string> CreateEn() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["installer.bootstrapper.windowTitle"] = "JalriDex Setup",
        ["installer.bootstrapper.productTitle"] = "JalriDex Setup",
        ["installer.bootstrapper.headerSubtitle"] = "Your license is verified before installation begins.",
        ["installer.bootstrapper.welcomeTitle"] = "Welcome",
        ["installer.bootstrapper.welcomeBody"] = "Press Next to continue to license activation. Installation cannot start until the license is verified.",
        ["installer.bootstrapper.onlineInfoTitle"] = "Online activation",
        ["installer.bootstrapper.onlineInfoBody"] = "An Internet connection is required to verify your license.",
        ["installer.bootstrapper.bannerNoInternet"] = "No Internet connection was detected. You can use offline activation.",
        ["installer.bootstrapper.bannerServerUnreachable"] = "The server could not be reached. You can use offline activation.",
        ["installer.bootstrapper.fieldApiUrl"] = "Control plane / API root URL",
        ["installer.bootstrapper.fieldApiExample"] = "Example: https://203.0.113.10:6443/",
        ["installer.bootstrapper.fieldLicenseKey"] = "License key",
        ["installer.bootstrapper.fieldLicenseKeyHint"] = "Enter your license key.",
        ["installer.bootstrapper.btnVerifyOnline"] = "Verify activation",
        ["installer.bootstrapper.linkUseOfflineIfNoInternet"] = "If you have no Internet, use offline activation",
        ["installer.bootstrapper.linkAdvancedOfflineActivation"] = "Advanced offline activation",
        ["installer.bootstrapper.offlineSectionTitle"] = "Offline activation",
        ["installer.bootstrapper.offlineSectionBody"] = "Use this method when the control plane cannot be reached or in a fully offline environment.",
        ["installer.bootstrapper.offlineSectionBodyServerUnreachable"] = "The activation server could not be reached. Verify your license with offline activation below.",
        ["installer.bootstrapper.offlineWireLabel"] = "Offline activation code",
        ["installer.bootstrapper.btnVerifyOffline"] = "Verify offline",
        ["installer.bootstrapper.summaryTitle"] = "Summary",
        ["installer.bootstrapper.footerTlsNote"] = "License verification uses a secure connection.",
        ["installer.bootstrapper.footerDetailLink"] = "Detail",
        ["installer.bootstrapper.btnBack"] = "Back",
        ["installer.bootstrapper.btnNext"] = "Next",
        ["installer.bootstrapper.btnShowSummary"] = "Show summary",
        ["installer.bootstrapper.btnContinueInstall"] = "Continue installation",
        ["installer.bootstrapper.btnCancel"] = "Cancel",
        ["installer.bootstrapper.btnUninstallStart"] = "Start uninstall",
        ["installer.bootstrapper.tooltipToggleKey"] = "Show / hide",
        ["installer.bootstrapper.repairTitle"] = "Existing installation",
        ["installer.bootstrapper.repairInfoFromCache"] =
            "An existing license was found (ProgramData). You can continue directly for update or repair.",
        ["installer.bootstrapper.upgradeInfoNewerVersion"] =
            "Your license summary was read from ProgramData. The upgrade will keep your current license and settings. Choose Continue to upgrade.",
        ["installer.bootstrapper.sameVersionMaintenanceInfo"] =
            "The same version is already installed. You can repair in place or remove the product from Control Panel.",
        ["installer.bootstrapper.repairExpanderChangeLicense"] = "Advanced: change license",
        ["installer.bootstrapper.changeLicenseAfterInstallInfo"] =
            "The upgrade preserves your license and settings. License changes are made in the application's Nexus connection screen after setup. Select the option below and launch JalriDex when setup finishes.",
        ["installer.bootstrapper.openLicenseAfterInstall"] = "Show license connection settings when JalriDex starts",
        ["installer.bootstrapper.repairCheckboxShowLicense"] = "Show license screen again",
        ["installer.bootstrapper.statusApiAndKeyRequired"] = "API URL and license key are required.",
        ["installer.bootstrapper.statusServerUnreachable"] = "The server could not be reached.",
        ["installer.bootstrapper.statusConnectionFailedUser"] =
            "The server could not be reached. Check the address, port, or firewall.",
        ["installer.bootstrapper.statusHttpRequestFailedUser"] =
            "The server could not be reached. This may be a certificate or network error.",
        ["installer.bootstrapper.statusHttpError"] = "Could not get a valid server response (HTTP {0}).",
        ["installer.bootstrapper.statusOnlineOk"] = "Online verification succeeded.",
        ["installer.bootstrapper.statusUnexpectedError"] = "An unexpected error occurred during online verification.",
        ["installer.bootstrapper.statusOfflineOk"] = "Offline verification succeeded.",
        ["installer.bootstrapper.statusOfflineError"] = "An error occurred during offline verification.",
        ["installer.bootstrapper.statusPackagesChecking"] = "Checking packages…",
        ["installer.bootstrapper.statusUninstallPreparing"] = "Preparing uninstall…",
        ["installer.bootstrapper.statusDetectFailed"] = "Detection failed (0x{0}).",
        ["installer.bootstrapper.statusPlanFailed"] = "Planning failed (0x{0}).",
        ["installer.bootstrapper.statusPlanApplying"] = "Applying installation…",
        ["installer.bootstrapper.statusPlanApplyingBody"] =
            "Files are being copied, the Windows service is being started, and if needed the previous version is removed silently. Depending on disk speed and security software this step can take a long time; the progress bar may not move. Do not close this window. If it takes unusually long: reboot first if Windows has a pending restart; antivirus scanning of large executables can delay installs. For diagnosis, check the tail of bootstrapper-ui-*.log under %LOCALAPPDATA%\\JalriDex\\Logs and MSI logs under C:\\ProgramData\\JalriDex\\Logs\\Setup.",
        ["installer.bootstrapper.statusPlanning"] = "Planning installation…",
        ["installer.bootstrapper.uninstallFooter"] = "Uninstall mode: license step is skipped.",
        ["installer.bootstrapper.msgDetailTitle"] = "Details",
        ["installer.bootstrapper.msgAppTitle"] = "JalriDex",
        ["installer.bootstrapper.msgConfirmCancelInstall"] =
            "Setup is in progress. Are you sure you want to cancel?",
        ["installer.bootstrapper.licenseHintNeedVerify"] =
            "Verify the license first (online or offline verification).",
        ["installer.bootstrapper.licenseHintVerifyOnlineFirst"] =
            "Verify the license with online activation first; if needed, open offline mode using the link below.",
        ["installer.bootstrapper.brandingPackageMissingInSetup"] =
            "The dealer package required for this license was not found inside this setup.",
        ["installer.bootstrapper.repairBrandingNotAvailable"] =
            "The dealer branding package for your current license was not found inside this setup, and no usable copy exists under ProgramData. Contact your dealer or reinstall with a matching setup bundle.",
        ["installer.bootstrapper.licenseBrandingPackageIdEmpty"] =
            "This license's BrandingPackageId field is empty.",
        ["installer.bootstrapper.brandingPackageFolderMissing"] =
            "The setup bundle does not contain folder BrandingPackages/{0}.",
        ["installer.bootstrapper.brandingPackageIncomplete"] =
            "BrandingPackages/{0} exists in the setup bundle but branding.json, logo.png, and app.ico (or logo.ico) are incomplete.",
        ["installer.bootstrapper.brandingPackageIdInvalidSyntax"] =
            "BrandingPackageId is invalid: only ASCII lowercase letters, digits, hyphen and underscore; 2–120 characters.",
        ["installer.bootstrapper.brandingPackageIdInvalidDefault"] =
            "BrandingPackageId cannot be «default» (developer override only).",
        ["installer.bootstrapper.onlineActivationReasonBrandingIdEmpty"] =
            "JalriDex response is valid but BrandingPackageId is empty.",
        ["installer.bootstrapper.onlineActivationReasonBrandingIdInvalid"] =
            "JalriDex response is valid but BrandingPackageId syntax is invalid.",
        ["installer.bootstrapper.brandingStageFailed"] =
            "Could not stage branding package: {0}",
        ["installer.bootstrapper.offlineNeedKeyAndWire"] = "License key and offline code are required.",
        ["installer.bootstrapper.offlinePublicKeyMissing"] = "A public key is required for offline verification (embedded PEM or JALRIDEX_OFFLINE_PEM).",
        ["installer.bootstrapper.offlineVerifyFailed"] = "Offline verification failed: {0}",
        ["installer.bootstrapper.offlineBrandingIdMissing"] = "BrandingPackageId is missing in the offline package.",
        ["installer.bootstrapper.brandingPackageIdRequired"] =
            "BrandingPackageId is missing or empty in the server response. Set a package id on the license record for production installs. Developer override: JALRIDEX_SETUP_ALLOW_DEFAULT_BRANDING=1.",
        ["installer.bootstrapper.invalidLicenseFromServer"] = "Invalid license.",
        ["installer.bootstrapper.licenseRejectedInactive"] =
            "The license is inactive. Please activate the license or contact your dealer.",
        ["installer.bootstrapper.licenseRejectedExpired"] =
            "The license has expired. Please contact your dealer.",
        ["installer.bootstrapper.onlineActivationBpResponseMalformed"] =
            "The server response looked like JalriDex but could not be parsed. See «Detail» for technical information.",
        ["installer.bootstrapper.onlineActivationBpResponseIncomplete"] =
            "The server response was recognized as JalriDex but required fields for setup are missing. See «Detail» for technical information.",
        ["installer.bootstrapper.statusActivationServiceNotFoundUser"] =
            "No JalriDex activation service was found at this address. Check the API URL or port forwarding.",
        ["installer.bootstrapper.onlineActivationDetailPreamble"] =
            "Online activation — attempted URLs and outcomes (Control Center: POST /api/public/resolve-license; full client registration also uses /api/client/register and /api/license/activate):",
        ["installer.bootstrapper.onlineActivationDetailUrlLine"] = "Attempted URL: ",
        ["installer.bootstrapper.onlineActivationDetailHttpLine"] = "HTTP status: ",
        ["installer.bootstrapper.onlineActivationDetailBpLine"] = "JalriDex response: ",
        ["installer.bootstrapper.onlineActivationDetailReasonLine"] = "Reason: ",
        ["installer.bootstrapper.onlineActivationDetailBodyLine"] = "Body (snippet): ",
        ["installer.bootstrapper.onlineActivationReasonTransport"] =
            "Connection/transport error: ",
        ["installer.bootstrapper.onlineActivationReasonBpErrorNoFallback"] =
            "The server returned a JalriDex-style error body; no further endpoint fallback is applied.",
        ["installer.bootstrapper.onlineActivationReasonHttpNotBp"] =
            "HTTP error and body is not a JalriDex resolve-license payload; trying the next URL.",
        ["installer.bootstrapper.onlineActivationReason200NotBp"] =
            "HTTP 200 but body is not a JalriDex resolve-license payload (likely wrong service or proxy).",
        ["installer.bootstrapper.onlineActivationReason443NotBpExtra"] =
            "No JalriDex activation API on port 443 (unrecognized response).",
        ["installer.bootstrapper.onlineActivationReasonDeserializeNull"] =
            "JalriDex-like JSON detected but deserialization failed.",
        ["installer.bootstrapper.onlineActivationReasonInvalidLicense"] =
            "JalriDex response: license invalid or rejected.",
        ["installer.bootstrapper.onlineActivationReasonMissingIdentity"] =
            "Response looks like JalriDex but dealer/branding/masked-key fields are missing; URL not trusted.",
        ["installer.bootstrapper.onlineActivationReasonOk"] =
            "JalriDex resolve-license succeeded.",
        ["installer.bootstrapper.statusCheckingConnection"] = "Checking connectivity…",
        ["installer.bootstrapper.summaryDealer"] = "Dealer: {0}",
        ["installer.bootstrapper.summaryCustomer"] = "Customer: {0}",
        ["installer.bootstrapper.summaryPackage"] = "Package: {0}",
        ["installer.bootstrapper.summaryBrandingId"] = "BrandingPackageId: {0}",
        ["installer.bootstrapper.summaryLicenseType"] = "License type: {0}",
        ["installer.bootstrapper.summaryModeOnline"] = "Activation: online",
        ["installer.bootstrapper.summaryModeOffline"] = "Activation: offline",
        ["installer.bootstrapper.summaryQuota"] = "Quota: clients {0}, storage {1} GB",
        ["installer.bootstrapper.summaryModules"] = "Modules: SQL Mirror={0}, cloud={1}",
        ["installer.bootstrapper.summaryModuleOn"] = "on",
        ["installer.bootstrapper.summaryModuleOff"] = "off",
        ["installer.bootstrapper.summaryDash"] = "—",
        ["installer.bootstrapper.summaryDefaultBrandingWarning"] =
            "A dedicated dealer package was not found for this license; the default package is being used.",
        ["installer.bootstrapper.btnFinish"] = "Finish",
        ["installer.bootstrapper.btnRetryInstall"] = "Retry",
        ["installer.bootstrapper.btnClose"] = "Close",
        ["installer.bootstrapper.chkLaunchControlCenter"] = "Start JalriDex now",
        ["installer.bootstrapper.installCompletedTitle"] = "Installation complete",
        ["installer.bootstrapper.installCompletedBody"] = "JalriDex was installed successfully.",
        ["installer.bootstrapper.installFailedTitle"] = "Installation could not finish",
        ["installer.bootstrapper.installFailedBody"] =
            "An error occurred during installation. See «Detail» for technical information or try again.",
        ["installer.bootstrapper.installFailedDetail"] = "Apply exit code: {0}",
        ["installer.bootstrapper.statusInstallCompleted"] = "Installation complete.",
        ["installer.bootstrapper.statusInstallFailed"] = "Installation could not finish.",
        ["installer.bootstrapper.blockedAlreadyInstalledTitle"] = "JalriDex is already installed",
        ["installer.bootstrapper.blockedAlreadyInstalledBody"] =
            "This computer already has JalriDex installed. Remove the current version from Control Panel > Programs and Features before running a new installation.",
        ["installer.bootstrapper.staleInstallPromptTitle"] = "Incomplete previous installation",
        ["installer.bootstrapper.staleInstallPromptBody"] =
            "Leftover JalriDex data was found under ProgramData without a matching installed product. Clean it up and continue?",
        ["installer.bootstrapper.blockedDowngradeTitle"] = "Older version cannot be installed",
        ["installer.bootstrapper.blockedDowngradeBody"] =
            "This installer is older than the version on this computer. Downgrade is not supported.",
        ["installer.bootstrapper.blockedDowngradeTail"] = "The setup package is older than the version installed on this computer, so the operation was stopped.",
        ["installer.bootstrapper.upgradeBlockedNoLicenseTitle"] = "License data required for upgrade",
        ["installer.bootstrapper.upgradeBlockedNoLicenseBody"] =
            "A valid license summary (license.json in ProgramData) was not found. Use «Clean reinstall» to remove leftovers and enter your license, or uninstall Control Center first if it is still installed.",
        ["installer.bootstrapper.btnCleanReinstall"] = "Clean reinstall",
        ["installer.bootstrapper.cleanReinstallPromptTitle"] = "Reinstall",
        ["installer.bootstrapper.cleanReinstallPromptBody"] =
            "Leftover installation data (ProgramData and registry) will be removed, then the license screen will open.\r\n\r\nContinue?",
        ["installer.bootstrapper.btnOpenProgramsAndFeatures"] = "Open Programs and Features",
        ["installer.bootstrapper.blockedMaintenanceTitle"] = "This setup cannot continue in this mode",
        ["installer.bootstrapper.blockedMaintenanceBody"] =
            "Repair or maintenance from this bootstrapper EXE is not supported. Use Control Panel > Programs and Features to change or remove the product.",
        ["installer.bootstrapper.uninstallConfirmTitle"] = "Removing JalriDex",
        ["installer.bootstrapper.uninstallConfirmBody"] = "The product will be removed from this computer. Choose «Start uninstall» to continue.",
        ["installer.bootstrapper.uninstallCompletedTitle"] = "Removal complete",
        ["installer.bootstrapper.uninstallCompletedBody"] = "JalriDex was removed.",
        ["installer.bootstrapper.uninstallFailedTitle"] = "Removal could not finish",
        ["installer.bootstrapper.uninstallFailedBody"] =
            "An error occurred during removal. See «Detail» for technical information.",
        ["installer.bootstrapper.statusUninstallCompleted"] = "Removal complete.",
        ["installer.bootstrapper.statusUninstallFailed"] = "Removal could not finish.",
        ["installer.bootstrapper.uninstallCleanupCompletedRestart"] =
            "JalriDex removal and cleanup finished. A restart is recommended.",
    };

    /// <summary>
    /// Static readonly field initializers run once, in textual order, during type initialization,
    /// so this field is populated before English. Readonly only stops reassignment of the field.
    /// The dictionary itself can still be changed, and a change alters the fallback text for all
    /// later readers.
    /// </summary>
    internal static readonly Dictionary<string, string> Turkish = CreateTr();

    /// <summary>
    /// Holds the single English instance for the life of the process. A caller that needs a private
    /// copy to edit can call CreateEn again, since it returns a new dictionary each time.
    /// </summary>
    internal static readonly Dictionary<string, string> English = CreateEn();
}
