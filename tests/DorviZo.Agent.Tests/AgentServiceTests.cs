using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace DorviZo.Agent.Tests;

public class AgentServiceTests
{
    private const string Viewer = "987654321";

    [Fact]
    public async Task Registers_then_carries_a_viewer_session_both_ways()
    {
        using var peer = new LoopbackPeer();
        var config = new AgentConfig { DeviceName = "PC-1", ServerHttp = peer.Http, ServerWs = peer.Ws };
        var service = new AgentService(config);
        var events = new List<string>();
        service.OnViewerConnected += id => events.Add("viewer " + id);
        service.OnChatMessage += (from, text) => events.Add($"chat {from} {text}");
        service.OnDisconnected += () => events.Add("disconnected");

        // Not awaited yet: the request only completes once the peer answers it below, so awaiting
        // first would wait forever.
        var registering = service.RegisterAsync();
        // The client must send camel-cased JSON carrying the device name and nothing else.
        Assert.Equal("""{"deviceName":"PC-1"}""",
            await peer.AnswerAsync("/api/agents/register", 200, """{"dorvizoId":"123456789","secretKey":"s3cret"}"""));
        await registering;
        Assert.True(config.IsConfigured);

        // Started without awaiting: the run keeps reading until the peer closes its side.
        var running = service.RunAsync();
        var socket = await peer.AcceptAgentAsync();
        Assert.Equal("""{"type":"hello","dorvizoId":"123456789","secretKey":"s3cret"}""", await Receive(socket));

        // Both calls come before any read, so the two frames must arrive in call order. Outbound
        // chat uses "to", while inbound chat uses "from".
        service.SendChat(Viewer, "merhaba");
        service.Disconnect(Viewer);
        Assert.Equal($$"""{"type":"chat","to":"{{Viewer}}","text":"merhaba"}""", await Receive(socket));
        Assert.Equal($$"""{"type":"disconnect","viewerId":"{{Viewer}}"}""", await Receive(socket));

        await Send(socket, $$"""{"type":"viewer","viewerId":"{{Viewer}}"}""");
        await Send(socket, """{"type":"status","text":"ignored"}""");
        await Send(socket, $$"""{"type":"chat","from":"{{Viewer}}","text":"selam"}""");
        await Send(socket, $$"""{"type":"disconnect","viewerId":"{{Viewer}}"}""");
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // The run must end by itself once the peer closes its output, within ten seconds, or the
        // wait throws.
        await running.WaitAsync(TimeSpan.FromSeconds(10));

        // The first "disconnected" must come from the local Disconnect call, ahead of every
        // inbound frame. The status frame adds nothing, and the closed socket adds the last entry.
        Assert.Equal(["disconnected", "viewer " + Viewer, "chat " + Viewer + " selam", "disconnected", "disconnected"], events);
    }

    [Fact]
    public async Task Refusals_end_the_run_or_leave_the_config_unregistered()
    {
        using var peer = new LoopbackPeer();
        var config = new AgentConfig { DeviceName = "PC-1", ServerHttp = peer.Http, ServerWs = peer.Ws };
        var service = new AgentService(config);

        var registering = service.RegisterAsync();
        // A 500 fails the call even though the body holds a valid id and key.
        await peer.AnswerAsync("/api/agents/register", 500, """{"dorvizoId":"123456789","secretKey":"s3cret"}""");
        await Assert.ThrowsAsync<HttpRequestException>(() => registering);
        Assert.False(config.IsConfigured);

        // A hello with an unknown pair: the server closes the socket.
        bool disconnected = false;
        service.OnDisconnected += () => disconnected = true;
        var running = service.RunAsync();
        var socket = await peer.AcceptAgentAsync();
        // The hello is read and dropped, so the close comes after the handshake, as a refusal
        // would.
        await Receive(socket);
        await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "unknown agent", CancellationToken.None);
        await running.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(disconnected);
    }

    [Fact]
    public void Configured_only_with_both_id_and_key()
    {
        Assert.False(new AgentConfig { DorvizoId = "123456789" }.IsConfigured);
        Assert.False(new AgentConfig { SecretKey = "s3cret" }.IsConfigured);
        Assert.True(new AgentConfig { DorvizoId = "123456789", SecretKey = "s3cret" }.IsConfigured);
    }

    private static async Task<string> Receive(WebSocket socket)
    {
        var buffer = new byte[4096];
        // Each expected frame must arrive whole in one read of at most 4096 bytes.
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    private static Task Send(WebSocket socket, string frame)
        => socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The server's side on 127.0.0.1: one HTTP answer, then the agent's WebSocket.</summary>
    private sealed class LoopbackPeer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackPeer()
        {
            // HttpListener cannot bind port 0, so a socket takes a free port and then releases it
            // for the listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Http = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Http + "/");
            _listener.Start();
        }

        public string Http { get; }
        public string Ws => "ws" + Http[4..];

        // Answers one request on the path and returns the body it carried.
        public async Task<string> AnswerAsync(string path, int status, string body)
        {
            var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(path, context.Request.Url!.AbsolutePath);
            string request = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
            return request;
        }

        public async Task<WebSocket> AcceptAgentAsync()
        {
            var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("/agent", context.Request.Url!.AbsolutePath);
            return (await context.AcceptWebSocketAsync(null)).WebSocket;
        }

        public void Dispose() => _listener.Close();
    }
}
