/*
 * Checks two pieces of the daemon's HTTP side against a one-shot HttpListener on loopback. The
 * OpenAPI document must come back as JSON with the expected shape. CloudEnrollment.EnrollAsync
 * must post a pairing code and turn either a success reply or an error reply into its result.
 * WithLoopbackServer starts the listener, answers exactly one request with the given handler, and
 * returns whatever the client function produces.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EltaVo.Daemon;
using EltaVo.Functions;
using Xunit;

public class DaemonHttpTests
{
    /// <summary>Answers one request on a free loopback port with <paramref name="respond"/> while <paramref name="client"/> runs.</summary>
    private static async Task<T> WithLoopbackServer<T>(Action<HttpListenerContext> respond, Func<string, Task<T>> client)
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped right away so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // Only the first incoming request is answered. The handler runs only if GetContextAsync
        // completed normally, so it is skipped once the listener has been disposed.
        _ = listener.GetContextAsync().ContinueWith(t => respond(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
        // The client is awaited inside the using scope, so the listener stays open until the reply
        // has been read.
        return await client(prefix);
    }

    private static void Reply(HttpListenerContext ctx, int status, string json)
    {
        byte[] data = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(data);
        // Closing the response sends it and ends the exchange the client is waiting on.
        ctx.Response.Close();
    }

    [Fact]
    public async Task OpenApiSpec_IsJsonWithInAnd200()
    {
        using var http = new HttpClient();
        // The handler serves the spec for any path; the client happens to request swagger.json.
        string json = await WithLoopbackServer(ctx => OpenApiDocs.ServeOpenApiSpec(ctx.Response), url => http.GetStringAsync(url + "swagger.json"));

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The API key security scheme must say the key travels in a header.
        Assert.Equal("header", root.GetProperty("components").GetProperty("securitySchemes").GetProperty("ApiKeyAuth").GetProperty("in").GetString());
        var get = root.GetProperty("paths").GetProperty("/api/v1/servers/{id}").GetProperty("get");
        Assert.Equal("path", get.GetProperty("parameters")[0].GetProperty("in").GetString());
        Assert.Equal("Server details", get.GetProperty("responses").GetProperty("200").GetProperty("description").GetString());
    }

    [Fact]
    public async Task Enroll_ReturnsNodeCredentials_OrTheHubError()
    {
        string path = "", body = "";
        var ok = await WithLoopbackServer(ctx =>
        {
            // Path and body are captured inside the handler and checked only after the client call
            // returns.
            path = ctx.Request.Url!.AbsolutePath;
            body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            Reply(ctx, 200, "{\"success\":true,\"nodeId\":\"node-1\",\"nodeToken\":\"telrovel_nt_abc\"}");
        }, url => CloudEnrollment.EnrollAsync(url, "telrovel-pair-1234", "rig", "v0.1.3"));

        Assert.True(ok.Success, ok.Error);
        Assert.Equal(("node-1", "telrovel_nt_abc"), (ok.NodeId, ok.NodeToken));
        Assert.Equal(CloudEnrollment.EnrollPath, path);
        // The pairing code is sent upper-cased, although it was passed in lower case.
        Assert.Contains("\"pairingCode\":\"TELROVEL-PAIR-1234\"", body);

        var denied = await WithLoopbackServer(ctx => Reply(ctx, 403, "{\"success\":false,\"error\":\"Pairing code expired.\"}"),
            url => CloudEnrollment.EnrollAsync(url, "code", null, "v0.1.3"));
        Assert.False(denied.Success);
        // On a non-2xx reply the HTTP status and the error field of the hub's JSON are passed
        // through to the result.
        Assert.Equal((403, "Pairing code expired."), (denied.StatusCode, denied.Error));
    }
}
