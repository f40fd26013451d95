// Stand-in for the Xray-core tunnel engine, for tests on a machine without it. It takes
// `run -c <config>`, reads the config's local HTTP inbound and serves it on 127.0.0.1 as a plain
// forwarding proxy (CONNECT and absolute-URI requests) until it is stopped. It carries no vless
// and opens no tun device: every request goes straight to its destination.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

if (args is not ["run", "-c", var configPath])
{
    Console.Error.WriteLine("usage: xray run -c <config.json>");
    return 2;
}

var inbound = JsonNode.Parse(File.ReadAllText(configPath))?["inbounds"]?.AsArray()
    .FirstOrDefault(item => (string?)item?["protocol"] == "http");
if (inbound?["port"] is not { } port)
{
    Console.Error.WriteLine("no http inbound in " + configPath);
    return 1;
}

var listener = new TcpListener(IPAddress.Loopback, (int)port);
listener.Start();
Console.WriteLine($"http inbound on 127.0.0.1:{(int)port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

static async Task Serve(TcpClient client)
{
    using var _ = client;
    var downstream = client.GetStream();
    // The request head, up to the blank line; anything read past it is sent on after the head.
    var buffer = new byte[64 * 1024];
    var length = 0;
    int end;
    while ((end = IndexOfHeadEnd(buffer, length)) < 0)
    {
        if (length == buffer.Length) return;
        var read = await downstream.ReadAsync(buffer.AsMemory(length));
        if (read == 0) return;
        length += read;
    }
    var lines = Encoding.ASCII.GetString(buffer, 0, end).Split("\r\n");
    var request = lines[0].Split(' ');
    if (request.Length != 3) return;
    var connect = request[0] == "CONNECT";
    var target = connect ? new Uri("tcp://" + request[1]) : new Uri(request[1]);
    using var upstream = new TcpClient();
    try
    {
        await upstream.ConnectAsync(target.Host, target.Port);
    }
    catch (SocketException)
    {
        // An unreachable destination closes the client's connection without an answer.
        return;
    }
    var upstreamStream = upstream.GetStream();
    if (connect)
    {
        await downstream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
    }
    else
    {
        // The absolute URI becomes an origin-form request; the proxy's own headers stay here.
        var head = new StringBuilder($"{request[0]} {target.PathAndQuery} {request[2]}\r\n");
        foreach (var line in lines.Skip(1).Where(line => !line.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)))
            head.Append(line).Append("\r\n");
        await upstreamStream.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
    }
    await upstreamStream.WriteAsync(buffer.AsMemory(end + 4, length - end - 4));
    await Task.WhenAny(downstream.CopyToAsync(upstreamStream), upstreamStream.CopyToAsync(downstream));
}

static int IndexOfHeadEnd(byte[] buffer, int length) => buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
