/*
 * Turns a chosen node and the user's routing rules into a JSON config for the engine, writes it
 * under the preferences folder, starts the engine and waits until an HTTP request gets through it.
 * Connect first disconnects, then picks a node, reserves a loopback port for the probe inbound and
 * keeps the engine only once the probe succeeds. The engine field is the only state: Connected
 * reports whether it is set, and Disconnect and Dispose clear it.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using FensaRio.Core;

namespace FensaRio.Windows;

internal sealed class NodeUnavailableException(string message) : InvalidOperationException(message);
internal sealed class TunnelProbeException(string message) : InvalidOperationException(message);

/// <summary>
/// Connects through the chosen node: writes the engine's config from the node and the routing rules,
/// starts the engine and probes the tunnel through the engine's local HTTP inbound.
/// </summary>
internal sealed class TunnelOperations(string enginePath, Uri probeAddress) : IDisposable
{
    private static readonly TimeSpan ProbeTime = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Set only after a successful probe; null means no tunnel is up.
    /// </summary>
    private XrayEngine? engine;

    public TunnelOperations() : this(XrayEngine.DefaultPath, AccountClient.Site) { }

    internal static string ConfigPath => Path.Combine(Preferences.DirectoryPath, "xray.json");
    public bool Connected => engine is not null;

    /// <summary>
    /// Automatic mode takes the first node; otherwise the title must equal the stored server name,
    /// and an empty list or no match throws with a message for the user.
    /// </summary>
    private static VpnNode ChooseNode(IReadOnlyList<VpnNode> nodes, Preferences preferences) =>
        (preferences.AutomaticServer ? nodes.FirstOrDefault() : nodes.FirstOrDefault(node => node.Title == preferences.PreferredServerName))
        ?? throw new NodeUnavailableException(preferences.AutomaticServer
            ? "Нет доступных серверов. Войди или добавь ссылку подписки."
            : $"Сервер «{preferences.PreferredServerName}» больше не в подписке. Выбери другой.");

    /// <summary>Connects and returns the node in use; a failed probe stops the engine again.</summary>
    public async Task<VpnNode> Connect(IReadOnlyList<VpnNode> nodes, Preferences preferences, CancellationToken token)
    {
        // Any running engine is disposed first, so if anything below fails, Connected is false.
        Disconnect();
        var node = ChooseNode(nodes, preferences);
        // The probe inbound's port must be known before the config is written.
        var probePort = FreePort();
        Directory.CreateDirectory(Preferences.DirectoryPath);
        await File.WriteAllTextAsync(ConfigPath, Config(node, preferences, probePort), token).ConfigureAwait(false);
        var started = XrayEngine.Start(enginePath, ConfigPath);
        try
        {
            // On any probe failure, caller cancellation included, the started engine is disposed
            // and the exception passes on to the caller.
            await Probe(started, probePort, token).ConfigureAwait(false);
        }
        catch
        {
            started.Dispose();
            throw;
        }
        // Assigned only after the probe, so Connected stays false while connecting.
        engine = started;
        return node;
    }

    public void Disconnect()
    {
        engine?.Dispose();
        engine = null;
    }

    public void Dispose() => Disconnect();

    /// <summary>Any HTTP answer through the tunnel passes; none within <see cref="ProbeTime"/> fails.</summary>
    private async Task Probe(XrayEngine started, int probePort, CancellationToken token)
    {
        // The probe ends when the caller cancels or when ProbeTime runs out, whichever comes
        // first.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(ProbeTime);
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("127.0.0.1", probePort), AllowAutoRedirect = false })
        {
            // The client's own timeout is turned off so that limit.Token alone bounds each
            // request.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        while (true)
        {
            // Whatever EnsureRunning throws leaves Probe at once, and Connect then disposes the
            // engine.
            started.EnsureRunning();
            try
            {
                // Only headers are awaited and the status is not checked, so any response, even an
                // error status, counts as success; redirects are not followed.
                using var _ = await http.GetAsync(probeAddress, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
                return;
            }
            catch (HttpRequestException)
            {
                // The engine may not listen yet; try again until the time is up.
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
            }
            // A cancellation from the time limit, not from the caller, is swallowed above and
            // turns into this exception here.
            if (limit.IsCancellationRequested)
                throw new TunnelProbeException("Сервер не ответил через туннель. Попробуй другой сервер.");
            // The pause uses only the caller's token, so caller cancellation during it throws
            // OperationCanceledException.
            await Task.Delay(200, token).ConfigureAwait(false);
        }
    }

    private static int FreePort()
    {
        // Port 0 makes the system pick an unused loopback port; the listener stops at once so the
        // engine can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The engine's config. Outside VPN-only mode the rules go direct and the rest through the node;
    /// in VPN-only mode the rules go through the node and the rest direct. The probe always uses the node.
    /// </summary>
    internal static string Config(VpnNode node, Preferences preferences, int probePort)
    {
        // With VpnOnlySelected true, the site and program rules go to proxy and the catch-all to
        // direct; with it false, the reverse.
        var (chosen, rest) = preferences.VpnOnlySelected ? ("proxy", "direct") : ("direct", "proxy");
        // A rule with subdomains becomes domain:example.org; one without becomes full:example.org.
        var domains = SiteRouting.Enabled(preferences)
            .Select(site => (site.IncludeSubdomains ? "domain:" : "full:") + site.Domain).ToList();
        // A preset program gives its executables, or its package path pattern when it lists none;
        // other rules give their path. Folders end in exactly one backslash, so C:\Apps/ becomes
        // C:\Apps\. Duplicates are dropped ignoring case.
        var processes = preferences.RoutingPrograms.Where(rule => rule.Enabled)
            .SelectMany(rule => rule.Definition is { } preset
                ? preset.Executables.Length > 0 ? preset.Executables : [preset.PackagePathPattern!]
                : new[] { rule.Path })
            .Concat(preferences.RoutingFolders.Where(folder => folder.Enabled).Select(folder => folder.Path.TrimEnd('\\', '/') + "\\"))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The probe inbound's rule comes first and always targets proxy, so the probe tests the
        // node in either mode; the catch-all is added last.
        var rules = new JsonArray(new JsonObject { ["inboundTag"] = Strings("probe-in"), ["outboundTag"] = "proxy" });
        // An empty list adds no rule rather than an empty array.
        if (domains.Count > 0) rules.Add(new JsonObject { ["domain"] = Strings([.. domains]), ["outboundTag"] = chosen });
        if (processes.Count > 0) rules.Add(new JsonObject { ["process"] = Strings([.. processes]), ["outboundTag"] = chosen });
        rules.Add(new JsonObject { ["network"] = "tcp,udp", ["outboundTag"] = rest });
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(
                new JsonObject { ["tag"] = "tun-in", ["protocol"] = "tun", ["settings"] = new JsonObject { ["name"] = "FensaRio", ["MTU"] = 1500 } },
                new JsonObject { ["tag"] = "probe-in", ["protocol"] = "http", ["listen"] = "127.0.0.1", ["port"] = probePort }),
            ["outbounds"] = new JsonArray(Vless(node), new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }),
            ["routing"] = new JsonObject { ["domainStrategy"] = "IPIfNonMatch", ["rules"] = rules },
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonObject Vless(VpnNode node)
    {
        // Security names both the value and the settings key, so reality gives realitySettings and
        // tls gives tlsSettings; only the non-reality branch falls back to the endpoint host for
        // serverName and splits alpn on commas. The transport also picks its key, and any
        // transport other than grpc, ws and xhttp gets a header object.
        var security = node.Get("security");
        var stream = new JsonObject
        {
            ["network"] = node.Transport,
            ["security"] = security,
            [security + "Settings"] = security == "reality"
                ? new JsonObject
                {
                    ["serverName"] = node.Get("sni"), ["fingerprint"] = node.Get("fp", "chrome"),
                    ["publicKey"] = node.Get("pbk"), ["shortId"] = node.Get("sid"), ["spiderX"] = node.Get("spx"),
                }
                : new JsonObject
                {
                    ["serverName"] = node.Get("sni", node.Endpoint.IdnHost), ["fingerprint"] = node.Get("fp", "chrome"),
                    ["alpn"] = Strings(node.Get("alpn").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
                },
            [node.Transport + "Settings"] = node.Transport switch
            {
                "grpc" => new JsonObject { ["serviceName"] = node.Get("serviceName"), ["authority"] = node.Get("authority") },
                "ws" => new JsonObject { ["path"] = node.Get("path", "/"), ["host"] = node.Get("host") },
                "xhttp" => new JsonObject { ["path"] = node.Get("path", "/"), ["host"] = node.Get("host"), ["mode"] = node.Get("mode", "auto") },
                _ => new JsonObject { ["header"] = new JsonObject { ["type"] = node.Get("headerType", "none") } },
            },
        };
        // The user id comes from the user-info part of the node's URI; encryption defaults to
        // none.
        var user = new JsonObject { ["id"] = node.Endpoint.UserInfo, ["encryption"] = node.Get("encryption", "none"), ["flow"] = node.Get("flow") };
        return new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = "vless",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray(new JsonObject { ["address"] = node.Endpoint.IdnHost, ["port"] = node.Endpoint.Port, ["users"] = new JsonArray(user) }),
            },
            ["streamSettings"] = stream,
        };
    }

    /// <summary>
    /// The cast to JsonNode? makes each string use the implicit conversion to a JSON value.
    /// </summary>
    private static JsonArray Strings(params string[] values) => new([.. values.Select(value => (JsonNode?)value)]);
}
