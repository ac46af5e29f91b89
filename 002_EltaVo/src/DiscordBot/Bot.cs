/*
 * Runs one Discord bot per bot id. It starts a socket client with the token read from
 * configuration and drops to unprivileged intents if the message-content intent is refused. On
 * Ready it launches background work for slash-command registration, presence updates and a live
 * telemetry dashboard message, all sharing one cancellation token source that each Ready replaces
 * and Stop cancels. Stop waits for the dashboard loop, overwrites the dashboard message with an
 * offline embed, then tears the client down. Server alerts go to a channel configured per server
 * and per bot, and a static broadcast sends them through every registered bot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Discord;
using Discord.WebSocket;
using EltaVo.Functions;

namespace EltaVo.DiscordBot
{
    public class Bot
    {
        /// <summary>
        /// Current socket client. It is null before Start, after Stop, and briefly while a 4014
        /// fallback rebuilds it; the background loops end when they see it null.
        /// </summary>
        private DiscordSocketClient? _client;
        private Commands? _commands;
        private string? _donorType;
        private SocketTextChannel? _dashboardTextChannel;
        /// <summary>
        /// Dashboard message that each refresh edits in place. It is reset to null when an edit
        /// gets a 404, so the next refresh posts a new message.
        /// </summary>
        private IUserMessage? _dashboardMessage;
        /// <summary>
        /// Replaced on every Ready event. Cancelling it ends the presence loop, the dashboard loop
        /// and any command registration still in its start-up delay.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private Task? _dashboardTask;
        private readonly string _botId;
        /// <summary>
        /// A 0/1 flag flipped with Interlocked.Exchange, so at most one fallback to unprivileged
        /// intents happens per Start. This holds whether the disconnect handler or a login failure
        /// triggers it.
        /// </summary>
        private int _fallback4014Triggered = 0;

        public string BotId => _botId;

        public Bot(string botId = "default")
        {
            _botId = botId;
            Configs.CreateConfigs(_botId);
        }

        public async Task<bool> Start()
        {
            string token = Configs.GetBotToken(_botId);
            // A missing or blank token returns false before any client is created.
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // Cleared so a new Start can fall back again even if an earlier run already used its
            // one fallback.
            _fallback4014Triggered = 0;
            return await StartWithIntents(token, true);
        }

        private async Task<bool> StartWithIntents(string token, bool withMessageContent)
        {
            try
            {
                // Any previous client is stopped and disposed first, with errors ignored, so a
                // broken client cannot block a restart.
                if (_client != null)
                {
                    try { await _client.StopAsync(); } catch { }
                    try { _client.Dispose(); } catch { }
                    _client = null;
                }

                var intents = GatewayIntents.AllUnprivileged;
                if (withMessageContent)
                {
                    intents |= GatewayIntents.MessageContent;
                }

                var config = new DiscordSocketConfig
                {
                    GatewayIntents = intents
                };

                var client = new DiscordSocketClient(config);
                _client = client;
                client.Ready += OnBotReady;

                if (withMessageContent)
                {
                    // The handler is attached only on the privileged attempt, so the unprivileged
                    // client never tries another fallback.
                    client.Disconnected += async ex =>
                    {
                        // Close code 4014 is detected on the exception itself, on its inner
                        // exception, or as text anywhere in the exception string.
                        if ((ex as Discord.Net.WebSocketClosedException)?.CloseCode == 4014 ||
                            (ex?.InnerException as Discord.Net.WebSocketClosedException)?.CloseCode == 4014 ||
                            ex?.ToString().Contains("4014") == true)
                        {
                            // Exchange returns the old value, so only the first 4014 seen acts.
                            // Later disconnects of this client do nothing more.
                            if (Interlocked.Exchange(ref _fallback4014Triggered, 1) == 0)
                            {
                                Logger.Log(Logger.Type.DISCORD, $"[DiscordBot:{_botId}] Disallowed intent 4014 detected (Message Content Intent not toggled in Discord Developer Portal). Auto-falling back to AllUnprivileged...");
                                
                                try { await client.StopAsync(); } catch { }
                                try { client.Dispose(); } catch { }
                                // _client is cleared only if it still points at this client, so a
                                // newer client created meanwhile is not lost.
                                if (_client == client)
                                {
                                    _client = null;
                                }
                                
                                // The restart is fire-and-forget. Its true/false result is not
                                // observed, and its own catch logs any failure.
                                _ = StartWithIntents(token, false);
                            }
                        }
                    };
                }

                await client.LoginAsync(TokenType.Bot, token);
                await client.StartAsync();

                // Commands is created only after StartAsync. The Ready background task and the
                // JoinedGuild handler both null-check it, because Ready may fire before this
                // assignment.
                _commands = new Commands(client, _botId);

                // A guild joined after start-up gets its guild slash commands registered at once.
                client.JoinedGuild += async guild =>
                {
                    if (_commands != null)
                    {
                        await _commands.RegisterGuildSlashCommandsAsync(guild);
                    }
                };

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DiscordBot:{_botId}] Login failed", ex, Logger.Type.DISCORD);
                // A login failure with message content retries once without it, sharing the flag
                // with the disconnect path so the two never both restart. A failure on the
                // unprivileged attempt returns false.
                if (withMessageContent && Interlocked.Exchange(ref _fallback4014Triggered, 1) == 0)
                {
                    return await StartWithIntents(token, false);
                }
            }

            return false;
        }

        private async Task OnBotReady()
        {
            // Ready can fire again after a reconnect. Each time, the previous loops are cancelled
            // and a fresh set is started.
            Logger.Log(Logger.Type.DISCORD, $"[DiscordBot:{_botId}] Bot is ONLINE as {_client!.CurrentUser.Username}#{_client.CurrentUser.Discriminator} (ID: {_client.CurrentUser.Id})");

            // Cancel any existing background tasks
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;

            // Register slash commands as a background task so it doesn't block the bot Ready handler
            _ = Task.Run(async () =>
            {
                // The delay uses the token. If Ready fires again or Stop runs within two seconds,
                // the delay throws and this round of registration is skipped.
                await Task.Delay(2000, token);
                if (_commands != null)
                {
                    await _commands.RegisterSlashCommandsAsync();
                }
            }, token);

            // Start presence monitor loop (runs every 60s)
            _ = Task.Run(() => StartDiscordPresenceUpdate(token), token);

            // Start dynamic embed dashboard loop
            _dashboardTask = Task.Run(() => StartDashboardRefresh(token), token);
        }

        private async Task StartDiscordPresenceUpdate(CancellationToken token)
        {
            // The loop also ends once the client is nulled by Stop or a fallback. A replacement
            // client gets its own loop from its own Ready event.
            while (!token.IsCancellationRequested && _client != null && _client.CurrentUser != null)
            {
                try
                {
                    int total = GameManager.Servers.Count;
                    // Only the exact status "Started" counts as active. For example, five servers
                    // with three started shows 3/5.
                    int active = GameManager.Servers.Count(s => s.Status == "Started");
                    await _client.SetGameAsync($"56K-GSM • {active}/{total} Online", null, ActivityType.Playing);
                }
                catch (Exception) { }

                try
                {
                    // Cancellation throws here and breaks the loop at once instead of waiting out
                    // the minute.
                    await Task.Delay(60_000, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async Task StartDashboardRefresh(CancellationToken token)
        {
            string dashboardChannelString = Configs.GetDashboardChannel(_botId);
            // An empty or non-numeric channel setting disables the dashboard entirely for this
            // bot.
            if (!ulong.TryParse(dashboardChannelString, out ulong channelId))
            {
                return;
            }

            // Wait for Discord cache to synchronize guild metadata
            await Task.Delay(3000, token);

            try
            {
                // The first guild that contains the channel id is used.
                foreach (SocketGuild guild in _client!.Guilds)
                {
                    var channel = guild.GetTextChannel(channelId);
                    if (channel != null)
                    {
                        _dashboardTextChannel = channel;
                        break;
                    }
                }

                if (_dashboardTextChannel != null)
                {
                    // Attempt to find an existing dashboard message from the bot to edit
                    try
                    {
                        var messages = await _dashboardTextChannel.GetMessagesAsync(10).FlattenAsync();
                        // Only the bot's own messages among the last ten are considered, and the
                        // first one returned is treated as the newest.
                        var oldBotMsgs = messages.Where(m => m.Author.Id == _client.CurrentUser.Id).ToList();
                        
                        // The newest is kept before the delete, which fails for messages older than
                        // two weeks.
                        if (oldBotMsgs.Any())
                        {
                            _dashboardMessage = oldBotMsgs.First() as IUserMessage;
                        }

                        // Every other old bot message is removed, so only one dashboard remains to
                        // edit.
                        if (oldBotMsgs.Count > 1)
                        {
                            await _dashboardTextChannel.DeleteMessagesAsync(oldBotMsgs.Skip(1));
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DiscordBot:{_botId}] Error locating dashboard channel", ex, Logger.Type.DISCORD);
            }

            // If no guild holds the channel, the refresh loop never starts.
            if (_dashboardTextChannel == null)
            {
                return;
            }

            // Initialize Metrics Engine
            var system = new SystemMetrics();

            // Warm up CPU/RAM/Disk counters in background threads
            await Task.Run(() => system.GetCPUStaticInfo());
            await Task.Run(() => system.GetRAMStaticInfo());
            await Task.Run(() => system.GetDiskStaticInfo());

            // The refresh rate is clamped to 3 to 300 seconds. A setting of 1 becomes 3, 600
            // becomes 300, and 30 stays 30.
            int refreshRate = Math.Max(3, Math.Min(300, Configs.GetDashboardRefreshRate(_botId)));

            while (!token.IsCancellationRequested && _client != null && _client.CurrentUser != null)
            {
                // Any exception in one iteration is swallowed. The loop then waits and tries again
                // on the next tick.
                try
                {
                    // Get live OS metrics
                    double cpuUsage = await Task.Run(() => system.GetCPUUsage());
                    double ramUsage = await Task.Run(() => system.GetRAMUsage());
                    double diskUsage = await Task.Run(() => system.GetDiskUsage());

                    // Game Server Telemetry
                    int totalServers = GameManager.Servers.Count;
                    int activeServers = GameManager.Servers.Count(s => s.Status == "Started");
                    int totalPlayers = 0;

                    foreach (var s in GameManager.Servers)
                    {
                        // Player text is summed leniently. "7" adds 7, "4/16" adds the 4 before
                        // the slash, and "abc" or "x/16" adds nothing.
                        if (int.TryParse(s.Players, out int p))
                        {
                            totalPlayers += p;
                        }
                        else if (!string.IsNullOrWhiteSpace(s.Players) && s.Players.Contains('/'))
                        {
                            if (int.TryParse(s.Players.Split('/')[0].Trim(), out int pc))
                            {
                                totalPlayers += pc;
                            }
                        }
                    }

                    // Generate compact progress bars
                    string cpuBar = GetCompactBar(cpuUsage, 10);
                    string ramBar = GetCompactBar(ramUsage, 10);
                    string diskBar = GetCompactBar(diskUsage, 10);

                    string ramInfo = SystemMetrics.GetMemoryRatioString(ramUsage, system.RAMTotalSize);
                    string diskInfo = SystemMetrics.GetDiskRatioString(diskUsage, system.DiskTotalSize);

                    // Combine standard console-style lines
                    string integratedDashboard = "```ini\n" +
                                                 $"[NODE]    {Environment.MachineName,-16} STATUS = ONLINE\n" +
                                                 $"[CPU]     [{cpuBar}] {(int)cpuUsage,3}%\n" +
                                                 $"[MEMORY]  [{ramBar}] {ramInfo}\n" +
                                                 $"[STORAGE] [{diskBar}] {diskInfo}\n" +
                                                 "```";

                    // Determine Accent Color (Amber Gold when active, Sky Blue when idle)
                    Color accentColor = activeServers > 0 ? new Color(0xE8, 0xA0, 0x20) : new Color(0x38, 0xBD, 0xF8);

                    // Construct high-end embed
                    var embed = new EmbedBuilder()
                        .WithAuthor(a => a.WithName("56K-GSM COMMAND CENTER • LIVE TELEMETRY"))
                        .WithTitle($"⚡ Host Node: {Environment.MachineName}")
                        .WithDescription(integratedDashboard)
                        .WithColor(accentColor)
                        .AddField("🟢 Active Fleet", $"`{activeServers} / {totalServers} Online`", inline: true)
                        .AddField("👥 Players Online", $"`{totalPlayers} Active`", inline: true)
                        .AddField("⏱️ Sync Rate", $"`Every {refreshRate}s`", inline: true);

                    // List individual servers neatly formatted
                    if (GameManager.Servers.Count == 0)
                    {
                        embed.AddField("📋 Server Fleet", "_No dedicated game servers provisioned on this node._", inline: false);
                    }
                    else
                    {
                        // Only the first twelve servers get fields; the rest are left out of the
                        // embed.
                        foreach (var server in GameManager.Servers.Take(12)) // Limit to 12 to fit within Discord embed constraints
                        {
                            bool isRunning = server.Status == "Started";
                            // These four transitional statuses show in yellow with their own name.
                            // Any other non-"Started" status shows as offline.
                            bool isBusy = server.Status == "Starting" || server.Status == "Updating" || server.Status == "Stopping" || server.Status == "Restarting";

                            string statusBadge = isRunning ? "🟢 ONLINE" : (isBusy ? $"🟡 {server.Status.ToUpperInvariant()}" : "🔴 OFFLINE");
                            string playersStr = string.IsNullOrWhiteSpace(server.Players) ? "0" : server.Players;
                            // A blank IP is shown as loopback and a blank port as N/A. The real
                            // server values are left unchanged.
                            string ipStr = string.IsNullOrWhiteSpace(server.IP) ? "127.0.0.1" : server.IP;
                            string portStr = string.IsNullOrWhiteSpace(server.Port) ? "N/A" : server.Port;

                            embed.AddField(
                                $"{(isRunning ? "🟢" : (isBusy ? "🟡" : "🔴"))} Slot #{server.ID} — {server.Name}",
                                $"🎮 **{server.Game}**\n`{statusBadge}` • `{ipStr}:{portStr}` • `Players: {playersStr}`",
                                inline: false
                            );
                        }
                    }

            embed.WithFooter(footer => footer.WithText("56K-GSM v0.1.3 • Slash Commands: /list /start /stop /status"));
                    embed.WithCurrentTimestamp();

                    // Send or modify
                    if (_dashboardMessage == null)
                    {
                        // The sent message is kept so that later refreshes edit it instead of
                        // posting again.
                        _dashboardMessage = await _dashboardTextChannel.SendMessageAsync(embed: embed.Build());
                    }
                    else
                    {
                        // A dashboard message deleted in Discord is posted again on the next refresh.
                        try { await _dashboardMessage.ModifyAsync(m => m.Embed = embed.Build()); }
                        catch (Discord.Net.HttpException ex) when (ex.HttpCode == System.Net.HttpStatusCode.NotFound) { _dashboardMessage = null; }
                    }
                }
                catch (Exception) { }

                try
                {
                    // refreshRate is in seconds. At the 300 cap this is 300000 ms, well inside int
                    // range.
                    await Task.Delay(refreshRate * 1000, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns silently when the client is not connected, when the alert channel setting is
        /// missing or non-numeric, or when no guild holds that channel.
        /// </summary>
        public async Task SendServerAlertAsync(string serverId, string eventTitle, string statusBadge, Color color)
        {
            if (_client == null || _client.ConnectionState != ConnectionState.Connected)
            {
                return;
            }

            try
            {
                // The default bot reads the key "discordalertchannel", while a bot with id "b2"
                // reads "discordalertchannel_b2". Each bot can therefore alert to a different
                // channel.
                string botSuffix = _botId.Equals("default", StringComparison.OrdinalIgnoreCase) ? "" : $"_{_botId}";
                string alertChannelStr = ServerConfig.GetSetting(serverId, $"discordalertchannel{botSuffix}");
                if (!ulong.TryParse(alertChannelStr, out ulong alertChannelId))
                {
                    return;
                }

                SocketTextChannel? targetChannel = null;
                foreach (SocketGuild guild in _client.Guilds)
                {
                    var channel = guild.GetTextChannel(alertChannelId);
                    if (channel != null)
                    {
                        targetChannel = channel;
                        break;
                    }
                }

                if (targetChannel == null)
                {
                    return;
                }

                var serverInfo = GameManager.Servers.FirstOrDefault(s => s.ID == serverId);
                var serverName = serverInfo?.Name ?? $"Server #{serverId}";
                var gameName = serverInfo?.Game ?? "Dedicated Server";
                // An unknown server id shows N/A. A known server with a blank IP falls back to
                // loopback, and its port is used as stored.
                var ipPort = serverInfo != null ? (string.IsNullOrWhiteSpace(serverInfo.IP) ? "127.0.0.1" : serverInfo.IP) + ":" + serverInfo.Port : "N/A";

                var embed = new EmbedBuilder()
                    .WithAuthor(a => a.WithName("56K-GSM SERVER ALERT"))
                    .WithTitle($"{eventTitle} — [#{serverId}] {serverName}")
                    .WithDescription($"🎮 **{gameName}**\n`{statusBadge}` • `{ipPort}` • `Host: {Environment.MachineName}`")
                    .WithColor(color)
                    .WithFooter(f => f.WithText("56K-GSM v0.1.3"))
                    .WithCurrentTimestamp();

                await targetChannel.SendMessageAsync(embed: embed.Build());
            }
            catch (Exception ex)
            {
                // Failures are logged with the message only and never rethrown, so the caller's
                // fire-and-forget task cannot fault.
                Logger.Log(Logger.Type.DISCORD, $"[DiscordBot:{_botId}] Failed to send server alert for #{serverId}: {ex.Message}");
            }
        }

        public static void BroadcastServerAlert(string serverId, string eventTitle, string statusBadge, Color color)
        {
            foreach (var bot in GameManager.DiscordBots)
            {
                // Each send is fire-and-forget. The broadcast returns without waiting, and one
                // bot's failure is caught inside its own call.
                _ = bot.Value.SendServerAlertAsync(serverId, eventTitle, statusBadge, color);
            }
        }

        public void SetDonorType(string donorType)
        {
            _donorType = donorType;
        }

        /// <summary>
        /// Does nothing if the client was never started or is already stopped. Otherwise it cancels
        /// the loops, marks the dashboard offline and then shuts the client down in that order.
        /// </summary>
        public async Task Stop()
        {
            if (_client == null)
            {
                return;
            }

            // Stop background task loops; a dashboard refresh already under way finishes its edit
            // before the offline embed replaces it.
            try
            {
                _cancellationTokenSource?.Cancel();
                // Only the dashboard task is awaited. The presence loop and delayed command
                // registration simply observe the cancelled token.
                if (_dashboardTask != null) await _dashboardTask;
            }
            catch (Exception) { }

            // Replace dashboard embed with offline state
            if (_dashboardMessage != null)
            {
                try
                {
                    EmbedBuilder offlineEmbed = new EmbedBuilder()
                        .WithAuthor(a => a.WithName("56K-GSM COMMAND CENTER • TELEMETRY OFFLINE"))
                        .WithTitle($"🔴 Host Node: {Environment.MachineName}")
                        .WithDescription($"```ini\n[NODE]    {Environment.MachineName,-16} STATUS = OFFLINE (DAEMON STOPPED)\n```")
                        .WithColor(Color.Red)
                        .WithFooter(f => f.WithText("56K-GSM v0.1.3 • Daemon Closed"))
                        .WithCurrentTimestamp();

                    await _dashboardMessage.ModifyAsync(m => m.Embed = offlineEmbed.Build());
                }
                catch { }
            }

            // Each teardown step is guarded on its own, so one failure does not skip the rest, and
            // _client is nulled regardless.
            try { await _client.SetStatusAsync(UserStatus.Invisible); } catch { }
            try { await _client.LogoutAsync(); } catch { }
            try { await _client.StopAsync(); } catch { }
            try { _client.Dispose(); } catch { }
            _client = null;
        }

        public string GetInviteLink()
        {
            // Returns an empty string until the client is logged in and CurrentUser is available.
            if (_client != null && _client.CurrentUser != null)
            {
                return $"https://discord.com/api/oauth2/authorize?client_id={_client.CurrentUser.Id}&permissions=67497024&scope=bot%20applications.commands";
            }
            return string.Empty;
        }

        public static string GetCompactBar(double progress, int blocks = 10)
        {
            // Percent is scaled to blocks and clamped to 0 through blocks. With 10 blocks, 47.3
            // gives 4.73, which rounds to 5 filled and 5 empty; 45 gives 4.5, which rounds to even
            // 4; and 130 clamps to 10.
            int filled = Math.Max(0, Math.Min(blocks, (int)Math.Round((progress / 100.0) * blocks)));
            return new string('█', filled) + new string('░', blocks - filled);
        }

        public static string GetProgressBar(double progress)
        {
            // Twelve blocks are wrapped in brackets and backticks so Discord renders the bar as
            // inline code.
            return "`[" + GetCompactBar(progress, 12) + "]`";
        }
    }
}
