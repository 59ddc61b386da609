using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class MultiplayerTests
{
    private const string Scene = "res://example.tscn";
    private const string Menu = "CanvasLayer/CanvasLayer/Menu/";

    private static string Ports(int udp, int tcp, int workers) => $"text {Menu}Panel/UDPPort {udp}\ntext {Menu}Panel/TCPPort {tcp}\ntext {Menu}Panel/TCPWorkers {workers}\n";

    [Fact]
    public void HostStartsAJoiningPeerGetsACharacterAndItsDroppedCubeAppearsOnTheHost()
    {
        int udp = Program.FreePort(), tcp = Program.FreePort(), workers = Program.FreePort();
        using var host = Program.Start(Scene, Program.NewUserDir());
        host.Send($"wait 1\n{Ports(udp, tcp, workers)}press {Menu}HostButton\nwait 0.5\ntree /root/Example\n");
        host.WaitFor("/root/Example/1 \\(PlayerCharacter\\)");
        host.WaitFor("TCP Pool Server started on port " + tcp);
        host.WaitFor("\\[CubeSyncServer\\] Listening for cube clients on TCP " + workers);

        using var client = Program.Start(Scene, Program.NewUserDir());
        client.Send($"wait 1\n{Ports(udp, tcp, workers)}text {Menu}Ip 127.0.0.1\npress {Menu}JoinButton\nwait 1\n");
        client.WaitFor("Connected to TCP server on port " + tcp);
        host.Send("wait 0.5\ntree /root/Example\n");
        host.WaitFor("/root/Example/2 \\(PlayerCharacter\\)");

        // The client's own avatar arrives through the spawner; its Space sends the drop over TCP.
        client.Send("wait 1\ntree /root/Example\n");
        client.WaitFor("/root/Example/2 \\(PlayerCharacter\\)");
        client.Send("key Space\nwait 0.5\n");
        client.WaitFor("Sent TCP message: ");
        host.WaitFor("OnTcpMessage called with: \\(");
        host.Send("wait 0.2\ntree /root/Example\n");
        host.WaitFor("Cube_1_\\d+ \\(RigidBody3D\\)");

        // Two drops that reach the host in one read still make two cubes.
        using (var raw = new TcpClient("127.0.0.1", tcp))
            raw.GetStream().Write(Encoding.UTF8.GetBytes("(1, 2, 3);(0, 0, 0)\n(4, 5, 6);(0, 90, 0)\n"));
        host.Send("wait 0.3\n");
        host.WaitFor("Cube Cube_1_\\d+ created at \\(1, 2, 3\\)");
        host.WaitFor("Cube Cube_1_\\d+ created at \\(4, 5, 6\\)");

        // The client's avatar moves; its synchronizer carries the position to the host's copy.
        client.Send("key W down\nwait 1\nkey W up\n");
        Thread.Sleep(1500);
        host.Send("tree /root/Example/2\n");
        host.WaitFor("/root/Example/2 \\(PlayerCharacter\\) at \\((?!0, 0, 0\\))");
    }

    [Fact]
    public void TheHostsCharacterMovesAndScalesThroughItsSynchronizer()
    {
        int udp = Program.FreePort(), tcp = Program.FreePort(), workers = Program.FreePort();
        var r = Program.Run($"wait 1\n{Ports(udp, tcp, workers)}press {Menu}HostButton\nwait 0.3\ntree 1\nkey W down\nwait 0.5\nkey W up\nkey Up\nkey Up\ntree 1\nkey R\ntree 1\n", Scene);
        var lines = r.Out.Split('\n').Where(l => l.StartsWith("/root/Example/1 (PlayerCharacter)")).ToList();
        Assert.Equal(3, lines.Count);
        Assert.NotEqual(lines[0], lines[1]);
        Assert.Contains(" scale (1.21", lines[1]);
        Assert.DoesNotContain("scale", lines[2]);
    }

    [Fact]
    public void HeadlessHostsWithoutTheMenuAndMonitors()
    {
        int udp = Program.FreePort(), tcp = Program.FreePort(), workers = Program.FreePort();
        var r = Program.Run("wait 6\n", $"{Scene} -headless -UDPPort={udp} -TCPPort={tcp} -TCPWorkers={workers} -MonitorMode");
        Assert.Contains("Starting in headless mode...", r.Out);
        Assert.Contains($"Server started on port {udp}", r.Out);
        Assert.Contains("[CubeSyncServer] Resource monitoring enabled", r.Out);
        Assert.Contains("[CubeSyncServer] Monitor: memory", r.Out);
    }

    [Fact]
    public void PlayerCharWithGraityMovesWithWasd()
    {
        var r = Program.Run("wait 0.5\ntree /root/1\nkey D down\nwait 0.5\nkey D up\ntree /root/1\n", "res://player_char_with_graity.tscn");
        var at = r.Out.Split('\n').Where(l => l.StartsWith("/root/1 (PlayerCharWithGraity)")).Select(l => l[(l.LastIndexOf(" at (") + 5)..].Split(',')[0]).ToList();
        Assert.Equal(2, at.Count);
        Assert.True(float.Parse(at[1], CultureInfo.InvariantCulture) > float.Parse(at[0], CultureInfo.InvariantCulture) + 0.5f, string.Join(" -> ", at));
    }
}
