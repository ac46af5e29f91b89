/*
 * Exercises server status queries, RCON command execution, toolchain discovery and SteamCMD
 * download cleanup against loopback sockets and scratch folders. The A2S and SCUM tests share the
 * UDP responder from StartA2SResponder. The RCON test runs its own TCP listener, which speaks the
 * length-prefixed packet format that RconPacket builds. Each test that writes under ServerPath
 * folders, ToolchainsRoot or a temp folder, or that changes PATH, undoes it in a finally block so
 * later tests start from the same disk and environment.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EltaVo.Functions;
using EltaVo.Functions.Rcon;
using EltaVo.GameServer.Query;
using EltaVo.Installer;
using Xunit;

public class SteamQueryRconToolchainTests
{
    /// <summary>
    /// Creates the server's config folder, then overwrites EltaVo.cfg in it. A second call for the
    /// same id replaces the earlier settings completely, and the RCON test relies on that to switch
    /// passwords between steps.
    /// </summary>
    private static void WriteServerConfig(string id, string content)
    {
        Directory.CreateDirectory(ServerPath.GetServersConfigs(id));
        File.WriteAllText(ServerPath.GetServersConfigs(id, "EltaVo.cfg"), content);
    }

    /// <summary>Answers A2S_INFO and A2S_PLAYER on loopback, each only after the challenge step.</summary>
    private static (UdpClient udp, int port) StartA2SResponder()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back from LocalEndPoint when
        // the method returns.
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        byte[] challenge = { 1, 2, 3, 4 };
        _ = Task.Run(async () =>
        {
            try
            {
                // The loop ends only when disposing the UdpClient makes ReceiveAsync throw. The
                // two catch clauses swallow that exception so the background task ends quietly.
                while (true)
                {
                    var request = await udp.ReceiveAsync();
                    byte[] p = request.Buffer;
                    // A request counts as challenged when its last four bytes equal the fixed
                    // challenge. The client is expected to resend its request with those bytes
                    // appended.
                    bool challenged = p[^4..].SequenceEqual(challenge);
                    var reply = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF };
                    // An unchallenged request gets the header, 0x41 and the four challenge bytes
                    // back, whatever it asked for.
                    if (!challenged) reply.Add(0x41);
                    if (!challenged) reply.AddRange(challenge);
                    else if (p[4] == 0x54)
                    {
                        // A challenged request whose byte 4 is 0x54 gets the info reply.
                        reply.AddRange(new byte[] { 0x49, 0x11 });
                        reply.AddRange(Encoding.UTF8.GetBytes("Test Server\0map1\0folder\0Game\0"));
                        // The 2 and 16 here are what the client reports back as the "2/16"
                        // asserted below.
                        reply.AddRange(new byte[] { 0, 0, 2, 16, 0, (byte)'d', (byte)'w', 0, 1 });
                    }
                    else
                    {
                        // Any other challenged request gets the player list: 0x44 and a count of
                        // 2, then per player an index byte, a null-terminated name, a 4-byte int
                        // score and a 4-byte float of seconds.
                        reply.AddRange(new byte[] { 0x44, 2 });
                        foreach (var (name, score, secs) in new[] { ("Alice", 7, 90f), ("Bob", 3, 30f) })
                        {
                            reply.Add(0);
                            reply.AddRange(Encoding.UTF8.GetBytes(name + "\0"));
                            reply.AddRange(BitConverter.GetBytes(score));
                            reply.AddRange(BitConverter.GetBytes(secs));
                        }
                    }
                    // Each reply goes to the sender's endpoint, so separate clients can use the
                    // same responder one after another.
                    await udp.SendAsync(reply.ToArray(), request.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        });
        return (udp, ((IPEndPoint)udp.Client.LocalEndPoint!).Port);
    }

    [Fact]
    public async Task A2S_AnswersPlayersAndCount_AndSurvivesAnEarlierTimeout()
    {
        var (udp, port) = StartA2SResponder();
        // Disposing the client when the test ends is what stops the responder loop.
        using var _ = udp;
        var query = new A2S();

        // A server that does not answer gives null, and does not disturb the next query.
        var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The silent socket is bound but never read, so the query gets no answer and must return
        // null. The same A2S instance is then reused to show that a failed query leaves it usable.
        query.SetAddressPort("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint!).Port, 1);
        Assert.Null(await query.GetPlayersAndMaxPlayers());
        silent.Dispose();

        query.SetAddressPort("0.0.0.0", port, 2);
        Assert.Equal("2/16", await query.GetPlayersAndMaxPlayers());
        var players = await query.GetPlayer();
        Assert.Equal(2, players.Count);
        // Score 7 comes back as a long, and 90f seconds comes back as a TimeSpan.
        Assert.Equal(("Alice", 7L, TimeSpan.FromSeconds(90)), players[0]);
        Assert.Equal("Bob", players[1].name);
    }

    [Fact]
    public async Task SCUMQuery_UsesConfiguredMax_AndPlayersStillLoggedIn()
    {
        const string id = "9701";
        var (udp, port) = StartA2SResponder();
        using var _ = udp;
        // SCUMQuery takes player names from login logs in this folder. The responder would also
        // list Bob, but the log has him logged out, so only Alice is expected.
        string logs = Path.Combine(ServerPath.GetServersServerFiles(id, "SCUM"), "Saved", "SaveFiles", "Logs");
        Directory.CreateDirectory(logs);
        // A timestamp five minutes back makes Alice's session at least four minutes old when it is
        // checked. The format matches the prefix of each log line.
        string stamp = DateTime.Now.AddMinutes(-5).ToString("yyyy.MM.dd-HH.mm.ss");
        // Bob logs in and then out, so only Alice should remain online. The file is written as
        // UTF-16 through Encoding.Unicode.
        File.WriteAllText(Path.Combine(logs, "login_20240101000000.log"),
            $"{stamp}: '127.0.0.1 76561190000000001:Alice(1)' logged in at: X=1 Y=2 Z=3\n" +
            $"{stamp}: '127.0.0.1 76561190000000002:Bob(2)' logged in at: X=1 Y=2 Z=3\n" +
            $"{stamp}: '127.0.0.1 76561190000000002:Bob(2)' logged out at: X=1 Y=2 Z=3\n", Encoding.Unicode);
        try
        {
            var query = new SCUMQuery(id, "64");
            query.SetAddressPort("127.0.0.1", port, 2);
            // The count 2 comes from the responder, but the maximum is the 64 passed to the
            // constructor, not the responder's 16.
            Assert.Equal("2/64", await query.GetPlayersAndMaxPlayers());
            var players = await query.GetPlayer();
            Assert.Equal("Alice", Assert.Single(players).Value.name);
            // Players are keyed by the number in parentheses after the name, so Alice's entry is
            // found under key 1.
            Assert.True(players[1].time >= TimeSpan.FromMinutes(4));
        }
        finally { Directory.Delete(ServerPath.GetServers(id), true); }
    }

    /// <summary>
    /// Builds a Source RCON packet: a size field counting id, type, body and two trailing zero
    /// bytes, followed by those fields. For the body "status" (6 bytes), the size is 16 and the
    /// whole packet is 20 bytes.
    /// </summary>
    private static byte[] RconPacket(int id, int type, string body)
    {
        byte[] text = Encoding.UTF8.GetBytes(body);
        var packet = new List<byte>();
        packet.AddRange(BitConverter.GetBytes(text.Length + 10));
        packet.AddRange(BitConverter.GetBytes(id));
        packet.AddRange(BitConverter.GetBytes(type));
        packet.AddRange(text);
        packet.AddRange(new byte[] { 0, 0 });
        return packet.ToArray();
    }

    [Fact]
    public async Task RconManager_RunsCommands_ReconnectsWhenDropped_AndRefusesWithoutPassword()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // auths counts login packets across every connection the fake server accepts.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port, auths = 0;
        // Source RCON: auth (type 3) is answered with an empty response and the auth result; a command (type 2)
        // gets one reply, after which the server drops the connection.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener in finally makes AcceptTcpClientAsync throw, which ends
                // this loop.
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using var c = client;
                    var s = c.GetStream();
                    var head = new byte[12];
                    while (true)
                    {
                        try { await s.ReadExactlyAsync(head); } catch { return; }
                        // The head holds size, id and type. Since size already counts id and type,
                        // the rest of the packet is size minus 8 bytes: the body plus its two zero
                        // bytes.
                        var body = new byte[BitConverter.ToInt32(head, 0) - 8];
                        await s.ReadExactlyAsync(body);
                        int id = BitConverter.ToInt32(head, 4), type = BitConverter.ToInt32(head, 8);
                        string text = Encoding.UTF8.GetString(body).TrimEnd('\0');
                        if (type == 3)
                        {
                            // Interlocked is used because each connection is handled on its own
                            // task.
                            Interlocked.Increment(ref auths);
                            await s.WriteAsync(RconPacket(id, 0, ""));
                            // A wrong password is answered with id -1, which the client must treat
                            // as a failed login.
                            await s.WriteAsync(RconPacket(text == "secret" ? id : -1, 2, ""));
                        }
                        else
                        {
                            await s.WriteAsync(RconPacket(id, 0, "reply:" + text));
                            // Returning disposes the client and drops the connection after one
                            // command. The manager therefore has to reconnect and log in again for
                            // every command.
                            return;
                        }
                    }
                });
            }
        });
        try
        {
            // This config has serverport 1 but an explicit rconport, so commands reaching the
            // listener show that rconport is the port used.
            WriteServerConfig("9702", $"serverip=\"0.0.0.0\"\nserverport=\"1\"\nrconport=\"{port}\"\nrconpassword=\"secret\"\n");
            Assert.Equal((true, "reply:status"), await RconManager.Instance.ExecuteAsync(9702, "status"));
            Assert.Equal((true, "reply:players"), await RconManager.Instance.ExecuteAsync(9702, "players"));
            // Two logins for two commands prove that a fresh connection and login followed the
            // drop.
            Assert.Equal(2, auths);

            // Overwriting the config with a wrong password makes the next login fail, and that
            // attempt still counts one auth.
            WriteServerConfig("9702", $"serverip=\"127.0.0.1\"\nrconport=\"{port}\"\nrconpassword=\"wrong\"\n");
            Assert.False((await RconManager.Instance.ExecuteAsync(9702, "status")).ok);

            // Server 9703 has no rconpassword, only a serverport pointing at the listener. auths
            // staying at 3 shows the manager refuses before it connects.
            WriteServerConfig("9703", $"serverip=\"127.0.0.1\"\nserverport=\"{port}\"\n");
            var (ok, reply) = await RconManager.Instance.ExecuteAsync(9703, "status");
            Assert.False(ok);
            Assert.Contains("password", reply);
            Assert.Equal(3, auths);
        }
        finally
        {
            listener.Stop();
            Directory.Delete(ServerPath.GetServers("9702"), true);
            Directory.Delete(ServerPath.GetServers("9703"), true);
        }
    }

    [Fact]
    public void Toolchains_FoundPortableFirst_ThenOnPath_JavaOnlyForItsVersion()
    {
        // A scratch folder: bin holds empty cmake.exe and java.exe, and the release file beside
        // bin declares Java version 21.
        string pathDir = Path.Combine(Path.GetTempPath(), "tc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(pathDir, "bin"));
        File.WriteAllText(Path.Combine(pathDir, "bin", "cmake.exe"), "");
        File.WriteAllText(Path.Combine(pathDir, "bin", "java.exe"), "");
        File.WriteAllText(Path.Combine(pathDir, "release"), "JAVA_VERSION=\"21.0.5\"\n");
        string portable = Path.Combine(ForgeToolchainManager.ToolchainsRoot, "cmake", "bin", "cmake.exe");
        string oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepending the scratch bin to PATH makes it the first match. The old value is restored
        // in finally.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(pathDir, "bin") + Path.PathSeparator + oldPath);
        try
        {
            var statuses = ForgeToolchainManager.GetAllToolchainStatuses().ToDictionary(s => s.Id);
            Assert.Equal(11, statuses.Count);
            Assert.True(statuses["cmake"].IsInstalled);
            Assert.Equal("System PATH", statuses["cmake"].Source);
            // Java counts as installed only for the major version named in the release file, so
            // jdk21 is found and jdk17 is not.
            Assert.True(statuses["jdk21"].IsInstalled);
            Assert.False(statuses["jdk17"].IsInstalled);

            // Once a portable cmake exists under ToolchainsRoot, it is preferred over the copy on
            // PATH.
            Directory.CreateDirectory(Path.GetDirectoryName(portable)!);
            File.WriteAllText(portable, "");
            Assert.Equal(portable, ForgeToolchainManager.ResolveExecutable("cmake"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Directory.Delete(pathDir, true);
            // The whole ToolchainsRoot is deleted, including the portable cmake created above.
            Directory.Delete(ForgeToolchainManager.ToolchainsRoot, true);
        }
    }

    [Fact]
    public void SteamCMD_FinalizesStagedFiles_AndCleansTheAppCache()
    {
        const string id = "9704";
        string files = ServerPath.GetServersServerFiles(id);
        // Staged files sit under steamapps/downloading/<appid> inside the server files.
        string staging = Path.Combine(files, "steamapps", "downloading", "740");
        Directory.CreateDirectory(Path.Combine(staging, "bin"));
        File.WriteAllText(Path.Combine(staging, "bin", "srcds.exe"), "staged");
        File.WriteAllText(Path.Combine(staging, "keep.txt"), "staged");
        // keep.txt exists both staged and installed, to check which copy survives finalizing.
        File.WriteAllText(Path.Combine(files, "keep.txt"), "installed");
        try
        {
            SteamCMD.FinalizeStagedDownloads(id, "740");
            Assert.Equal("staged", File.ReadAllText(Path.Combine(files, "bin", "srcds.exe")));
            Assert.Equal("installed", File.ReadAllText(Path.Combine(files, "keep.txt")));
            Assert.False(Directory.Exists(staging));

            Directory.CreateDirectory(staging);
            File.WriteAllText(Path.Combine(files, "steamapps", "appmanifest_740.acf"), "");
            // With deepCleanAppEcosystem set, cleanup removes the staging folder and the app
            // manifest but keeps installed game files.
            SteamCMD.CleanServerDownloadCache(id, "740", deepCleanAppInfo: false, deepCleanAppEcosystem: true);
            Assert.False(Directory.Exists(staging));
            Assert.False(File.Exists(Path.Combine(files, "steamapps", "appmanifest_740.acf")));
            Assert.True(File.Exists(Path.Combine(files, "bin", "srcds.exe")));
        }
        finally { Directory.Delete(ServerPath.GetServers(id), true); }
    }
}
