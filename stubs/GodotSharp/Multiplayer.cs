// A plain stand-in for the Godot engine's C# API: the high-level multiplayer API, with no peer
// (a lone server, id 1) until the multiplayer example's issue gives it one.
using System;

namespace Godot
{
    public partial class MultiplayerPeer : RefCounted { public virtual int GetUniqueId() => 1; }

    public partial class MultiplayerApi : RefCounted
    {
        public new class SignalName : GodotObject.SignalName
        {
            public static readonly StringName PeerConnected = "peer_connected", PeerDisconnected = "peer_disconnected", ConnectedToServer = "connected_to_server", ConnectionFailed = "connection_failed", ServerDisconnected = "server_disconnected";
        }
        internal static readonly MultiplayerApi Default = new();
        public MultiplayerPeer MultiplayerPeer { get; set; }
        public event Action<long> PeerConnected { add => On(SignalName.PeerConnected, value); remove => Off(SignalName.PeerConnected, value); }
        public event Action<long> PeerDisconnected { add => On(SignalName.PeerDisconnected, value); remove => Off(SignalName.PeerDisconnected, value); }
        public int GetUniqueId() => MultiplayerPeer?.GetUniqueId() ?? 1;
        public bool IsServer() => GetUniqueId() == 1;
    }
}
