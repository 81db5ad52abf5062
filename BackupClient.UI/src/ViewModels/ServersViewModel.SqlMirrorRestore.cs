/*
 * Builds and runs SQL Mirror restores for a server's SQL backups and records every result in a
 * JSON report. BuildSqlMirrorRestorePlan turns the server's CloudConfig map into a plan: target
 * SQL instance, authentication, staging UNC path, data-freshness spec and an optional remote-agent
 * endpoint. TrySqlMirrorRestoreWithRecoveryAsync uses that plan to restore the last full backup,
 * plus the current differential when there is one, either directly or through the agent. When a
 * differential restore fails it retakes the differential up to three times, then forces a new full
 * backup and loops. BuildMirrorFailureOutcome and BuildMirrorExceptionOutcome turn failures into
 * user-facing outcomes, and every returned outcome is first appended to the report through
 * AppendSqlMirrorReport under a shared lock. The file also holds UI helpers that bring forward or
 * cancel the active server backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using BackupClient.Core.Alerts;
using BackupClient.Security;
using BackupClient.SqlBackup;
using BackupClient.UI.Helpers;
using BackupClient.UI.Services;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Logging;
using SqlBackupService = BackupClient.SqlBackup.SqlBackupService;

namespace BackupClient.UI.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    /// <summary>
    /// Returns null for servers whose destination is not SqlMirror. Throws
    /// InvalidOperationException when the mirror map is missing, the Server key is blank, or SQL
    /// authentication is enabled without a username. Other keys fall back to defaults instead of
    /// failing.
    /// </summary>
    private SqlMirrorRestorePlan? BuildSqlMirrorRestorePlan(ServerConnection server)
    {
        if (server.BackupDestination != BackupDestinationType.SqlMirror)
        {
            return null;
        }

        var map = server.CloudConfig;
        if (map is null)
        {
            throw new InvalidOperationException("SQL Mirror ayarları bulunamadı.");
        }

        var targetServer = map.GetValueOrDefault("Server", string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(targetServer))
        {
            throw new InvalidOperationException("SQL Mirror hedef sunucu boş.");
        }

        // An unparseable port falls back to 1433, so "abc" gives 1433. Any integer that parses is
        // kept as is.
        var port = int.TryParse(map.GetValueOrDefault("Port", "1433"), out var parsedPort) ? parsedPort : 1433;
        // SQL authentication is on only when the stored text parses as a bool and is true, so
        // "yes" or a missing key gives Windows authentication.
        var useSqlAuth = bool.TryParse(map.GetValueOrDefault("UseSqlAuth", "false"), out var parsedAuth) && parsedAuth;
        var username = map.GetValueOrDefault("Username", string.Empty);
        var password = map.GetValueOrDefault("Password", string.Empty);
        if (useSqlAuth && string.IsNullOrWhiteSpace(username))
        {
            throw new InvalidOperationException("SQL Mirror SQL Auth için kullanıcı adı zorunlu.");
        }

        // The stored value itself may be null, so the result is null-guarded before and after
        // Trim.
        var stagingUnc = map.GetValueOrDefault("MirrorStagingUnc", string.Empty)?.Trim() ?? string.Empty;

        var viaAgent = bool.TryParse(map.GetValueOrDefault("MirrorViaAgent", "false"), out var parsedAgent) && parsedAgent;
        // The agent port is parsed with RemoteAgentTcpPort as the fallback for a missing or
        // unparseable value, and the result then passes through NormalizeRemoteAgentListenPort.
        var agentDefaultPort = Shared.Contracts.JalriDexEnvironment.NormalizeRemoteAgentListenPort(
            int.TryParse(map.GetValueOrDefault("MirrorAgentPort", JalriDexEnvironment.RemoteAgentTcpPort.ToString()),
                out var ap)
                ? ap
                : JalriDexEnvironment.RemoteAgentTcpPort);
        var agentAuth = map.GetValueOrDefault("MirrorAgentAuth", string.Empty) ?? string.Empty;
        var finalServer = targetServer;
        string agentHostForTcp = string.Empty;
        // In agent mode the Server key names the agent host used for the TCP connection. The SQL
        // instance to restore into is taken from MirrorTargetSqlServer, or "localhost" when that
        // is blank. Without the agent, the Server key is the SQL instance and AgentHost stays
        // empty.
        if (viaAgent)
        {
            agentHostForTcp = targetServer;
            var getSql = map.GetValueOrDefault("MirrorTargetSqlServer", string.Empty).Trim();
            finalServer = string.IsNullOrWhiteSpace(getSql) ? "localhost" : getSql;
        }

        var mirrorFreshnessSchemaRaw = (map.GetValueOrDefault("MirrorFreshnessSchema", "dbo") ?? "dbo").Trim();
        var mirrorFreshTableRaw = (map.GetValueOrDefault("MirrorFreshnessTable", string.Empty) ?? string.Empty).Trim();
        var mirrorFreshColumnRaw = (map.GetValueOrDefault("MirrorFreshnessColumn", string.Empty) ?? string.Empty).Trim();
        // DataFreshness stays null unless normalization succeeds and yields a spec. The
        // normalization error text is discarded, so bad freshness inputs silently turn the check
        // off instead of failing the plan.
        MirrorDataFreshnessSpec? mirrorDataFreshness = null;
        if (SqlMirrorCatalogSnapshot.TryNormalizeFreshnessInputs(
                mirrorFreshnessSchemaRaw,
                mirrorFreshTableRaw,
                mirrorFreshColumnRaw,
                out var mirrorLag,
                out _)
            && mirrorLag is not null)
            mirrorDataFreshness = mirrorLag;

        return new SqlMirrorRestorePlan
        {
            Target = new SqlBackupService.SqlMirrorTargetConfig
            {
                Server = finalServer,
                Port = port,
                UseSqlAuth = useSqlAuth,
                Username = username,
                Password = password,
                StagingUncPath = string.IsNullOrWhiteSpace(stagingUnc) ? null : stagingUnc,
                DataFreshness =
                    mirrorDataFreshness
            },
            RestoreViaAgent = viaAgent,
            AgentHost = agentHostForTcp,
            AgentPort = agentDefaultPort,
            AgentAuth = agentAuth,
            AgentTlsThumbprint = map.GetValueOrDefault("MirrorAgentTlsThumbprint", string.Empty)
        };
    }

    /// <summary>
    /// Always yields an unsuccessful outcome. The primary text is UserMessage, falling back to
    /// TechnicalDetail. If either text looks like an agent disk shortage, the message is expanded
    /// with agent host, server and database names. Otherwise the brief is UserMessage or, when
    /// blank, the execution Status.
    /// </summary>
    private static SqlMirrorRestoreOutcome BuildMirrorFailureOutcome(MirrorExecutionResult exec, SqlMirrorRestorePlan mirrorPlan,
        ServerConnection server, string databaseName)
    {
        var primaryMessage = !string.IsNullOrWhiteSpace(exec.UserMessage) ? exec.UserMessage : exec.TechnicalDetail;
        if (SqlClientAgentUserMessages.LooksLikeAgentDiskShortage(primaryMessage)
            || SqlClientAgentUserMessages.LooksLikeAgentDiskShortage(exec.TechnicalDetail))
        {
            var (mainLine, hint) = SqlClientAgentUserMessages.ExpandAgentDiskShortageForUser(
                primaryMessage ?? exec.TechnicalDetail,
                mirrorPlan.AgentHost,
                server.Name,
                databaseName);
            // The execution's own suggestion is appended after a blank line. For example, hint
            // "Free space" and suggestion "Retry" give "Free space\n\nRetry". If the expanded hint
            // is blank, the suggestion alone is used.
            if (!string.IsNullOrWhiteSpace(exec.Suggestion))
                hint = string.IsNullOrWhiteSpace(hint) ? exec.Suggestion : hint + "\n\n" + exec.Suggestion!.Trim();

            return new SqlMirrorRestoreOutcome(false, mainLine, hint, exec.TechnicalDetail);
        }

        var brief = string.IsNullOrWhiteSpace(exec.UserMessage) ? exec.Status : exec.UserMessage;
        var hintFallback = string.IsNullOrWhiteSpace(exec.Suggestion) ? null : exec.Suggestion;

        return new SqlMirrorRestoreOutcome(false, brief, hintFallback, exec.TechnicalDetail);
    }

    /// <summary>
    /// Exception counterpart of BuildMirrorFailureOutcome. Only ex.Message is checked for a disk
    /// shortage, and ex.ToString() with the stack trace is kept as technical detail.
    /// </summary>
    private static SqlMirrorRestoreOutcome BuildMirrorExceptionOutcome(Exception ex, SqlMirrorRestorePlan mirrorPlan,
        ServerConnection server, string databaseName)
    {
        if (SqlClientAgentUserMessages.LooksLikeAgentDiskShortage(ex.Message))
        {
            var (mainLine, hint) = SqlClientAgentUserMessages.ExpandAgentDiskShortageForUser(
                ex.Message,
                mirrorPlan.AgentHost,
                server.Name,
                databaseName);
            return new SqlMirrorRestoreOutcome(false, mainLine, hint, ex.ToString());
        }

        return new SqlMirrorRestoreOutcome(false, ex.Message, null, ex.ToString());
    }

    /// <summary>
    /// Runs a loop whose state is currentUpload, currentType and diffRecoveryRound. Each pass
    /// restores, and then returns on success, returns on a non-recoverable failure, retakes a
    /// differential and continues, or forces a full backup and loops again. Exceptions raised by
    /// the recovery backups themselves, other than the forced full which is caught, propagate to
    /// the caller without a report entry.
    /// </summary>
    private async Task<SqlMirrorRestoreOutcome> TrySqlMirrorRestoreWithRecoveryAsync(
        SqlBackupService sqlBackupService,
        SqlBackupConfig sqlBackupConfig,
        SqlMirrorRestorePlan mirrorPlan,
        ServerConnection server,
        string sqlBackupName,
        string databaseName,
        string sqlBackupDir,
        string initialUploadSqlPath,
        string initialBackupType,
        CancellationToken backupToken,
        Action<string> mirrorLog,
        Action<string> logLoc,
        Guid? mirrorSchedulerTaskId,
        string sqlMirrorDiagRunShort,
        bool isFullLog = false,
        MirrorSourceCatalogSnapshot? sourceCatalog = null)
    {
        string currentUpload = initialUploadSqlPath;
        string currentType = initialBackupType;
        // Counts retaken differentials. Three is the cap, and setting it to 3 directly means the
        // next recovery skips to a forced full backup.
        int diffRecoveryRound = 0;

        while (true)
        {
            // This check sits outside the try, so cancellation between passes propagates to the
            // caller without a report. Cancellation raised inside the restore is caught by the
            // catch below like any other exception.
            backupToken.ThrowIfCancellationRequested();
            // The database state is looked up again on every pass, with a case-insensitive name
            // match. Any LastFullBackupPath update made by the recovery backups is therefore used
            // by the next restore.
            var state = sqlBackupConfig.DatabaseStates.FirstOrDefault(s => string.Equals(s.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase));
            var fullPath = state?.LastFullBackupPath;
            // A differential file is sent only while the current type is Differential. For any
            // other type only the full backup is restored.
            var diffPath = string.Equals(currentType, "Differential", StringComparison.OrdinalIgnoreCase)
                ? currentUpload
                : null;
            // With no recorded full backup there is nothing to restore onto, so the method reports
            // and fails without attempting any recovery.
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                mirrorLog("  ✗ SQL Mirror: " + databaseName + " — " + LocalizedMessageBox.L("Mirror restore için full backup bulunamadı."));
                AppendSqlMirrorReport(new SqlMirrorReportEntry
                {
                    CreatedAtUtc = DateTime.UtcNow,
                    ServerName = server.Name,
                    SqlBackupName = sqlBackupName,
                    DatabaseName = databaseName,
                    BackupType = currentType,
                    IsSuccess = false,
                    Message = LocalizedMessageBox.L("Mirror restore için full backup bulunamadı."),
                    FullBackupPath = string.Empty,
                    DifferentialBackupPath = diffPath ?? string.Empty
                }, mirrorSchedulerTaskId);
                return new SqlMirrorRestoreOutcome(false, LocalizedMessageBox.L("Mirror restore için full backup bulunamadı."));
            }

            var mirrorStarted = DateTime.UtcNow;
            try
            {
                if (string.IsNullOrWhiteSpace(diffPath))
                {
                    mirrorLog(
                        "  ↪ Mirror zinciri: bu restore’da yalnızca son tam yedek (.bak) kullanılıyor; fark yedeği yok — kaynakta tam yedekten sonra oluşan değişiklikler (ör. yeni view) hedefe yansımaz.");
                }
                else
                {
                    mirrorLog(
                        "  ↪ Mirror zinciri: tam yedek + fark — fark dosyası: " + Path.GetFileName(diffPath));
                }

                if (isFullLog)
                {
                    mirrorLog(mirrorPlan.RestoreViaAgent
                        ? "  ↪ SQL Mirror restore (Remote Agent — .bak TCP ile ajana aktarılıyor) (" + currentType + ")..."
                        : "  ↪ SQL Mirror restore başlatılıyor (" + currentType + ")...");
                }

                MirrorExecutionResult mirrorExec;
                if (mirrorPlan.RestoreViaAgent)
                {
                    // In agent mode the first configured server with a LocalDisk destination and a
                    // non-blank Host is passed along. It may be null when none exists.
                    var remoteHost = _config.Servers.FirstOrDefault(s =>
                        s.BackupDestination == BackupDestinationType.LocalDisk && !string.IsNullOrWhiteSpace(s.Host));
                    mirrorExec = await sqlBackupService.RestoreToMirrorViaAgentAsync(
                        mirrorPlan.AgentHost,
                        mirrorPlan.AgentPort,
                        string.IsNullOrWhiteSpace(mirrorPlan.AgentAuth) ? null : mirrorPlan.AgentAuth,
                        mirrorPlan.Target,
                        databaseName,
                        fullPath,
                        diffPath,
                        backupToken,
                        remoteHost,
                        sourceCatalog,
                        server.Name,
                        mirrorPlan.AgentTlsThumbprint).ConfigureAwait(false);
                }
                else
                {
                    mirrorExec = await sqlBackupService.RestoreToMirrorAsync(
                        mirrorPlan.Target,
                        databaseName,
                        fullPath,
                        diffPath,
                        backupToken,
                        sourceCatalog).ConfigureAwait(false);
                }

                // Health persistence and alert publishing run for every execution result, failed
                // or not, before the status is examined.
                MirrorDashboardHealthPersistence.TryWrite(server.Name, mirrorExec);
                _mirrorAlertService.EnqueuePublish(mirrorExec, server.Name);

                // Only a Status of "Completed", compared case-insensitively, counts as success.
                // Any other status goes to the failure handling below.
                if (string.Equals(mirrorExec.Status, "Completed", StringComparison.OrdinalIgnoreCase))
                {
                    mirrorLog($"  ✓ SQL Mirror: {databaseName} — {mirrorExec.Status} (doğrulama {mirrorExec.ValidationPhaseMs} ms, toplam {(DateTime.UtcNow - mirrorStarted).TotalMilliseconds:F0} ms)");
                    AppendSqlMirrorReport(new SqlMirrorReportEntry
                    {
                        CreatedAtUtc = DateTime.UtcNow,
                        ServerName = server.Name,
                        SqlBackupName = sqlBackupName,
                        DatabaseName = databaseName,
                        BackupType = currentType,
                        IsSuccess = true,
                        Message = string.IsNullOrWhiteSpace(mirrorExec.UserMessage) ? mirrorExec.Status : mirrorExec.UserMessage,
                        FullBackupPath = fullPath,
                        DifferentialBackupPath = diffPath ?? string.Empty,
                        DurationMs = (long)(DateTime.UtcNow - mirrorStarted).TotalMilliseconds,
                        MirrorJobId = mirrorExec.JobId.ToString("D"),
                        MirrorExecutionStatus = mirrorExec.Status,
                        MirrorValidationSucceeded = mirrorExec.ValidationSucceeded
                    }, mirrorSchedulerTaskId);
                    return new SqlMirrorRestoreOutcome(true);
                }

                // True only for a differential restore whose HeaderLsnChain validation failed, or
                // whose technical detail contains one of the two SQL Server texts for a
                // differential that does not match the restored full backup.
                bool headerLsnChain = string.Equals(currentType, "Differential", StringComparison.OrdinalIgnoreCase)
                    && (mirrorExec.ValidationResults.Any(v =>
                            string.Equals(v.Name, "HeaderLsnChain", StringComparison.OrdinalIgnoreCase) && !v.Success)
                        || (!string.IsNullOrEmpty(mirrorExec.TechnicalDetail)
                            && (mirrorExec.TechnicalDetail.Contains("not been restored to the correct earlier state",
                                    StringComparison.OrdinalIgnoreCase)
                                || mirrorExec.TechnicalDetail.Contains("differential backup cannot be restored",
                                    StringComparison.OrdinalIgnoreCase))));

                var outcome = BuildMirrorFailureOutcome(mirrorExec, mirrorPlan, server, databaseName);
                // Example: status "Failed", brief "Disk full" and technical detail "x" give
                // "Failed: Disk full | x".
                string mirrorDetail = (mirrorExec.Status + ": " + (outcome.UserBrief ?? mirrorExec.UserMessage)).Trim();
                if (!string.IsNullOrWhiteSpace(mirrorExec.TechnicalDetail))
                {
                    mirrorDetail += " | " + mirrorExec.TechnicalDetail;
                }

                mirrorLog("  ✗ SQL Mirror (" + databaseName + "): " + mirrorDetail);
                if (!string.IsNullOrWhiteSpace(outcome.UserHint))
                    mirrorLog("    → " + outcome.UserHint.Replace("\n", " | ", StringComparison.Ordinal));

                // Non-LSN failures, failed full restores, and failures after three recovery rounds
                // end here with a report. An LSN-chain failure on a differential instead falls
                // through to the throw below so the catch can recover.
                if (!headerLsnChain || !string.Equals(currentType, "Differential", StringComparison.OrdinalIgnoreCase) || diffRecoveryRound >= 3)
                {
                    AppendSqlMirrorReport(new SqlMirrorReportEntry
                    {
                        CreatedAtUtc = DateTime.UtcNow,
                        ServerName = server.Name,
                        SqlBackupName = sqlBackupName,
                        DatabaseName = databaseName,
                        BackupType = currentType,
                        IsSuccess = false,
                        Message = mirrorDetail,
                        FullBackupPath = fullPath,
                        DifferentialBackupPath = diffPath ?? string.Empty,
                        DurationMs = (long)(DateTime.UtcNow - mirrorStarted).TotalMilliseconds,
                        MirrorJobId = mirrorExec.JobId.ToString("D"),
                        MirrorExecutionStatus = mirrorExec.Status,
                        MirrorValidationSucceeded = mirrorExec.ValidationSucceeded
                    }, mirrorSchedulerTaskId);
                    return outcome;
                }

                // The message deliberately contains the LSN phrase that the catch checks for. The
                // catch then sets the round to 3 and goes straight to a forced full backup,
                // because retaking a differential against the same mismatched full backup would
                // not help.
                throw new InvalidOperationException(
                    "not been restored to the correct earlier state (mirror validation). " + mirrorExec.TechnicalDetail);
            }
            catch (Exception mirrorEx) 
            {
                // The diagnostic file log is written only when a run identifier was given.
                if (!string.IsNullOrEmpty(sqlMirrorDiagRunShort))
                    SqlMirrorDiagnosticFileLog.WriteException(
                        sqlMirrorDiagRunShort,
                        "TrySqlMirrorRestore",
                        mirrorEx,
                        $"db={databaseName} type={currentType} viaAgent={mirrorPlan.RestoreViaAgent}");

                // Failures on non-differential restores are not retried. They are reported and
                // returned at once, including exceptions from the restore calls themselves.
                if (!string.Equals(currentType, "Differential", StringComparison.OrdinalIgnoreCase))
                {
                    var outcome = BuildMirrorExceptionOutcome(mirrorEx, mirrorPlan, server, databaseName);
                    mirrorLog("  ✗ SQL Mirror restore hatası (" + databaseName + "): " + (outcome.UserBrief ?? mirrorEx.Message));
                    if (!string.IsNullOrWhiteSpace(outcome.UserHint)) mirrorLog("    → " + outcome.UserHint.Replace("\n", " | ", StringComparison.Ordinal));
                    _logger?.Error(mirrorEx, "SQL Mirror restore hatası: {Database}", databaseName);
                    AppendSqlMirrorReport(new SqlMirrorReportEntry
                    {
                        CreatedAtUtc = DateTime.UtcNow,
                        ServerName = server.Name,
                        SqlBackupName = sqlBackupName,
                        DatabaseName = databaseName,
                        BackupType = currentType,
                        IsSuccess = false,
                        Message = outcome.UserBrief ?? mirrorEx.Message,
                        FullBackupPath = fullPath ?? string.Empty,
                        DifferentialBackupPath = diffPath ?? string.Empty,
                        DurationMs = (long)(DateTime.UtcNow - mirrorStarted).TotalMilliseconds
                    }, mirrorSchedulerTaskId);
                    return outcome;
                }

                // An LSN mismatch means the differential depends on a different full backup than
                // the one sent. Differential retakes are skipped and a full backup is forced
                // instead.
                if (mirrorEx.Message.Contains("not been restored to the correct earlier state", StringComparison.OrdinalIgnoreCase) ||
                    mirrorEx.Message.Contains("differential backup cannot be restored", StringComparison.OrdinalIgnoreCase))
                {
                    mirrorLog("  ⚠ LSN uyumsuzluğu: fark yedeği gönderilen tam yedekten farklı bir tam yedeğe dayanıyor. Fark denemeleri atlanarak tam yedeğe geçiliyor...");
                    // Logs the number of retries being skipped, computed before the counter is set
                    // to 3. From round 1 this logs 2.
                    _logger?.Warning("SQL Mirror LSN mismatch: diff based on different full than sent. Skipping {Remaining} diff retries, forcing full. DB={Db}",
                        3 - diffRecoveryRound, databaseName);
                    diffRecoveryRound = 3;
                }

                // The round is incremented before logging, so the retakes appear as 1/3, 2/3 and
                // 3/3. The retake bypasses the differential minimum-interval policy so a fresh
                // file is actually produced.
                if (diffRecoveryRound < 3)
                {
                    diffRecoveryRound++;
                    mirrorLog($"  ↪ SQL Mirror kurtarma ({diffRecoveryRound}/{3}): fark yedeği minimum aralık kısıtı kaldırılarak yeniden alınıyor...");
                    if (isFullLog)
                    {
                        logLoc("    Not: SQL fark yedeği zaman dilimine göre değil son tam yedeğe göredir; bu adım yeni bir .bak dosyası üretir.");
                    }

                    var recoveryBackup = await sqlBackupService.BackupDatabaseByPolicyAsync(
                        sqlBackupConfig,
                        databaseName,
                        sqlBackupDir,
                        backupToken,
                        logLoc,
                        new SqlBackupPolicyOverrides { BypassDifferentialMinimumInterval = true });

                    // A skipped retake does not continue the loop. Control falls through to the
                    // forced full backup below.
                    if (recoveryBackup.IsSkipped)
                    {
                        mirrorLog("  ⚠ Kurtarma fark yedeği atlandı (" + recoveryBackup.Message + ") — tam yedeğe geçiliyor.");
                    }
                    else
                    {
                        // The new backup must end up as an existing file in the session folder. If
                        // it does not, the run fails with an outcome built from the original
                        // restore exception.
                        currentUpload = EnsureSqlBackupInSessionFolder(recoveryBackup.BackupPath, sqlBackupDir, logLoc);
                        if (string.IsNullOrWhiteSpace(currentUpload) || !File.Exists(currentUpload))
                        {
                            mirrorLog("  ✗ SQL Mirror kurtarma: yedek oturum klasörüne taşınamadı.");
                            AppendSqlMirrorReport(new SqlMirrorReportEntry
                            {
                                CreatedAtUtc = DateTime.UtcNow,
                                ServerName = server.Name,
                                SqlBackupName = sqlBackupName,
                                DatabaseName = databaseName,
                                BackupType = currentType,
                                IsSuccess = false,
                                Message = mirrorEx.Message + " | Kurtarma: yedek dosyası hazırlanamadı.",
                                FullBackupPath = fullPath ?? string.Empty,
                                DifferentialBackupPath = diffPath ?? string.Empty,
                                DurationMs = (long)(DateTime.UtcNow - mirrorStarted).TotalMilliseconds
                            }, mirrorSchedulerTaskId);
                            return BuildMirrorExceptionOutcome(mirrorEx, mirrorPlan, server, databaseName);
                        }

                        // The type comes from whatever the policy backup produced, and it decides
                        // whether the next pass sends a differential file.
                        currentType = recoveryBackup.BackupType;
                        try
                        {
                            // A failed configuration save is only logged and does not stop
                            // recovery.
                            SaveConfiguration();
                        }
                        catch (Exception saveCfgEx)
                        {
                            _logger?.Warning(saveCfgEx, "Recovery diff sonrası config yazılamadı: {Msg}", saveCfgEx.Message);
                        }

                        // Re-runs the restore with the new backup file and type.
                        continue;
                    }
                }

                mirrorLog("  ↪ SQL Mirror kurtarma: tam yedek zorlanıyor (fark denemeleri tükendi veya atlandı)...");
                SqlBackupService.SqlBackupExecutionResult forceFull;
                try
                {
                    // Any exception from the forced full backup ends the run. The report combines
                    // the restore and backup messages, and the outcome is built from the backup
                    // exception.
                    forceFull = await sqlBackupService.BackupDatabaseByPolicyAsync(
                        sqlBackupConfig,
                        databaseName,
                        sqlBackupDir,
                        backupToken,
                        logLoc,
                        new SqlBackupPolicyOverrides { ForceFullBackup = true });
                }
                catch (Exception fullEx)
                {
                    mirrorLog("  ✗ SQL Mirror kurtarma tam yedek hatası (" + databaseName + "): " + fullEx.Message);
                    _logger?.Error(fullEx, "SQL Mirror kurtarma tam yedek hatası: {Database}", databaseName);
                    AppendSqlMirrorReport(new SqlMirrorReportEntry
                    {
                        CreatedAtUtc = DateTime.UtcNow,
                        ServerName = server.Name,
                        SqlBackupName = sqlBackupName,
                        DatabaseName = databaseName,
                        BackupType = currentType,
                        IsSuccess = false,
                        Message = mirrorEx.Message + " | " + fullEx.Message,
                        FullBackupPath = fullPath ?? string.Empty,
                        DifferentialBackupPath = diffPath ?? string.Empty,
                        DurationMs = (long)(DateTime.UtcNow - mirrorStarted).TotalMilliseconds
                    }, mirrorSchedulerTaskId);
                    return BuildMirrorExceptionOutcome(fullEx, mirrorPlan, server, databaseName);
                }

                // A skipped full backup leaves nothing new to restore, so the run fails and the
                // policy's skip reason is appended to the restore message.
                if (forceFull.IsSkipped)
                {
                    mirrorLog("  ✗ SQL Mirror kurtarma: tam yedek atlandı (" + forceFull.Message + ")");
                    AppendSqlMirrorReport(new SqlMirrorReportEntry
                    {
                        CreatedAtUtc = DateTime.UtcNow,
                        ServerName = server.Name,
                        SqlBackupName = sqlBackupName,
                        DatabaseName = databaseName,
                        BackupType = currentType,
                        IsSuccess = false,
                        Message = mirrorEx.Message + " | Tam yedek atlandı: " + forceFull.Message,
                        FullBackupPath = fullPath ?? string.Empty,
                        DifferentialBackupPath = diffPath ?? string.Empty,
                        DurationMs = (long)(DateTime.UtcNow - mirrorStarted).TotalMilliseconds
                    }, mirrorSchedulerTaskId);
                    return new SqlMirrorRestoreOutcome(
                        false,
                        mirrorEx.Message + " | Tam yedek atlandı: " + forceFull.Message);
                }

                currentUpload = EnsureSqlBackupInSessionFolder(forceFull.BackupPath, sqlBackupDir, logLoc);
                // The report entry for this case is marked Full with no differential path, because
                // the failed step was the forced full backup.
                if (string.IsNullOrWhiteSpace(currentUpload) || !File.Exists(currentUpload))
                {
                    AppendSqlMirrorReport(new SqlMirrorReportEntry
                    {
                        CreatedAtUtc = DateTime.UtcNow,
                        ServerName = server.Name,
                        SqlBackupName = sqlBackupName,
                        DatabaseName = databaseName,
                        BackupType = "Full",
                        IsSuccess = false,
                        Message = "Kurtarma tam yedek dosyası hazırlanamadı.",
                        FullBackupPath = fullPath ?? string.Empty,
                        DifferentialBackupPath = string.Empty,
                        DurationMs = (long)(DateTime.UtcNow - mirrorStarted).TotalMilliseconds
                    }, mirrorSchedulerTaskId);
                    return new SqlMirrorRestoreOutcome(false, "Kurtarma tam yedek dosyası hazırlanamadı.");
                }

                // With the round left at 3, no further differential retakes happen. The next pass
                // restores from the state's LastFullBackupPath, with a differential only if the
                // produced type is Differential.
                currentType = forceFull.BackupType;
                diffRecoveryRound = 3;
                try
                {
                    SaveConfiguration();
                }
                catch (Exception saveCfgEx2)
                {
                    _logger?.Warning(saveCfgEx2, "Recovery full sonrası config yazılamadı: {Msg}", saveCfgEx2.Message);
                }
            }
        }
    }

    /// <summary>
    /// Marks the entry as a scheduled run when a scheduler task id is present, otherwise as a
    /// manual run, and mutates the caller's entry object. The whole read-append-trim-write cycle
    /// runs under SqlMirrorReportLock so concurrent callers in this process cannot overwrite each
    /// other's entries. Any exception, including a missing folder, an I/O failure or malformed
    /// JSON, is swallowed. A report failure therefore never affects the restore outcome, but the
    /// entry is lost.
    /// </summary>
    private static void AppendSqlMirrorReport(SqlMirrorReportEntry entry, Guid? schedulerTaskId = null)
    {
        entry.RunKind = schedulerTaskId.HasValue ? "Zamanlanmış" : "Manuel";
        entry.SchedulerTaskId = schedulerTaskId;
        try
        {
            lock (SqlMirrorReportLock)
        {
            var folder = Path.GetDirectoryName(SqlMirrorReportPath);
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            List<SqlMirrorReportEntry> list;
            if (File.Exists(SqlMirrorReportPath))
            {
                var raw = File.ReadAllText(SqlMirrorReportPath);
                // A file that deserializes to null is treated as an empty list.
                list = JsonSerializer.Deserialize<List<SqlMirrorReportEntry>>(raw) ?? new List<SqlMirrorReportEntry>();
            }
            else
            {
                list = new List<SqlMirrorReportEntry>();
            }

            list.Add(entry);
            // Keeps the newest 2000 entries by CreatedAtUtc and rewrites them oldest-first. With
            // 2001 entries, the single oldest one is dropped.
            if (list.Count > 2000)
            {
                list = list.OrderByDescending(x => x.CreatedAtUtc).Take(2000).OrderBy(x => x.CreatedAtUtc).ToList();
            }

            var json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SqlMirrorReportPath, json);
        }
        }
        catch
        {
            // Silent
        }
    }

    /// <summary>Devam eden bir sunucu yedeği varsa (aynı sunucu) penceresini öne getirir; durdurmak istemeyen kullanıcı kapatabilir.</summary>
    public bool TryActivateBackupProgressWindowIfMatches(string? serverName)
    {
        // Returns false when the name is blank, differs from the active backup server (trimmed,
        // case-insensitive), or no progress window exists.
        if (string.IsNullOrWhiteSpace(serverName)
            || !string.Equals(ActiveBackupServerName, serverName.Trim(), StringComparison.OrdinalIgnoreCase)
            || _activeServerBackupProgressWindow is null)
            return false;

        // The activation is only queued on the UI dispatcher, so true means it was requested, not
        // that it happened. The window field is checked again inside the callback because it may
        // be cleared before the callback runs. Exceptions raised there are swallowed. When
        // Application.Current is null nothing is queued, yet the method still returns true.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (_activeServerBackupProgressWindow is null) return;
                if (!_activeServerBackupProgressWindow.IsVisible)
                    _activeServerBackupProgressWindow.Show();
                if (_activeServerBackupProgressWindow.WindowState == WindowState.Minimized)
                    _activeServerBackupProgressWindow.WindowState = WindowState.Normal;
                _activeServerBackupProgressWindow.Activate();
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.Normal);
        return true;
    }

    public void RequestCancelActiveServerBackup()
    {
        // Cancelling requires both a token source and an active server name. Otherwise the user
        // only sees an informational message.
        if (_activeServerBackupCts is null || string.IsNullOrEmpty(ActiveBackupServerName))
        {
            LocalizedMessageBox.Show("Aktif bir yedekleme yok.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var ans = LocalizedMessageBox.ShowYesNo("Yedeklemeyi durdurmak istediğinize emin misiniz?", "Yedeklemeyi Durdur", MessageBoxImage.Question);
        if (ans != MessageBoxResult.Yes)
            return;

        // Cancel only signals the token, and the running backup observes it. Exceptions are
        // ignored, such as ObjectDisposedException if the source was already disposed.
        try { _activeServerBackupCts.Cancel(); } catch { /* ignore */ }
    }

    /// <summary>
    /// The RelayCommand attribute has the toolkit generate a bindable command for this method, so
    /// the UI can start a server backup with a single argument.
    /// </summary>
    [RelayCommand]
    public async Task RunBackupForServerAsync(ServerConnection server)
    {
        // Forwards to the seven-argument overload with fixed flag values. Their meaning is defined
        // by that overload.
        await RunBackupForServerAsync(server, false, false, true, null, true, null);
    }
}
