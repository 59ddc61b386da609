/*
 * Declares a connected client's contract: an authentication flag, an owned cube name, async
 * message sending and disconnection.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace obvarex;

public interface INetworkClient
{
    public bool IsAuthenticated { get; set; }
    public string OwnedCubeName { get; set; }

    public Task SendMessageAsync(string message);

    public void Disconnect();
}
