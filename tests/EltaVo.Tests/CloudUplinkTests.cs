/*
 * Drives the CloudUplinkClient singleton against an in-process Hub test double over a real
 * connection: the handshake and heartbeat, replies to commands, and refusal of a wrong key. The
 * settings file is saved when the class is constructed and restored or deleted in Dispose, because
 * StartUplink writes the hub URL, the agent key, the node name and the sync flag into it. As the
 * uplink is one shared instance, each test stops it and waits for it to go idle before another
 * test can start it again. Hub records every frame it receives, and Reply polls those frames for a
 * given message type and commandId.
 */
using System.Text.Json;
using CloudHub;
using EltaVo;
using EltaVo.Daemon;
using EltaVo.Functions;
using EltaVo.Tests;
using Xunit;

public class CloudUplinkTests : IDisposable
{
    /// <summary>
    /// null means there was no settings file, so Dispose deletes the one the tests create.
    /// </summary>
    private readonly string? _settings = File.Exists(AppConfig.FilePath) ? File.ReadAllText(AppConfig.FilePath) : null;
    private readonly CloudUplinkClient _uplink = CloudUplinkClient.Instance;

    /// <summary>Points the uplink at <paramref name="hub"/> with the legacy key (no DPAPI credential on Linux) and starts it.</summary>
    private void StartUplink(Hub hub, string key)
    {
        hub.Start();
        AppConfig.CloudHubUrl = hub.Url;
        KeyValueFile.Set(AppConfig.FilePath, "cloudagentkey", key);
        AppConfig.CloudNodeName = "test-node";
        AppConfig.CloudSyncEnabled = true;
        // Started only after all the settings above are written.
        _uplink.Start();
    }

    public void Dispose()
    {
        _uplink.Stop();
        if (_settings == null) File.Delete(AppConfig.FilePath);
        else File.WriteAllText(AppConfig.FilePath, _settings);
    }

    /// <summary>Stops the uplink and waits for its connection loop to end, so the next Start does not race it.</summary>
    private async Task StopUplinkAsync()
    {
        _uplink.Stop();
        // Polls up to 40 times, 50 ms apart (about 2 s), for the idle message, then goes on
        // without failing.
        for (int i = 0; i < 40 && _uplink.StatusMessage != "Cloud Uplink idle"; i++) await Task.Delay(50);
    }

    private static async Task<JsonElement> Reply(Hub hub, string type, string commandId)
    {
        // Rescans every frame received so far, up to 100 rounds 50 ms apart (about 5 s); the delay
        // sits in the loop's increment, so the first scan is immediate.
        for (int i = 0; i < 100; i++, await Task.Delay(50))
            foreach (string frame in hub.Frames)
            {
                var root = JsonDocument.Parse(frame).RootElement;
                // Frames of another type or for another command are skipped, and the first match
                // is returned.
                if (Hub.TypeOf(root) == type && root.TryGetProperty("commandId", out var c) && c.GetString() == commandId) return root;
            }
        throw new TimeoutException($"No {type} for {commandId}");
    }

    [Fact]
    public async Task Uplink_Handshakes_Heartbeats_AndAnswersCommands()
    {
        using var hub = new Hub();
        StartUplink(hub, "agent-key");
        // The console of server 43 is shared state, so it is cleared again in finally.
        var console = GameManager.GetServerMetadata(43).ServerConsole;
        console.Add("hello from 43");
        try
        {
            var handshake = await hub.WaitForFrameAsync("AGENT_HANDSHAKE", TimeSpan.FromSeconds(10));
            Assert.Equal("test-node", handshake?.GetProperty("nodeName").GetString());
            // On connecting, the hub saw the agent key as a bearer token, along with the node
            // name.
            Assert.Equal(("agent-key", "test-node"), (hub.LastBearer, hub.LastNodeName));
            Assert.NotNull(await hub.WaitForFrameAsync("NODE_HEARTBEAT", TimeSpan.FromSeconds(6)));
            Assert.Equal(CloudUplinkStatus.Connected, _uplink.Status);

            // PING gets two answers: a PONG frame and a COMMAND_RESPONSE for c1.
            await hub.SendAsync("{\"action\":\"PING\",\"commandId\":\"c1\"}");
            Assert.NotNull(await hub.WaitForFrameAsync("PONG", TimeSpan.FromSeconds(5)));
            var pong = await Reply(hub, "COMMAND_RESPONSE", "c1");
            Assert.True(pong.GetProperty("success").GetBoolean());
            Assert.Equal("PONG", pong.GetProperty("message").GetString());

            await hub.SendAsync("{\"action\":\"CONSOLE_READ\",\"serverId\":\"43\",\"commandId\":\"c2\"}");
            // CONSOLE_READ sends the console's text back in the chunk of a CONSOLE_OUTPUT frame.
            Assert.Equal("hello from 43", (await Reply(hub, "CONSOLE_OUTPUT", "c2")).GetProperty("chunk").GetString());

            // An unknown action still gets a COMMAND_RESPONSE, marked unsuccessful.
            await hub.SendAsync("{\"action\":\"FLY\",\"commandId\":\"c3\"}");
            var unknown = await Reply(hub, "COMMAND_RESPONSE", "c3");
            Assert.False(unknown.GetProperty("success").GetBoolean());
            Assert.StartsWith("Unknown command action", unknown.GetProperty("message").GetString());
        }
        finally
        {
            console.Clear();
            await StopUplinkAsync();
        }
    }

    [Fact]
    public async Task Uplink_CommandResponseCarriesTheData()
    {
        using var root = new TempServersRoot();
        var config = new ServerConfig { ServerName = "Read by the hub" };
        config.CreateServerDirectory();
        using var hub = new Hub();
        StartUplink(hub, "agent-key");
        try
        {
            await hub.WaitForFrameAsync("AGENT_HANDSHAKE", TimeSpan.FromSeconds(10));
            // GET_CONFIG for the new server's ID; the reply's data holds its settings under
            // lowercase keys such as servername.
            await hub.SendAsync($"{{\"action\":\"GET_CONFIG\",\"serverId\":\"{config.ServerID}\",\"commandId\":\"d1\"}}");
            var reply = await Reply(hub, "COMMAND_RESPONSE", "d1");
            Assert.Equal("Read by the hub", reply.GetProperty("data").GetProperty("servername").GetString());
        }
        finally
        {
            await StopUplinkAsync();
        }
    }

    [Fact]
    public async Task Uplink_WrongKey_FailsAuthenticationAndStops()
    {
        using var hub = new Hub("hub-key");
        int refusals = 0;
        // Counts the hub's refusal log lines; Interlocked is used because they may be logged on
        // another thread.
        hub.Log += message => { if (message.StartsWith("Refused")) Interlocked.Increment(ref refusals); };
        StartUplink(hub, "wrong-key");

        // Waits up to about 5 s for the status to turn to AuthenticationFailed.
        for (int i = 0; i < 100 && _uplink.Status != CloudUplinkStatus.AuthenticationFailed; i++) await Task.Delay(50);
        Assert.Equal(CloudUplinkStatus.AuthenticationFailed, _uplink.Status);
        // A retry would come after the 3 s backoff.
        await Task.Delay(3500);
        // Still exactly one refusal after 3.5 s, so the client did not connect again.
        Assert.Equal(1, refusals);
        Assert.Equal(CloudUplinkStatus.AuthenticationFailed, _uplink.Status);
    }
}
