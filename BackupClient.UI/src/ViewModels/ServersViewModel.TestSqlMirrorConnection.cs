/*
 * Runs the connection tests behind the SQL Mirror settings of the server editor and reports each
 * result in a message box. The mirror test validates the inputs and then takes one of two paths.
 * It either calls the mirror service directly against the target SQL Server, or, when the agent
 * option is set, goes through a remote agent: ping, info, a SQL write probe and a
 * version-compatibility section. The freshness command reads the MAX of a chosen column in the
 * source database and, for direct targets, in the mirror database, and shows both values side by
 * side. Every await uses ConfigureAwait(true), so continuations return to the captured context
 * before the message boxes are shown.
 */
using BackupClient.Core.Sql;
using BackupClient.Security;
using BackupClient.SqlBackup;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BackupClient.UI.ViewModels
{
    /// <summary>
    /// ViewModel for server management
    /// </summary>
    public partial class ServersViewModel : ObservableObject
    {
        /// <summary>
        /// Entry point for the mirror connection test. A blank server field stops it first, and the
        /// agent option hands the rest to TestSqlMirrorAgentConnectionAsync, so the checks below
        /// apply only to a direct connection. Only OperationCanceledException is caught here, so
        /// any other exception from the service call reaches the caller.
        /// </summary>
        private async Task TestSqlMirrorConnectionAsync()
        {
            // One field serves both modes: it holds the agent address in agent mode and the SQL
            // address otherwise. This check is why the agent method can trim SqlMirrorServer
            // without testing it again.
            if (string.IsNullOrWhiteSpace(SqlMirrorServer))
            {
                ShowConnectionTestMessage(
                    SqlMirrorViaAgent ? "Backup Remote Agent adresi (IP veya ad) girilmelidir." : "SQL Server adresi girilmelidir.",
                    "Uyarı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (SqlMirrorViaAgent)
            {
                // The agent path does its own username check and uses its own timeout, so
                // returning here skips the direct-mode ones.
                await TestSqlMirrorAgentConnectionAsync().ConfigureAwait(true);
                return;
            }

            // With SQL authentication only the username is required; an empty or null password is
            // passed on as an empty string.
            if (SqlMirrorUseSqlAuth && string.IsNullOrWhiteSpace(SqlMirrorUsername))
            {
                ShowConnectionTestMessage(
                    "SQL Server kimlik doğrulaması için kullanıcı adı girilmelidir.",
                    "Uyarı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A port of 0 or below falls back to 1433, so SqlMirrorPort = 0 gives 1433 while 1500
            // is kept as typed.
            var target = new SqlBackupService.SqlMirrorTargetConfig
            {
                Server = SqlMirrorServer.Trim(),
                Port = SqlMirrorPort > 0 ? SqlMirrorPort : 1433,
                UseSqlAuth = SqlMirrorUseSqlAuth,
                Username = SqlMirrorUsername ?? string.Empty,
                Password = SqlMirrorPassword ?? string.Empty
            };
            // The selected source profiles are read once and used both for the count in the log
            // line and for the service call.
            var mirrorProfiles = GetSelectedMirrorSqlSourceProfiles();
            // The log records server, port, auth mode and username, but not the password.
            SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorTcp.Direct.Begin",
                $"server={target.Server} port={target.Port} useSqlAuth={target.UseSqlAuth} user={target.Username} mirrorProfileCount={mirrorProfiles.Count}");
            try
            {
                // The 25-second limit matches the value quoted in the timeout message of the catch
                // below. The source is disposed when the try block ends.
                using var timeoutCts = CreateConnectionTestLinkedTimeout(TimeSpan.FromSeconds(25));
                var token = timeoutCts.Token;
                // The tuple carries success, a text meant for the user and a severity; the text is
                // shown as is in both branches.
                var (ok, message, severity) = await SqlBackupService.TestMirrorConnectionAsync(target, token, mirrorProfiles).ConfigureAwait(true);
                if (ok)
                {
                    SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorTcp.Direct.Result", "OK severity=" + severity);
                    // A Warning severity on a successful test changes only the icon and title; the
                    // connection still counts as working. For example, ok with Warning gives a
                    // warning icon and the version-warning title.
                    var image = severity == SqlBackupService.MirrorConnectionTestSeverity.Warning
                        ? MessageBoxImage.Warning
                        : MessageBoxImage.Information;
                    var title = severity == SqlBackupService.MirrorConnectionTestSeverity.Warning
                        ? "Bağlantı tamam — sürüm uyarısı"
                        : "Bağlantı başarılı";
                    ShowConnectionTestMessage(
                        $"SQL Mirror bağlantı testi: {target.Server}:{target.Port}\n\n{message}",
                        title,
                        MessageBoxButton.OK,
                        image);
                }
                else
                {
                    SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorTcp.Direct.Result", "FAIL " + message);
                    ShowConnectionTestMessage(
                        $"SQL Mirror bağlantısı kurulamadı ({target.Server}:{target.Port}):\n\n{message}",
                        "Bağlantı hatası",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (OperationCanceledException)
            {
                SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorTcp.Direct.Cancelled", "timeout/cancel");
                // If the shared ConnectionTestCancellationToken was cancelled, the exception is
                // rethrown so the caller handles that cancel. Any other cancellation is reported
                // as the 25-second timeout.
                if (ConnectionTestCancellationToken.IsCancellationRequested)
                    throw;

                ShowConnectionTestMessage(
                    "Bağlantı testi zaman aşımına uğradı (25 sn).",
                    "Zaman aşımı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Tests the agent path in stages: ping, info, a write probe on the SQL Server reached from
        /// the agent's machine, then a version-compatibility section. A failed ping stops early, a
        /// failed info call only leaves out its lines, and a failed probe ends with hints instead
        /// of the version section.
        /// </summary>
        private async Task TestSqlMirrorAgentConnectionAsync()
        {
            var host = SqlMirrorServer.Trim();
            // An agent port of 0 or below falls back to JalriDexEnvironment.RemoteAgentTcpPort,
            // and the result then passes through NormalizeRemoteAgentListenPort. The port used,
            // which is also the one shown to the user, can therefore differ from the one typed.
            var port = JalriDexEnvironment.NormalizeRemoteAgentListenPort(SqlMirrorAgentPort > 0 ? SqlMirrorAgentPort : JalriDexEnvironment.RemoteAgentTcpPort);
            // A blank shared key becomes null rather than an empty string; the log below records
            // only its length.
            var auth = string.IsNullOrWhiteSpace(SqlMirrorAgentAuth) ? null : SqlMirrorAgentAuth.Trim();
            // Repeated here because the direct-mode check is skipped on this path.
            if (SqlMirrorUseSqlAuth && string.IsNullOrWhiteSpace(SqlMirrorUsername))
            {
                ShowConnectionTestMessage(
                    "SQL Server kimlik doğrulaması için kullanıcı adı girilmelidir.",
                    "Uyarı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The 45 seconds cover every agent call in the try together, not each call; the
            // timeout message in the catch quotes this value.
            using var timeoutCts = CreateConnectionTestLinkedTimeout(TimeSpan.FromSeconds(45));
            var cts = timeoutCts.Token;
            try
            {
                SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorAgent.Begin",
                    $"agent={host}:{port} authLen={auth?.Length ?? 0} sqlPort={SqlMirrorPort} targetSql={(string.IsNullOrWhiteSpace(SqlMirrorTargetSqlServer) ? "localhost" : SqlMirrorTargetSqlServer.Trim())}");
                // The client lives until the end of the try block, so every stage below shares one
                // client.
                using var client = new SqlClientAgentClient(host, port, auth, SqlMirrorAgentTlsThumbprint);
                var (pingOk, pingErr, machine, os, utc) = await client.PingAgentAsync(cts).ConfigureAwait(true);
                if (!pingOk)
                {
                    SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorAgent.Ping", "FAIL " + (pingErr ?? "?"));
                    // An error that looks unauthorized gets a warning icon and the shared-key
                    // title instead of the generic error title. The text in both cases comes from
                    // ExpandAgentErrorForUser.
                    var careUnauthorized = SqlClientAgentUserMessages.LooksLikeUnauthorized(pingErr);
                    var pingUserMessage = SqlClientAgentUserMessages.ExpandAgentErrorForUser(pingErr);
                    ShowConnectionTestMessage(pingUserMessage, careUnauthorized ? "Backup — Paylaşımlı anahtar" : "Bağlantı hatası",
                        MessageBoxButton.OK, careUnauthorized ? MessageBoxImage.Warning : MessageBoxImage.Error);
                    return;
                }

                SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorAgent.Ping", "OK machine=" + (machine ?? "?"));
                // The error text of the info call is discarded. When the call fails, the version
                // and protocol lines are simply left out.
                var (infoOk, _, infoVer, infoNetCore, infoProtoNullable) = await client.InfoAgentAsync(cts).ConfigureAwait(true);

                var lines = new List<string>
                {
                    "Backup Remote Agent ile iletişim kuruldu.",
                    "",
                    $"Ajan adresi: {host}:{port}"
                };
                // The version line prefers the agent's version string and falls back to its .NET
                // runtime version; with neither, no version line is added.
                if (infoOk && !string.IsNullOrWhiteSpace(infoVer))
                    lines.Add("Ajan sürümü: " + infoVer);
                else if (infoOk && !string.IsNullOrWhiteSpace(infoNetCore))
                    lines.Add("Ajan sürümü: (.NET " + infoNetCore + ")");
                if (infoOk && infoProtoNullable.HasValue)
                    lines.Add($"Mirror protokolü (ajan): {infoProtoNullable.Value} (Control Center beklenen: 2)");
                lines.Add("Ajan makinesi: " + (machine ?? "?"));
                if (!string.IsNullOrWhiteSpace(os))
                    lines.Add("İşletim sistemi: " + os);
                if (!string.IsNullOrWhiteSpace(utc))
                    lines.Add("Ajan saati (UTC): " + utc);

                // This SQL target is the one the agent connects to from its own machine, so a
                // blank field means localhost on the agent side, not on this computer. The port
                // falls back to 1433 as in the direct test.
                var sqlPort = SqlMirrorPort > 0 ? SqlMirrorPort : 1433;
                var sqlTarget = string.IsNullOrWhiteSpace(SqlMirrorTargetSqlServer) ? "localhost" : SqlMirrorTargetSqlServer.Trim();
                var target = new SqlBackupService.SqlMirrorTargetConfig
                {
                    Server = sqlTarget,
                    Port = sqlPort,
                    UseSqlAuth = SqlMirrorUseSqlAuth,
                    Username = SqlMirrorUsername ?? string.Empty,
                    Password = SqlMirrorPassword ?? string.Empty
                };
                // The connection string is built here against master and sent through the client,
                // so the SQL connection is opened from the agent machine. The success line reports
                // the write as done in tempdb.
                var connectionString = SqlBackupService.BuildMirrorConnectionString(target, "master");
                var (sqlOk, sqlErr) = await client.TestSqlWriteProbeAsync(connectionString, cts).ConfigureAwait(true);
                lines.Add("");
                if (sqlOk)
                {
                    SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorAgent.SqlProbe", $"OK sqlTarget={sqlTarget}:{sqlPort}");
                    // Takes the first configured server whose BackupDestination is the enum's
                    // default value and whose Host is set, and hands it with the client to
                    // TryPushToAgentAsync. firstDest is null when no server matches.
                    var firstDest = _config.Servers.FirstOrDefault(s =>
                        s.BackupDestination == default(BackupDestinationType) && !string.IsNullOrWhiteSpace(s.Host));
                    await SqlClientTlsTrustPublisher.TryPushToAgentAsync(client, firstDest, _logger, cts).ConfigureAwait(true);
                    lines.Add($"SQL yazma testi (tempdb): başarılı — hedef {sqlTarget}:{sqlPort}.");
                    var mirrorProfiles = GetSelectedMirrorSqlSourceProfiles();
                    // A failed version lookup does not end the test; its error text is passed on
                    // to the compatibility section instead.
                    var (sqlVerOk, _snapshot, sqlVerError) = await client.TryGetSqlInstanceVersionViaAgentAsync(connectionString, cts).ConfigureAwait(true);
                    // An error mentioning the unknown-command text or the command name is replaced
                    // with a message saying the agent version lacks this feature and should be
                    // updated.
                    if (!sqlVerOk && !string.IsNullOrWhiteSpace(sqlVerError)
                        && (sqlVerError.Contains("bilinmeyen cmd", StringComparison.OrdinalIgnoreCase)
                            || sqlVerError.Contains("sql_instance_version", StringComparison.OrdinalIgnoreCase)))
                    {
                        sqlVerError = "Uzak ajan bu özelliği desteklemiyor (eski sürüm). SQL sürüm uyumu için Backup Remote Agent’ı Control Center ile aynı dağıtımdan güncelleyin.";
                    }
                    // The snapshot is passed on success and the error text otherwise, never both.
                    // The returned severity picks the icon and title the same way the direct test
                    // does.
                    var (versionSec, versionSeverity) = await SqlBackupService
                        .GetMirrorSqlVersionCompatibilitySectionForRemoteTargetAsync(
                            sqlVerOk ? _snapshot : null,
                            sqlVerOk ? null : sqlVerError,
                            mirrorProfiles,
                            cts)
                        .ConfigureAwait(true);
                    // TrimEnd drops trailing whitespace from the section before all lines are
                    // joined with Environment.NewLine.
                    lines.Add(versionSec.TrimEnd());
                    var image = versionSeverity == SqlBackupService.MirrorConnectionTestSeverity.Warning
                        ? MessageBoxImage.Warning
                        : MessageBoxImage.Information;
                    var title = versionSeverity == SqlBackupService.MirrorConnectionTestSeverity.Warning
                        ? "Bağlantı tamam — sürüm uyarısı"
                        : "Bağlantı başarılı";
                    ShowConnectionTestMessage(string.Join(Environment.NewLine, lines), title, MessageBoxButton.OK, image);
                }
                else
                {
                    // Reaching the agent while failing the probe is reported as a partial success
                    // with a warning icon, not as an error.
                    SqlMirrorDiagnosticFileLog.Write("UiTest", "MirrorAgent.SqlProbe", "FAIL " + (sqlErr ?? "?"));
                    lines.Add("SQL yazma testi başarısız (ajan üzerinden SQL’e erişim veya yetki sorunu olabilir).");
                    lines.Add(sqlErr ?? "Bilinmeyen hata");
                    lines.Add("");
                    // The hint depends on the auth mode. With Windows auth the text explains that
                    // the agent's Windows service account is used and suggests switching to SQL
                    // Auth. With SQL Auth it asks the user to check that the credentials exist and
                    // have enough rights on the agent's SQL instance.
                    if (!SqlMirrorUseSqlAuth)
                    {
                        lines.Add("Öneri: Bu test, SQL’e doğrudan ajanın kurulu olduğu bilgisayardan bağlanır. Windows Auth ile çoğunlukla Remote Agent’ın Windows hizmet hesabı kullanılır; bu hesabın tempdb veya yedek işlemleri için yetkisi olmayabilir.");
                        lines.Add("Lütfen aynı ekranda, ajan makinesindeki SQL Server örneğine ait bilgileri girin: «Kimlik doğrulama» olarak «SQL Auth» seçin, o sunucuda tanımlı kullanıcı adı ve şifreyi yazıp «Bağlantıyı Sına»yı yeniden deneyin.");
                    }
                    else
                    {
                        lines.Add("Kullanıcı adı ve şifrenin ajanın kurulu olduğu bilgisayardaki SQL Server örneğinde geçerli olduğundan ve yedek / tempdb yazma gibi işlemler için yeterli yetkiye sahip olduğundan emin olun; gerekirse bu ekrandaki bilgileri güncelleyip «Bağlantıyı Sına»yı yeniden deneyin.");
                    }
                    ShowConnectionTestMessage(string.Join(Environment.NewLine, lines),
                        "Kısmi başarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (OperationCanceledException)
            {
                // Same rule as in the direct test: a cancel of the shared token is rethrown, and
                // anything else is reported as the 45-second timeout.
                if (ConnectionTestCancellationToken.IsCancellationRequested)
                    throw;

                ShowConnectionTestMessage(
                    "Bağlantı testi zaman aşımına uğradı (45 sn).",
                    "Zaman aşımı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any other exception is written to the diagnostic log before it is shown. A
                // message that looks unauthorized gets the expanded shared-key text; otherwise the
                // agent address and the raw message are shown.
                SqlMirrorDiagnosticFileLog.WriteException("UiTest", "MirrorAgent", ex);
                var em = ex.Message ?? string.Empty;
                var oauth = SqlClientAgentUserMessages.LooksLikeUnauthorized(em);
                var userMsg = oauth
                    ? SqlClientAgentUserMessages.ExpandAgentErrorForUser(em)
                    : $"Backup Remote Agent testi tamamlanamadı ({host}:{port}):\n{em}";
                ShowConnectionTestMessage(userMsg,
                    oauth ? "Backup — Paylaşımlı anahtar" : "Bağlantı hatası",
                    MessageBoxButton.OK, oauth ? MessageBoxImage.Warning : MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Seçili <see cref="MirrorDataFreshnessSpec"/> ile hem kaynak SQL bağlantısındaki hem de hedef Mirror SQL Server'daki
        /// en güncel (MAX) değeri sorgular ve sonucu gösterir.
        /// </summary>
        [RelayCommand]
        private async Task TestSqlMirrorFreshnessAsync()
        {
            // The command does nothing, with no message, unless the destination is SqlMirror.
            if (BackupDestination != BackupDestinationType.SqlMirror)
                return;

            // There are three outcomes: false with an error text, true with a null spec when table
            // and column are empty (the check is disabled), or true with a spec to query.
            if (!SqlMirrorCatalogSnapshot.TryNormalizeFreshnessInputs(
                    MirrorFreshnessSchema,
                    MirrorFreshnessTable,
                    MirrorFreshnessColumn,
                    out var spec,
                    out var inputErr))
            {
                LocalizedMessageBox.Show(inputErr ?? "Geçersiz ayar.", "Veri güncellik kontrolü", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (spec is null)
            {
                LocalizedMessageBox.Show(
                    "Tablo ve kolon boşken veri güncellik kontrolü devre dışıdır. Sınama için tablo ve tarih/sıralama kolonunu doldurun.",
                    "Veri güncellik kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Only the first selected SQL backup name is used, even when several are selected.
            var sqlName = SelectedSqlBackupNames.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(sqlName))
            {
                LocalizedMessageBox.Show(
                    "Bu sunucuya atanmış en az bir SQL yedekleme profili seçilmelidir (kaynak bağlantısı ve veritabanı adı için).",
                    "Veri güncellik kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Names are matched case-insensitively, and the first match wins if names repeat.
            var sql = _config.SqlBackups.FirstOrDefault(x =>
                string.Equals(x.Name, sqlName, StringComparison.OrdinalIgnoreCase));
            if (sql is null)
            {
                LocalizedMessageBox.Show("SQL yedekleme profili bulunamadı: " + sqlName, "Veri güncellik kontrolü", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The database is the first non-blank entry in Databases. When Databases is null or
            // has no such entry, the name of the first DatabaseStates entry is used instead.
            var db = sql.Databases?.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d))
                     ?? sql.DatabaseStates?.FirstOrDefault()?.DatabaseName;
            if (string.IsNullOrWhiteSpace(db))
            {
                LocalizedMessageBox.Show(
                    "Seçilen SQL yedeklemesinde veritabanı tanımlı değil; önce SQL yedekleme ayarlarından veritabanı ekleyin.",
                    "Veri güncellik kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Via the agent the target is the agent-side SQL address, or localhost when blank, so
            // the blank check below can only fail in direct mode.
            var targetServer = SqlMirrorViaAgent
                ? (string.IsNullOrWhiteSpace(SqlMirrorTargetSqlServer) ? "localhost" : SqlMirrorTargetSqlServer.Trim())
                : SqlMirrorServer.Trim();
            if (string.IsNullOrWhiteSpace(targetServer))
            {
                LocalizedMessageBox.Show(
                    SqlMirrorViaAgent ? "Hedef SQL (ajan üzerinden) adresi girilmelidir." : "SQL Server adresi girilmelidir.",
                    "Veri güncellik kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Unlike the connection tests, this is a plain 45-second source with no shared
                // token, so the catch treats every cancellation as the timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                var ct = cts.Token;
                // The source query uses the profile's own connection string. A failure comes back
                // in the tuple rather than as an exception, so the target query still runs.
                var connSrc = SqlBackupConnectionStringHelper.Resolve(sql);
                var (okSrc, maxSrc, errSrc) = await SqlMirrorCatalogSnapshot
                    .TryQueryDataFreshnessMaxAsync(connSrc, db, spec, ct)
                    .ConfigureAwait(true);
                var mirrorTarget = new SqlBackupService.SqlMirrorTargetConfig
                {
                    Server = targetServer,
                    Port = SqlMirrorPort > 0 ? SqlMirrorPort : 1433,
                    UseSqlAuth = SqlMirrorUseSqlAuth,
                    Username = SqlMirrorUsername ?? string.Empty,
                    Password = SqlMirrorPassword ?? string.Empty
                };
                // The target is queried in the database with the same name as the source, so the
                // mirror is expected to keep the source database name. Through an agent the target
                // is reached only from the agent's machine, which compares it during the mirror
                // restore, so it is not queried from here.
                var connTgt = SqlBackupService.BuildMirrorConnectionString(mirrorTarget, db);
                // Via the agent the target result is a fixed failure with an explanatory text, so
                // the result dialog then always shows the warning icon.
                var (okTgt, maxTgt, errTgt) = SqlMirrorViaAgent
                    ? (false, null, "ajan üzerinden hedef SQL bu bilgisayardan sorgulanamaz; ajan, Mirror geri yüklemesinde karşılaştırır.")
                    : await SqlMirrorCatalogSnapshot
                        .TryQueryDataFreshnessMaxAsync(connTgt, db, spec, ct)
                        .ConfigureAwait(true);

                var sb = new System.Text.StringBuilder();
                sb.Append("Profil: ").Append(sqlName).Append("\r\n");
                sb.Append("Veritabanı: ").Append(db).Append("\r\n");
                sb.Append("[").Append(spec.Schema).Append("].[").Append(spec.Table).Append("].[").Append(spec.Column).Append("]").Append("\r\n");
                sb.Append("\r\n");
                // The "O" format gives round-trip ISO 8601 text. A successful query that returns
                // no value shows "(null)" instead of an error.
                sb.Append(okSrc ? "Kaynak MAX (UTC): " + (maxSrc?.ToString("O") ?? "(null)") : "Kaynak: hata — " + errSrc).Append("\r\n");
                sb.Append(okTgt ? "Hedef MAX (UTC): " + (maxTgt?.ToString("O") ?? "(null)") : "Hedef: hata — " + errTgt);

                // The information icon is used only when both queries succeeded.
                LocalizedMessageBox.Show(sb.ToString(),
                    "Veri güncellik kontrolü — sonuç",
                    MessageBoxButton.OK,
                    okSrc && okTgt ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (OperationCanceledException)
            {
                LocalizedMessageBox.Show(
                    "Sorgu zaman aşımına uğradı (45 sn).",
                    "Veri güncellik kontrolü",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any other exception is shown with its raw message and an error icon.
                LocalizedMessageBox.Show(ex.Message, "Veri güncellik kontrolü", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
