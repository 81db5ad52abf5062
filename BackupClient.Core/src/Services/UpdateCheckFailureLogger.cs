/*
 * Writes one warning for a failed update check, pairing the category from
 * UpdateCheckConnectivityClassifier with the URL, exception type and per-attempt timeout last
 * recorded in UpdateCheckTelemetry; missing telemetry falls back to "-", the exception's own type
 * and the default timeout.
 */
using BackupClient.Network;
using Serilog;

namespace BackupClient.Core.Services;

/// <summary>Bağlantı kaynaklı güncelleme kontrolü hatasını sınıfı ve son denenen URL ile tek satırda loglar.</summary>
public static class UpdateCheckFailureLogger
{
    public static void LogMappedFailure(Exception ex)
    {
        // No SSL check runs here, unlike IsConnectivityFailure; anything unmapped is logged as
        // "other".
        var category = UpdateCheckConnectivityClassifier.ClassifyOrNull(ex) ?? "other";
        Log.ForContext(typeof(UpdateCheckFailureLogger)).Warning(
            ex,
            "Update.Check.ConnectivityFailure güncelleme sunucusuna ulaşılamadı Category={Category} Url={Url} ExceptionType={Type} PerAttemptTimeoutSeconds={Timeout}",
            category,
            UpdateCheckTelemetry.LastFailedConnectivityUrl ?? "-",
            UpdateCheckTelemetry.LastFailedExceptionType ?? ex.GetType().FullName,
            UpdateCheckTelemetry.LastPerAttemptTimeoutSeconds ?? UpdateCheckTelemetry.DefaultPerAttemptTimeoutSeconds);
    }
}
