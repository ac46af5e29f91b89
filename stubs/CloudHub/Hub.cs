// Stand-in for the cloud hub the uplink connects to: a server that commands other machines.
// This is a plain loopback stand-in. It accepts the uplink's WebSocket (Authorization: Bearer <key> plus
// X-TELROVEL-Node-Id or X-TELROVEL-Node-Name), records every frame the node sends (AGENT_HANDSHAKE,
// NODE_HEARTBEAT, COMMAND_RESPONSE, ...), sends command frames, and answers the REST enrolment
// POST /api/v1/nodes/enroll with a fresh node token.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudHub
{
    public sealed class Hub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string? _key;
        private readonly ConcurrentDictionary<string, bool> _issuedTokens = new ConcurrentDictionary<string, bool>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private WebSocket? _socket;

        /// <param name="key">When set, the bearer must be this key or a token issued by enrolment; otherwise any bearer is accepted.</param>
        public Hub(string? key = null) => _key = string.IsNullOrWhiteSpace(key) ? null : key;

        public int Port { get; private set; }
        public string Url => $"ws://127.0.0.1:{Port}/";

        /// <summary>Every text frame received from the node, oldest first.</summary>
        public ConcurrentQueue<string> Frames { get; } = new ConcurrentQueue<string>();
        public event Action<string>? FrameReceived;
        /// <summary>Connection events, refusals and enrolments, for the console.</summary>
        public event Action<string>? Log;

        /// <summary>The headers of the last accepted uplink connection.</summary>
        public string? LastBearer { get; private set; }
        public string? LastNodeId { get; private set; }
        public string? LastNodeName { get; private set; }
        public bool IsConnected => _socket?.State == WebSocketState.Open;

        /// <summary>Listens on 127.0.0.1; port 0 picks a free one.</summary>
        public void Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        /// <summary>Sends one text frame to the connected node; false when no node is connected.</summary>
        public async Task<bool> SendAsync(string json)
        {
            var ws = _socket;
            if (ws == null || ws.State != WebSocketState.Open) return false;
            await _sendLock.WaitAsync();
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
            return true;
        }

        /// <summary>Closes the node's socket with a close code (e.g. 4001 token rotated, 4003 revoked).</summary>
        public async Task CloseAsync(int code, string reason = "")
        {
            var ws = _socket;
            if (ws != null && ws.State == WebSocketState.Open)
                await ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None);
        }

        /// <summary>Waits for the first received frame whose "type" (or "action") is <paramref name="type"/>, looking at frames already received too.</summary>
        public async Task<JsonElement?> WaitForFrameAsync(string type, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            do
            {
                foreach (var frame in Frames)
                {
                    var root = Parse(frame);
                    if (root != null && type.Equals(TypeOf(root.Value), StringComparison.OrdinalIgnoreCase)) return root;
                }
                await Task.Delay(50);
            }
            while (DateTime.UtcNow < deadline);
            return null;
        }

        public static string TypeOf(JsonElement root) =>
            root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? ""
            : root.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : "";

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private async Task Handle(HttpListenerContext ctx)
        {
            try
            {
                var req = ctx.Request;
                if (req.HttpMethod == "POST" && req.Url!.AbsolutePath == "/api/v1/nodes/enroll")
                {
                    await Enroll(ctx);
                    return;
                }
                if (!req.IsWebSocketRequest)
                {
                    Reply(ctx, 404, "{\"error\":\"not found\"}");
                    return;
                }

                string auth = req.Headers["Authorization"] ?? "";
                string bearer = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
                if (bearer.Length == 0 || (_key != null && bearer != _key && !_issuedTokens.ContainsKey(bearer)))
                {
                    Log?.Invoke($"Refused uplink (401): {(bearer.Length == 0 ? "no bearer" : "unknown key")}");
                    Reply(ctx, 401, "{\"error\":\"unauthorized\"}");
                    return;
                }
                string? nodeId = req.Headers["X-TELROVEL-Node-Id"], nodeName = req.Headers["X-TELROVEL-Node-Name"];
                if (string.IsNullOrWhiteSpace(nodeId) && string.IsNullOrWhiteSpace(nodeName))
                {
                    Reply(ctx, 400, "{\"error\":\"X-TELROVEL-Node-Id or X-TELROVEL-Node-Name required\"}");
                    return;
                }

                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                (LastBearer, LastNodeId, LastNodeName) = (bearer, nodeId, nodeName);
                _socket = ws;
                Log?.Invoke($"Node connected: {(string.IsNullOrWhiteSpace(nodeId) ? "name " + nodeName : "id " + nodeId)}");
                await ReceiveLoop(ws);
            }
            catch (Exception ex)
            {
                Log?.Invoke($"Connection error: {ex.Message}");
            }
        }

        // The uplink waits for no reply to AGENT_HANDSHAKE or NODE_HEARTBEAT: every frame it receives is
        // handled as a command, so the hub only records them.
        private async Task ReceiveLoop(WebSocket ws)
        {
            var buffer = new byte[65536];
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Log?.Invoke($"Node closed the uplink (code {(int?)result.CloseStatus})");
                        if (ws.State == WebSocketState.CloseReceived)
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                string frame = Encoding.UTF8.GetString(ms.ToArray());
                Frames.Enqueue(frame);
                FrameReceived?.Invoke(frame);
            }
            Log?.Invoke("Node disconnected");
        }

        private async Task Enroll(HttpListenerContext ctx)
        {
            string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            JsonElement? root = Parse(body);
            string code = root != null && root.Value.TryGetProperty("pairingCode", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(code))
            {
                Reply(ctx, 400, JsonSerializer.Serialize(new { success = false, error = "pairingCode is required." }));
                return;
            }
            string nodeId = "node-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            string nodeToken = "telrovel_nt_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            string nodeName = root!.Value.TryGetProperty("nodeName", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : nodeId;
            _issuedTokens[nodeToken] = true;
            Log?.Invoke($"Enrolled {nodeName} ({nodeId}) with pairing code {code}");
            Reply(ctx, 200, JsonSerializer.Serialize(new { success = true, nodeId, nodeToken, nodeName, workspaceEmail = "owner@hub.invalid" }));
        }

        private static void Reply(HttpListenerContext ctx, int status, string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(data);
            ctx.Response.Close();
        }

        private static JsonElement? Parse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
            }
            catch (JsonException) { return null; }
        }

        public void Dispose()
        {
            try { _socket?.Abort(); } catch { }
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }
    }
}
