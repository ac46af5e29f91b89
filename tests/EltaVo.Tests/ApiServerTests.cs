/*
 * Runs the program's HTTP API server on a free loopback port and checks the key-protected /api/v1
 * routes, the openly served /swagger.json and /docs, the /mcp JSON-RPC endpoint and the
 * server-file reader, using a fake server row with ID 42. The constructor adds that row to the
 * shared GameManager.Servers list and clears its console, and Dispose stops the server, removes
 * the row, clears the console again and deletes any folder a test made, so each test starts from
 * the same state. Send attaches a key either as a bearer token or as X-Api-Key, and Rpc posts to
 * /mcp with the valid key and requires HTTP 200.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EltaVo;
using EltaVo.Daemon;
using EltaVo.Functions;
using Xunit;

public class ApiServerTests : IDisposable
{
    private const string Id = "42";
    private readonly string _url;
    private readonly HttpClient _http = new HttpClient();
    private readonly ServerTable _row = new ServerTable { ID = Id, Name = "Test", Game = "Custom", Status = "Stopped", Players = "3/10", Maxplayers = "10" };

    public ApiServerTests()
    {
        // Binding port 0 lets the operating system choose a free port, which is read back and
        // released so that the API server can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{port}";
        Assert.True(ApiServer.Start(port));
        GameManager.Servers.Add(_row);
        // Clearing the console makes the logs test use its fallback to the program's log lines;
        // the metadata is looked up by the number 42, while the row holds the string Id.
        GameManager.GetServerMetadata(42).ServerConsole.Clear();
    }

    public void Dispose()
    {
        ApiServer.Stop();
        GameManager.Servers.Remove(_row);
        GameManager.GetServerMetadata(42).ServerConsole.Clear();
        // Only the server-file test creates this folder, so it may not exist.
        if (Directory.Exists(ServerPath.GetServers(Id))) Directory.Delete(ServerPath.GetServers(Id), true);
        _http.Dispose();
    }

    private async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string path, string? body = null, string? key = null, bool bearer = false)
    {
        var req = new HttpRequestMessage(method, _url + path);
        // With no key no auth header is sent at all, which is how the unauthorised cases are made.
        if (key != null && bearer) req.Headers.Add("Authorization", "Bearer " + key);
        else if (key != null) req.Headers.Add("X-Api-Key", key);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await _http.SendAsync(req);
        return (resp.StatusCode, await resp.Content.ReadAsStringAsync());
    }

    private async Task<JsonElement> Rpc(string json)
    {
        var (status, body) = await Send(HttpMethod.Post, "/mcp", json, AppConfig.WebApiKey);
        Assert.Equal(HttpStatusCode.OK, status);
        return JsonDocument.Parse(body).RootElement;
    }

    [Fact]
    public async Task Api_NeedsTheKey_ListsServers_ServesDocsOpenly()
    {
        // With no key the server list is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "/api/v1/servers")).Status);

        var (status, body) = await Send(HttpMethod.Get, "/api/v1/servers", key: AppConfig.WebApiKey);
        Assert.Equal(HttpStatusCode.OK, status);
        var server = JsonDocument.Parse(body).RootElement.EnumerateArray().Single(s => s.GetProperty("id").GetString() == Id);
        // Players "3/10" is passed through as text and is also parsed into currentPlayers 3.
        Assert.Equal(("3/10", 3), (server.GetProperty("players").GetString(), server.GetProperty("currentPlayers").GetInt32()));

        // The spec and the docs page are fetched with no key and are still served.
        var spec = await Send(HttpMethod.Get, "/swagger.json");
        Assert.True(JsonDocument.Parse(spec.Body).RootElement.GetProperty("paths").TryGetProperty("/api/v1/servers/{id}/logs", out _));
        var docs = await Send(HttpMethod.Get, "/docs");
        Assert.Equal(HttpStatusCode.OK, docs.Status);
        Assert.Contains("<html", docs.Body);
    }

    [Fact]
    public async Task Api_AuthRoutingAndLogs()
    {
        // The bearer form of the key is accepted as well as X-Api-Key.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, $"/api/v1/servers/{Id}", key: AppConfig.WebApiKey, bearer: true)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "/api/v1/servers", key: "gsm_wrong")).Status);
        // The /mcp endpoint is guarded by the same key.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Post, "/mcp", "{}", "gsm_wrong")).Status);
        // An unknown action under a known server and an unknown server ID both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, $"/api/v1/servers/{Id}/nothing", key: AppConfig.WebApiKey)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "/api/v1/servers/999", key: AppConfig.WebApiKey)).Status);
        // start is a known action that only answers another method, so a GET gets 405 rather than
        // 404.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Send(HttpMethod.Get, $"/api/v1/servers/{Id}/start", key: AppConfig.WebApiKey)).Status);

        // With an empty console the logs come from the program's log lines for this server only.
        string mark = Guid.NewGuid().ToString("N");
        Logger.Log(Id, "mine " + mark);
        Logger.Log("43", "other " + mark);
        var (_, body) = await Send(HttpMethod.Get, $"/api/v1/servers/{Id}/logs", key: AppConfig.WebApiKey);
        string logs = JsonDocument.Parse(body).RootElement.GetProperty("logs").GetString()!;
        Assert.Contains("mine " + mark, logs);
        // The line logged for server 43 must not show up in server 42's logs.
        Assert.DoesNotContain("other " + mark, logs);
    }

    [Fact]
    public async Task Mcp_InitializeListToolsAndReadLogs()
    {
        var init = await Rpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}");
        // initialize answers with the protocol version the client expects.
        Assert.Equal("2024-11-05", init.GetProperty("result").GetProperty("protocolVersion").GetString());

        var list = await Rpc("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}");
        Assert.Contains("get_server_logs", list.GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));

        // With a line in the console, the tool returns the console's contents, here just this one
        // line.
        GameManager.GetServerMetadata(42).ServerConsole.Add("Server listening on 2302");
        // serverId is sent as a string; the theory below shows that a number is answered with an
        // error.
        var call = await Rpc("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"get_server_logs\",\"arguments\":{\"serverId\":\"42\"}}}");
        Assert.False(call.GetProperty("result").GetProperty("isError").GetBoolean());
        Assert.Equal("Server listening on 2302", call.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());
    }

    [Theory]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\"}")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"stop_server\",\"arguments\":{\"serverId\":42}}}")]
    public async Task Mcp_ToolsCallWithoutParamsOrNumericServerId_IsAnsweredWithAnError(string request)
    {
        // Rpc still demands HTTP 200: a failed tool call comes back as a JSON-RPC result with
        // isError true and the request's id echoed, not as an HTTP error.
        var reply = await Rpc(request);
        Assert.Equal(4, reply.GetProperty("id").GetInt32());
        Assert.True(reply.GetProperty("result").GetProperty("isError").GetBoolean());
    }

    [Fact]
    public void ReadServerFile_StaysInsideServerFiles()
    {
        Directory.CreateDirectory(ServerPath.GetServersServerFiles(Id, "cfg"));
        File.WriteAllText(ServerPath.GetServersServerFiles(Id, "cfg", "server.cfg"), "hostname=x");
        Directory.CreateDirectory(ServerPath.GetServersConfigs(Id));
        File.WriteAllText(ServerPath.GetServersConfigs(Id, "secret.cfg"), "s");

        // The reply object is serialised and parsed again so that its properties can be read
        // whatever its .NET type is.
        using var inside = JsonDocument.Parse(JsonSerializer.Serialize(ApiServer.ReadServerFile(Id, "cfg/server.cfg")));
        Assert.Equal("hostname=x", inside.RootElement.GetProperty("content").GetString());
        // ../configs climbs out of the server files folder into a sibling folder; the reader
        // reports failure and returns no content at all.
        using var outside = JsonDocument.Parse(JsonSerializer.Serialize(ApiServer.ReadServerFile(Id, "../configs/secret.cfg")));
        Assert.False(outside.RootElement.GetProperty("success").GetBoolean());
        Assert.False(outside.RootElement.TryGetProperty("content", out _));
    }
}
