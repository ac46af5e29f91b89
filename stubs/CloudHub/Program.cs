// Console for the stand-in cloud hub (see Hub.cs): a server that commands other machines, here a plain loopback stand-in.
// Usage: CloudHub [port=8700] [key]. Point the program's CloudHubUrl setting at ws://127.0.0.1:<port>/.
// Type a command frame as JSON, or "ACTION [serverId]" (e.g. "PING", "START 1"); "close 4003" closes the
// uplink with a close code; "quit" stops the hub.
using System.Text.Json;

namespace CloudHub
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 8700;
            string? key = args.Length > 1 ? args[1] : null;

            using var hub = new Hub(key);
            hub.Log += message => Print(message);
            hub.FrameReceived += frame => Print(Describe(frame));
            hub.Start(port);
            Print($"Cloud hub stand-in listening on {hub.Url} (enrolment: http://127.0.0.1:{port}/api/v1/nodes/enroll)" +
                  (key == null ? ", any bearer accepted" : ", bearer key required"));

            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line is "quit" or "exit") break;

                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts[0].Equals("close", StringComparison.OrdinalIgnoreCase))
                {
                    await hub.CloseAsync(parts.Length > 1 && int.TryParse(parts[1], out int code) ? code : 1000);
                    continue;
                }

                string json = line.StartsWith('{') ? line : JsonSerializer.Serialize(new
                {
                    action = parts[0].ToUpperInvariant(),
                    serverId = parts.Length > 1 ? parts[1] : "",
                    commandId = Guid.NewGuid().ToString("N")
                });
                Print(await hub.SendAsync(json) ? $"-> {json}" : "No node connected.");
            }
            return 0;
        }

        // Handshakes and heartbeats are summed up in one line; every other frame is printed whole.
        private static string Describe(string frame)
        {
            try
            {
                using var doc = JsonDocument.Parse(frame);
                var root = doc.RootElement;
                string type = Hub.TypeOf(root);
                string Str(string name) => root.TryGetProperty(name, out var v) ? v.ToString() : "";
                int servers = root.TryGetProperty("servers", out var s) && s.ValueKind == JsonValueKind.Array ? s.GetArrayLength() : 0;
                if (type == "AGENT_HANDSHAKE")
                    return $"<- AGENT_HANDSHAKE node '{Str("nodeName")}' id '{Str("nodeId")}' panel {Str("panelVersion")} on {Str("hostname")} ({Str("os")}), {servers} server(s)";
                if (type == "NODE_HEARTBEAT")
                    return $"<- NODE_HEARTBEAT node '{Str("nodeName")}' at {Str("timestamp")}, {servers} server(s)";
            }
            catch (JsonException) { }
            return "<- " + frame;
        }

        private static void Print(string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
    }
}
