// A plain stand-in for the Godot engine's C# API: the high-level multiplayer API and an ENet peer
// that carries peers over UDP on this machine: a client says hello to the host until the host
// welcomes it with a peer id (the host is 1); both sides then raise peer_connected. Packets that
// project code puts on the peer go to every other peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Godot
{
    public abstract partial class MultiplayerPeer : PacketPeer
    {
        public enum ConnectionStatus { Disconnected, Connecting, Connected }
        public virtual int GetUniqueId() => 1;
        public virtual ConnectionStatus GetConnectionStatus() => ConnectionStatus.Connected;
        internal virtual void Poll(MultiplayerApi api) { }
    }

    public partial class ENetMultiplayerPeer : MultiplayerPeer
    {
        private const string Hello = "ENET_HELLO", Welcome = "ENET_WELCOME ", Data = "ENET_DATA ", Control = "ENET_CONTROL ";
        internal readonly Queue<string> ControlIn = new();
        private UdpClient _socket;
        private IPEndPoint _server;
        private readonly Dictionary<IPEndPoint, int> _peers = new();
        private readonly Queue<byte[]> _incoming = new();
        private int _id, _nextId = 2, _maxClients;
        private ConnectionStatus _status = ConnectionStatus.Disconnected;
        private double _lastHello;
        private readonly List<int> _justConnected = new();

        public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
        {
            try { _socket = new UdpClient(new IPEndPoint(IPAddress.Any, port)); }
            catch (SocketException) { return Error.AlreadyInUse; }
            _id = 1; _maxClients = maxClients; _status = ConnectionStatus.Connected;
            return Error.Ok;
        }
        public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
        {
            _socket = new UdpClient(new IPEndPoint(IPAddress.Any, localPort));
            _server = new IPEndPoint(IPAddress.Parse(IP.ResolveHostname(address)), port);
            _status = ConnectionStatus.Connecting;
            return Error.Ok;
        }
        public override int GetUniqueId() => _id == 0 ? 1 : _id;
        internal int PeerCount => _peers.Count;
        public override ConnectionStatus GetConnectionStatus() => _status;
        public void Close() { _socket?.Close(); _socket = null; _status = ConnectionStatus.Disconnected; }

        private void Send(string text, IPEndPoint to) { var b = Encoding.UTF8.GetBytes(text); try { _socket.Send(b, b.Length, to); } catch (SocketException) { } }

        internal override void Poll(MultiplayerApi api)
        {
            if (_socket == null) return;
            if (_status == ConnectionStatus.Connecting && Time.GetTicksMsec() - _lastHello > 200)
            {
                _lastHello = Time.GetTicksMsec();
                Send(Hello, _server);
            }
            try
            {
                while (_socket.Available > 0)
                {
                    IPEndPoint from = null;
                    string msg = Encoding.UTF8.GetString(_socket.Receive(ref from));
                    if (_id == 1 && msg == Hello)
                    {
                        if (!_peers.TryGetValue(from, out int id))
                        {
                            if (_peers.Count >= _maxClients) continue;
                            _peers[from] = id = _nextId++;
                            api.EmitSignal(MultiplayerApi.SignalName.PeerConnected, (long)id);
                        }
                        Send(Welcome + id, from);
                    }
                    else if (msg.StartsWith(Welcome) && _status == ConnectionStatus.Connecting)
                    {
                        _id = int.Parse(msg[Welcome.Length..]);
                        _status = ConnectionStatus.Connected;
                        _peers[from] = 1;
                        api.EmitSignal(MultiplayerApi.SignalName.ConnectedToServer);
                        api.EmitSignal(MultiplayerApi.SignalName.PeerConnected, 1L);
                    }
                    else if (msg.StartsWith(Control))
                    {
                        ControlIn.Enqueue(msg[Control.Length..]);
                    }
                    else if (msg.StartsWith(Data))
                    {
                        _incoming.Enqueue(Convert.FromBase64String(msg[Data.Length..]));
                        if (_id == 1) foreach (var p in _peers.Keys.Where(p => !p.Equals(from))) Send(msg, p);
                    }
                }
            }
            catch (SocketException) { }
        }

        /// <summary>The stand-in's own messages (replication), to every peer.</summary>
        internal void SendControl(string text) { if (_socket != null) foreach (var p in _peers.Keys) Send(Control + text, p); }

        public override int GetAvailablePacketCount() => _incoming.Count;
        public override byte[] GetPacket() => _incoming.Count > 0 ? _incoming.Dequeue() : Array.Empty<byte>();
        public override Error PutPacket(byte[] buffer)
        {
            if (_socket == null) return Error.Unavailable;
            string msg = Data + Convert.ToBase64String(buffer);
            foreach (var p in _peers.Keys) Send(msg, p);
            return Error.Ok;
        }
    }

    /// <summary>Replicates the scenes its authority (the host) adds under the spawn path to every peer,
    /// late joiners included, as the engine's spawner does.</summary>
    public partial class MultiplayerSpawner : Node
    {
        private readonly List<string> _spawnable = new();
        private readonly Dictionary<string, string> _spawned = new();
        private int _knownPeers;
        public NodePath SpawnPath { get; set; } = "";
        public void AddSpawnableScene(string path) => _spawnable.Add(path);
        public override void _Process(double delta)
        {
            if (Multiplayer.MultiplayerPeer is not ENetMultiplayerPeer peer) return;
            var parent = GetNodeOrNull(SpawnPath);
            if (parent == null) return;
            if (Multiplayer.IsServer())
            {
                bool newPeers = peer.PeerCount != _knownPeers;
                _knownPeers = peer.PeerCount;
                foreach (var child in parent.GetChildren())
                {
                    if (!_spawnable.Contains(child.SceneFilePath) || (_spawned.ContainsKey(child.Name) && !newPeers)) continue;
                    _spawned[child.Name] = child.SceneFilePath;
                    newPeers = true;
                }
                if (newPeers) foreach (var (name, scene) in _spawned) peer.SendControl($"SPAWN {scene} {name} {parent.GetNode(name).GetMultiplayerAuthority()}");
                return;
            }
            while (peer.ControlIn.Count > 0)
            {
                var parts = peer.ControlIn.Dequeue().Split(' ');
                if (parts.Length != 4 || parts[0] != "SPAWN" || parent.GetNodeOrNull(parts[2]) != null) continue;
                var node = ResourceLoader.Load<PackedScene>(parts[1])?.Instantiate();
                if (node == null) continue;
                node.Name = parts[2];
                node.SetMultiplayerAuthority(int.Parse(parts[3]));
                parent.AddChild(node);
            }
        }
    }

    public partial class WebSocketPeer : PacketPeer
    {
        private readonly Queue<byte[]> _outgoing = new();
        public override int GetAvailablePacketCount() => 0;
        public override byte[] GetPacket() => Array.Empty<byte>();
        public override Error PutPacket(byte[] buffer) { _outgoing.Enqueue(buffer); return Error.Ok; }
        public void Close(int code = 1000, string reason = "") => _outgoing.Clear();
    }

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
        public event Action ConnectedToServer { add => On(SignalName.ConnectedToServer, value); remove => Off(SignalName.ConnectedToServer, value); }
        public int GetUniqueId() => MultiplayerPeer?.GetUniqueId() ?? 1;
        public bool IsServer() => GetUniqueId() == 1;
        public void Poll() => MultiplayerPeer?.Poll(this);
    }
}
