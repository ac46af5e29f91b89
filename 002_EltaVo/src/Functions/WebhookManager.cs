using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EltaVo.Functions
{
    /// <summary>A user webhook shown on the API page.</summary>
    public class WebhookItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
        public string Events { get; set; } = "All";
    }

    /// <summary>
    /// The user's webhooks, kept in one key="value" file in the program-wide configs folder
    /// (configs/webhooks.cfg): <c>webhook_&lt;id&gt;_name</c>, <c>_url</c>, <c>_enabled</c> and <c>_events</c> per webhook.
    /// </summary>
    public static class WebhookManager
    {
        /// <summary>
        /// Keys are built as webhook_&lt;id&gt;_&lt;field&gt;, so this prefix plus an id plus "_"
        /// marks every key that belongs to one webhook.
        /// </summary>
        private const string KeyPrefix = "webhook_";

        /// <summary>
        /// One client is shared by every test and event post. The 10 second timeout turns a hung
        /// endpoint into an exception, which the callers catch.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static string FilePath => ServerPath.GetConfigs("webhooks.cfg");

        /// <summary>Every stored webhook, in the order they were added.</summary>
        public static List<WebhookItem> GetWebhooks()
        {
            var values = KeyValueFile.Read(FilePath);
            // A webhook is listed only when its _url key exists; other fields without a _url key
            // are ignored. The id is the text between prefix and suffix, e.g.
            // "webhook_ab12cd34_url" has 20 characters, so Substring(8, 20 - 8 - 4) gives
            // "ab12cd34". A missing _enabled key reads as "" and counts as enabled.
            return values.Keys
                .Where(k => k.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase) && k.EndsWith("_url", StringComparison.OrdinalIgnoreCase))
                .Select(k => k.Substring(KeyPrefix.Length, k.Length - KeyPrefix.Length - "_url".Length))
                .Select(id => new WebhookItem
                {
                    Id = id,
                    Name = Value(values, id, "name"),
                    Url = Value(values, id, "url"),
                    IsEnabled = Value(values, id, "enabled") != "0",
                    Events = Value(values, id, "events")
                })
                .ToList();
        }

        /// <summary>Stores the webhook under a new id, which is set on the item.</summary>
        public static void AddWebhook(WebhookItem item)
        {
            // The new id is the first 8 lowercase hex digits of a fresh GUID, and it overwrites
            // any id already on the item.
            item.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
            KeyValueFile.Write(FilePath, ToKeys(item));
        }

        public static void RemoveWebhook(string id)
        {
            // The trailing "_" in the prefix keeps removal of id "ab" from touching the keys of id
            // "abc". Matching ignores case.
            KeyValueFile.Remove(FilePath, key => key.StartsWith(KeyPrefix + id + "_", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Replaces the stored webhooks with the given list.</summary>
        public static void SaveWebhooks(IEnumerable<WebhookItem> webhooks)
        {
            // All keys are built in memory first, so the file is only changed after every item has
            // been turned into keys. Items with the same id collapse into one, and the later
            // item's fields win.
            var keys = new Dictionary<string, string>();
            foreach (var item in webhooks)
            {
                // Blank ids are replaced on the caller's items too, so the list shows the ids that
                // were stored.
                if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
                foreach (var pair in ToKeys(item)) keys[pair.Key] = pair.Value;
            }
            // Every webhook_ key is cleared before the write, so webhooks left out of the list are
            // dropped from the file.
            KeyValueFile.Remove(FilePath, key => key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase));
            KeyValueFile.Write(FilePath, keys);
        }

        /// <summary>Posts a short Discord-style test message; true when the endpoint answers 2xx. Never throws.</summary>
        public static async Task<bool> TestWebhook(string url)
        {
            try
            {
                string json = JsonSerializer.Serialize(new
                {
                    username = "TELROVEL-GSM",
                    content = "✅ Test notification from TELROVEL-GSM. This webhook is set up correctly."
                });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // A null url throws here and is caught below, so the result is false rather than
                // an exception.
                using var response = await _http.PostAsync(url.Trim(), content);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.LogError("Webhook test failed", ex);
                return false;
            }
        }

        /// <summary>Posts a server event (Started, Stopped, Crashed) to every enabled webhook whose Events is All or names it. Never throws.</summary>
        public static async Task SendEvent(ServerConfig cfg, string status)
        {
            try
            {
                // Events is a comma list matched after trimming and ignoring case, e.g. "Started,
                // crashed" matches "Crashed". An empty Events value splits into one empty entry
                // and so receives no events. A read or send failure is caught and logged once for
                // the whole batch.
                await Task.WhenAll(GetWebhooks()
                    .Where(w => w.IsEnabled && w.Events.Split(',').Select(e => e.Trim()).Any(e => e.Equals("All", StringComparison.OrdinalIgnoreCase) || e.Equals(status, StringComparison.OrdinalIgnoreCase)))
                    .Select(w => new DiscordWebhook(w.Url, "").Send(cfg.ServerID, cfg.ServerGame, status, cfg.ServerName, cfg.ServerIP, cfg.ServerPort)));
            }
            catch (Exception ex)
            {
                Logger.LogError("Webhook event failed", ex, cfg.ServerID);
            }
        }

        /// <summary>
        /// Null fields are stored as empty text, and the enabled flag is stored as "1" or "0", the
        /// only value GetWebhooks reads as disabled.
        /// </summary>
        private static Dictionary<string, string> ToKeys(WebhookItem item) => new Dictionary<string, string>
        {
            [KeyPrefix + item.Id + "_name"] = item.Name ?? "",
            [KeyPrefix + item.Id + "_url"] = item.Url ?? "",
            [KeyPrefix + item.Id + "_enabled"] = item.IsEnabled ? "1" : "0",
            [KeyPrefix + item.Id + "_events"] = item.Events ?? ""
        };

        /// <summary>
        /// A missing field reads as "", never null.
        /// </summary>
        private static string Value(Dictionary<string, string> values, string id, string field) =>
            values.TryGetValue(KeyPrefix + id + "_" + field, out var value) ? value : "";
    }
}
