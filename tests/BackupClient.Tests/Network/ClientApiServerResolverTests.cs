/*
 * Checks how ClientApiServerResolver picks the central API server from a ClientConfiguration.
 * Enabled ApiEndpointServers are tried first, and loopback hosts are skipped once the machine is
 * provisioned. Servers entries count only with a local-disk destination and an accepted port. The
 * tests also pin how free-form endpoint text is parsed into host, port and TLS.
 */
using BackupClient.Network;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using Xunit;

namespace BackupClient.Tests.Network;

public class ClientApiServerResolverTests
{
    [Fact]
    public void Enabled_api_endpoint_wins_and_a_provisioned_machine_skips_local_hosts()
    {
        var config = new ClientConfiguration
        {
            ApiEndpointServers =
            [
                new ApiEndpointServer { Host = "off.example.test", IsEnabled = false },
                new ApiEndpointServer { Host = "127.0.0.1", Port = 0, UseTls = true },
                new ApiEndpointServer { Host = "api.example.test", Port = 7443, UseTls = true },
            ]
        };

        // Unprovisioned, the disabled host is skipped and the loopback endpoint wins; its port of
        // 0 comes back as 6443.
        Assert.True(ClientApiServerResolver.TryResolveCentralApiServer(config, false, out var local, out _));
        Assert.Equal(("127.0.0.1", 6443), (local!.Host, local.Port));

        // Provisioned (second argument true), loopback hosts are passed over for the next enabled
        // endpoint, which keeps its own port and TLS setting.
        Assert.True(ClientApiServerResolver.TryResolveCentralApiServer(config, true, out var central, out _));
        Assert.Equal(("api.example.test", 7443, true), (central!.Host, central.Port, central.UseTls));
    }

    [Fact]
    public void Servers_count_only_when_local_and_on_a_platform_api_port()
    {
        var config = new ClientConfiguration
        {
            Servers =
            [
                new ServerConnection { Name = "a", Host = "other.example.test", Port = 9999, BackupDestination = BackupDestinationType.LocalDisk },
                new ServerConnection { Name = "b", Host = "ftp.example.test", Port = 6443, BackupDestination = BackupDestinationType.Ftp },
                new ServerConnection { Name = "c", Host = "api.example.test", Port = 443, BackupDestination = BackupDestinationType.LocalDisk },
            ]
        };

        // Entry a has a port that is not accepted and b has an FTP destination, so only c, on
        // local disk and port 443, qualifies.
        Assert.Equal("api.example.test", ClientApiServerResolver.TryResolvePrimary(config)!.Host);

        var onlyLocal = new ClientConfiguration { ApiEndpointServers = [new ApiEndpointServer { Host = "localhost" }] };
        Assert.False(ClientApiServerResolver.TryResolveCentralApiServer(onlyLocal, true, out var none, out var message));
        Assert.Null(none);
        Assert.Equal("Merkez sunucu adresi bulunamadı.", message);
        // The strict resolver throws where the Try form reports failure through its message.
        Assert.Throws<InvalidOperationException>(() => ClientApiServerResolver.ResolvePrimaryOrDefault(onlyLocal, true));
    }

    [Theory]
    [InlineData("srv.example.test", "srv.example.test", 6443, true)]
    [InlineData("srv.example.test:5442", "srv.example.test", 6442, false)]
    [InlineData("srv.example.test:5443", "srv.example.test", 6443, true)]
    [InlineData("http://srv.example.test", "srv.example.test", 6442, false)]
    [InlineData("https://srv.example.test:8443/api", "srv.example.test", 8443, true)]
    public void Api_endpoint_text_is_parsed_with_platform_port_defaults(string raw, string host, int port, bool tls)
    {
        // No port gives 6443 with TLS. Ports 5442 and 5443 become 6442 without TLS and 6443 with
        // TLS. A plain http scheme gives 6442 without TLS. An explicit https port is kept and the
        // path is dropped.
        Assert.True(ClientApiServerResolver.TryParseApiEndpoint(raw, out var c));
        Assert.Equal((host, port, tls), (c!.Host, c.Port, c.UseTls));
    }

    [Fact]
    public void Other_schemes_are_not_api_endpoints() =>
        Assert.False(ClientApiServerResolver.TryParseApiEndpoint("ftp://srv.example.test", out _));
}
