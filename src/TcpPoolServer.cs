/*
 * Accepts TCP connections on a background thread and reads each client on its own background
 * thread, one UTF-8 line at a time. Each line is logged and, if an owner node was given, passed to
 * that node's OnTcpMessage through CallDeferred, so it runs on the main thread. The shared client
 * list is guarded by locking on itself. Start must run before Stop, which clears _running, stops
 * the listener and closes every tracked client.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

public class TcpPoolServer
{
    private List<TcpClient> _clients = new();
    private TcpListener _listener;
    private Thread _acceptThread;
    private bool _running;
    private Node _owner; // To call OnTcpMessage in the right thread

    public int Port { get; private set; }

    public TcpPoolServer(int port, Node owner = null)
    {
        Port = port;
        _owner = owner;
    }

    public void Start()
    {
        // IPAddress.Any listens on all local interfaces.
        _listener = new TcpListener(IPAddress.Any, Port);
        _listener.Start();
        _running = true;
        _acceptThread = new Thread(AcceptClients) { IsBackground = true };
        _acceptThread.Start();
        GD.Print($"TCP Pool Server started on port {Port}");
    }

    private void AcceptClients()
    {
        // After Stop, AcceptTcpClient throws. The error is logged, the loop rechecks _running, and
        // then it exits.
        while (_running)
        {
            try
            {
                TcpClient client = _listener.AcceptTcpClient();
                lock (_clients) { _clients.Add(client); }
                // Each client gets its own background thread, so a slow reader does not block
                // accepting.
                Thread thread = new Thread(() => HandleClient(client)) { IsBackground = true };
                thread.Start();
            }
            catch (Exception e)
            {
                GD.PrintErr(e.Message);
            }
        }
    }

    private void HandleClient(TcpClient client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            // One message per line, however the stream splits or joins them; the reader keeps a
            // multibyte character whole across reads.
            var reader = new StreamReader(stream, Encoding.UTF8);
            while (_running)
            {
                string msg = reader.ReadLine();
                // Null means the peer closed the connection.
                if (msg == null) break;
                // Without an owner, the line is only printed.
                GD.Print($"[TCP Pool Server] Received: {msg}");
                // Forward message to Godot main thread
                _owner?.CallDeferred("OnTcpMessage", msg);
            }
        }
        catch (Exception e)
        {
            GD.PrintErr(e.Message);
        }
        finally
        {
            // Runs however reading ended: the peer closing, Stop, or an error. If Stop has already
            // cleared the list, Remove does nothing.
            client.Close();
            lock (_clients) { _clients.Remove(client); }
        }
    }

    public void Stop()
    {
        _running = false;
        // Stopping the listener interrupts a blocked AcceptTcpClient, which ends the accept loop.
        _listener.Stop();
        lock (_clients)
        {
            foreach (var client in _clients)
                client.Close();
            _clients.Clear();
        }
    }
}
