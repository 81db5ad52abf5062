/*
 * Turns a connection test's message, title and message-box icon into a success, warning or error
 * verdict. It then derives a display title and a list of troubleshooting hints from that verdict.
 * Classify has to run first, because AdjustTitle and BuildHints both take its result. All text
 * checks are case-insensitive substring searches over the message, with CRLF folded to LF.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BackupClient.Core.Diagnostics;

namespace BackupClient.UI.Services;

/// <summary>
/// Bağlantı testi mesajlarını sınıflandırır (sadece bilgi / uyarı / hata — sallamadan açıklama üretir).
/// </summary>
public static class ConnectionTestResultPresentation
{
    /// <summary>
    /// The icon wins over the text: an Error or Warning icon decides the verdict at once. Otherwise
    /// an error phrase in the message gives Error, unless the title still reads as a success, which
    /// softens the verdict to Warning. For example, an Information icon, the title "Bağlantı
    /// başarılı" and a message containing "okunamadı" yield Warning. A message with only a warning
    /// marker yields Warning, and anything else is Success.
    /// </summary>
    public static ConnectionTestResultKind Classify(string message, string titleTurkish, MessageBoxImage icon)
    {
        if (icon == MessageBoxImage.Error)
            return ConnectionTestResultKind.Error;
        if (icon == MessageBoxImage.Warning)
            return ConnectionTestResultKind.Warning;
        if (ContainsErrorSignals(message))
            return LooksLikeSuccessTitle(titleTurkish)
                ? ConnectionTestResultKind.Warning
                : ConnectionTestResultKind.Error;
        if (Contains(message, "UYARI:") || Contains(message, "uyarı"))
            return ConnectionTestResultKind.Warning;
        return ConnectionTestResultKind.Success;
    }

    public static string AdjustTitle(string titleTurkish, ConnectionTestResultKind kind)
    {
        // Only a warning whose title still claims success gets the replacement title, so error and
        // success titles pass through unchanged.
        if (kind == ConnectionTestResultKind.Warning && LooksLikeSuccessTitle(titleTurkish))
            return "Bağlantı tamam — uyarılar var";
        return titleTurkish;
    }

    public static IReadOnlyList<string> BuildHints(string message, ConnectionTestResultKind kind)
    {
        // Success returns no hints at all, not even the generic fallback added at the end.
        if (kind == ConnectionTestResultKind.Success)
            return Array.Empty<string>();

        var hints = new List<string>();
        // Flatten maps a null or blank message to an empty string, so the searches below still
        // have text to run on.
        var text = Flatten(message);

        // Each block is checked on its own, so a message that matches several groups collects all
        // of their hints, in this order.
        if (Contains(text, "kaynak sürüm okunamadı") || Contains(text, "kaynak bağlantı dizesi boş"))
        {
            hints.Add("Kaynak SQL sunucusu «Yedekleme (Kaynak)» → «SQL Yedekleme» ekranındaki profilde tanımlıdır; SQL Mirror hedef adresi ile karıştırmayın.");
            hints.Add("Kaynak SQL adresinin (IP, instance adı, port) doğru olduğundan ve bu bilgisayardan veya Backup Remote Agent makinesinden erişilebildiğinden emin olun.");
        }

        if (Contains(text, "error: 26") || Contains(text, "Error Locating Server/Instance")
            || Contains(text, "server was not found") || Contains(text, "was not accessible"))
        {
            hints.Add("SQL Server servisinin çalıştığını, TCP/IP'nin etkin olduğunu ve güvenlik duvarında SQL portunun (varsayılan 1433) açık olduğunu kontrol edin.");
            hints.Add("Instance adını doğru yazın (ör. BILGISAYAR\\SQLEXPRESS). Named instance kullanıyorsanız SQL Browser servisinin açık olması gerekebilir.");
        }

        if (Contains(text, "Login failed"))
        {
            hints.Add("SQL Auth kullanıyorsanız kullanıcı adı ve şifreyi «SQL Yedekleme» profilinde doğrulayın. Windows Auth kullanıyorsanız yedeklemeyi çalıştıran hesabın SQL'de oturum açma izni olmalı.");
        }

        if (Contains(text, "Major sürüm hedeften YÜKSEK") || Contains(text, "daha yeni sürümde alınan yedeği"))
        {
            hints.Add("Kaynak SQL sürümü hedeften yüksekse RESTORE başarısız olur. Hedef SQL'i yükseltin veya kaynak sunucuda daha düşük uyumlu bir yedekleme stratejisi kullanın.");
        }

        if (Contains(text, "Paylaşımlı anahtar") || Contains(text, "unauthorized") || Contains(text, "yetkisiz"))
        {
            hints.Add("Backup Remote Agent «Paylaşımlı anahtar» değeri Control Center ile aynı olmalıdır (Ayarlar / ajan kurulumu).");
        }

        if (Contains(text, "FTP") && Contains(text, "başarısız"))
        {
            hints.Add("FTP sunucu adresi, port (21/990), kullanıcı adı ve SSL modunu kontrol edin.");
        }

        // The message is wrapped in an exception only to reuse the shared SQL error hint lookup.
        // That hint is added when it is non-blank and not already present, which is the only
        // duplicate check here.
        var detailHint = SqlBackupErrorText.UserHint(new Exception(text));
        if (!string.IsNullOrWhiteSpace(detailHint) && !hints.Contains(detailHint))
            hints.Add(detailHint);

        // The generic retry hint is added only when no pattern and no shared hint matched, so a
        // non-success verdict never returns an empty list.
        if (hints.Count == 0)
        {
            hints.Add("Ayarları gözden geçirip «Bağlantıyı Sına»yı yeniden deneyin. Sorun sürerse detay log satırlarını destek ekibiyle paylaşın.");
        }

        return hints;
    }

    private static bool LooksLikeSuccessTitle(string title)
    {
        return Contains(title, "başarılı") || Contains(title, "Bağlantı tamam");
    }

    private static bool ContainsErrorSignals(string message)
    {
        var text = Flatten(message);
        // Any one of these markers counts as an error; "error:" also catches SQL client texts such
        // as "error: 26".
        return Contains(text, "okunamadı")
               || Contains(text, "başarısız")
               || Contains(text, "kurulamadı")
               || Contains(text, "hata —")
               || Contains(text, ": hata")
               || Contains(text, "error:")
               || Contains(text, "Login failed")
               || Contains(text, "permission denied")
               || Contains(text, "reddedildi");
    }

    private static string Flatten(string message)
        => string.IsNullOrWhiteSpace(message) ? string.Empty : message.Replace("\r\n", "\n", StringComparison.Ordinal);

    private static bool Contains(string haystack, string needle)
        => haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
