/*
 * Checks SteamWorkshopService's HTTP calls against a one-shot local HttpListener that returns
 * canned JSON, and also checks its app id mapping. Serve points the static BaseUrl at the listener
 * for a single call, then returns the request path and body along with the parsed result. Each
 * test can therefore assert both what was sent and what was parsed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EltaVo.Functions;
using Xunit;

public class SteamWorkshopServiceTests
{
    // Serves one canned JSON answer on loopback and records the request it got.
    private static async Task<(string Url, string Body, T Result)> Serve<T>(string json, Func<Task<T>> call)
    {
        // HttpListener cannot choose its own port, so a TcpListener on port 0 finds a free one and
        // releases it for the HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // BaseUrl is static, so the old value is restored in finally even when the call throws.
        string oldBase = SteamWorkshopService.BaseUrl;
        SteamWorkshopService.BaseUrl = $"http://127.0.0.1:{port}";
        try
        {
            // The server task handles exactly one request and runs at the same time as the call
            // under test.
            var serving = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
                return (ctx.Request.RawUrl ?? "", body);
            });
            T result = await call();
            // The ten-second wait makes a request that never arrives fail with a timeout instead
            // of hanging the test.
            var (url, reqBody) = await serving.WaitAsync(TimeSpan.FromSeconds(10));
            return (url, reqBody, result);
        }
        finally
        {
            SteamWorkshopService.BaseUrl = oldBase;
        }
    }

    [Fact]
    public async Task FetchItemsDetails_PostsIdsAndParsesFoundItems()
    {
        // The second entry has result 9 rather than 1, so only the first item should come back.
        const string json = """
            {"response":{"result":1,"resultcount":2,"publishedfiledetails":[
              {"publishedfileid":"1559212036","result":1,"consumer_app_id":221100,"file_size":1048576,
               "preview_url":"https://example.invalid/cf.jpg","title":"CF","description":"Community Framework","subscriptions":900000},
              {"publishedfileid":"42","result":9}
            ]}}
            """;
        var (url, body, items) = await Serve(json, () => SteamWorkshopService.FetchItemsDetailsAsync(new List<string> { "1559212036", "42" }));

        Assert.EndsWith("/ISteamRemoteStorage/GetPublishedFileDetails/v1/", url);
        // The ids are sent in a form-encoded POST body as itemcount plus indexed publishedfileids
        // keys, with the key's brackets URL-encoded.
        Assert.Contains("itemcount=2", body);
        Assert.Contains(WebUtility.UrlEncode("publishedfileids[1]") + "=42", body);
        var item = Assert.Single(items);
        Assert.Equal("1559212036", item.PublishedFileId);
        Assert.Equal("CF", item.Title);
    }

    [Fact]
    public async Task SearchWorkshop_NeedsEnabledKeyAndParsesQueryFiles()
    {
        try
        {
            // With a key set but the API switched off, search must return an empty list.
            AppConfig.SteamWebAPIKey = "TESTKEY";
            AppConfig.SteamWebAPIEnabled = false;
            Assert.Empty(await SteamWorkshopService.SearchWorkshopAsync("221100", "", "totaluniquesubscribers", 1, 15));

            AppConfig.SteamWebAPIEnabled = true;
            const string json = """
                {"response":{"total":1,"publishedfiledetails":[
                  {"result":1,"publishedfileid":"1564026768","creator_appid":221100,"file_size":"2048",
                   "preview_url":"https://example.invalid/cot.jpg","title":"Community Online Tools","file_description":"Admin tools","subscriptions":500}
                ]}}
                """;
            // The sort name "trend" must become query_type=3, and the space in the search text
            // must be sent as %20.
            var (url, _, items) = await Serve(json, () => SteamWorkshopService.SearchWorkshopAsync("221100", "admin tools", "trend", 2, 15));

            Assert.Contains("/IPublishedFileService/QueryFiles/v1/?key=TESTKEY", url);
            Assert.Contains("query_type=3", url);
            Assert.Contains("page=2", url);
            Assert.Contains("appid=221100", url);
            Assert.Contains("search_text=admin%20tools", url);
            var item = Assert.Single(items);
            Assert.Equal("1564026768", item.PublishedFileId);
            Assert.Equal("Community Online Tools", item.Title);
        }
        finally
        {
            // These settings are static, so they are reset for the tests that follow.
            AppConfig.SteamWebAPIKey = "";
            AppConfig.SteamWebAPIEnabled = false;
        }
    }

    [Fact]
    public void ResolveWorkshopAppId_MapsServerIdsAndPassesOthersThrough()
    {
        // The two server app ids map to other ids. Any id outside the mapping passes through
        // unchanged, including one that is already a mapped target.
        Assert.Equal("221100", SteamWorkshopService.ResolveWorkshopAppId("223350"));
        Assert.Equal("107410", SteamWorkshopService.ResolveWorkshopAppId("233780"));
        Assert.Equal("892970", SteamWorkshopService.ResolveWorkshopAppId("892970"));
        Assert.Equal("221100", SteamWorkshopService.ResolveWorkshopAppId("221100"));
    }
}
