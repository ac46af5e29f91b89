/*
 * TempServersRoot redirects the global AppConfig.ServerDirectory to a fresh temp folder for one
 * test and restores it afterwards. Within that folder the tests cover ServerConfig slot
 * allocation, persistence and free-port search, the per-slot ServerCache, and how ServerConsole
 * collects output and forwards input to a live process. They also check that DiscordWebhook posts
 * a status embed to a loopback listener and does not throw when nothing listens.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EltaVo.Functions;
using Xunit;

namespace EltaVo.Tests;

/// <summary>Points the servers root at a temp folder for one test and removes it afterwards.</summary>
internal sealed class TempServersRoot : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the old root before it
    /// is replaced.
    /// </summary>
    private readonly string _previous = AppConfig.ServerDirectory;
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "eltavo-servers-" + Guid.NewGuid().ToString("N"));

    public TempServersRoot()
    {
        Directory.CreateDirectory(Root);
        AppConfig.ServerDirectory = Root;
    }

    public void Dispose()
    {
        // The old root is restored before the folder is deleted, so later tests never point at a
        // removed folder.
        AppConfig.ServerDirectory = _previous;
        Directory.Delete(Root, true);
    }
}

public class ServerStateTests
{
    [Fact]
    public void NewConfigTakesFirstFreeSlotAndSurvivesReload()
    {
        using var root = new TempServersRoot();

        // A slot folder without EltaVo.cfg is still free.
        Directory.CreateDirectory(Path.Combine(root.Root, "1"));
        var config = new ServerConfig();
        Assert.Equal("1", config.ServerID);

        config.ServerGame = "Game";
        config.ServerName = "My Server";
        config.ServerPort = "27015";
        config.ServerQueryPort = "27016";
        config.AutoRestart = true;
        config.DiscordWebhook = "http://127.0.0.1/hook";
        config.CreateServerDirectory();
        // CreateServerDirectory also creates the slot's cache folder.
        Assert.True(Directory.Exists(ServerPath.GetServersCache("1")));

        var loaded = new ServerConfig("1");
        Assert.Equal(("Game", "My Server", "27015", "27016", true, "http://127.0.0.1/hook", true),
            (loaded.ServerGame, loaded.ServerName, loaded.ServerPort, loaded.ServerQueryPort, loaded.AutoRestart, loaded.DiscordWebhook, loaded.CrashAlert));

        // SetSetting changes one key on disk; reloading the config sees autorestart as false.
        ServerConfig.SetSetting("1", "autorestart", "0");
        Assert.False(new ServerConfig("1").AutoRestart);
        Assert.Equal("0", ServerConfig.GetSetting("1", "autorestart"));

        // The next slot skips the game and query ports slot 1 holds.
        var next = new ServerConfig();
        Assert.Equal("2", next.ServerID);
        // Slot 1 holds 27015 and 27016, so the search steps by 1 from 27015 to 27017.
        Assert.Equal("27017", next.GetAvailablePort("27015", 1));
    }

    [Fact]
    public void NewConfigHasNoIdWhenAllSlotsAreTaken()
    {
        using var root = new TempServersRoot();
        // Every slot up to MAX_SERVER gets a config file, so none is free.
        for (int i = 1; i <= ServerConfig.MAX_SERVER; i++)
        {
            Directory.CreateDirectory(ServerPath.GetServersConfigs(i.ToString()));
            File.WriteAllText(ServerPath.GetServersConfigs(i.ToString(), ServerConfig.FileName), "servergame=\"x\"");
        }

        // With no free slot, the ID is an empty string rather than an exception.
        Assert.Equal(string.Empty, new ServerConfig().ServerID);
    }

    [Fact]
    public void ServerCacheKeepsPidAndProcessName()
    {
        using var root = new TempServersRoot();
        // Unset values read back as 0 and an empty string.
        Assert.Equal((0, ""), (ServerCache.GetPID("3"), ServerCache.GetProcessName("3")));

        ServerCache.SavePID("3", 4321);
        ServerCache.SaveProcessName("3", "srcds");
        Assert.Equal((4321, "srcds"), (ServerCache.GetPID("3"), ServerCache.GetProcessName("3")));

        ServerCache.DeletePID("3");
        // Deleting a PID that is already gone does not throw.
        ServerCache.DeletePID("3");
        Assert.Equal(0, ServerCache.GetPID("3"));
    }

    [Fact]
    public void ConsoleGathersOutputAndSendsInputToTheProcess()
    {
        var console = new ServerConsole("1");
        var added = new List<string>();
        console.OutputAdded += added.Add;

        using var p = new Process
        {
            StartInfo = new ProcessStartInfo("/bin/sh", "-c \"read x; echo got $x\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            }
        };
        p.OutputDataReceived += console.AddOutput;
        p.Start();
        p.BeginOutputReadLine();

        // Writes the line to the process's redirected stdin; IntPtr.Zero is passed as the window
        // handle.
        console.Input(p, "hello", IntPtr.Zero);
        Assert.True(p.WaitForExit(10000));
        // The parameterless WaitForExit also waits for redirected output to drain, so "got hello"
        // has reached the console before the asserts.
        p.WaitForExit();

        Assert.Equal("got hello", console.Get());
        Assert.Equal(new[] { "got hello" }, added);

        // After MAX_LINES + 5 more lines, the oldest entries are dropped, "got hello" included,
        // and "5" becomes the first line kept.
        for (int i = 0; i < ServerConsole.MAX_LINES + 5; i++) console.Add(i.ToString());
        var lines = console.Get().Split(Environment.NewLine);
        Assert.Equal((ServerConsole.MAX_LINES, "5"), (lines.Length, lines[0]));
    }

    [Fact]
    public async Task WebhookPostsStatusEmbedAndSwallowsFailures()
    {
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            string body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            // Replies 204 with no body, so Send completes normally.
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return body;
        });

        await new DiscordWebhook($"http://127.0.0.1:{port}/hook", "@here").Send("7", "Game", "Crashed", "My Server", "10.0.0.5", "27015");

        using var json = JsonDocument.Parse(await received);
        var embed = json.RootElement.GetProperty("embeds")[0];
        Assert.Equal("@here", json.RootElement.GetProperty("content").GetString());
        Assert.Contains("Crashed", embed.GetProperty("title").GetString());
        // Address and port are joined as "IP:port" in one embed field.
        Assert.Contains(embed.GetProperty("fields").EnumerateArray(), f => f.GetProperty("value").GetString() == "10.0.0.5:27015");

        // Nothing listens on the freed port: the failure is logged, not thrown.
        await new DiscordWebhook($"http://127.0.0.1:{FreePort()}/hook", "").Send("7", "Game", "Stopped", "My Server", "", "");
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port, which is released for the caller to reuse.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
