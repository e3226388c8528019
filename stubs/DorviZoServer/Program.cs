// Stand-in for the DorviZo server, which cannot be had here. It registers agents in memory, checks
// their hello on /agent, and its console plays the viewer: "viewer <id>", "chat <text>",
// "disconnect". Every frame the agent sends is printed.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:47291");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var agents = new ConcurrentDictionary<string, string>();
WebSocket? agent = null;
string viewerId = "";

app.MapPost("/api/agents/register", (Registration registration) =>
{
    string id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
    string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    agents[id] = key;
    Console.WriteLine($"registered {registration.DeviceName} as {id}");
    return new { dorvizoId = id, secretKey = key };
});

app.Map("/agent", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var hello = JsonSerializer.Deserialize<Hello>(await ReceiveAsync(socket) ?? "{}", JsonSerializerOptions.Web)!;
    bool known = hello.Type == "hello" && agents.TryGetValue(hello.DorvizoId, out var key) && key == hello.SecretKey;
    Console.WriteLine($"hello from {hello.DorvizoId}: {(known ? "accepted" : "refused")}");
    if (!known)
    {
        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unknown agent", CancellationToken.None);
        return Results.Empty;
    }
    agent = socket;
    while (await ReceiveAsync(socket) is string frame)
        Console.WriteLine("agent: " + frame);
    Console.WriteLine("agent gone");
    return Results.Empty;
});

_ = Task.Run(async () =>
{
    while (Console.ReadLine() is string line)
    {
        string[] words = line.Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        object? frame = words[0] switch
        {
            "viewer" => new { type = "viewer", viewerId = viewerId = rest },
            "chat" => new { type = "chat", from = viewerId, text = rest },
            "disconnect" => new { type = "disconnect", viewerId },
            _ => null,
        };
        if (frame == null)
        {
            Console.WriteLine("commands: viewer <id>, chat <text>, disconnect");
            continue;
        }
        try
        {
            await agent!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e)
        {
            Console.WriteLine(agent == null ? "no agent connected" : e.Message);
        }
    }
});

app.Run();

// One text message, or null once the agent closes or drops the socket, or the stand-in stops.
async Task<string?> ReceiveAsync(WebSocket socket)
{
    var buffer = new byte[16 * 1024];
    using var message = new MemoryStream();
    try
    {
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, app.Lifetime.ApplicationStopping);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(message.ToArray());
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException)
    {
        return null;
    }
}

record Registration(string DeviceName);
record Hello(string Type = "", string DorvizoId = "", string SecretKey = "");
