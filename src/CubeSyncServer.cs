using Godot;
using obvarex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// The host's cube server: accepts TCP connections (one TcpNetworkClient each), creates dropped cubes
/// in the scene and sends each new cube's state to every connected client as one JSON line.
/// </summary>
public partial class CubeSyncServer : Node
{
    private const float CubeSize = 1.0f;
    private const double MonitorInterval = 5.0;

    private TcpListener _listener;
    private readonly List<INetworkClient> _clients = new();
    private int _cubeCount;

    public void StartTcpServer(int port)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        GD.Print($"[CubeSyncServer] Listening for cube clients on TCP {port}");
        _ = Task.Run(AcceptClientsAsync);
    }

    private async Task AcceptClientsAsync()
    {
        while (_listener != null)
        {
            try
            {
                var client = new TcpNetworkClient(await _listener.AcceptTcpClientAsync(), "\n");
                lock (_clients) _clients.Add(client);
                GD.Print($"[CubeSyncServer] Client connected ({_clients.Count} connected)");
            }
            catch (Exception) { return; }
        }
    }

    public void CreateCube(Vector3 position, Vector3 rotation, long playerId)
    {
        var cube = new RigidBody3D { Name = $"Cube_{playerId}_{++_cubeCount}" };
        cube.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = Vector3.One * CubeSize } });
        cube.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = Vector3.One * CubeSize } });
        GetParent().AddChild(cube);
        cube.GlobalPosition = position;
        cube.RotationDegrees = rotation;
        GD.Print($"[CubeSyncServer] Cube {cube.Name} created at {position} for player {playerId}");

        string state = JsonSerializer.Serialize(new
        {
            type = "cube", name = (string)cube.Name, owner = playerId,
            position = new[] { position.X, position.Y, position.Z }, rotation = new[] { rotation.X, rotation.Y, rotation.Z },
        });
        List<INetworkClient> clients;
        lock (_clients) clients = _clients.ToList();
        foreach (var client in clients)
            _ = client.SendMessageAsync(state).ContinueWith(t => { if (t.IsFaulted) Drop(client); });
    }

    private void Drop(INetworkClient client)
    {
        lock (_clients) _clients.Remove(client);
        client.Disconnect();
    }

    /// <summary>Prints the host's load (memory, nodes, cubes, clients) every few seconds.</summary>
    public void EnableResourceMonitoring()
    {
        var timer = new Timer { Name = "ResourceMonitor", WaitTime = MonitorInterval, Autostart = true };
        timer.Timeout += () =>
        {
            int clients;
            lock (_clients) clients = _clients.Count;
            GD.Print($"[CubeSyncServer] Monitor: memory {GC.GetTotalMemory(false) / 1024 / 1024} MB, nodes {GetTree().Root.GetChildCount()} top-level, cubes {_cubeCount}, clients {clients}");
        };
        AddChild(timer);
        GD.Print("[CubeSyncServer] Resource monitoring enabled");
    }

    public override void _ExitTree()
    {
        _listener?.Stop();
        _listener = null;
    }
}
