// Stand-in for the team service (invite codes, device sign-in and node access), for tries and tests only; not the real service.
// Start: dotnet run --project stubs/team-service -- --urls http://127.0.0.1:PORT FILE (sample: team.sample.json;
// dotnet run starts in this folder, so a relative FILE is read from here)
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

if (args.Length == 0) { Console.Error.WriteLine("usage: team-service --urls http://127.0.0.1:PORT FILE"); return 2; }
var team = JsonNode.Parse(File.ReadAllText(args[^1]))!;
var unusedCodes = new ConcurrentDictionary<string, bool>(team["inviteCodes"]!.AsArray().Select(code => KeyValuePair.Create((string)code!, true)));
// Tokens live in memory only, so restarting the stand-in revokes every device.
var devices = new ConcurrentDictionary<string, (string Id, string Name)>();

var app = WebApplication.CreateBuilder(args[..^1]).Build();
app.Use(async (context, next) =>
{
    // The client announces its transport on every request; anything else is not a client.
    if (context.Request.Headers["X-TeamTunnel-Transport"] != "alpn") { context.Response.StatusCode = 400; return; }
    await next();
});

app.MapPost("/api/v1/devices/activate", (ActivateRequest request) =>
{
    if (string.IsNullOrEmpty(request.InviteCode) || !unusedCodes.TryRemove(request.InviteCode, out _))
        return Results.StatusCode(403);
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    devices[token] = (request.DeviceId ?? "", request.DeviceName ?? "");
    return Results.Json(Access(token));
});

app.MapGet("/api/v1/devices/access", (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && devices.ContainsKey(header[7..])
        ? Results.Json(Access(header[7..]))
        : Results.StatusCode(401);
});

app.Run();
return 0;

JsonObject Access(string token) => new()
{
    ["deviceId"] = devices[token].Id,
    ["deviceName"] = devices[token].Name,
    ["accessToken"] = token,
    ["nodes"] = team["nodes"]!.DeepClone(),
    ["revision"] = (string?)team["revision"] ?? "1"
};

record ActivateRequest(string? InviteCode, string? DeviceId, string? DeviceName);
