// A plain stand-in for the Godot engine's C# API: TCP and UDP peers and servers and IP, doing their
// real work through System.Net. The stand-in's network is this machine: IP answers with the
// loopback addresses only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Godot
{
    public static class IP
    {
        public static string[] GetLocalAddresses() => new[] { "127.0.0.1", "::1" };
        public static string ResolveHostname(string host) => host == "localhost" ? "127.0.0.1" : host;
    }

    public abstract partial class StreamPeer : RefCounted
    {
        public abstract Error PutData(byte[] data);
        public abstract int GetAvailableBytes();
        protected abstract byte[] Read(int bytes);
        public string GetUtf8String(int bytes = -1) => Encoding.UTF8.GetString(Read(bytes < 0 ? GetAvailableBytes() : bytes));
        public string GetString(int bytes = -1) => GetUtf8String(bytes);
        public Collections.Array GetData(int bytes) => new() { (int)Error.Ok, Read(bytes) };
        public Collections.Array GetPartialData(int bytes) => new() { (int)Error.Ok, Read(Math.Min(bytes, GetAvailableBytes())) };
        public void PutUtf8String(string value) => PutData(Encoding.UTF8.GetBytes(value));
    }

    public partial class StreamPeerTcp : StreamPeer
    {
        public enum Status { None, Connecting, Connected, Error }
        private Socket _socket;
        private Status _status;
        private string _host = "";
        private int _port;
        public StreamPeerTcp() { }
        internal StreamPeerTcp(Socket accepted)
        {
            _socket = accepted; _status = Status.Connected;
            var ep = (IPEndPoint)accepted.RemoteEndPoint;
            _host = ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4().ToString() : ep.Address.ToString();
            _port = ep.Port;
        }

        public Error ConnectToHost(string host, int port)
        {
            try
            {
                _host = host; _port = port;
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false, NoDelay = true };
                try { _socket.Connect(IPAddress.Parse(IP.ResolveHostname(host)), port); }
                catch (SocketException e) when (e.SocketErrorCode is SocketError.WouldBlock or SocketError.InProgress) { }
                _status = Status.Connecting;
                return Error.Ok;
            }
            catch (Exception) { _status = Status.Error; return Error.CantConnect; }
        }
        public Error Poll()
        {
            if (_socket == null) return Error.Unavailable;
            try
            {
                if (_status == Status.Connecting)
                {
                    if (_socket.Poll(0, SelectMode.SelectWrite)) _status = Status.Connected;
                    else if (_socket.Poll(0, SelectMode.SelectError)) _status = Status.Error;
                }
                else if (_status == Status.Connected && _socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0)
                {
                    DisconnectFromHost();
                }
            }
            catch (Exception) { _status = Status.Error; }
            return Error.Ok;
        }
        public Status GetStatus() => _status;
        public string GetConnectedHost() => _host;
        public int GetConnectedPort() => _port;
        public void DisconnectFromHost()
        {
            try { _socket?.Shutdown(SocketShutdown.Both); } catch { }
            _socket?.Close();
            _socket = null;
            _status = Status.None;
            _host = "";
            _port = 0;
        }
        public void SetNoDelay(bool enabled) { if (_socket != null) _socket.NoDelay = enabled; }
        public override Error PutData(byte[] data)
        {
            if (_status != Status.Connected) return Error.Unavailable;
            try
            {
                int sent = 0;
                while (sent < data.Length)
                {
                    try { sent += _socket.Send(data, sent, data.Length - sent, SocketFlags.None); }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock) { System.Threading.Thread.Sleep(1); }
                }
                return Error.Ok;
            }
            catch (Exception) { _status = Status.Error; return Error.ConnectionError; }
        }
        public override int GetAvailableBytes() { try { return _status == Status.Connected ? _socket.Available : 0; } catch { return 0; } }
        protected override byte[] Read(int bytes)
        {
            var buf = new byte[Math.Max(0, bytes)];
            int got = 0;
            try
            {
                bool wasBlocking = _socket.Blocking;
                _socket.Blocking = true;
                while (got < buf.Length) { int n = _socket.Receive(buf, got, buf.Length - got, SocketFlags.None); if (n <= 0) break; got += n; }
                _socket.Blocking = wasBlocking;
            }
            catch (Exception) { _status = Status.Error; }
            return got == buf.Length ? buf : buf[..got];
        }
    }

    public partial class TcpServer : RefCounted
    {
        private TcpListener _listener;
        public Error Listen(ushort port, string bindAddress = "*")
        {
            try
            {
                _listener = new TcpListener(bindAddress == "*" ? IPAddress.Any : IPAddress.Parse(bindAddress), port);
                _listener.Start();
                return Error.Ok;
            }
            catch (SocketException) { _listener = null; return Error.AlreadyInUse; }
        }
        public bool IsListening() => _listener != null;
        public bool IsConnectionAvailable() { try { return _listener?.Pending() ?? false; } catch { return false; } }
        public StreamPeerTcp TakeConnection() => _listener == null ? null : new StreamPeerTcp(_listener.AcceptSocket());
        public int GetLocalPort() => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public void Stop() { _listener?.Stop(); _listener = null; }
    }

    public abstract partial class PacketPeer : RefCounted
    {
        public abstract int GetAvailablePacketCount();
        public abstract byte[] GetPacket();
        public abstract Error PutPacket(byte[] buffer);
    }

    public partial class PacketPeerUdp : PacketPeer
    {
        internal readonly Queue<(byte[] data, IPEndPoint from)> Incoming = new();
        private UdpClient _own;
        private UdpClient _via;
        private IPEndPoint _dest;
        private IPEndPoint _last;
        public PacketPeerUdp() { }
        internal PacketPeerUdp(UdpClient via, IPEndPoint remote) { _via = via; _dest = remote; _last = remote; }

        public Error Bind(int port, string bindAddress = "*", int recvBufSize = 65536)
        {
            try { _own = new UdpClient(new IPEndPoint(bindAddress == "*" ? IPAddress.Any : IPAddress.Parse(bindAddress), port)); return Error.Ok; }
            catch (SocketException) { return Error.AlreadyInUse; }
        }
        public Error ConnectToHost(string host, int port)
        {
            _dest = new IPEndPoint(IPAddress.Parse(IP.ResolveHostname(host)), port);
            _own ??= new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            return Error.Ok;
        }
        public Error SetDestAddress(string host, int port) { _dest = new IPEndPoint(IPAddress.Parse(IP.ResolveHostname(host)), port); _own ??= new UdpClient(0); return Error.Ok; }
        public bool IsBound() => _own != null || _via != null;
        public bool IsSocketConnected() => _dest != null;
        public void Close() { _own?.Close(); _own = null; _dest = null; }
        private void Pump()
        {
            if (_own == null) return;
            try
            {
                while (_own.Available > 0)
                {
                    IPEndPoint from = null;
                    var data = _own.Receive(ref from);
                    Incoming.Enqueue((data, from));
                }
            }
            catch (SocketException) { }
        }
        public override int GetAvailablePacketCount() { Pump(); return Incoming.Count; }
        public override byte[] GetPacket()
        {
            Pump();
            if (Incoming.Count == 0) return Array.Empty<byte>();
            var (data, from) = Incoming.Dequeue();
            _last = from;
            return data;
        }
        public override Error PutPacket(byte[] buffer)
        {
            if (_dest == null) return Error.Unavailable;
            try { (_via ?? _own).Send(buffer, buffer.Length, _dest); return Error.Ok; }
            catch (Exception) { return Error.ConnectionError; }
        }
        public string GetPacketIP() => _last == null ? "" : (_last.Address.IsIPv4MappedToIPv6 ? _last.Address.MapToIPv4() : _last.Address).ToString();
        public int GetPacketPort() => _last?.Port ?? 0;
        public int GetLocalPort() => ((IPEndPoint)(_own ?? _via).Client.LocalEndPoint).Port;
    }

    /// <summary>Hands each new remote address that sends a packet to its own PacketPeerUdp.</summary>
    public partial class UdpServer : RefCounted
    {
        private UdpClient _socket;
        private readonly Dictionary<IPEndPoint, PacketPeerUdp> _peers = new();
        private readonly Queue<PacketPeerUdp> _pending = new();
        public int MaxPendingConnections { get; set; } = 16;
        public Error Listen(ushort port, string bindAddress = "*")
        {
            try { _socket = new UdpClient(new IPEndPoint(bindAddress == "*" ? IPAddress.Any : IPAddress.Parse(bindAddress), port)); return Error.Ok; }
            catch (SocketException) { return Error.AlreadyInUse; }
        }
        public bool IsListening() => _socket != null;
        public Error Poll()
        {
            if (_socket == null) return Error.Unavailable;
            try
            {
                while (_socket.Available > 0)
                {
                    IPEndPoint from = null;
                    var data = _socket.Receive(ref from);
                    if (!_peers.TryGetValue(from, out var peer))
                    {
                        if (_pending.Count >= MaxPendingConnections) continue;
                        _peers[from] = peer = new PacketPeerUdp(_socket, from);
                        _pending.Enqueue(peer);
                    }
                    peer.Incoming.Enqueue((data, from));
                }
            }
            catch (SocketException) { }
            return Error.Ok;
        }
        public bool IsConnectionAvailable() => _pending.Count > 0;
        public PacketPeerUdp TakeConnection() => _pending.Count > 0 ? _pending.Dequeue() : null;
        public int GetLocalPort() => ((IPEndPoint)_socket.Client.LocalEndPoint).Port;
        public void Stop() { _socket?.Close(); _socket = null; _peers.Clear(); _pending.Clear(); }
    }
}
