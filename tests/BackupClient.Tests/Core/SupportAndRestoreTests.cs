/*
 * Checks three support and restore helpers with fixed inputs. SupportPackageSanitizer masks
 * secrets in JSON, log text and licence keys. SupportPackageLogAnalyzer turns log text into coded
 * issues. RestoreModeDecisionEngine chooses how an archive is restored and classifies backup set
 * type names. Each assertion pins an exact output, so a change to a mask format or an issue code
 * shows up here.
 */
using System.Text.Json.Nodes;
using BackupClient.Core.Restore;
using BackupClient.Core.SupportDiagnostics;
using Shared.Contracts.Support;
using Xunit;
using static BackupClient.Core.Restore.RestoreModeDecisionEngine;

namespace BackupClient.Tests.Core;

public class SupportPackageSanitizerTests
{
    [Fact]
    public void Json_secrets_are_masked_and_other_fields_kept()
    {
        var json = """
            {
              "licenseKey": "ABCD-1234-5678-WXYZ9",
              "smtp": { "Password": "gizli", "Host": "mail.example.test" },
              "Servers": [ { "ApiToken": "t0k3n", "Name": "Merkez" } ],
              "SqlConnectionString": "Server=db;User Id=sa;Password=P@ss;",
              "Port": 6443
            }
            """;

        var node = JsonNode.Parse(SupportPackageSanitizer.SanitizeJson(json))!;

        // A dashed key keeps its first dash group and the last four characters of the whole key,
        // not of its last group.
        Assert.Equal("ABCD-****-XYZ9", (string?)node["licenseKey"]);
        Assert.Equal("***", (string?)node["smtp"]!["Password"]);
        Assert.Equal("mail.example.test", (string?)node["smtp"]!["Host"]);
        Assert.Equal("***", (string?)node["Servers"]![0]!["ApiToken"]);
        Assert.Equal("Merkez", (string?)node["Servers"]![0]!["Name"]);
        // Inside a connection string only the Password value is replaced; the server and user
        // parts stay as written.
        Assert.Equal("Server=db;User Id=sa;Password=***;", (string?)node["SqlConnectionString"]);
        // Non-string values such as the port survive as numbers, not as masked text.
        Assert.Equal(6443, (int)node["Port"]!);

        // An array root is redacted item by item too.
        var items = JsonNode.Parse(SupportPackageSanitizer.SanitizeJson("""[ { "Password": "gizli", "Name": "Merkez" } ]"""))!;
        Assert.Equal("***", (string?)items[0]!["Password"]);
        Assert.Equal("Merkez", (string?)items[0]!["Name"]);
    }

    [Fact]
    public void Log_text_loses_bearer_tokens_and_passwords()
    {
        // One line mixes a bearer header, a key=value token, a semicolon-ended Pwd and a JSON
        // access_token. Each secret must vanish while the neighbouring Server=a part stays.
        var text = SupportPackageSanitizer.SanitizeText("Authorization: Bearer eyJhbGciOi.abc refresh_token=xyz Pwd=secret1;Server=a {\"access_token\": \"q1w2e3\"}");

        Assert.DoesNotContain("eyJhbGciOi", text);
        Assert.DoesNotContain("xyz", text);
        Assert.DoesNotContain("secret1", text);
        Assert.DoesNotContain("q1w2e3", text);
        Assert.Contains("Server=a", text);
    }

    [Theory]
    [InlineData("ABCDEFGHIJKL", "ABC****IJKL")]
    [InlineData("SHORT", "***")]
    [InlineData("", "")]
    public void Undashed_licence_keys_keep_only_their_ends(string key, string expected)
    {
        // Without dashes the key keeps three leading and four trailing characters around four
        // stars, so 12 characters give ABC****IJKL. A 5-character key is too short for that and
        // becomes all stars, and an empty key stays empty.
        Assert.Equal(expected, SupportPackageSanitizer.MaskLicenseKey(key));
    }
}

public class SupportPackageLogAnalyzerTests
{
    [Fact]
    public void Known_issues_are_found_counted_and_ordered_by_severity()
    {
        var now = new DateTime(2024, 3, 10, 12, 0, 0, DateTimeKind.Utc);
        var log = "12:00 Login failed for user 'sa'. Error 18456\n12:01 HttpRequestException: connection refused\n";

        var issues = SupportPackageLogAnalyzer.Analyze(log, now);

        // The SQL login failure is expected first, as the Error-severity issue, ahead of the
        // connection refusal.
        Assert.Equal(new[] { "BP-SQL-18456", "BP-NET-10060" }, issues.Select(i => i.Code));
        Assert.Equal(SupportPackageIssueSeverity.Error, issues[0].Severity);
        Assert.Equal(2, issues[0].Count);
        // The log lines carry their own clock times, but the asserted last-seen time is the 'now'
        // passed in.
        Assert.Equal(now, issues[1].LastSeenUtc);
    }

    [Fact]
    public void Clean_log_gives_no_issues()
    {
        Assert.Empty(SupportPackageLogAnalyzer.Analyze("Yedekleme tamamlandı.", DateTime.UtcNow));
        // Whitespace-only input yields an empty list rather than an error.
        Assert.Empty(SupportPackageLogAnalyzer.Analyze("   ", DateTime.UtcNow));
    }
}

public class RestoreModeDecisionEngineTests
{
    [Theory]
    [InlineData(false, true, ArchiveDecision.ExtractToFolder)]
    [InlineData(false, false, ArchiveDecision.ExtractToFolder)]
    [InlineData(true, true, ArchiveDecision.SqlRestoreFromBak)]
    [InlineData(true, false, ArchiveDecision.SqlArchiveMissingBakError)]
    public void Archive_handling_follows_the_mode_and_the_bak(bool sqlMode, bool containsBak, ArchiveDecision expected)
    {
        // Outside SQL mode the archive is extracted whether or not it holds a .bak. In SQL mode a
        // missing .bak is an error decision, not a fallback to extraction.
        Assert.Equal(expected, DecideArchiveHandling(sqlMode, containsBak));
    }

    [Theory]
    [InlineData("MsSqlFull", true, false)]
    [InlineData("Klasör", false, true)]
    [InlineData("FileBackup", false, true)]
    [InlineData(null, false, false)]
    public void Backup_set_types_are_recognised(string? type, bool isSql, bool isFile)
    {
        // A null type is neither SQL nor file, while Klasör and FileBackup both count as file
        // sets.
        Assert.Equal(isSql, IsSqlBackupSetType(type));
        Assert.Equal(isFile, IsFileBackupSetType(type));
    }
}
