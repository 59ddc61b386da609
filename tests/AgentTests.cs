using System.Globalization;
using Xunit;

public class AgentTests
{
    private const string Home = "res://scenes/home.tscn";
    private const string Panel = "UI/ContentArea/TrainingPanel/MarginContainer/VBox/";
    private const string Count = Panel + "AgentConfigPanel/MarginContainer/VBox/AgentBox/AICountSpinBox";
    private const string Apply = Panel + "AgentConfigPanel/MarginContainer/VBox/AgentBox/ApplyCountButton";
    private const string Open = "press " + Program.TopBar + "TrainingButton\n";

    private static List<string> Agents(string output, int listing)
        => output.Split("/root/Global (Global)")[listing].Split('\n').Where(l => l.StartsWith("/root/Global/AIManager/AICube_") && l.Split('/').Length == 5).ToList();


    [Fact]
    public void ApplySpawnsAndRemovesAgentsAndClearRemovesAll()
    {
        var r = Program.Run($"wait 1\n{Open}value {Count} 3\npress {Apply}\nwait 0.3\ntree /root/Global\nvalue {Count} 2\npress {Apply}\nwait 0.3\ntree /root/Global\n"
            + $"press {Panel}ButtonGrid/ClearAIButton\nwait 0.3\ntree /root/Global\ntree {Panel}StatusPanel\n", Home);
        Assert.Equal(3, Agents(r.Out, 1).Count);
        Assert.Equal(2, Agents(r.Out, 2).Count);
        Assert.Empty(Agents(r.Out, 3));
        Assert.Contains("text=\"Status: All AI agents cleared\"", r.Out.Split('\n').Last(l => l.Contains("TrainingStatsLabel")));
    }

    [Fact]
    public void TrainedAgentsDriveTowardThePlayerAndAICanBeToggled()
    {
        // The world starts with Play to press (Home's _isPaused); AI driving runs while playing.
        // Each Train adds one pass over a fresh random batch; after one pass the network still steers
        // along the wrong axis now and then, so it is trained three times, as a user would, each
        // pass after the last has ended (a press during training is turned away). F10 shows the
        // trainers' logs: the second pass (steps 256 to 512) autosaves.
        var target = new Godot.Vector3(10, 719, 25);
        using var host = Program.Start(Home, Program.NewUserDir());
        host.Send($"wait 1\nkey F10\npress {Program.PlayButton}\n{Open}value {Count} 2\npress {Apply}\n");
        for (int pass = 1; pass <= 3; pass++)
        {
            host.Send($"press {Panel}ButtonGrid/TrainModelButton\n");
            host.WaitFor($@"(?s)(✅ Training complete for all agents.*){{{pass}}}", 60);
        }
        host.Send($"tree {Panel}StatusPanel\ntree /root/Global\n" + Program.TeleportTo(target.X, target.Y, target.Z)
            + $"wait 3\ntree /root/Global\n{Open}press {Panel}ButtonGrid/ToggleAIButton\ntree {Panel}ButtonGrid/ToggleAIButton\n");
        host.WaitFor("text=\"🤖 Enable AI\"", 60);
        string output = host.Output;
        Assert.Contains("text=\"Status: Training complete for all agents\"", output);
        Assert.Contains("[LoomTrainer] 💾 Autosaving model at step", output);
        var before = Agents(output, 1).Select(Program.At).ToList();
        var after = Agents(output, 2).Select(Program.At).ToList();
        for (int i = 0; i < 2; i++)
            Assert.True(after[i].DistanceTo(target) < before[i].DistanceTo(target) - 2, $"agent {i}: {before[i]} -> {after[i]}, player moved to {target}");
        Assert.Contains("[Home] AI Enabled: False", output);
        Assert.Contains("text=\"🤖 Enable AI\"", output);
    }

    [Fact]
    public void SplitScreenShowsACameraPerAgentAndBackReturns()
    {
        var r = Program.Run($"wait 1\n{Open}value {Count} 2\npress {Apply}\nwait 0.3\npress {Panel}ButtonGrid/SplitScreenButton\nwait 0.3\ntree\n", Home);
        Assert.Equal(2, r.Out.Split('\n').Count(l => l.Contains("(SubViewport)")));
        Assert.True(r.Out.Split('\n').Count(l => l.Contains("(Camera3D)") && l.Contains("SubViewport")) >= 2);
    }
}
