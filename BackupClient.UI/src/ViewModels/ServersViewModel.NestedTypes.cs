/*
 * Shared helpers and small nested types for the servers view model: a classifier for progress
 * messages, static paths and a lock for the client config and SQL mirror reports, a per-step
 * timeout wrapper, and a builder for deduplicated sibling connections. The rest are plain carriers
 * for FTP moves, SQL mirror restores, OAuth token JSON and token tests, plus disposables that
 * restore process priority or do nothing.
 */
using System.Text.Json.Serialization;
using BackupClient.SqlBackup;
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Contracts;
using Shared.Contracts.Models;
using Shared.Logging;
using Path = System.IO.Path;
using Process = System.Diagnostics.Process;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    /// <summary>
    /// Returns true when any entry in a fixed list of symbols, Turkish words and size or format
    /// tokens occurs; symbols compare ordinally, words ignore case. " SQL " needs spaces on both
    /// sides, so "SQL ok" does not match, while "Yedek 2 GB" matches " GB". An empty message
    /// returns false.
    /// </summary>
    internal static bool IsDetailedProgressMessage(string message)
    {
        return message.Contains('⚠', StringComparison.Ordinal) ||
               message.Contains('✗', StringComparison.Ordinal) ||
               message.Contains("[!]", StringComparison.Ordinal) ||
               message.Contains("ilerleme", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("KRİTİK", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("tamamlandı", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("başlatıldı", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("başlıyor", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("hata", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Hazırlığı", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("kopyala", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("sıkıştır", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("sayılıyor", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("işleniyor", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("hazırlanıyor", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("dosya", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("klasör", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("→", StringComparison.Ordinal) ||
               message.Contains("Teknik", StringComparison.OrdinalIgnoreCase) ||
               message.Contains(" SQL ", StringComparison.OrdinalIgnoreCase) ||
               message.Contains(" ZIP", StringComparison.OrdinalIgnoreCase) ||
               message.Contains(" GB", StringComparison.OrdinalIgnoreCase) ||
               message.Contains(" MB", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These static paths are computed once, when the type initializes.
    /// </summary>
    private static readonly string ConfigPath = AbClientPaths.ClientConfigPath();
    private static readonly string SqlMirrorReportPath = Path.Combine(ClientLogPath.GetLogDirectory(), "SqlMirror", "mirror-restore-reports.json");
    /// <summary>
    /// One static lock object, shared by every instance of the view model.
    /// </summary>
    private static readonly object SqlMirrorReportLock = new();

    /// <summary>
    /// Tek adım için süre sınırı: buna ulaşınca adımın token'ı iptal edilir, böylece
    /// arayüz "işleniyor" durumunda sonsuza kadar beklemez.
    /// </summary>
    internal static async Task<T> RunWithTimeoutAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken baseToken,
        TimeSpan timeout)
    {
        // The linked source cancels when either the caller's token or the timeout fires.
        using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(baseToken);
        // This only signals the token, so an action that never checks it keeps running past the
        // timeout.
        stepCts.CancelAfter(timeout);
        // Awaiting inside the using keeps the source alive until the action ends; returning the
        // task unawaited would dispose it while the action still runs.
        return await action(stepCts.Token);
    }

    /// <summary>
    /// Skips a blank host or a non-positive port. A duplicate is the same host (ignoring case),
    /// port and TLS flag, so "a.local":443 with TLS added twice yields one entry, while the same
    /// address without TLS adds a second. Name and certificate path come from the primary
    /// connection.
    /// </summary>
    private static void AddSibling(string host, int port, bool useTls, string? certificateThumbprint, ref SiblingPoolAccumulator accumulator)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0)
        {
            return;
        }

        if (accumulator.list.Any(x => string.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase) &&
                                      x.Port == port && x.UseTls == useTls))
        {
            return;
        }

        accumulator.list.Add(new ServerConnection
        {
            Name = accumulator.primary.Name,
            Host = host.Trim(),
            Port = port,
            UseTls = useTls,
            TlsCertificateThumbprint = certificateThumbprint ?? string.Empty,
            CertificatePath = accumulator.primary.CertificatePath
        });
    }

    /// <summary>
    /// All three paths are required, so an initializer must set each of them.
    /// </summary>
    private sealed class PostFtpSentMoveContext
    {
        public required string SourceRoot { get; init; }
        public required string SentRoot { get; init; }
        public required string SentName { get; init; }
    }

    private sealed class SqlMirrorRestorePlan
    {
        public required SqlBackupService.SqlMirrorTargetConfig Target { get; init; }
        public bool RestoreViaAgent { get; init; }
        public string AgentHost { get; init; } = string.Empty;
        /// <summary>
        /// When none is given, the port defaults to the environment's remote agent TCP port.
        /// </summary>
        public int AgentPort { get; init; } = JalriDexEnvironment.RemoteAgentTcpPort;
        public string AgentAuth { get; init; } = string.Empty;
        public string AgentTlsThumbprint { get; init; } = string.Empty;
    }

    /// <summary>
    /// Only Success must be given; the user-facing and technical texts default to null.
    /// </summary>
    private sealed record SqlMirrorRestoreOutcome(bool Success, string? UserBrief = null, string? UserHint = null, string? TechnicalDetail = null);

    private sealed class GoogleTokenResponse
    {
        /// <summary>
        /// Maps the snake_case OAuth JSON field; the refresh token stays nullable because a
        /// response can omit it.
        /// </summary>
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }
    }

    private sealed class OneDriveTokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }
    }

    private readonly record struct FolderSyncFtpContext(
        bool IncludeSubfolders,
        SyncStats Stats,
        DateTime? ModifiedAfterUtc,
        IReadOnlyList<string> NamePatterns);

    public sealed class TokenTestResult
    {
        public bool IsSuccess { get; }
        public string Message { get; }

        public TokenTestResult(bool isSuccess, string message)
        {
            IsSuccess = isSuccess;
            Message = message;
        }
    }

    /// <summary>
    /// Holds a priority class and sets it back on the current process when disposed; it never
    /// changes the priority itself.
    /// </summary>
    private sealed class ProcessPriorityScope : IDisposable
    {
        private readonly System.Diagnostics.ProcessPriorityClass _previous;
        private bool _disposed;

        public ProcessPriorityScope(System.Diagnostics.ProcessPriorityClass previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // The flag makes a second Dispose do nothing.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                Process.GetCurrentProcess().PriorityClass = _previous;
            }
            catch
            {
            }
        }
    }

    private sealed class NoopDisposable : IDisposable
    {
        /// <summary>
        /// One shared instance whose Dispose does nothing, for places that need an IDisposable with
        /// nothing to undo.
        /// </summary>
        public static readonly NoopDisposable Instance = new();

        public void Dispose()
        {
        }
    }
}
