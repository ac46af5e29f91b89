/*
 * Wraps one CoreRCON connection at a time and tracks whether it is usable. ConnectAsync replaces
 * any previous connection, resolves the host to an IPv4 address and connects within Timeout, and
 * SendCommandAsync runs each command within the same limit. Any failure, or a disconnect that the
 * library reports, clears the connected flag so callers can tell that a reconnect is needed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CoreRCON;

namespace EltaVo.Functions.Rcon
{
    /// <summary>Source RCON over TCP, through CoreRCON. A failed command drops the connection so the next use reconnects.</summary>
    public class SourceRconClient : IRconClient
    {
        private RCON _rcon;
        /// <summary>
        /// The flag is written both by callers and by the library's disconnect handler, and
        /// volatile keeps each read current across threads.
        /// </summary>
        private volatile bool _connected;

        /// <summary>How long connecting, authenticating and each command may take.</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

        public bool IsConnected => _connected;

        public async Task<bool> ConnectAsync(string host, int port, string password, CancellationToken cancellationToken = default)
        {
            Disconnect();
            try
            {
                // A literal IP skips DNS. A host with no IPv4 address makes First throw, which the
                // catch turns into false.
                var addresses = IPAddress.TryParse(host, out var ip) ? new[] { ip } : await Dns.GetHostAddressesAsync(host, cancellationToken);
                // CoreRCON opens an IPv4 socket.
                var address = addresses.First(a => a.AddressFamily == AddressFamily.InterNetwork);
                var rcon = new RCON(address, (ushort)port, password, (uint)Timeout.TotalMilliseconds);
                // The handler stays attached to an old instance after a reconnect. The reference
                // check stops that instance's late disconnect from marking the new connection as
                // down.
                rcon.OnDisconnected += () => { if (ReferenceEquals(_rcon, rcon)) _connected = false; };
                _rcon = rcon;
                await rcon.ConnectAsync().WaitAsync(Timeout, cancellationToken);
                _connected = true;
                return true;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        public async Task<string> SendCommandAsync(string command, CancellationToken cancellationToken = default)
        {
            // The field is read once, so a concurrent Disconnect that clears it cannot change the
            // instance during the call.
            var rcon = _rcon;
            if (!_connected || rcon == null) throw new InvalidOperationException("RCON is not connected.");
            try
            {
                return await rcon.SendCommandAsync(command).WaitAsync(Timeout, cancellationToken);
            }
            catch (Exception)
            {
                Disconnect();
                throw;
            }
        }

        public void Disconnect()
        {
            _connected = false;
            // The exchange hands the instance to exactly one caller, so two Disconnect calls never
            // dispose it twice.
            var rcon = Interlocked.Exchange(ref _rcon, null);
            // Disposing a socket that never connected, or one the server already closed, throws.
            try { rcon?.Dispose(); } catch (Exception) { }
        }

        public void Dispose() => Disconnect();
    }
}
