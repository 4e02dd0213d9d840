// Stand-in for the media runtime process (WelroVex.Broadcast.exe) that the studio starts from
// runtime.json (Domain/Runtime/MediaRuntimeManifest.cs) and drives through IBroadcastEngine
// (Domain/Broadcast/IBroadcastEngine.cs). The real runtime renders the scene and streams it over RTMP;
// this one renders and sends nothing. It listens on ws://127.0.0.1:<port>/ and answers each JSON
// request {"id","method","params"} from a small model of what it was told: the canvas, scenes, sources
// with their media, visibility, order, transform, volume and play state, and the stream's configured
// and started state. A video or audio plays for the duration in its MP4 or WAV header, or for --media-ms
// (default 2000 ms) when the file has none, then reports ended. A preview frame is a blank PNG of the canvas size.
//
// Usage: WelroVex.Broadcast [--port 8790] [--media-ms 2000]

using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using WelroVex.Broadcast;

var port = 8790;
var mediaMs = 2000L;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--media-ms") mediaMs = long.Parse(args[++i]);
}

var model = new RuntimeModel(mediaMs);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"WelroVex.Broadcast stand-in listening on ws://127.0.0.1:{port}/");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client, model));
}

static async Task ServeAsync(TcpClient client, RuntimeModel model)
{
    using (client)
    {
        try
        {
            var stream = client.GetStream();
            var key = await ReadUpgradeKeyAsync(stream);
            if (key is null)
            {
                // A port probe, or not a WebSocket upgrade.
                return;
            }
            var accept = Convert.ToBase64String(SHA1.HashData(
                Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));

            using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                var reply = model.Reply(message.ToArray());
                message.SetLength(0);
                await socket.SendAsync(reply, WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is IOException or WebSocketException or SocketException or ObjectDisposedException)
        {
            // The studio went away.
        }
    }
}

static async Task<string?> ReadUpgradeKeyAsync(NetworkStream stream)
{
    // Byte by byte up to the blank line: the client sends no frame before it reads the 101.
    var head = new StringBuilder();
    var one = new byte[1];
    while (head.Length < 16 * 1024)
    {
        if (await stream.ReadAsync(one) == 0) return null;
        head.Append((char)one[0]);
        if (head.Length >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r')
            break;
    }
    foreach (var line in head.ToString().Split("\r\n"))
    {
        var colon = line.IndexOf(':');
        if (colon > 0 && line[..colon].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
            return line[(colon + 1)..].Trim();
    }
    return null;
}
