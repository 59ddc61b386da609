using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using obvarex;

/// <summary>
/// Encapsulates a single TCP client connection. Because TCP is stream‐based,
/// we’ll simply append a newline or some other delimiter to each message.
/// </summary>
public class TcpNetworkClient : INetworkClient
{
    /// <summary>
    /// The underlying TCP socket for this client.
    /// </summary>
    public TcpClient Client { get; }

    /// <summary>
    /// Stream delimiter (e.g. "\n") appended to each outgoing message.
    /// </summary>
    private readonly string endOfMsg;

    /// <summary>
    /// Has this client already logged in with the correct password?
    /// </summary>
    public bool IsAuthenticated { get; set; }
    /// <summary>
    /// Once authenticated, we assign them a unique cube name (e.g. "player_1").
    /// </summary>
    public string OwnedCubeName { get; set; }

    /// <summary>
    /// Constructs a new TcpNetworkClient with the given socket and delimiter.
    /// </summary>
    /// <param name="client">The accepted TcpClient from the listener.</param>
    /// <param name="endOfMsg">Delimiter string (typically "\n").</param>
    public TcpNetworkClient(TcpClient client, string endOfMsg)
    {
        // Authentication and cube ownership start unset for every new connection.
        Client = client;
        this.endOfMsg = endOfMsg;
        IsAuthenticated = false;
        OwnedCubeName = null;
    }

    /// <summary>
    /// Sends a string message + delimiter over the TCP stream.
    /// </summary>
    /// <param name="message">The JSON or other string to send.</param>
    public async Task SendMessageAsync(string message)
    {
        // TCP has no message boundaries, so the delimiter lets the receiver split the stream back
        // into messages. Messages must not contain the delimiter themselves.
        string fullMessage = message + endOfMsg;
        // Messages are encoded as UTF-8, and the receiver must decode them the same way.
        byte[] buffer = Encoding.UTF8.GetBytes(fullMessage);
        // The stream belongs to the socket, so this throws if Disconnect has already closed the
        // client.
        await Client.GetStream().WriteAsync(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Closes the TCP socket to disconnect this client.
    /// </summary>
    public void Disconnect()
    {
        // Closing the socket also ends any pending reads or writes on it.
        Client.Close();
    }
}
