/*
 * Tests bot-profile handling in Configs and the readings of SystemMetrics. The profile test
 * creates an alerts profile, writes a config for server 97 whose Discord channel keys carry an
 * _alerts suffix, renames the profile to ops, and checks that the token, the admins and every
 * suffixed key move while keys without a suffix stay as they were. The finally block deletes both
 * profile names and the server folder whether or not the asserts passed.
 */
using EltaVo.DiscordBot;
using EltaVo.Functions;
using Xunit;

public class BotProfileTests
{
    [Fact]
    public void Profiles_CreateRenameDelete_KeepDefaultAndMoveServerChannelKeys()
    {
        string serverCfg = ServerPath.GetServersConfigs("97", "EltaVo.cfg");
        try
        {
            // The default profile must already exist before anything is created.
            Assert.Contains("default", Configs.GetBotIds());
            Configs.CreateConfigs("alerts");
            Configs.SetBotToken("token-1", "alerts");
            Configs.SetBotAdminList(new List<(string, string)> { ("111", "0"), ("222", "0") }, "alerts");
            // Each key ending in _alerts should come to end in _ops after the rename, while
            // discordalertchannel and port, which have no suffix, must stay as they are.
            KeyValueFile.Write(serverCfg, new Dictionary<string, string>
            {
                ["port"] = "2302",
                ["discordalertchannel"] = "999",
                ["discordchannels_alerts"] = "discordalertchannel,customchannel_ab12cd34",
                ["discordalertchannel_alerts"] = "555",
                ["customchannel_ab12cd34_alerts"] = "666"
            });

            Configs.RenameBotConfig("alerts", "ops");

            Assert.Contains("ops", Configs.GetBotIds());
            Assert.DoesNotContain("alerts", Configs.GetBotIds());
            Assert.Equal("token-1", Configs.GetBotToken("ops"));
            // Admins are stored as pairs, but only the first part of each pair comes back, in the
            // order given.
            Assert.Equal(new List<string> { "111", "222" }, Configs.GetBotAdminIds("ops"));
            var settings = KeyValueFile.Read(serverCfg);
            Assert.Equal("discordalertchannel,customchannel_ab12cd34", settings["discordchannels_ops"]);
            Assert.Equal(("555", "666"), (settings["discordalertchannel_ops"], settings["customchannel_ab12cd34_ops"]));
            Assert.False(settings.ContainsKey("discordalertchannel_alerts"));
            Assert.Equal(("999", "2302"), (settings["discordalertchannel"], settings["port"]));

            Configs.DeleteBotConfig("ops");
            // Deleting default does not remove it from the list of profiles.
            Configs.DeleteBotConfig("default");
            Assert.DoesNotContain("ops", Configs.GetBotIds());
            Assert.Contains("default", Configs.GetBotIds());
        }
        finally
        {
            // Both names are deleted here because the test may fail before or after the rename.
            Configs.DeleteBotConfig("alerts");
            Configs.DeleteBotConfig("ops");
            Directory.Delete(ServerPath.GetServers("97"), true);
        }
    }

    [Fact]
    public void SystemMetrics_MeasuresThisMachine()
    {
        var metrics = new SystemMetrics();
        metrics.GetCPUStaticInfo();
        metrics.GetRAMStaticInfo();
        metrics.GetDiskStaticInfo();

        Assert.InRange(metrics.GetCPUUsage(), 0, 100);
        // RAM and disk usage must be above zero on a real machine, while CPU usage may read 0.
        Assert.InRange(metrics.GetRAMUsage(), 0.01, 100);
        Assert.InRange(metrics.GetDiskUsage(), 0.01, 100);
        Assert.True(metrics.RAMTotalSize > 0 && metrics.DiskTotalSize > 0);
        // The expected form is optional leading spaces, a whole percent, then used/total GB with
        // one decimal each, for example "42% (6.7/16.0 GB)".
        Assert.Matches(@"^ *\d+% \(\d+\.\d/\d+\.\d GB\)$", SystemMetrics.GetMemoryRatioString(metrics.GetRAMUsage(), metrics.RAMTotalSize));
    }
}
