/*
 * Exercises TunnelOperations against the real engine at XrayEngine.DefaultPath, with a local
 * TcpListener as the probe target that a connection must reach through the tunnel. The tests also
 * build routing configs and parse VLESS subscription lines without starting the engine.
 * ProbeInbound reads the config file that the last connection wrote, to find the engine's local
 * port and check that nothing listens there after a disconnect or a failure.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FensaRio.Core;

namespace FensaRio.Windows.Tests;

/// <summary>One class, so that the tests never share the engine's config file at the same time.</summary>
public class TunnelTests
{
    /// <summary>
    /// The second node carries grpc, tls, serviceName, alpn and flow, which the config test checks.
    /// The titles serve as preferred server names.
    /// </summary>
    private static readonly string Nodes = string.Join("\n",
        $"vless://{Guid.NewGuid()}@first.example:443?type=tcp&security=reality&sni=cdn.example&pbk=key#Wi-Fi Первый",
        $"vless://{Guid.NewGuid()}@second.example:8443?type=grpc&security=tls&serviceName=tun&alpn=h2,http/1.1&flow=x#Wi-Fi Второй");

    [Fact]
    public async Task ConnectsThroughTheEngineAndDisconnects()
    {
        // Port 0 lets the system choose a free port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // The server starts before Connect and is awaited only later, so it is already listening
        // when the tunnel sends its probe.
        var requests = Serve(probe, answer: true);
        var preferences = new Preferences { AutomaticServer = false, PreferredServerName = "Wi-Fi Второй" };
        using var tunnel = new TunnelOperations(XrayEngine.DefaultPath, new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/probe"));

        // With AutomaticServer off, the node whose title matches PreferredServerName is chosen.
        var node = await tunnel.Connect(VpnNode.Parse(Nodes).ToList(), preferences, default);

        Assert.Equal("Wi-Fi Второй", node.Title);
        Assert.True(tunnel.Connected);
        // The GET reached the local server, so the probe travelled through the engine.
        Assert.Contains("GET /probe HTTP/1.1", await requests);
        // The port is read while the config from this connection is still on disk.
        var enginePort = ProbeInbound();
        tunnel.Disconnect();
        Assert.False(tunnel.Connected);
        // A refused connection on that port shows the engine stopped with the disconnect.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", enginePort).Dispose());
        probe.Stop();
    }

    [Fact]
    public async Task FailedConnectionsLeaveNoEngine()
    {
        var nodes = VpnNode.Parse(Nodes).ToList();
        // No node matches the preferred name, so Connect throws before the probe URL is ever used.
        using var unused = new TunnelOperations(XrayEngine.DefaultPath, new Uri("http://127.0.0.1:9/"));
        await Assert.ThrowsAsync<NodeUnavailableException>(() =>
            unused.Connect(nodes, new Preferences { AutomaticServer = false, PreferredServerName = "YouTube · Без рекламы" }, default));

        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // This server reads the request but never answers, so the probe fails with
        // TunnelProbeException.
        _ = Serve(silent, answer: false);
        using var tunnel = new TunnelOperations(XrayEngine.DefaultPath, new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/"));
        await Assert.ThrowsAsync<TunnelProbeException>(() => tunnel.Connect(nodes, new Preferences(), default));
        Assert.False(tunnel.Connected);
        // The failed attempt still wrote its config, yet nothing listens on its port.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", ProbeInbound()).Dispose());
        silent.Stop();
    }

    [Fact]
    public void ConfigRoutesTheRulesInBothModes()
    {
        var node = VpnNode.Parse(Nodes).Last();
        var preferences = new Preferences
        {
            Sites = [new("vk.com", true), new("mail.ru", false), new("off.example", true, false)],
            Programs = [new("", true, "discord"), new(@"C:\Tools\tool.exe"), new(@"C:\Off\off.exe", false)],
            Folders = [new(@"C:\Games\"), new(@"D:\Off", false)],
            VpnSites = [new("youtube.com", false)],
        };

        // Config builds the JSON text alone, with no engine.
        var config = JsonNode.Parse(TunnelOperations.Config(node, preferences, 10808))!;
        var outbound = config["outbounds"]![0]!;
        Assert.Equal("second.example", (string?)outbound["settings"]!["vnext"]![0]!["address"]);
        Assert.Equal(8443, (int?)outbound["settings"]!["vnext"]![0]!["port"]);
        Assert.Equal("x", (string?)outbound["settings"]!["vnext"]![0]!["users"]![0]!["flow"]);
        Assert.Equal("tun", (string?)outbound["streamSettings"]!["grpcSettings"]!["serviceName"]);
        Assert.Equal("""["h2","http/1.1"]""", outbound["streamSettings"]!["tlsSettings"]!["alpn"]!.ToJsonString());
        // The tun inbound comes first and the http inbound second, which is the index ProbeInbound
        // reads.
        Assert.Equal(["tun", "http"], config["inbounds"]!.AsArray().Select(inbound => (string?)inbound!["protocol"]));
        // In the normal mode, the probe inbound always uses the proxy. Enabled sites go direct,
        // with domain: for subdomain rules and full: otherwise, and the VK extras follow. The
        // discord preset expands to its three executables before the paths and folders. Disabled
        // rules and VpnSites are left out, and everything else goes through the proxy.
        Assert.Equal(
            """[{"inboundTag":["probe-in"],"outboundTag":"proxy"},""" +
            """{"domain":["domain:vk.com","full:mail.ru","domain:vk.ru","domain:vkvideo.ru","domain:vk-portal.net","domain:userapi.com","domain:vkuseraudio.net","domain:vkuservideo.net","domain:vkuserphoto.ru"],"outboundTag":"direct"},""" +
            """{"process":["Discord.exe","DiscordPTB.exe","DiscordCanary.exe","C:\\Tools\\tool.exe","C:\\Games\\"],"outboundTag":"direct"},""" +
            """{"network":"tcp,udp","outboundTag":"proxy"}]""",
            config["routing"]!["rules"]!.ToJsonString());

        // In VPN-only mode the direction flips: selected sites use the proxy, everything else goes
        // direct, and the normal-mode lists are ignored.
        preferences.VpnOnlySelected = true;
        config = JsonNode.Parse(TunnelOperations.Config(node, preferences, 10808))!;
        Assert.Equal(
            """[{"inboundTag":["probe-in"],"outboundTag":"proxy"},{"domain":["full:youtube.com"],"outboundTag":"proxy"},{"network":"tcp,udp","outboundTag":"direct"}]""",
            config["routing"]!["rules"]!.ToJsonString());
    }

    [Fact]
    public void VpnNodesAreParsedByTheirRules()
    {
        var user = Guid.NewGuid();
        var lines = string.Join("\n",
            $"vless://{user}@ok.example:443?type=raw&security=reality#%F0%9F%87%B3%F0%9F%87%B1%20Wi-Fi%20первый",
            $"vless://{user}@ok.example?type=tcp&security=tls#no port",
            $"vless://@ok.example:443?security=tls#no user",
            $"vless://{Guid.Empty}@ok.example:443?security=tls#zero user",
            $"vless://{user}@127.0.0.1:443?security=tls#loopback",
            $"vless://{user}@ok.example:443?type=kcp&security=tls#transport",
            $"vless://{user}@ok.example:443?type=ws&security=none#security",
            $"vless://{user}@ws.example:443?type=ws&security=tls&path=%2Fw#ws");
        // Encoding turns the lines into URL-safe base64 with no padding, so Parse must accept that
        // form as well as plain lines.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(lines)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

        var nodes = VpnNode.Parse(encoded).ToList();

        // Only the first and last lines survive, which rules out a missing port, an empty or
        // all-zero user, a loopback host, the kcp transport and security=none.
        Assert.Equal(["ok.example", "ws.example"], nodes.Select(node => node.Endpoint.Host));
        // A type of raw is reported as tcp.
        Assert.Equal(["tcp", "ws"], nodes.Select(node => node.Transport));
        // Parameter names are matched without regard to case, and values are percent-decoded.
        Assert.Equal("/w", nodes[1].Get("PATH"));
        // The flag prefix and the lowercase word still map to the published WifiFirst title.
        Assert.Equal(VpnNode.WifiFirst, VpnNode.PublishedTitle(nodes[0].Title));
        Assert.Null(VpnNode.PublishedTitle("Wi-Fi Третий"));
    }

    /// <summary>The local HTTP inbound's port in the config the last connection wrote.</summary>
    private static int ProbeInbound() =>
        (int)JsonNode.Parse(File.ReadAllText(TunnelOperations.ConfigPath))!["inbounds"]![1]!["port"]!;

    /// <summary>A probe server of the test's own; returns the first request's head.</summary>
    private static async Task<string> Serve(TcpListener listener, bool answer)
    {
        // Only the first connection is served.
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var head = new StringBuilder();
        var buffer = new byte[4096];
        // Reads until the blank line that ends the request head, or until the peer closes.
        while (!head.ToString().Contains("\r\n\r\n"))
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0) break;
            head.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }
        // With answer off, the connection stays open with no reply, so the caller's probe can only
        // time out.
        if (!answer) await Task.Delay(Timeout.Infinite);
        await stream.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
        return head.ToString();
    }
}
