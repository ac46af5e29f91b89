/*
 * Answers JSON-RPC 2.0 requests for the Model Context Protocol over HTTP, so a client can list and
 * drive the node's game servers. HandleMcpRequest reads the POST body, parses it once and
 * dispatches on the method name. tools/list returns the fixed catalogue from GetMcpTools, and
 * tools/call goes to HandleToolCall, which maps a tool name onto GameManager and ApiServer calls.
 * Every reply except the 405 and 204 cases is built as an anonymous object and passes through
 * SendRawJson, which writes the body and closes the response, so each handled path sends exactly
 * one reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace EltaVo.Daemon
{
    public static class McpServer
    {
        /// <summary>
        /// A request that is not POST gets a bare 405. Protocol-level failures come back as
        /// JSON-RPC error objects under HTTP 200.
        /// </summary>
        public static async Task HandleMcpRequest(HttpListenerContext context)
        {
            HttpListenerRequest req = context.Request;
            HttpListenerResponse response = context.Response;

            if (req.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                response.Close();
                return;
            }

            string body;
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }

            JsonDocument doc;
            try
            {
                // An empty or whitespace body is treated as {}. That object has no method, so it
                // ends in the not-found branch with the message "Method '' not found."
                doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            }
            catch
            {
                // -32700 is the JSON-RPC code for unparsable JSON. No id has been read at this
                // point, so null is sent.
                SendJsonRpcError(response, null, -32700, "Parse error");
                return;
            }

            // Disposing the JsonDocument releases its pooled buffers after dispatch finishes,
            // including after the awaited tool call. Because of that, no JsonElement from it can
            // be used beyond this block.
            using (doc)
            {
                JsonElement root = doc.RootElement;
                // A batch (array) or a plain value is not a request object.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    SendJsonRpcError(response, null, -32600, "Invalid Request");
                    return;
                }
                // Only number and string ids are echoed back. A missing id, a null id or an id of
                // any other kind leaves id null, and the reply then carries "id": null.
                object? id = null;
                if (root.TryGetProperty("id", out var idEl))
                {
                    if (idEl.ValueKind == JsonValueKind.Number) id = idEl.GetInt64();
                    else if (idEl.ValueKind == JsonValueKind.String) id = idEl.GetString();
                }

                string method = root.TryGetProperty("method", out var m) ? m.GetString() ?? string.Empty : string.Empty;
                // A missing params becomes a default JsonElement, whose ValueKind is Undefined.
                JsonElement parameters = root.TryGetProperty("params", out var p) ? p : default;

                switch (method)
                {
                    case "initialize":
                        // Member names in these anonymous objects are serialized exactly as
                        // written, because no naming policy is set. So protocolVersion and
                        // serverInfo keep their casing.
                        SendJsonRpcResult(response, id, new
                        {
                            protocolVersion = "2024-11-05",
                            capabilities = new { tools = new { listChanged = false } },
                            serverInfo = new { name = "telrovel-gsm-mcp", version = "1.0.0" }
                        });
                        break;

                    case "notifications/initialized":
                        // This is a notification, so it is answered with 204 and no body rather
                        // than with a JSON-RPC reply.
                        response.StatusCode = 204;
                        response.Close();
                        break;

                    case "tools/list":
                        SendJsonRpcResult(response, id, new { tools = GetMcpTools() });
                        break;

                    case "tools/call":
                        await HandleToolCall(response, id, parameters);
                        break;

                    default:
                        SendJsonRpcError(response, id, -32601, $"Method '{method}' not found.");
                        break;
                }
            }
        }

        /// <summary>
        /// Each entry gives a tool name, a description and a JSON Schema for its arguments. The
        /// five tools that act on one server each require a string serverId, which HandleToolCall
        /// reads from the arguments.
        /// </summary>
        private static object[] GetMcpTools()
        {
            return new object[]
            {
                new
                {
                    name = "list_servers",
                    description = "List all game servers hosted on this TELROVEL-GSM node, including their IDs, games, names, running status, PIDs, and connected players.",
                    inputSchema = new { type = "object", properties = new { } }
                },
                new
                {
                    name = "start_server",
                    description = "Start a game server under TELROVEL-GSM management with crash recovery, watchdog, and live telemetry.",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new { serverId = new { type = "string", description = "The ID of the server to start (e.g. '1', '2')" } },
                        required = new[] { "serverId" }
                    }
                },
                new
                {
                    name = "stop_server",
                    description = "Gracefully stop a running game server on this TELROVEL-GSM node.",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new { serverId = new { type = "string", description = "The ID of the server to stop" } },
                        required = new[] { "serverId" }
                    }
                },
                new
                {
                    name = "restart_server",
                    description = "Restart a game server on this TELROVEL-GSM node.",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new { serverId = new { type = "string", description = "The ID of the server to restart" } },
                        required = new[] { "serverId" }
                    }
                },
                new
                {
                    name = "get_server_logs",
                    description = "Stream recent console and system logs for a specific game server on this node.",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new { serverId = new { type = "string", description = "The ID of the server" } },
                        required = new[] { "serverId" }
                    }
                },
                new
                {
                    name = "get_server_players",
                    description = "Query active connected players on a specific game server.",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new { serverId = new { type = "string", description = "The ID of the server" } },
                        required = new[] { "serverId" }
                    }
                }
            };
        }

        /// <summary>
        /// Tool-level problems are returned as a normal result with isError set, not as a JSON-RPC
        /// error object. These include a missing serverId, an unknown tool name and any thrown
        /// exception.
        /// </summary>
        private static async Task HandleToolCall(HttpListenerResponse response, object? id, JsonElement @params)
        {
            string toolName = string.Empty;
            try
            {
                // If params is Undefined (a tools/call without params), TryGetProperty throws
                // InvalidOperationException, which the catch below reports.
                toolName = @params.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? string.Empty : string.Empty;
                JsonElement arguments = @params.TryGetProperty("arguments", out var argsEl) ? argsEl : default;

                string serverId = string.Empty;
                // serverId stays empty when arguments is missing or not an object. A serverId
                // given as a JSON number makes GetString throw, and the catch below turns that
                // into an error result.
                if (arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("serverId", out var idVal))
                {
                    serverId = idVal.GetString() ?? string.Empty;
                }

                switch (toolName)
                {
                    case "list_servers":
                        // The server list is serialized with indentation and sent as the text of a
                        // single content item, not as structured JSON.
                        var servers = ApiServer.GetEnrichedServers();
                        string jsonText = JsonSerializer.Serialize(servers, new JsonSerializerOptions { WriteIndented = true });
                        SendToolResult(response, id, jsonText);
                        break;

                    case "start_server":
                        if (string.IsNullOrWhiteSpace(serverId)) { SendToolResult(response, id, "Error: serverId parameter is required.", true); return; }
                        // The success text is sent only after the awaited call returns. If the
                        // call throws, the catch sends the exception message instead.
                        await GameManager.StartServer(serverId);
                        SendToolResult(response, id, $"TELROVEL-GSM: Server #{serverId} start initiated successfully.");
                        break;

                    case "stop_server":
                        if (string.IsNullOrWhiteSpace(serverId)) { SendToolResult(response, id, "Error: serverId parameter is required.", true); return; }
                        await GameManager.StopServer(serverId);
                        SendToolResult(response, id, $"TELROVEL-GSM: Server #{serverId} stop initiated successfully.");
                        break;

                    case "restart_server":
                        if (string.IsNullOrWhiteSpace(serverId)) { SendToolResult(response, id, "Error: serverId parameter is required.", true); return; }
                        await GameManager.RestartServer(serverId);
                        SendToolResult(response, id, $"TELROVEL-GSM: Server #{serverId} restart initiated successfully.");
                        break;

                    case "get_server_logs":
                        if (string.IsNullOrWhiteSpace(serverId)) { SendToolResult(response, id, "Error: serverId parameter is required.", true); return; }
                        // Logs come from up to three sources, tried in order. Example: serverId
                        // "3" parses to 3, and that server's console buffer is used if it is not
                        // blank, while an id such as "abc" skips this lookup. Blank output then
                        // falls back to ApiServer.GetFallbackServerLogTail, with 120 as its second
                        // argument. If that result is null or empty too, a placeholder is sent.
                        string logs = "";
                        if (int.TryParse(serverId, out int numericId))
                        {
                            var meta = GameManager.GetServerMetadata(numericId);
                            logs = meta?.ServerConsole != null ? meta.ServerConsole.Get() : "";
                        }
                        if (string.IsNullOrWhiteSpace(logs))
                        {
                            logs = ApiServer.GetFallbackServerLogTail(serverId, 120);
                        }
                        SendToolResult(response, id, string.IsNullOrEmpty(logs) ? "(No console output recorded yet)" : logs);
                        break;

                    case "get_server_players":
                        if (string.IsNullOrWhiteSpace(serverId)) { SendToolResult(response, id, "Error: serverId parameter is required.", true); return; }
                        // The player data is serialized with indentation into the text result, the
                        // same way as the server list.
                        var players = await GameManager.GetServerPlayersAsync(serverId);
                        string playersJson = JsonSerializer.Serialize(players, new JsonSerializerOptions { WriteIndented = true });
                        SendToolResult(response, id, playersJson);
                        break;

                    default:
                        SendToolResult(response, id, $"Unknown tool: {toolName}", true);
                        break;
                }
            }
            catch (Exception ex)
            {
                // toolName is declared before the try so that this message can name the tool. It
                // is still empty if reading params failed.
                SendToolResult(response, id, $"Error executing tool {toolName}: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Wraps the text in the MCP tool result shape: a content array with one item of type text,
        /// plus the isError flag.
        /// </summary>
        private static void SendToolResult(HttpListenerResponse response, object? id, string text, bool isError = false)
        {
            SendJsonRpcResult(response, id, new
            {
                content = new[]
                {
                    new
                    {
                        type = "text",
                        text = text
                    }
                },
                isError = isError
            });
        }

        private static void SendJsonRpcResult(HttpListenerResponse response, object? id, object result)
        {
            var rpcResponse = new { jsonrpc = "2.0", id = id, result = result };
            SendRawJson(response, 200, rpcResponse);
        }

        private static void SendJsonRpcError(HttpListenerResponse response, object? id, int code, string message)
        {
            var rpcResponse = new { jsonrpc = "2.0", id = id, error = new { code = code, message = message } };
            // Errors also go out with HTTP 200, and the error is carried in the body as JSON-RPC
            // expects.
            SendRawJson(response, 200, rpcResponse);
        }

        private static void SendRawJson(HttpListenerResponse response, int statusCode, object data)
        {
            // The body is encoded once so that ContentLength64 can be set to its exact byte count
            // before the first write, since the headers go out with that write. Close then ends
            // the response.
            string json = JsonSerializer.Serialize(data);
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            response.StatusCode = statusCode;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.Close();
        }
    }
}
