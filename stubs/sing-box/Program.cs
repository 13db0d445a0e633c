// Stand-in for the bundled sing-box core, for tries and tests only; not the real core: it creates no TUN device and has no exit.
// It reads the configuration from `run -c FILE -D DIR`, serves the v2ray_api QueryStats call and relays HTTP CONNECT on the mixed port, counted as direct.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;

// The -D directory must be given but is never used, whereas the real core uses it as its working
// directory.
var config = args.Length == 5 && args[0] == "run" && args[1] == "-c" && args[3] == "-D"
    ? JsonNode.Parse(File.ReadAllText(args[2]))!
    : null;
var statsListen = (string?)config?["experimental"]?["v2ray_api"]?["listen"];
var mixed = config?["inbounds"]?.AsArray().FirstOrDefault(inbound => (string?)inbound!["type"] == "mixed");
if (statsListen is null || mixed is null)
{
    Console.WriteLine("FATAL stand-in: usage: sing-box run -c FILE -D DIR, with v2ray_api and a mixed inbound");
    return 1;
}
long uplink = 0, downlink = 0;

var proxy = new TcpListener(IPAddress.Parse((string)mixed["listen"]!), (int)mixed["listen_port"]!);
proxy.Start();
Console.WriteLine($"INFO inbound/mixed[{(string?)mixed["tag"]}]: tcp server started at {proxy.LocalEndpoint}");
_ = Task.Run(async () =>
{
    while (true) _ = RelayAsync(await proxy.AcceptTcpClientAsync());
});

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPEndPoint.Parse(statsListen), listen => listen.Protocols = HttpProtocols.Http2));
var app = builder.Build();
app.MapPost("/v2ray.core.app.stats.command.StatsService/QueryStats", async context =>
{
    // The request (pattern, reset) is read and ignored: every call answers all counters.
    await context.Request.Body.CopyToAsync(Stream.Null);
    var message = new MemoryStream();
    foreach (var (name, value) in new[]
             {
                 ("outbound>>>direct>>>traffic>>>uplink", Interlocked.Read(ref uplink)),
                 ("outbound>>>direct>>>traffic>>>downlink", Interlocked.Read(ref downlink)),
                 ("outbound>>>proxy-exit>>>traffic>>>uplink", 0L),
                 ("outbound>>>proxy-exit>>>traffic>>>downlink", 0L),
             })
    {
        var stat = new MemoryStream();
        var bytes = Encoding.UTF8.GetBytes(name);
        stat.WriteByte(0x0A); Varint(stat, (ulong)bytes.Length); stat.Write(bytes);
        stat.WriteByte(0x10); Varint(stat, (ulong)value);
        message.WriteByte(0x0A); Varint(message, (ulong)stat.Length); stat.WriteTo(message);
    }
    var frame = new byte[5 + message.Length];
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), (uint)message.Length);
    message.ToArray().CopyTo(frame, 5);
    context.Response.ContentType = "application/grpc";
    await context.Response.Body.WriteAsync(frame);
    context.Response.AppendTrailer("grpc-status", "0");
});
await app.StartAsync();
Console.WriteLine($"INFO experimental/v2ray-api: grpc server started at {statsListen}");
Console.WriteLine("INFO sing-box started (stand-in)");
await app.WaitForShutdownAsync();
return 0;

static void Varint(Stream stream, ulong value)
{
    for (; value >= 0x80; value >>= 7) stream.WriteByte((byte)(value | 0x80));
    stream.WriteByte((byte)value);
}

async Task RelayAsync(TcpClient client)
{
    using var _ = client;
    try
    {
        var stream = client.GetStream();
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && head.Length < 8192)
        {
            var b = stream.ReadByte();
            if (b < 0) return;
            head.Append((char)b);
        }
        var request = head.ToString().Split(' ');
        // The real mixed inbound also accepts SOCKS and plain HTTP requests, but here every
        // request other than CONNECT gets 405.
        if (request.Length < 3 || request[0] != "CONNECT")
        {
            await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            return;
        }
        var target = request[1];
        var colon = target.LastIndexOf(':');
        using var upstream = new TcpClient();
        await upstream.ConnectAsync(target[..colon].Trim('[', ']'), int.Parse(target[(colon + 1)..]));
        Console.WriteLine($"INFO outbound/direct[direct]: outbound connection to {target}");
        await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        var remote = upstream.GetStream();
        await Task.WhenAny(Pump(stream, remote, bytes => Interlocked.Add(ref uplink, bytes)),
                           Pump(remote, stream, bytes => Interlocked.Add(ref downlink, bytes)));
    }
    catch (Exception error) when (error is IOException or SocketException or FormatException)
    {
        Console.WriteLine($"ERROR connection: {error.Message}");
    }
}

static async Task Pump(Stream from, Stream to, Action<int> count)
{
    var buffer = new byte[16 * 1024];
    int read;
    while ((read = await from.ReadAsync(buffer)) > 0)
    {
        await to.WriteAsync(buffer.AsMemory(0, read));
        count(read);
    }
}
