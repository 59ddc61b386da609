using System.Net;
using System.Net.Sockets;
using Xunit;

public class PossessionTests
{
    private const string Home = "res://scenes/home.tscn";
    private const string Panel = "UI/ContentArea/TrainingPanel/MarginContainer/VBox/";
    private const string Ports = "UI/ContentArea/SettingsPanel/MarginContainer/VBox/NetworkSection/PortConfigBox/";
    private const string Client = "UI/PossessionClient/MarginContainer/VBox/";

    [Fact]
    public void ClientFindsTheHostPossessesAnAgentAndDrivesIt()
    {
        int tcp = Program.FreePort(), udp = Program.FreePort();
        // The ports are in the settings (opened from the main menu, showing at the start), the
        // possession buttons in the training panel.
        string setPorts = $"press UI/ContentArea/MainMenuPanel/MarginContainer/VBox/MenuGrid/EmbodiedAIPanel/MarginContainer/VBox/SettingsButton\n"
            + $"value {Ports}TCPInput {tcp}\nvalue {Ports}UDPInput {udp}\npress {Program.TopBar}TrainingButton\n";
        using var host = Program.Start(Home, Program.NewUserDir());
        host.Send($"wait 1\n{setPorts}press {Panel}ButtonGrid/EnableTCPPossessionButton\ntree {Panel}ButtonGrid/EnableTCPPossessionButton\n");
        host.WaitFor("EnableTCPPossessionButton \\(Button\\)( hidden)? text=\"Stop Possession");

        using var client = Program.Start(Home, Program.NewUserDir());
        client.Send($"wait 1\n{setPorts}press {Panel}ButtonGrid/FindPossessionButton\nwait 0.3\npress {Client}ScanPanel/Header/ScanButton\nwait 2\ntree UI/PossessionClient\n");
        client.WaitFor("ServerList/[^ ]*/Label \\(Label\\)( hidden)? text=\"127.0.0.1:" + tcp + "\"");
        const string Slots = Client + "SelectionPanel/";
        client.Send($"press {Client}ScanPanel/ScrollContainer/ServerList/HBoxContainer/Button\nwait 1.5\ntree {Slots}ScrollContainer\n");
        client.WaitFor("SlotGrid/Button \\(Button\\) text=\"0\"");

        host.Send($"press {Panel}ButtonGrid/ToggleAIButton\nwait 0.5\ntree /root/Global/AIManager\n");
        string before = host.WaitFor("(/root/Global/AIManager/AICube_0 \\(Player\\) at \\([^)]*\\))");
        client.Send($"press {Slots}ScrollContainer/SlotGrid/Button\nwait 1\ntree {Slots}StatusLabel\ntree {Slots}ScrollContainer\n");
        client.WaitFor("StatusLabel \\(Label\\) text=\"Slots updated.\"|Possession Successful!");
        client.WaitFor("SlotGrid/Button \\(Button\\) text=\"0\" disabled");
        client.Send("key W down\nwait 4\nkey W up\n");
        System.Threading.Thread.Sleep(4500);
        host.Send("tree /root/Global/AIManager\n");
        for (int i = 0; i < 100 && host.Output.Split('\n').Count(l => l.StartsWith("/root/Global/AIManager/AICube_0 (Player)")) < 2; i++) System.Threading.Thread.Sleep(100);
        Assert.True(Distance(before, Last(host.Output)) > 3, $"{before} -> {Last(host.Output)}\n{host.Output[^3000..]}");

        // Another client asking for the same agent is refused by the server.
        string uuid = client.WaitFor("\"uuid\":\"([0-9a-f-]+)\"");
        Assert.StartsWith("POSSESS_FAIL", Possess(tcp, uuid));

        // The teleport menu sends TELEPORT for the possessed agent.
        client.Send(Program.TeleportTo(60, 760, 30));
        host.WaitFor("Teleporting possessed agent AICube_0 to \\(60, 760, 30\\)");

        client.Send($"press {Slots}Header/DisconnectButton\n");
        host.WaitFor("UNPOSSESS|Unpossess");

        // A controller that leaves without unpossessing frees its agent for the next one.
        Assert.StartsWith("POSSESS_OK", Possess(tcp, uuid));
        System.Threading.Thread.Sleep(1000);
        Assert.StartsWith("POSSESS_OK", Possess(tcp, uuid));
    }

    /// <summary>A plain controller connects, asks for the agent, reads the answer and leaves.</summary>
    private static string Possess(int port, string uuid)
    {
        using var controller = new TcpClient("127.0.0.1", port);
        controller.GetStream().Write(System.Text.Encoding.UTF8.GetBytes("POSSESS " + uuid));
        var buffer = new byte[256];
        int n = controller.GetStream().Read(buffer, 0, buffer.Length);
        return System.Text.Encoding.UTF8.GetString(buffer, 0, n);
    }

    private static string Last(string output) => output.Split('\n').Last(l => l.StartsWith("/root/Global/AIManager/AICube_0 (Player)"));

    private static float Distance(string a, string b) => Program.At(a).DistanceTo(Program.At(b));
}
