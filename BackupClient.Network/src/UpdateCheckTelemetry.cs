/*
 * Keeps the latest update-check summary and the details of the last failed connectivity attempt:
 * URL, exception type and per-attempt timeout. Other code can read these for display or logging.
 * Each read and write takes the same lock, so readers never see a half-recorded failure.
 * ClearConnectivityFailureContext returns the failure fields to null, and Set replaces the summary
 * independently of them.
 */
using System;

namespace BackupClient.Network;

/// <summary>Son güncelleme denemesi URL özeti (bağlı cihaz görünümü için).</summary>
public static class UpdateCheckTelemetry
{
    private static readonly object Sync = new();
    /// <summary>
    /// "-" stands for "no summary yet" and is also what a blank summary is stored as.
    /// </summary>
    private static string _lastSummary = "-";

    private static string? _lastFailedConnectivityUrl;
    private static string? _lastFailedExceptionType;

    /// <summary>Bağlantı denemeleri için kullanılan üst sınır (saniye); UI/loglama için.</summary>
    public const int DefaultPerAttemptTimeoutSeconds = 4;
    private static int? _lastPerAttemptTimeoutSeconds;

    public static string LastSummary
    {
        get { lock (Sync) return _lastSummary; }
    }

    public static string? LastFailedConnectivityUrl
    {
        get { lock (Sync) return _lastFailedConnectivityUrl; }
    }

    public static string? LastFailedExceptionType
    {
        get { lock (Sync) return _lastFailedExceptionType; }
    }

    public static int? LastPerAttemptTimeoutSeconds
    {
        get { lock (Sync) return _lastPerAttemptTimeoutSeconds; }
    }

    public static void Set(string summary)
    {
        lock (Sync)
        {
            // Whitespace-only input is stored as "-", and any other summary is stored trimmed.
            _lastSummary = string.IsNullOrWhiteSpace(summary) ? "-" : summary.Trim();
        }
    }

    public static void RecordConnectivityFailureAttempt(string absoluteUrl, Exception ex, int perAttemptTimeoutSeconds)
    {
        lock (Sync)
        {
            _lastFailedConnectivityUrl = string.IsNullOrWhiteSpace(absoluteUrl)
                ? null
                : absoluteUrl.Trim();
            // The full type name is preferred; the short name is used only when FullName is null.
            _lastFailedExceptionType = ex.GetType().FullName ?? ex.GetType().Name;
            // The timeout is recorded as given, which can differ from
            // DefaultPerAttemptTimeoutSeconds.
            _lastPerAttemptTimeoutSeconds = perAttemptTimeoutSeconds;
        }
    }

    public static void ClearConnectivityFailureContext()
    {
        lock (Sync)
        {
            _lastFailedConnectivityUrl = null;
            _lastFailedExceptionType = null;
            _lastPerAttemptTimeoutSeconds = null;
        }
    }
}
