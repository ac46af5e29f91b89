/*
 * Connects a Discord client to the game-server manager so that chat messages, slash commands and
 * autocomplete requests can list, inspect, start, stop, restart, update, back up and send console
 * commands to servers. The constructor subscribes three event handlers. The slash and chat
 * handlers each turn their input into an action and a server query, check the user against the
 * per-bot admin list, and then call the same static helpers. ResolveServer maps a free-text query
 * to one server; the Build*Embed methods render read-only views. The Execute* methods return
 * either an embed or an error string, launching the actual GameManager work in the background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Discord;
using Discord.WebSocket;
using EltaVo;
using EltaVo.Functions;

namespace EltaVo.DiscordBot
{
    /// <summary>
    /// Handles one bot instance. Every reply goes back to the channel or interaction that triggered
    /// it, and per-bot settings are looked up by the bot's id on each event.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// Shared by the three handlers for the events they subscribe to and for the bot's own user
        /// id, which is used to detect self-messages and mentions.
        /// </summary>
        private readonly DiscordSocketClient _client;
        /// <summary>
        /// Key passed to Configs for this bot's prefix, admin id list and dashboard channel, and
        /// tagged into every log line so several bots can share one log.
        /// </summary>
        private readonly string _botId;

        /// <summary>
        /// Subscribing here means handlers fire as soon as the client raises events. Slash commands
        /// still have to be registered separately through RegisterSlashCommandsAsync.
        /// </summary>
        public Commands(DiscordSocketClient client, string botId = "default")
        {
            _client = client;
            _botId = botId;

            _client.MessageReceived += CommandReceivedAsync;
            _client.SlashCommandExecuted += SlashCommandExecutedAsync;
            _client.AutocompleteExecuted += AutocompleteExecutedAsync;
        }

        /// <summary>
        /// Registers the command set in every guild currently in the client's guild cache. If the
        /// cache is still empty when this is called, nothing is registered.
        /// </summary>
        public async Task RegisterSlashCommandsAsync()
        {
            try
            {
                foreach (var guild in _client.Guilds)
                {
                    // Awaited one guild at a time. Per-guild failures are caught inside
                    // RegisterGuildSlashCommandsAsync, so one failing guild does not stop the
                    // loop.
                    await RegisterGuildSlashCommandsAsync(guild);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DiscordBot:{_botId}] Error during slash commands registration", ex, "DISCORD");
            }
        }

        /// <summary>
        /// Builds nine guild-scoped commands. Seven of them take a string option named server_id,
        /// which SlashCommandExecutedAsync reads and AutocompleteExecutedAsync fills in.
        /// </summary>
        public async Task RegisterGuildSlashCommandsAsync(SocketGuild guild)
        {
            if (guild == null) return;

            try
            {
                var helpCommand = new SlashCommandBuilder()
                    .WithName("help")
                    .WithDescription("Display the 56K-GSM commands list and remote control guide.");

                var listCommand = new SlashCommandBuilder()
                    .WithName("list")
                    .WithDescription("Show all installed game servers, IDs, and online states.");

                var statsCommand = new SlashCommandBuilder()
                    .WithName("stats")
                    .WithDescription("Display host performance metrics (CPU, RAM, Disk usage).");

                // server_id is optional only here. Without it, the handler shows the server list
                // instead of one server.
                var statusCommand = new SlashCommandBuilder()
                    .WithName("status")
                    .WithDescription("Detailed status for an individual server instance.")
                    .AddOption(new SlashCommandOptionBuilder()
                        .WithName("server_id")
                        .WithDescription("The server ID or name (e.g. 1, DayZ)")
                        .WithType(ApplicationCommandOptionType.String)
                        .WithRequired(false)
                        .WithAutocomplete(true));

                // The option name server_id must stay identical across commands, because both the
                // autocomplete and execute handlers match on that exact name.
                var startCommand = new SlashCommandBuilder()
                    .WithName("start")
                    .WithDescription("Start a game server instance.")
                    .AddOption(new SlashCommandOptionBuilder()
                        .WithName("server_id")
                        .WithDescription("The server ID or name (e.g. 1, DayZ)")
                        .WithType(ApplicationCommandOptionType.String)
                        .WithRequired(true)
                        .WithAutocomplete(true));

                var stopCommand = new SlashCommandBuilder()
                    .WithName("stop")
                    .WithDescription("Gracefully stop a running game server instance.")
                    .AddOption(new SlashCommandOptionBuilder()
                        .WithName("server_id")
                        .WithDescription("The server ID or name (e.g. 1, DayZ)")
                        .WithType(ApplicationCommandOptionType.String)
                        .WithRequired(true)
                        .WithAutocomplete(true));

                var restartCommand = new SlashCommandBuilder()
                    .WithName("restart")
                    .WithDescription("Gracefully restart a running game server instance.")
                    .AddOption(new SlashCommandOptionBuilder()
                        .WithName("server_id")
                        .WithDescription("The server ID or name (e.g. 1, DayZ)")
                        .WithType(ApplicationCommandOptionType.String)
                        .WithRequired(true)
                        .WithAutocomplete(true));

                var updateCommand = new SlashCommandBuilder()
                    .WithName("update")
                    .WithDescription("Trigger a SteamCMD update for a game server instance.")
                    .AddOption(new SlashCommandOptionBuilder()
                        .WithName("server_id")
                        .WithDescription("The server ID or name (e.g. 1, DayZ)")
                        .WithType(ApplicationCommandOptionType.String)
                        .WithRequired(true)
                        .WithAutocomplete(true));

                var backupCommand = new SlashCommandBuilder()
                    .WithName("backup")
                    .WithDescription("Create a zip backup archive for a game server instance.")
                    .AddOption(new SlashCommandOptionBuilder()
                        .WithName("server_id")
                        .WithDescription("The server ID or name (e.g. 1, DayZ)")
                        .WithType(ApplicationCommandOptionType.String)
                        .WithRequired(true)
                        .WithAutocomplete(true));

                var commands = new ApplicationCommandProperties[]
                {
                    helpCommand.Build(),
                    listCommand.Build(),
                    statsCommand.Build(),
                    statusCommand.Build(),
                    startCommand.Build(),
                    stopCommand.Build(),
                    restartCommand.Build(),
                    updateCommand.Build(),
                    backupCommand.Build()
                };

                // A bulk overwrite replaces this application's whole command set in the guild, so
                // any guild command not in this array is removed.
                await guild.BulkOverwriteApplicationCommandAsync(commands);
                Logger.Log("DISCORD", $"[DiscordBot:{_botId}] Registered {commands.Length} slash commands in guild: '{guild.Name}' ({guild.Id})");
            }
            catch (Exception ex)
            {
                // Failures are logged with only the exception message and swallowed, so the caller
                // keeps going with the next guild.
                Logger.Log("DISCORD", $"[DiscordBot:{_botId}] Could not register slash commands in '{guild.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Authorizes the user, reads the optional server_id, and dispatches on the command name.
        /// The lifecycle commands reply with the helper's embed, or with its error text when the
        /// embed is null.
        /// </summary>
        private async Task SlashCommandExecutedAsync(SocketSlashCommand command)
        {
            try
            {
                Logger.Log("DISCORD", $"[DiscordBot:{_botId}] Slash command '/{command.Data.Name}' executed by {command.User.Username}");

                if (!IsUserAuthorized(command.User))
                {
                    // Refusal is sent as an ephemeral reply, so only the caller sees it.
                    var deniedEmbed = new EmbedBuilder()
                        .WithTitle("Access Denied")
                        .WithDescription("❌ You do not have permission to execute 56K-GSM commands.")
                        .WithColor(Color.Red)
                        .Build();
                    await command.RespondAsync(embed: deniedEmbed, ephemeral: true);
                    return;
                }

                // The prefix only appears in help text here, falling back to "!" when the bot has
                // no configured prefix.
                string prefix = Configs.GetBotPrefix(_botId);
                if (string.IsNullOrEmpty(prefix)) prefix = "!";

                // Yields null when the option is absent. For example, /status with no argument
                // gives null, and the status case below then shows the full list.
                string serverId = command.Data.Options?.FirstOrDefault(o => o.Name == "server_id")?.Value?.ToString();

                // Names are lower-cased before matching. Any name not listed, including a stale
                // registered command, gets the help embed.
                switch (command.Data.Name.ToLowerInvariant())
                {
                    case "help":
                        await command.RespondAsync(embed: BuildHelpEmbed(prefix));
                        break;

                    case "list":
                        await command.RespondAsync(embed: BuildListEmbed());
                        break;

                    case "stats":
                        await command.RespondAsync(embed: await BuildStatsEmbedAsync());
                        break;

                    case "status":
                        if (string.IsNullOrWhiteSpace(serverId))
                        {
                            await command.RespondAsync(embed: BuildListEmbed());
                            break;
                        }
                        var statusEmbed = BuildStatusEmbed(serverId, out var statusError);
                        if (statusEmbed != null)
                        {
                            await command.RespondAsync(embed: statusEmbed);
                        }
                        else
                        {
                            await command.RespondAsync($"❌ Server `#{serverId}` not found.");
                        }
                        break;

                    case "start":
                        // ExecuteStart only queues the start. The reply reports that it was
                        // initiated, not whether the server actually came up.
                        var startResult = ExecuteStart(serverId);
                        if (startResult.embed != null)
                        {
                            await command.RespondAsync(embed: startResult.embed);
                        }
                        else
                        {
                            await command.RespondAsync(startResult.error ?? "Unknown error");
                        }
                        break;

                    case "stop":
                        var stopResult = ExecuteStop(serverId);
                        if (stopResult.embed != null)
                        {
                            await command.RespondAsync(embed: stopResult.embed);
                        }
                        else
                        {
                            await command.RespondAsync(stopResult.error ?? "Unknown error");
                        }
                        break;

                    case "restart":
                        var restartResult = ExecuteRestart(serverId);
                        if (restartResult.embed != null)
                        {
                            await command.RespondAsync(embed: restartResult.embed);
                        }
                        else
                        {
                            await command.RespondAsync(restartResult.error ?? "Unknown error");
                        }
                        break;

                    case "update":
                        var updateResult = ExecuteUpdate(serverId);
                        if (updateResult.embed != null)
                        {
                            await command.RespondAsync(embed: updateResult.embed);
                        }
                        else
                        {
                            await command.RespondAsync(updateResult.error ?? "Unknown error");
                        }
                        break;

                    case "backup":
                        // The channel is handed over so the background backup can post its
                        // completion or failure later, as a separate message after this reply.
                        var backupResult = ExecuteBackup(serverId, command.Channel);
                        if (backupResult.embed != null)
                        {
                            await command.RespondAsync(embed: backupResult.embed);
                        }
                        else
                        {
                            await command.RespondAsync(backupResult.error ?? "Unknown error");
                        }
                        break;

                    default:
                        await command.RespondAsync(embed: BuildHelpEmbed(prefix));
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DiscordBot:{_botId}] Error processing slash command", ex, "DISCORD");
                // If the interaction was already answered before the exception, this second
                // RespondAsync can also fail. The empty catch keeps that from escaping the event
                // handler.
                try
                {
                    await command.RespondAsync("❌ Error executing command.", ephemeral: true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Suggests servers for the focused server_id option. The displayed label carries id, name
        /// and status, but the value submitted back is just the server id.
        /// </summary>
        private async Task AutocompleteExecutedAsync(SocketAutocompleteInteraction interaction)
        {
            try
            {
                var focused = interaction.Data.Current;
                if (focused != null && focused.Name == "server_id")
                {
                    // An empty input matches every server, so opening the option shows the first
                    // 25 servers.
                    string input = focused.Value?.ToString() ?? string.Empty;
                    var results = new List<AutocompleteResult>();

                    // Matching is case-insensitive on id, name or game. Take(25) keeps to
                    // Discord's limit of 25 autocomplete choices per response.
                    var matched = GameManager.Servers
                        .Where(s => string.IsNullOrWhiteSpace(input) ||
                                    s.ID.Contains(input, StringComparison.OrdinalIgnoreCase) ||
                                    s.Name.Contains(input, StringComparison.OrdinalIgnoreCase) ||
                                    s.Game.Contains(input, StringComparison.OrdinalIgnoreCase))
                        .Take(25);

                    foreach (var server in matched)
                    {
                        string displayName = $"#{server.ID} - {server.Name} ({server.Status})";
                        // Discord caps a choice name at 100 characters. A 110-character label
                        // becomes its first 97 characters plus "...", exactly 100.
                        if (displayName.Length > 100) displayName = displayName.Substring(0, 97) + "...";
                        results.Add(new AutocompleteResult(displayName, server.ID));
                    }

                    // Only reached for the server_id option. Other focused options get no response
                    // from this handler.
                    await interaction.RespondAsync(results);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DiscordBot:{_botId}] Error during autocomplete", ex, "DISCORD");
            }
        }

        /// <summary>
        /// Decides whether a plain message is a command (by mention, DM, alias prefix, bot prefix,
        /// known slash word, or dashboard channel), then authorizes and dispatches it. Non-command
        /// messages return silently.
        /// </summary>
        private async Task CommandReceivedAsync(SocketMessage message)
        {
            // Without this, the bot's own replies and other bots' messages would be parsed as
            // commands too.
            if (message.Author.IsBot || message.Author.Id == _client.CurrentUser.Id)
                return;

            // A missing MentionedUsers collection counts as not mentioned.
            bool isMentioned = message.MentionedUsers?.Any(u => u.Id == _client.CurrentUser.Id) ?? false;
            string cleanContent = message.Content?.Trim() ?? string.Empty;

            Logger.Log("DISCORD", $"[DiscordBot:{_botId}] Incoming message from '{message.Author.Username}' in #{message.Channel.Name}: '{cleanContent}' (isMentioned={isMentioned})");

            string prefix = Configs.GetBotPrefix(_botId);
            if (string.IsNullOrEmpty(prefix)) prefix = "!";
            bool isCommand = false;
            string commandText = string.Empty;

            // Discord encodes a user mention as <@id>, or <@!id> for the nickname form. Both forms
            // are stripped below.
            string botMention = $"<@{_client.CurrentUser.Id}>";
            string botNicknameMention = $"<@!{_client.CurrentUser.Id}>";

            // Only consulted for messages starting with a bare "/" and for dashboard-channel
            // messages, so ordinary chat that happens to start with "/" or a common word is not
            // taken as a command.
            string[] knownCommands = new[] { "help", "commands", "list", "servers", "stats", "status", "start", "stop", "restart", "update", "backup", "send" };

            if (isMentioned)
            {
                isCommand = true;
                string stripped = cleanContent.Replace(botMention, "").Replace(botNicknameMention, "").Trim();
                // A mention with nothing else, such as "@bot", becomes "help". "@bot status 2"
                // becomes "status 2".
                commandText = string.IsNullOrWhiteSpace(stripped) ? "help" : stripped;
            }
            else if (message.Channel is IDMChannel)
            {
                // Every DM is treated as a command. With prefix "!", "!list", "/list" and "list"
                // all become "list".
                isCommand = true;
                if (cleanContent.StartsWith(prefix)) commandText = cleanContent.Substring(prefix.Length).Trim();
                else if (cleanContent.StartsWith("/")) commandText = cleanContent.Substring(1).Trim();
                else commandText = cleanContent;
                // The alias words the guild branch strips ("!56k start 1", "/gsm stop 2") are dropped
                // here too; a bare alias asks for help.
                var aliasParts = commandText.Split(' ', 2);
                if (new[] { "56kgsm", "56k", "bravania", "gsm" }.Contains(aliasParts[0].ToLowerInvariant()))
                    commandText = aliasParts.Length > 1 ? aliasParts[1].Trim() : "help";
            }
            else if (!string.IsNullOrEmpty(cleanContent))
            {
                // The alias checks come before the general prefix check. Otherwise "!56k start 1"
                // would become "56k start 1" and be dispatched as an unknown "56k" command. Here
                // it becomes "start 1".
                if (cleanContent.StartsWith(prefix + "56kgsm ", StringComparison.OrdinalIgnoreCase) ||
                    cleanContent.StartsWith("/56kgsm ", StringComparison.OrdinalIgnoreCase))
                {
                    isCommand = true;
                    // Everything after the first space is the command text, e.g. "/56kgsm stop 2"
                    // gives "stop 2".
                    commandText = cleanContent.Substring(cleanContent.IndexOf(' ') + 1).Trim();
                }
                else if (cleanContent.StartsWith(prefix + "56k ", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.StartsWith("/56k ", StringComparison.OrdinalIgnoreCase))
                {
                    isCommand = true;
                    commandText = cleanContent.Substring(cleanContent.IndexOf(' ') + 1).Trim();
                }
                else if (cleanContent.Equals(prefix + "56kgsm", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.Equals(prefix + "56k", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.Equals(prefix + "bravania", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.Equals(prefix + "gsm", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.Equals("/56kgsm", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.Equals("/56k", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.Equals("/bravania", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.Equals("/gsm", StringComparison.OrdinalIgnoreCase))
                {
                    isCommand = true;
                    commandText = "help";
                }
                else if (cleanContent.StartsWith(prefix + "bravania ", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.StartsWith("/bravania ", StringComparison.OrdinalIgnoreCase))
                {
                    isCommand = true;
                    commandText = cleanContent.Substring(cleanContent.IndexOf(' ') + 1).Trim();
                }
                else if (cleanContent.StartsWith(prefix + "gsm ", StringComparison.OrdinalIgnoreCase) ||
                         cleanContent.StartsWith("/gsm ", StringComparison.OrdinalIgnoreCase))
                {
                    isCommand = true;
                    commandText = cleanContent.Substring(cleanContent.IndexOf(' ') + 1).Trim();
                }
                else if (cleanContent.StartsWith(prefix))
                {
                    isCommand = true;
                    commandText = cleanContent.Substring(prefix.Length).Trim();
                }
                else if (cleanContent.StartsWith("/"))
                {
                    // Accepted only if the first word is a known command, so "/shrug" or "/me"
                    // style text is ignored.
                    string possibleCmd = cleanContent.Substring(1).Trim();
                    string actionCheck = possibleCmd.Split(' ')[0].ToLowerInvariant();
                    if (knownCommands.Contains(actionCheck))
                    {
                        isCommand = true;
                        commandText = possibleCmd;
                    }
                }
                else
                {
                    // Outside the configured dashboard channel, unprefixed words are never
                    // commands. Inside it, "start 1" works without any prefix.
                    var dashCh = Configs.GetDashboardChannel(_botId);
                    bool isDashCh = !string.IsNullOrEmpty(dashCh) && message.Channel.Id.ToString() == dashCh;
                    string firstWord = cleanContent.Split(' ')[0].ToLowerInvariant();
                    if (isDashCh && knownCommands.Contains(firstWord))
                    {
                        isCommand = true;
                        commandText = cleanContent;
                    }
                }
            }

            if (!isCommand)
                return;

            // A prefix alone, e.g. "!" with nothing after it, leaves empty text and is treated as
            // "help".
            if (string.IsNullOrWhiteSpace(commandText))
                commandText = "help";

            // Authorization is checked only after a message is known to be a command, so
            // unauthorized users get a denial only when they actually try one.
            if (!IsUserAuthorized(message.Author))
            {
                var deniedEmbed = new EmbedBuilder()
                    .WithTitle("Access Denied")
                    .WithDescription("❌ You do not have permission to execute 56K-GSM commands.")
                    .WithColor(Color.Red)
                    .Build();
                await SafeSendMessageAsync(message.Channel, null, deniedEmbed);
                return;
            }

            // RemoveEmptyEntries collapses repeated spaces. "start   Server   1" yields cmd
            // "start" and arg "Server 1", joined back with single spaces.
            var parts = commandText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;

            string cmd = parts[0].ToLowerInvariant();
            string arg = parts.Length > 1 ? string.Join(" ", parts.Skip(1)).Trim() : null;

            Logger.Log("DISCORD", $"[DiscordBot:{_botId}] Executing prefix command: action='{cmd}', target='{arg}'");

            switch (cmd)
            {
                case "help":
                case "commands":
                    await SafeSendMessageAsync(message.Channel, null, BuildHelpEmbed(prefix));
                    break;

                case "list":
                case "servers":
                    await SafeSendMessageAsync(message.Channel, null, BuildListEmbed());
                    break;

                case "stats":
                    await SafeSendMessageAsync(message.Channel, null, await BuildStatsEmbedAsync());
                    // The chat path adds aliases the slash path lacks: "commands" for help,
                    // "servers" for list, and "send", which has no slash command.
                    break;

                case "status":
                    if (string.IsNullOrWhiteSpace(arg))
                    {
                        await SafeSendMessageAsync(message.Channel, null, BuildListEmbed());
                        break;
                    }
                    var statusEmbed = BuildStatusEmbed(arg, out var statusError);
                    if (statusEmbed != null)
                    {
                        await SafeSendMessageAsync(message.Channel, null, statusEmbed);
                    }
                    else
                    {
                        // Chat shows the resolver's own error text, which suggests /list.
                        await SafeSendMessageAsync(message.Channel, statusError ?? $"❌ Server `#{arg}` not found.");
                    }
                    break;

                case "start":
                    var startResult = ExecuteStart(arg);
                    if (startResult.embed != null)
                    {
                        await SafeSendMessageAsync(message.Channel, null, startResult.embed);
                    }
                    else
                    {
                        await SafeSendMessageAsync(message.Channel, startResult.error ?? "Unknown error");
                    }
                    break;

                case "stop":
                    var stopResult = ExecuteStop(arg);
                    if (stopResult.embed != null)
                    {
                        await SafeSendMessageAsync(message.Channel, null, stopResult.embed);
                    }
                    else
                    {
                        await SafeSendMessageAsync(message.Channel, stopResult.error ?? "Unknown error");
                    }
                    break;

                case "restart":
                    var restartResult = ExecuteRestart(arg);
                    if (restartResult.embed != null)
                    {
                        await SafeSendMessageAsync(message.Channel, null, restartResult.embed);
                    }
                    else
                    {
                        await SafeSendMessageAsync(message.Channel, restartResult.error ?? "Unknown error");
                    }
                    break;

                case "update":
                    var updateResult = ExecuteUpdate(arg);
                    if (updateResult.embed != null)
                    {
                        await SafeSendMessageAsync(message.Channel, null, updateResult.embed);
                    }
                    else
                    {
                        await SafeSendMessageAsync(message.Channel, updateResult.error ?? "Unknown error");
                    }
                    break;

                case "backup":
                    var backupResult = ExecuteBackup(arg, message.Channel);
                    if (backupResult.embed != null)
                    {
                        await SafeSendMessageAsync(message.Channel, null, backupResult.embed);
                    }
                    else
                    {
                        await SafeSendMessageAsync(message.Channel, backupResult.error ?? "Unknown error");
                    }
                    break;

                case "send":
                    // Needs an id and at least one word of console command. "send 2 say hello
                    // world" gives id "2" and command "say hello world".
                    if (parts.Length < 3)
                    {
                        await SafeSendMessageAsync(message.Channel, $"Usage: `{prefix}send <SERVERID> <COMMAND>` or `/send <SERVERID> <COMMAND>`");
                        return;
                    }

                    string sendId = parts[1];
                    string consoleCommand = string.Join(" ", parts.Skip(2));

                    var sendResult = ExecuteSendCommand(sendId, consoleCommand);
                    if (sendResult.embed != null)
                    {
                        await SafeSendMessageAsync(message.Channel, null, sendResult.embed);
                    }
                    else
                    {
                        // ExecuteSendCommand returns both success and failure text in the error
                        // slot, so this line posts the result either way.
                        await SafeSendMessageAsync(message.Channel, sendResult.error);
                    }
                    break;

                default:
                    // Reached for unknown actions. If the message began with a prefixed alias
                    // (case-sensitive here), e.g. "!56k foo", help is shown. Otherwise, e.g.
                    // "!foo", nothing is sent.
                    if (cleanContent.StartsWith(prefix + "56kgsm") ||
                        cleanContent.StartsWith(prefix + "56k") ||
                        cleanContent.StartsWith(prefix + "bravania") ||
                        cleanContent.StartsWith(prefix + "gsm"))
                    {
                        await SafeSendMessageAsync(message.Channel, null, BuildHelpEmbed(prefix));
                    }
                    break;
            }
        }

        /// <summary>
        /// Static and side-effect free. The prefix only changes the command examples shown, and the
        /// footer names the host machine.
        /// </summary>
        public static Embed BuildHelpEmbed(string prefix)
        {
            var embed = new EmbedBuilder()
                .WithAuthor(new EmbedAuthorBuilder().WithName("56K-GSM COMMAND CENTER • REMOTE OPERATIONS"))
                .WithTitle("⚡ Discord Bot Command Reference")
                .WithDescription($"Manage and monitor your dedicated game servers remotely.\n" +
                                 $"• **Chat & Slash Commands:** Type `/start 1`, `{prefix}start 1`, `/list`, or `/help`.\n" +
                                 $"• **Target Resolution:** Accepts slot numbers (`1`), hashtags (`#1`), game names (`DayZ`), or names (`Server 1`).")
                .WithColor(new Color(232, 160, 32));

            embed.AddField("📡 Fleet Telemetry & Status",
                $"`/list` or `{prefix}list` — Display all provisioned servers & online states\n" +
                $"`/status [id]` or `{prefix}status [id]` — Detailed instance telemetry\n" +
                $"`/stats` or `{prefix}stats` — Host node CPU, Memory, and Storage metrics",
                inline: false);

            embed.AddField("⚙️ Server Lifecycle Controls",
                $"`/start <id>` or `{prefix}start <id>` — Launch target game server\n" +
                $"`/stop <id>` or `{prefix}stop <id>` — Gracefully stop running server\n" +
                $"`/restart <id>` or `{prefix}restart <id>` — Gracefully restart server\n" +
                $"`/update <id>` or `{prefix}update <id>` — Run SteamCMD depot update\n" +
                $"`/backup <id>` or `{prefix}backup <id>` — Create compressed server backup\n" +
                $"`{prefix}send <id> <cmd>` — Dispatch raw command to server console",
                inline: false);

            embed.WithFooter(new EmbedFooterBuilder().WithText($"56K-GSM v0.1.3 • Node: {Environment.MachineName}"));
            embed.WithCurrentTimestamp();
            return embed.Build();
        }

        /// <summary>
        /// Renders one field per server with a colored status dot, a status label, an endpoint and
        /// a player count, plus an online count in the title.
        /// </summary>
        public static Embed BuildListEmbed()
        {
            // Copies the server collection once, so the count, the online tally and the fields all
            // come from the same list.
            var servers = GameManager.Servers.ToList();
            if (servers.Count == 0)
            {
                return new EmbedBuilder()
                    .WithAuthor(new EmbedAuthorBuilder().WithName("56K-GSM COMMAND CENTER"))
                    .WithTitle("📋 Provisioned Game Servers")
                    .WithDescription("_No dedicated game servers are currently installed on this node._")
                    .WithColor(Color.DarkGrey)
                    .Build();
            }

            // Only the exact status "Started" counts as online. The title color is gold when at
            // least one server is online and light blue otherwise.
            int activeCount = servers.Count(s => s.Status == "Started");
            var embed = new EmbedBuilder()
                .WithAuthor(new EmbedAuthorBuilder().WithName("56K-GSM COMMAND CENTER • FLEET OVERVIEW"))
                .WithTitle($"📋 Provisioned Game Servers ({activeCount}/{servers.Count} Online)")
                .WithColor(activeCount > 0 ? new Color(232, 160, 32) : new Color(56, 189, 248));

            // Discord refuses an embed with more than 25 fields, so only the first 25 servers are listed.
            if (servers.Count > 25)
                embed.WithDescription($"Showing the first 25 of {servers.Count} servers. Use `/status <id>` for the others.");
            foreach (var server in servers.Take(25))
            {
                bool isRunning = server.Status == "Started";
                // Transitional statuses get a yellow dot. Every other status that is not "Started"
                // is shown red with its status upper-cased.
                bool isTransitioning = server.Status == "Starting" || server.Status == "Updating" || server.Status == "Stopping";
                string statusIcon = isRunning ? "🟢" : isTransitioning ? "🟡" : "🔴";
                
                string serverStatus = isRunning ? "ONLINE" : server.Status.ToUpperInvariant();
                string playerCount = string.IsNullOrWhiteSpace(server.Players) ? "0" : server.Players;
                string ipAddr = string.IsNullOrWhiteSpace(server.IP) ? "127.0.0.1" : server.IP;
                
                string fieldValue = $"🎮 **{server.Game}**\n`{serverStatus}` • `{ipAddr}:{server.Port}` • `Players: {playerCount}`";
                embed.AddField($"{statusIcon} Slot #{server.ID} — {server.Name}", fieldValue, inline: false);
            }

            embed.WithFooter(new EmbedFooterBuilder().WithText($"56K-GSM v0.1.3 • Node: {Environment.MachineName}"));
            embed.WithCurrentTimestamp();
            return embed.Build();
        }

        /// <summary>
        /// Returns the first server matching the query, trying in order: exact id, exact name, name
        /// substring, game substring, then the first digit run as an id. Null or blank input
        /// returns null.
        /// </summary>
        public static ServerTable ResolveServer(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return null;

            string target = query.Trim();
            // A leading "#" is dropped only for the id comparison, so "#3" matches id "3".
            if (target.StartsWith("#"))
                target = target.Substring(1).Trim();

            var server = GameManager.Servers.FirstOrDefault(s => s.ID.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (server != null) return server;

            // The name and game checks use the trimmed query with any "#" kept. Each check takes
            // the first match in GameManager.Servers order, so "Day" picks whichever server with
            // "Day" in its name comes first.
            server = GameManager.Servers.FirstOrDefault(s => s.Name.Equals(query.Trim(), StringComparison.OrdinalIgnoreCase));
            if (server != null) return server;

            server = GameManager.Servers.FirstOrDefault(s => s.Name.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            if (server != null) return server;

            server = GameManager.Servers.FirstOrDefault(s => s.Game.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            if (server != null) return server;

            // Last resort: "slot12" or "Server-7" resolves to id "12" or "7". Only the first run
            // of digits is tried.
            var match = System.Text.RegularExpressions.Regex.Match(query, @"\d+");
            if (match.Success)
            {
                string idFromDigit = match.Value;
                server = GameManager.Servers.FirstOrDefault(s => s.ID.Equals(idFromDigit, StringComparison.OrdinalIgnoreCase));
                if (server != null) return server;
            }

            return null;
        }

        /// <summary>
        /// Returns null with errorMessage set when nothing resolves. Otherwise errorMessage stays
        /// null and a six-field embed is returned.
        /// </summary>
        public static Embed BuildStatusEmbed(string serverId, out string errorMessage)
        {
            errorMessage = null;
            var server = ResolveServer(serverId);

            if (server == null)
            {
                errorMessage = $"❌ Server '{serverId}' not found. Use `/list` to see available server IDs.";
                return null;
            }

            bool isRunning = server.Status == "Started";
            // Unlike the list view, "Stopping" gets a red dot here, and only "Starting" and
            // "Updating" show yellow.
            string statusIcon = isRunning ? "🟢" : ((server.Status == "Starting" || server.Status == "Updating") ? "🟡" : "🔴");

            var embed = new EmbedBuilder()
                .WithAuthor(new EmbedAuthorBuilder().WithName("56K-GSM INSTANCE TELEMETRY"))
                .WithTitle($"{statusIcon} Slot #{server.ID} — {server.Name}")
                .WithDescription($"🎮 **{server.Game}**")
                .WithColor(isRunning ? Color.Green : new Color(232, 160, 32));

            embed.AddField("Status", $"`{server.Status.ToUpperInvariant()}`", true);
            // A blank PID is shown as "Offline", a blank query port as "N/A", and a blank IP as
            // 127.0.0.1.
            embed.AddField("Process ID", $"`{(string.IsNullOrWhiteSpace(server.PID) ? "Offline" : server.PID)}`", true);
            embed.AddField("Players", $"`{(string.IsNullOrWhiteSpace(server.Players) ? "0" : server.Players)}`", true);
            embed.AddField("Endpoint", $"`{(string.IsNullOrWhiteSpace(server.IP) ? "127.0.0.1" : server.IP)}:{server.Port}`", true);
            embed.AddField("Query Port", $"`{(string.IsNullOrWhiteSpace(server.QueryPort) ? "N/A" : server.QueryPort)}`", true);
            embed.AddField("Host Node", $"`{Environment.MachineName}`", true);

            embed.WithFooter(new EmbedFooterBuilder().WithText("56K-GSM v0.1.3"));
            embed.WithCurrentTimestamp();
            return embed.Build();
        }

        /// <summary>
        /// Gathers host CPU, RAM and disk readings and formats them as an ini-styled code block,
        /// with ten-step bars drawn by Bot.GetCompactBar.
        /// </summary>
        public static async Task<Embed> BuildStatsEmbedAsync()
        {
            var system = new SystemMetrics();
            // Each call runs on the thread pool and is awaited in turn, so the static-info calls
            // all finish before the usage readings start.
            await Task.Run(() => system.GetCPUStaticInfo());
            await Task.Run(() => system.GetRAMStaticInfo());
            await Task.Run(() => system.GetDiskStaticInfo());

            double cpu = await Task.Run(() => system.GetCPUUsage());
            double ram = await Task.Run(() => system.GetRAMUsage());
            double disk = await Task.Run(() => system.GetDiskUsage());

            int totalServers = GameManager.Servers.Count;
            int activeServers = GameManager.Servers.Count(s => s.Status == "Started");

            // The ,-16 alignment pads the machine name to 16 characters. The (int) cast truncates,
            // and ,3 right-aligns, so a CPU reading of 7.9 prints as "  7%".
            var desc = "```ini\n" +
                       $"[NODE]    {Environment.MachineName,-16} FLEET = {activeServers}/{totalServers} ONLINE\n" +
                       $"[CPU]     [{Bot.GetCompactBar(cpu, 10)}] {(int)cpu,3}%\n" +
                       $"[MEMORY]  [{Bot.GetCompactBar(ram, 10)}] {SystemMetrics.GetMemoryRatioString(ram, system.RAMTotalSize)}\n" +
                       $"[STORAGE] [{Bot.GetCompactBar(disk, 10)}] {SystemMetrics.GetDiskRatioString(disk, system.DiskTotalSize)}\n" +
                       "```";

            var embed = new EmbedBuilder()
                .WithAuthor(new EmbedAuthorBuilder().WithName("56K-GSM HARDWARE TELEMETRY"))
                .WithTitle($"📊 Host Node — {Environment.MachineName}")
                .WithDescription(desc)
                .WithColor(new Color(232, 160, 32));

            embed.WithFooter(new EmbedFooterBuilder().WithText("56K-GSM v0.1.3"));
            embed.WithCurrentTimestamp();
            return embed.Build();
        }

        /// <summary>
        /// Rejects a blank id, an unknown server, or one already "Started" or "Starting". Otherwise
        /// it queues GameManager.StartServer and returns the acknowledgement embed right away.
        /// </summary>
        public static (Embed embed, string error) ExecuteStart(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return (null, "❌ Please specify a server ID: `/start <id>`");

            var server = ResolveServer(serverId);
            if (server == null)
                return (null, $"❌ Server '{serverId}' not found. Use `/list` to see available servers.");

            if (server.Status == "Started" || server.Status == "Starting")
                return (null, $"⚠️ Server `#{server.ID}` ({server.Name}) is already running or starting.");

            var embed = new EmbedBuilder()
                .WithTitle("Starting Server")
                .WithDescription($"🟢 Initiated startup sequence for **[#{server.ID}] {server.Name}**...")
                .WithColor(Color.Green);

            // The task is not awaited, so the caller replies at once. The start's outcome is not
            // reported back to Discord.
            Task.Run(async () =>
            {
                await GameManager.StartServer(server.ID);
            });

            return (embed.Build(), null);
        }

        /// <summary>
        /// Same pattern as ExecuteStart, refusing when the status is "Stopped" or "Stopping".
        /// </summary>
        public static (Embed embed, string error) ExecuteStop(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return (null, "❌ Please specify a server ID: `/stop <id>`");

            var server = ResolveServer(serverId);
            if (server == null)
                return (null, $"❌ Server '{serverId}' not found. Use `/list` to see available servers.");

            if (server.Status == "Stopped" || server.Status == "Stopping")
                return (null, $"⚠️ Server `#{server.ID}` ({server.Name}) is already stopped.");

            var embed = new EmbedBuilder()
                .WithTitle("Stopping Server")
                .WithDescription($"🔴 Initiated graceful shutdown for **[#{server.ID}] {server.Name}**...")
                .WithColor(Color.Orange);

            Task.Run(async () =>
            {
                await GameManager.StopServer(server.ID);
            });

            return (embed.Build(), null);
        }

        /// <summary>
        /// Unlike start and stop, no status check is made, so a restart is queued whatever state
        /// the server is in.
        /// </summary>
        public static (Embed embed, string error) ExecuteRestart(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return (null, "❌ Please specify a server ID: `/restart <id>`");

            var server = ResolveServer(serverId);
            if (server == null)
                return (null, $"❌ Server '{serverId}' not found. Use `/list` to see available servers.");

            var embed = new EmbedBuilder()
                .WithTitle("Restarting Server")
                .WithDescription($"🟡 Initiated restart sequence for **[#{server.ID}] {server.Name}**...")
                .WithColor(Color.Gold);

            Task.Run(async () =>
            {
                await GameManager.RestartServer(server.ID);
            });

            return (embed.Build(), null);
        }

        /// <summary>
        /// Also skips any status check before queuing GameManager.UpdateServer.
        /// </summary>
        public static (Embed embed, string error) ExecuteUpdate(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return (null, "❌ Please specify a server ID: `/update <id>`");

            var server = ResolveServer(serverId);
            if (server == null)
                return (null, $"❌ Server '{serverId}' not found. Use `/list` to see available servers.");

            var embed = new EmbedBuilder()
                .WithTitle("Updating Server")
                .WithDescription($"🔄 Initiated SteamCMD update for **[#{server.ID}] {server.Name}**...")
                .WithColor(Color.Blue);

            Task.Run(async () =>
            {
                await GameManager.UpdateServer(server.ID);
            });

            return (embed.Build(), null);
        }

        /// <summary>
        /// Queues GameManager.BackupServer. When it finishes, the channel gets a second message
        /// naming the archive file, or a failure line if the returned path is null or empty.
        /// </summary>
        public static (Embed embed, string error) ExecuteBackup(string serverId, IMessageChannel channel)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return (null, "❌ Please specify a server ID: `/backup <id>`");

            var server = ResolveServer(serverId);
            if (server == null)
                return (null, $"❌ Server '{serverId}' not found. Use `/list` to see available servers.");

            var embed = new EmbedBuilder()
                .WithTitle("Backup Started")
                .WithDescription($"📦 Creating backup for **[#{server.ID}] {server.Name}**...")
                .WithColor(Color.LightOrange);

            Task.Run(async () =>
            {
                string backupPath = await GameManager.BackupServer(server.ID);
                if (!string.IsNullOrEmpty(backupPath))
                {
                    var completeEmbed = new EmbedBuilder()
                        .WithTitle("Backup Complete")
                        .WithDescription($"✅ Server `#{server.ID}` archive created:\n`{System.IO.Path.GetFileName(backupPath)}`")
                        .WithColor(Color.Green)
                        .Build();
                    await SafeSendMessageAsync(channel, null, completeEmbed);
                }
                else
                {
                    await SafeSendMessageAsync(channel, $"❌ Failed to create backup for Server `#{server.ID}`.");
                }
            });

            return (embed.Build(), null);
        }

        /// <summary>
        /// Refuses unless the status is exactly "Started". The embed slot is always null; success
        /// and failure text both come back in the second slot.
        /// </summary>
        public static (Embed embed, string error) ExecuteSendCommand(string serverId, string command)
        {
            var server = ResolveServer(serverId);
            if (server == null)
                return (null, $"❌ Server '{serverId}' not found. Use `/list` to see available servers.");

            if (server.Status != "Started")
                return (null, $"❌ Server `#{server.ID}` is not running.");

            // The result is reported only as sent or not sent. The console's reply, if any, is not
            // read here.
            bool isSent = GameManager.SendCommand(server.ID, command);
            if (isSent)
            {
                return (null, $"📡 Dispatched command to **[#{server.ID}] {server.Name}**: `{command}`");
            }
            else
            {
                return (null, $"❌ Failed to dispatch command to server console.");
            }
        }

        /// <summary>
        /// Sends text, an embed, or both. A null channel is ignored, and send failures are logged
        /// rather than thrown, so callers, including the background backup task, are never
        /// interrupted by a failed post.
        /// </summary>
        private static async Task SafeSendMessageAsync(IMessageChannel channel, string text = null, Embed embed = null)
        {
            if (channel == null) return;
            try
            {
                await channel.SendMessageAsync(text: text, embed: embed);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DiscordBot] Failed to send message to channel {channel.Name}", ex, "DISCORD");
            }
        }

        /// <summary>
        /// Grants access in order: a "0" entry in the admin list allows everyone, then a listed
        /// user id, then the guild Administrator permission, then any role whose id is in the same
        /// list.
        /// </summary>
        private bool IsUserAuthorized(SocketUser user)
        {
            var adminIds = Configs.GetBotAdminIds(_botId);
            // A bot with no configured list falls through to the permission and role checks, which
            // still admit guild administrators.
            if (adminIds == null)
                adminIds = new List<string>();

            if (adminIds.Contains("0"))
                return true;

            string userId = user.Id.ToString();
            if (adminIds.Contains(userId))
                return true;

            // In DMs the user is not a guild member, so only the "0" entry or a listed user id can
            // grant access there.
            if (user is SocketGuildUser guildUser)
            {
                if (guildUser.GuildPermissions.Administrator)
                    return true;

                if (guildUser.Roles.Any(r => adminIds.Contains(r.Id.ToString())))
                    return true;
            }

            return false;
        }
    }
}
