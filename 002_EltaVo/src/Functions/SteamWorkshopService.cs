using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EltaVo.Functions
{
    /// <summary>
    /// One Steam Workshop item as the Web API describes it.
    /// </summary>
    public class WorkshopItemDetails
    {
        public string PublishedFileId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
    }

    /// <summary>
    /// Browses the Steam Workshop through Steam's public Web API. Nothing here throws: a failed
    /// request gives an empty list.
    /// </summary>
    public static class SteamWorkshopService
    {
        /// <summary>Web API root; tests point it at a loopback server.</summary>
        internal static string BaseUrl { get; set; } = "https://api.steampowered.com";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Dedicated-server AppId -> game AppId that owns the Workshop items. These are the
        /// @folder games the mod manager serves.
        /// </summary>
        private static readonly Dictionary<string, string> WorkshopAppIds = new()
        {
            { "223350", "221100" },  // DayZ Server -> DayZ
            { "233780", "107410" },  // ARMA 3 Server -> ARMA 3
            { "33935", "33930" },    // ARMA 2: Operation Arrowhead Dedicated Server -> ARMA 2: OA
        };

        /// <summary>Popular Workshop items per game AppId, shown when the search API gives nothing.</summary>
        private static readonly Dictionary<string, List<string>> CuratedModIds = new()
        {
            // DayZ: CF, Community Online Tools, VPPAdminTools, Dabs Framework, Code Lock,
            // BaseBuildingPlus, Trader, BuilderItems, Expansion Bundle, MuchCarKey
            { "221100", new List<string> { "1559212036", "1564026768", "1828439124", "2545327648", "1646187754", "1710977250", "1590841260", "1565871491", "2572331007", "2049002856" } },
            // ARMA 3: CBA_A3, ACE, Enhanced Movement, RHS AFRF, RHS USAF, TFAR, ACRE2, ZEN, CUP Terrains Core, ALiVE
            { "107410", new List<string> { "450814997", "463939057", "333310405", "843425103", "843577117", "620019431", "751965892", "1779063631", "583496184", "620260972" } },
        };

        public static string ResolveWorkshopAppId(string appId)
        {
            // Unknown ids, including game ids that are already resolved, pass through unchanged.
            return appId != null && WorkshopAppIds.TryGetValue(appId, out var gameAppId) ? gameAppId : appId;
        }

        public static List<string> GetCuratedModIds(string appId)
        {
            return appId != null && CuratedModIds.TryGetValue(ResolveWorkshopAppId(appId), out var ids) ? new List<string>(ids) : new List<string>();
        }

        /// <summary>
        /// One page (1-based) of Workshop items through IPublishedFileService/QueryFiles. That
        /// endpoint needs a Web API key, so without an enabled key in the settings the result is
        /// empty (the mod manager then falls back to the curated list).
        /// </summary>
        public static async Task<List<WorkshopItemDetails>> SearchWorkshopAsync(string appId, string query, string sort, int page, int perPage)
        {
            string key = AppConfig.SteamWebAPIKey;
            if (!AppConfig.SteamWebAPIEnabled || string.IsNullOrWhiteSpace(key))
            {
                return new List<WorkshopItemDetails>();
            }

            // EPublishedFileQueryType: 0 ranked by vote, 1 by publication date, 3 by trend,
            // 9 by total unique subscriptions, 12 by text search.
            int queryType = (sort ?? string.Empty).ToLowerInvariant() switch
            {
                "vote" => 0,
                "mostrecent" => 1,
                "trend" => 3,
                "totaluniquesubscribers" => 9,
                "textsearch" => 12,
                _ => 9
            };

            string url = $"{BaseUrl}/IPublishedFileService/QueryFiles/v1/?key={Uri.EscapeDataString(key)}" +
                $"&query_type={queryType}&page={Math.Max(1, page)}&numperpage={perPage}" +
                $"&appid={Uri.EscapeDataString(appId ?? string.Empty)}&return_metadata=true";
            if (queryType == 3)
            {
                url += "&days=7";
            }
            if (!string.IsNullOrWhiteSpace(query))
            {
                url += "&search_text=" + Uri.EscapeDataString(query.Trim());
            }

            try
            {
                using var response = await Http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    return new List<WorkshopItemDetails>();
                }
                return ParseDetails(await response.Content.ReadAsStringAsync());
            }
            catch
            {
                return new List<WorkshopItemDetails>();
            }
        }

        /// <summary>
        /// Details of the given items through the keyless ISteamRemoteStorage/GetPublishedFileDetails.
        /// Items Steam does not find (deleted, hidden) are left out.
        /// </summary>
        public static async Task<List<WorkshopItemDetails>> FetchItemsDetailsAsync(List<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return new List<WorkshopItemDetails>();
            }

            var form = new List<KeyValuePair<string, string>> { new("itemcount", ids.Count.ToString()) };
            for (int i = 0; i < ids.Count; i++)
            {
                form.Add(new($"publishedfileids[{i}]", ids[i]));
            }

            try
            {
                using var content = new FormUrlEncodedContent(form);
                using var response = await Http.PostAsync($"{BaseUrl}/ISteamRemoteStorage/GetPublishedFileDetails/v1/", content);
                if (!response.IsSuccessStatusCode)
                {
                    return new List<WorkshopItemDetails>();
                }
                return ParseDetails(await response.Content.ReadAsStringAsync());
            }
            catch
            {
                return new List<WorkshopItemDetails>();
            }
        }

        /// <summary>
        /// Both endpoints answer {"response":{"publishedfiledetails":[...]}}; they differ in the
        /// description key and in whether numbers come as strings.
        /// </summary>
        private static List<WorkshopItemDetails> ParseDetails(string json)
        {
            var items = new List<WorkshopItemDetails>();
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("response", out var response) ||
                !response.TryGetProperty("publishedfiledetails", out var details) ||
                details.ValueKind != JsonValueKind.Array)
            {
                return items;
            }

            foreach (var item in details.EnumerateArray())
            {
                // result 1 is EResult OK; anything else (9 = file not found) has no details.
                if (item.TryGetProperty("result", out _) && ReadLong(item, "result") != 1)
                {
                    continue;
                }
                string id = ReadString(item, "publishedfileid");
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                items.Add(new WorkshopItemDetails
                {
                    PublishedFileId = id,
                    Title = ReadString(item, "title")
                });
            }
            return items;
        }

        private static string ReadString(JsonElement item, string name)
        {
            if (!item.TryGetProperty(name, out var value)) return string.Empty;
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? string.Empty,
                JsonValueKind.Number => value.GetRawText(),
                _ => string.Empty
            };
        }

        private static long ReadLong(JsonElement item, string name)
        {
            return long.TryParse(ReadString(item, name), out long result) ? result : 0;
        }
    }
}
