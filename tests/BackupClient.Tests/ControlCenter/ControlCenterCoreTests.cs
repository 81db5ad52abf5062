/*
 * Tests the Control Center's local state against a redirected home folder. ControlCenterStoreTests
 * points HOME, XDG_CONFIG_HOME and two application variables at a temporary folder, so that the
 * saved configuration and the linked-agents file land there, and it restores all of them in
 * Dispose. The agent tests feed coordinator messages into LinkedBackupAgentsStore and read back
 * what a fresh instance loads. CoordinatorInboundMessageVerificationTests builds JSON envelopes by
 * hand, signed or unsigned. It checks which combinations of key, signature and message age
 * TryValidateEnvelope accepts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BackupClient.Core.Configuration;
using BackupClient.Core.Services;
using Shared.Contracts.Models;
using Xunit;

namespace BackupClient.Tests.ControlCenter;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters because these environment
/// variables are process-wide.
/// </summary>
[Collection("CoreTempHome")]
public class ControlCenterStoreTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("cc-home-").FullName;
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _oldCommon = Environment.GetEnvironmentVariable("JALRIDEX_USE_COMMON_APPDATA");
    private readonly string? _oldAgents = Environment.GetEnvironmentVariable("JALRIDEX_LINKED_AGENTS_STATE_PATH");
    /// <summary>
    /// A unique ClientName marks the configuration this test saves, so Dispose can tell its own
    /// machine-wide mirror file from anyone else's.
    /// </summary>
    private readonly string _marker = "cc-test-" + Guid.NewGuid().ToString("N");

    public ControlCenterStoreTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        // With XDG_CONFIG_HOME unset, the XDG default configuration folder is $HOME/.config, which
        // is created on the next line.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.CreateDirectory(Path.Combine(_home, ".config"));
        Environment.SetEnvironmentVariable("JALRIDEX_USE_COMMON_APPDATA", "0");
        Environment.SetEnvironmentVariable("JALRIDEX_LINKED_AGENTS_STATE_PATH", Path.Combine(_home, "agents.json"));
    }

    public void Dispose()
    {
        // Passing the saved null back removes any variable that was unset before the test began.
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
        Environment.SetEnvironmentVariable("JALRIDEX_USE_COMMON_APPDATA", _oldCommon);
        Environment.SetEnvironmentVariable("JALRIDEX_LINKED_AGENTS_STATE_PATH", _oldAgents);
        // The ProgramData mirror is machine-wide; it is removed only when this test wrote it.
        var mirror = Path.Combine(ClientPathsLayout.ProgramDataAbRoot(), "client_config.json");
        if (File.Exists(mirror) && File.ReadAllText(mirror).Contains(_marker))
            File.Delete(mirror);
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public void Saved_configuration_is_what_the_next_start_loads()
    {
        new ConfigurationService().SaveConfiguration(new ClientConfiguration { ClientName = _marker, UiLanguage = "en" });

        var loaded = ClientPathsLayout.LoadClientConfigurationBestEffort();

        Assert.Equal(_marker, loaded.ClientName);
        Assert.Equal("en", loaded.UiLanguage);
        // The load must come from the per-user file that SaveConfiguration wrote, not from another
        // location that happens to hold a configuration.
        Assert.Equal(AbClientPaths.ClientConfigPath(), ClientPathsLayout.LastLoadedClientConfigurationPath);
    }

    [Fact]
    public void Coordinator_messages_build_the_agent_list_of_their_parent_only()
    {
        var now = DateTimeOffset.UtcNow;
        var store = new LinkedBackupAgentsStore();
        // Worked case: the register message for SQL01 and the status message for sql01 merge into
        // a single agent, and the lookup with PARENT-A finds parent-a. Machine and parent names
        // are therefore matched without regard to case. The parent-b agent stays out of the list.
        store.UpsertFromCoordinatorRegister("parent-a", "SQL01", "10.0.0.5", "2.1", now);
        store.UpsertFromCoordinatorBackupStatus("parent-a", "sql01", null, null, false, "disk full", AgentBackupPathMode.DirectToServer, now);
        store.UpsertFromCoordinatorRegister("parent-b", "OTHER", null, null, now);

        // A new instance reads the same file, so the state survives a restart.
        var agent = Assert.Single(new LinkedBackupAgentsStore().GetAgentsForParent("PARENT-A"));
        Assert.Equal("SQL01", agent.MachineName);
        Assert.Equal("10.0.0.5", agent.HostOrIp);
        Assert.Equal("2.1", agent.AgentVersion);
        Assert.Equal("Failed", agent.LastBackupStatus);
        Assert.Equal("disk full", agent.LastError);
        Assert.Equal(AgentBackupPathMode.DirectToServer, agent.LastBackupMode);
        Assert.True(LinkedBackupAgentsStore.HasBackupTodayUtc(agent, now));
        // The agent counts as online because its last contact, now, lies inside the default
        // window.
        Assert.Equal(1, store.CountOnlineAgentsForParent("parent-a", now, LinkedBackupAgentsStore.DefaultOnlineWindow));
    }

    [Fact]
    public void Success_clears_the_error_and_an_old_message_does_not_move_last_seen_back()
    {
        var now = DateTimeOffset.UtcNow;
        var store = new LinkedBackupAgentsStore();
        // The failure with "timeout" is recorded first; the later success status clears it, and
        // the text "ignored" sent along with the success is not kept as LastError.
        store.RecordViaControlCenterActivity("p", "NODE", "NODE", false, "timeout", AgentBackupPathMode.ViaControlCenter, "Muhasebe SQL");
        store.UpsertFromCoordinatorBackupStatus("p", "NODE", null, null, true, "ignored", AgentBackupPathMode.ViaControlCenter, now);
        // This register message is stamped three hours back, and LastSeenUtc must not move back to
        // it.
        store.UpsertFromCoordinatorRegister("p", "NODE", null, null, now.AddHours(-3));

        var agent = Assert.Single(store.GetAgentsForParent("p"));
        Assert.Equal("Muhasebe SQL", agent.DisplayName);
        Assert.Equal("Success", agent.LastBackupStatus);
        Assert.Null(agent.LastError);
        Assert.True(agent.LastSeenUtc >= now);
        // An hour after the last contact the agent counts as offline, so DefaultOnlineWindow is
        // shorter than that hour.
        Assert.False(LinkedBackupAgentsStore.IsOnline(agent, now.AddHours(1), LinkedBackupAgentsStore.DefaultOnlineWindow));
    }
}

public class CoordinatorInboundMessageVerificationTests
{
    private const string Secret = "agent-key";

    private static JsonElement Message(string? secret, DateTimeOffset utc, string success = "true")
    {
        // The ordinal SortedDictionary fixes the field order; the canonical text is key=value
        // lines plus success, sorted ordinally and joined with "\n": cmd, machine, parentClientId,
        // success, utc.
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["cmd"] = "backup_status",
            ["machine"] = "SQL01",
            ["parentClientId"] = "parent-a",
            ["utc"] = utc.ToString("O"),
        };
        var canonical = string.Join("\n", fields.Select(f => f.Key + "=" + f.Value).Append("success=" + success).OrderBy(l => l, StringComparer.Ordinal));
        // success is written as a bare JSON boolean, while the canonical text uses its text form,
        // "true".
        var json = "{" + string.Join(",", fields.Select(f => $"\"{f.Key}\":\"{f.Value}\"")) + ",\"success\":" + success;
        if (secret != null)
        {
            // HMAC-SHA256 over the UTF-8 canonical text, keyed with the UTF-8 bytes of the secret
            // and written as upper-case hex.
            var sig = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(canonical)));
            json += $",\"sig\":\"{sig}\"";
        }

        return JsonDocument.Parse(json + "}").RootElement;
    }

    [Fact]
    public void A_message_signed_with_the_agent_key_passes()
    {
        // Here the second argument demands a signature and 300 bounds the message age; a fresh
        // message signed with the agent's key passes and gives no reason.
        Assert.True(CoordinatorInboundMessageVerification.TryValidateEnvelope(Message(Secret, DateTimeOffset.UtcNow), true, 300, Secret, out var reason));
        Assert.Null(reason);
    }

    [Fact]
    public void Wrong_key_stale_time_and_unsigned_messages_are_rejected()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.False(CoordinatorInboundMessageVerification.TryValidateEnvelope(Message("other-key", now), false, 300, Secret, out _));
        // A message ten minutes old exceeds the 300 limit, which fits a limit counted in seconds.
        Assert.False(CoordinatorInboundMessageVerification.TryValidateEnvelope(Message(Secret, now.AddMinutes(-10)), false, 300, Secret, out _));
        // An unsigned message is refused when a key exists for the agent or signing is required.
        Assert.False(CoordinatorInboundMessageVerification.TryValidateEnvelope(Message(null, now), false, 300, Secret, out _));
        Assert.False(CoordinatorInboundMessageVerification.TryValidateEnvelope(Message(null, now), true, 300, null, out _));
        // An unsigned message passes only when the agent has no key and signing is not required.
        Assert.True(CoordinatorInboundMessageVerification.TryValidateEnvelope(Message(null, now), false, 300, null, out _));
        // A signed message whose agent has no key cannot be checked.
        Assert.False(CoordinatorInboundMessageVerification.TryValidateEnvelope(Message(Secret, now), false, 300, null, out _));
    }
}
