/*
 * Lists the states a cloud uplink connection can report.
 */
namespace EltaVo.Daemon;

using EltaVo.Functions;

using System.Net.WebSockets;

public enum CloudUplinkStatus
{
    Disabled,
    Connecting,
    Connected,
    Disconnected,
    AuthenticationFailed,
    Error,
}
