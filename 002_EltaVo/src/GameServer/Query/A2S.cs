using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreRCON.PacketFormats;

namespace EltaVo.GameServer.Query
{
    /// <summary>
    /// Source engine server query (A2S_INFO, A2S_PLAYER) on a game's query port. CoreRCON's packet formats parse the
    /// replies; each request uses its own UDP socket bound to the server, so a server that does not answer only
    /// times out its own request. Failures give null.
    /// </summary>
    public class A2S
    {
        private static readonly byte[] InfoRequest = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 }.Concat(Encoding.ASCII.GetBytes("Source Engine Query\0")).ToArray();
        private static readonly byte[] PlayerRequest = { 0xFF, 0xFF, 0xFF, 0xFF, 0x55 };
        private const byte ChallengeReply = 0x41;

        protected string Address { get; private set; } = "127.0.0.1";
        protected int Port { get; private set; }
        protected TimeSpan Timeout { get; private set; } = TimeSpan.FromSeconds(3);

        public void SetAddressPort(string ip, int port, int timeoutSec)
        {
            Address = string.IsNullOrWhiteSpace(ip) || ip == "0.0.0.0" ? "127.0.0.1" : ip.Trim();
            Port = port;
            Timeout = TimeSpan.FromSeconds(timeoutSec > 0 ? timeoutSec : 3);
        }

        /// <summary>The connected players by position: name, score and time connected.</summary>
        public virtual async Task<IDictionary<int, (string name, long score, TimeSpan time)>> GetPlayer()
        {
            // The first request carries challenge -1, which the server answers with the challenge to use.
            byte[] reply = await RequestAsync(PlayerRequest.Concat(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }).ToArray(), PlayerRequest);
            if (reply == null || reply.Length < 6 || reply[4] != 0x44) return null;
            ServerQueryPlayer[] players;
            try { players = ServerQueryPlayer.FromBytes(reply); }
            catch (Exception) { return null; }
            var result = new Dictionary<int, (string name, long score, TimeSpan time)>();
            for (int i = 0; i < players.Length; i++)
            {
                result[i] = (players[i].Name, players[i].Score, TimeSpan.FromSeconds(players[i].Duration));
            }
            return result;
        }

        /// <summary>"players/maxplayers" from A2S_INFO.</summary>
        public virtual async Task<string> GetPlayersAndMaxPlayers()
        {
            var info = await GetInfo();
            return info == null ? null : $"{info.Players}/{info.MaxPlayers}";
        }

        protected async Task<SourceQueryInfo> GetInfo()
        {
            byte[] reply = await RequestAsync(InfoRequest, InfoRequest);
            if (reply == null || reply.Length < 6 || reply[4] != 0x49) return null;
            try { return SourceQueryInfo.FromBytes(reply); }
            catch (Exception) { return null; }
        }

        /// <summary>Sends the request; when the server answers with a challenge, sends challengeBase + challenge again.</summary>
        private async Task<byte[]> RequestAsync(byte[] request, byte[] challengeBase)
        {
            try
            {
                var addresses = IPAddress.TryParse(Address, out var ip) ? new[] { ip } : await Dns.GetHostAddressesAsync(Address);
                var endPoint = new IPEndPoint(addresses.First(a => a.AddressFamily == AddressFamily.InterNetwork), Port);
                using var cts = new CancellationTokenSource(Timeout);
                using var udp = new UdpClient(AddressFamily.InterNetwork);
                udp.Connect(endPoint);

                await udp.SendAsync(request, cts.Token);
                byte[] reply = (await udp.ReceiveAsync(cts.Token)).Buffer;
                if (reply.Length >= 9 && reply[4] == ChallengeReply)
                {
                    await udp.SendAsync(challengeBase.Concat(reply.Skip(5).Take(4)).ToArray(), cts.Token);
                    reply = (await udp.ReceiveAsync(cts.Token)).Buffer;
                }
                return reply;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
