/*
 * Covers WebhookManager: sending a test message, firing on server events, and keeping the webhook
 * list in webhooks.cfg under the configs folder. The tests answer webhook posts with loopback
 * HttpListeners on ports found by FreeLoopbackPrefix. The event test adds a row to the static
 * GameManager.Servers and removes it afterwards, together with the saved webhooks file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EltaVo;
using EltaVo.Functions;
using EltaVo.Tests;
using Xunit;

public class WebhookTests
{
    /// <summary>
    /// Binds port 0 to learn a free port, then releases it. A prefix that nothing listens on also
    /// serves as an unreachable target.
    /// </summary>
    private static string FreeLoopbackPrefix()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    [Fact]
    public async Task TestWebhook_TrueOn2xx_FalseOn404AndUnreachable()
    {
        string prefix = FreeLoopbackPrefix();
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        string body = "";
        // Answers the first request with 204 and the second with 404, keeping the body each time.
        var serve = Task.Run(async () =>
        {
            foreach (int status in new[] { 204, 404 })
            {
                var ctx = await listener.GetContextAsync();
                body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                ctx.Response.StatusCode = status;
                ctx.Response.Close();
            }
        });

        // A 2xx reply counts as success, and the posted JSON must carry a non-empty content field.
        Assert.True(await WebhookManager.TestWebhook(prefix + "hook"));
        using (var doc = JsonDocument.Parse(body))
            Assert.False(string.IsNullOrWhiteSpace(doc.RootElement.GetProperty("content").GetString()));
        Assert.False(await WebhookManager.TestWebhook(prefix + "hook"));
        await serve;

        // A port with no listener and a malformed URL must both yield false rather than throw.
        Assert.False(await WebhookManager.TestWebhook(FreeLoopbackPrefix()));
        Assert.False(await WebhookManager.TestWebhook("not a url"));
    }

    [Fact]
    public async Task StoppingAServer_PostsToEnabledWebhooksForThatEvent()
    {
        using var root = new TempServersRoot();
        var config = new ServerConfig();
        config.CreateServerDirectory();
        // Status Started gives StopServer a running row to stop.
        var row = new ServerTable { ID = config.ServerID, Status = "Started" };
        GameManager.Servers.Add(row);
        string prefix = FreeLoopbackPrefix();
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var posts = new System.Collections.Concurrent.ConcurrentBag<string>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                posts.Add(ctx.Request.Url!.AbsolutePath + " " + new StreamReader(ctx.Request.InputStream).ReadToEnd());
                ctx.Response.Close();
            }
        });
        try
        {
            // Only enabled webhooks whose events include Stopped or All should fire. "all" and
            // "named" qualify; "off" is disabled and "crash" listens only for Crashed.
            foreach (var (name, enabled, events) in new[] { ("all", true, "All"), ("named", true, "Started, Stopped"), ("off", false, "All"), ("crash", true, "Crashed") })
                WebhookManager.AddWebhook(new WebhookItem { Name = name, Url = prefix + name, IsEnabled = enabled, Events = events });

            await GameManager.StopServer(config.ServerID);
            // Waits up to 40 × 50 ms (2 s) for the two expected posts, then 300 ms more so that
            // any unwanted extra post is also recorded before the check.
            for (int i = 0; i < 40 && posts.Count < 2; i++) await Task.Delay(50);
            await Task.Delay(300);
            Assert.Equal(new[] { "/all", "/named" }, posts.Select(p => p.Split(' ')[0]).OrderBy(p => p));
            Assert.All(posts, p => Assert.Contains("Server Stopped", p));
        }
        finally
        {
            GameManager.Servers.Remove(row);
            File.Delete(ServerPath.GetConfigs("webhooks.cfg"));
        }
    }

    [Fact]
    public void Webhooks_AddListRemoveSave_RoundTripThroughConfigsFile()
    {
        string path = ServerPath.GetConfigs("webhooks.cfg");
        try
        {
            // The quotes in the name and the & in the URL must survive a save and reload
            // unchanged.
            var first = new WebhookItem { Name = "Alerts \"main\"", Url = "https://example.invalid/a?x=1&y=2", IsEnabled = true, Events = "All" };
            WebhookManager.AddWebhook(first);
            WebhookManager.AddWebhook(new WebhookItem { Name = "Ops", Url = "https://example.invalid/b", IsEnabled = false, Events = "Crashed" });

            var list = WebhookManager.GetWebhooks();
            Assert.Equal(new[] { "Alerts \"main\"", "Ops" }, list.Select(w => w.Name));
            // Ids assigned when items are added are kept across reloads.
            Assert.Equal(first.Id, list[0].Id);
            Assert.Equal("https://example.invalid/a?x=1&y=2", list[0].Url);
            Assert.False(list[1].IsEnabled);
            Assert.Equal("Crashed", list[1].Events);

            WebhookManager.RemoveWebhook(first.Id);
            Assert.Equal(new[] { "Ops" }, WebhookManager.GetWebhooks().Select(w => w.Name));

            var edited = WebhookManager.GetWebhooks();
            edited[0].Name = "Ops renamed";
            // The new item is created without an Id, and after saving it must have one.
            edited.Add(new WebhookItem { Name = "New", Url = "https://example.invalid/c" });
            WebhookManager.SaveWebhooks(edited);

            var saved = WebhookManager.GetWebhooks();
            Assert.Equal(new[] { "Ops renamed", "New" }, saved.Select(w => w.Name));
            Assert.Equal(edited[0].Id, saved[0].Id);
            Assert.False(string.IsNullOrEmpty(saved[1].Id));

            // Saving an empty list must leave no webhooks behind.
            WebhookManager.SaveWebhooks(new List<WebhookItem>());
            Assert.Empty(WebhookManager.GetWebhooks());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
