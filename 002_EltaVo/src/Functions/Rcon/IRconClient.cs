/*
 * Declares how an RCON transport connects with a password, sends a command and gets a text reply,
 * and disconnects, and it inherits disposal.
 */
namespace EltaVo.Functions.Rcon;

/// <summary>Shared contract for RCON transports.</summary>
public interface IRconClient : IDisposable
{
    bool IsConnected { get; }
    Task<bool> ConnectAsync(string host, int port, string password, CancellationToken cancellationToken = default);
    Task<string> SendCommandAsync(string command, CancellationToken cancellationToken = default);
    void Disconnect();
}
