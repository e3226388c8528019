using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace DorviZo.Agent;

/// <summary>
/// The agent's link to the DorviZo server: registration over HTTP, then one WebSocket that carries
/// JSON text frames. Frame events are raised where RunAsync runs; Disconnect raises OnDisconnected
/// on its caller's thread.
/// </summary>
public class AgentService
{
    private readonly AgentConfig _config;
    private readonly ClientWebSocket _socket = new();

    public event Action<string>? OnViewerConnected;
    public event Action<string, string>? OnChatMessage;
    public event Action? OnDisconnected;

    public AgentService(AgentConfig config) => _config = config;

    private record Frame(string Type = "", string ViewerId = "", string From = "", string Text = "");
    private record Registration(string DorvizoId, string SecretKey);

    // A status other than 2xx throws before the config is touched.
    public async Task RegisterAsync()
    {
        using var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(
            _config.ServerHttp + "/api/agents/register", new { deviceName = _config.DeviceName });
        response.EnsureSuccessStatusCode();
        var registration = await response.Content.ReadFromJsonAsync<Registration>()
                           ?? throw new InvalidDataException("Empty registration answer");
        _config.DorvizoId = registration.DorvizoId;
        _config.SecretKey = registration.SecretKey;
    }

    // Runs until the socket ends, closed or dropped; a failed connect throws to the caller.
    public async Task RunAsync()
    {
        await _socket.ConnectAsync(new Uri(_config.ServerWs + "/agent"), CancellationToken.None);
        try
        {
            await SendAsync(new { type = "hello", dorvizoId = _config.DorvizoId, secretKey = _config.SecretKey });
            var buffer = new byte[16 * 1024];
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The server ends the session; answering its close completes the handshake.
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }

                var frame = JsonSerializer.Deserialize<Frame>(message.ToArray(), JsonSerializerOptions.Web)!;
                switch (frame.Type)
                {
                    case "viewer": OnViewerConnected?.Invoke(frame.ViewerId); break;
                    case "chat": OnChatMessage?.Invoke(frame.From, frame.Text); break;
                    case "disconnect": OnDisconnected?.Invoke(); break;
                }
            }
        }
        catch (WebSocketException)
        {
            // The server dropped the socket without a close; the session ends all the same.
        }
        finally
        {
            OnDisconnected?.Invoke();
        }
    }

    // Called from the overlay's click handlers: the send runs on its own and its failure is dropped.
    public void SendChat(string viewerId, string text)
        => _ = SendAsync(new { type = "chat", to = viewerId, text });

    public void Disconnect(string viewerId)
    {
        _ = SendAsync(new { type = "disconnect", viewerId });
        OnDisconnected?.Invoke();
    }

    // ClientWebSocket queues whole messages itself, so a chat and a disconnect may overlap. Async,
    // so that every failure lands in the task rather than in the caller.
    private async Task SendAsync(object frame)
        => await _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true,
            CancellationToken.None);
}
