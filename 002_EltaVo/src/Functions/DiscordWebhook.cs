/*
 * Builds a Discord webhook message for one server status change and posts it as JSON. The URL, the
 * optional custom text and the optional username are fixed at construction. Each Send call builds
 * one embed with the server's name, id, game and address, and picks its title symbol and colour
 * from the status. Every failure goes to the log, so a caller awaiting Send never sees an
 * exception.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace EltaVo.Functions
{
    /// <summary>
    /// Posts a server's status (Started, Stopped, Crashed) to a Discord webhook. Errors are logged, never thrown.
    /// </summary>
    public class DiscordWebhook
    {
        /// <summary>
        /// One client is shared by every instance and call. The 15-second timeout bounds each post,
        /// and a timeout surfaces as an exception that the catch below logs.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private readonly string _webhookUrl;
        private readonly string _customMessage;
        private readonly string _username;

        /// <param name="username">The name the message is posted under; empty keeps the webhook's own name.</param>
        public DiscordWebhook(string webhookUrl, string customMessage, string username = "")
        {
            _webhookUrl = webhookUrl;
            _customMessage = customMessage;
            _username = username;
        }

        public async Task Send(string serverId, string game, string status, string name, string ip, string port)
        {
            // With no URL, alerts are off for this server and the call completes without posting
            // anything.
            if (string.IsNullOrWhiteSpace(_webhookUrl)) return;

            // The serializer options below drop null username and content members. Discord then
            // receives no such key, keeps the webhook's own name and shows no text above the
            // embed.
            var payload = new
            {
                username = string.IsNullOrWhiteSpace(_username) ? null : _username,
                content = string.IsNullOrWhiteSpace(_customMessage) ? null : _customMessage,
                embeds = new[]
                {
                    new
                    {
                        // For example, status "Started" gives the title "🟢 Server Started".
                        title = $"{StatusEmoji(status)} Server {status}",
                        color = StatusColor(status),
                        fields = new[]
                        {
                            new { name = "Server Name", value = Value(name), inline = false },
                            new { name = "Server ID", value = Value(serverId), inline = true },
                            new { name = "Game", value = Value(game), inline = true },
                            new { name = "Address", value = $"{Value(ip)}:{Value(port)}", inline = true }
                        },
                        timestamp = DateTime.UtcNow.ToString("o")
                    }
                }
            };

            try
            {
                string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The URL is trimmed, so one pasted with stray spaces or a trailing newline still
                // posts.
                using var response = await _http.PostAsync(_webhookUrl.Trim(), content);
                // An HTTP error answer is logged as a warning with its status code and reason, and
                // nothing is retried.
                if (!response.IsSuccessStatusCode)
                    Logger.Log(serverId, $"[WARN] Discord webhook answered {(int)response.StatusCode} {response.ReasonPhrase}");
            }
            catch (Exception ex)
            {
                Logger.LogError("Discord webhook failed", ex, serverId);
            }
        }

        // Discord shows an empty field value as an error, so blanks become "-".
        private static string Value(string text) => string.IsNullOrWhiteSpace(text) ? "-" : text;

        /// <summary>
        /// Any status other than the three named ones gets the last colour.
        /// </summary>
        private static int StatusColor(string status) => status switch
        {
            "Started" => 0x2ECC71,
            "Stopped" => 0xE74C3C,
            "Crashed" => 0x992D22,
            _ => 0x95A5A6
        };

        /// <summary>
        /// Unknown statuses share the last symbol, so the title still reads "&lt;symbol&gt; Server
        /// &lt;status&gt;".
        /// </summary>
        private static string StatusEmoji(string status) => status switch
        {
            "Started" => "🟢",
            "Stopped" => "🔴",
            "Crashed" => "💥",
            _ => "ℹ️"
        };
    }
}
