/*
 * Adapts a Godot WebSocketPeer to INetworkClient and holds per-connection authentication state and
 * an owned cube name for other code to set. Sending encodes the text as UTF-8 and queues it as one
 * packet; the returned task is already complete.
 */
using Godot;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using obvarex;

public class WebSocketNetworkClient : INetworkClient
{
    public WebSocketPeer Peer { get; }

    public bool IsAuthenticated { get; set; }
    public string OwnedCubeName { get; set; }

	public WebSocketNetworkClient(WebSocketPeer peer)
    {
        Peer = peer;
        IsAuthenticated = false;
        OwnedCubeName = null;
    }

    public async Task SendMessageAsync(string message)
    {
        // Godot WebSocketPeer is non-blocking, so no await is needed
        var data = System.Text.Encoding.UTF8.GetBytes(message);
        Peer.PutPacket(data);
        await Task.CompletedTask;
    }

    public void Disconnect()
    {
        // Close the connection
        Peer.Close();
    }
}
