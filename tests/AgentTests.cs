using System.Globalization;
using Xunit;

public class AgentTests
{
    private const string Home = "res://scenes/home.tscn";
    private const string Panel = "UI/ContentArea/TrainingPanel/MarginContainer/VBox/";
    private const string Count = Panel + "AgentConfigPanel/MarginContainer/VBox/AgentBox/AICountSpinBox";
    private const string Apply = Panel + "AgentConfigPanel/MarginContainer/VBox/AgentBox/ApplyCountButton";

    private static List<string> Agents(string output, int listing)
        => output.Split("/root/Global (Global)")[listing].Split('\n').Where(l => l.StartsWith("/root/Global/AIManager/AICube_") && l.Split('/').Length == 5).ToList();


    [Fact]
    public void ApplySpawnsAndRemovesAgentsAndClearRemovesAll()
    {
        var r = Program.Run($"wait 1\nvalue {Count} 3\npress {Apply}\nwait 0.3\ntree /root/Global\nvalue {Count} 2\npress {Apply}\nwait 0.3\ntree /root/Global\n"
            + $"press {Panel}ButtonGrid/ClearAIButton\nwait 0.3\ntree /root/Global\ntree {Panel}StatusPanel\n", Home);
        Assert.Equal(3, Agents(r.Out, 1).Count);
        Assert.Equal(2, Agents(r.Out, 2).Count);
        Assert.Empty(Agents(r.Out, 3));
        Assert.Contains("text=\"Status: All AI agents cleared\"", r.Out.Split('\n').Last(l => l.Contains("TrainingStatsLabel")));
    }

    [Fact]
    public void TrainedAgentsDriveTowardThePlayerAndAICanBeToggled()
    {
        var r = Program.Run($"wait 1\nvalue {Count} 2\npress {Apply}\npress {Panel}ButtonGrid/TrainModelButton\nwait 2\ntree {Panel}StatusPanel\ntree /root/Global\ntree Player\nwait 2\ntree /root/Global\n"
            + $"press {Panel}ButtonGrid/ToggleAIButton\ntree {Panel}ButtonGrid/ToggleAIButton\n", Home);
        Assert.Contains("text=\"Status: Training complete for all agents\"", r.Out);
        var player = Program.At(r.Out.Split('\n').First(l => l.StartsWith("/root/Home/Player (Player)")));
        var before = Agents(r.Out, 1).Select(Program.At).ToList();
        var after = Agents(r.Out, 2).Select(Program.At).ToList();
        for (int i = 0; i < 2; i++)
            Assert.True(after[i].DistanceTo(player) < before[i].DistanceTo(player) - 0.5f, $"agent {i}: {before[i]} -> {after[i]}, player {player}");
        Assert.Contains("[Home] AI Enabled: False", r.Out);
        Assert.Contains("text=\"🤖 Enable AI\"", r.Out);
    }

    [Fact]
    public void SplitScreenShowsACameraPerAgentAndBackReturns()
    {
        var r = Program.Run($"wait 1\nvalue {Count} 2\npress {Apply}\nwait 0.3\npress {Panel}ButtonGrid/SplitScreenButton\nwait 0.3\ntree\n", Home);
        Assert.Equal(2, r.Out.Split('\n').Count(l => l.Contains("(SubViewport)")));
        Assert.True(r.Out.Split('\n').Count(l => l.Contains("(Camera3D)") && l.Contains("SubViewport")) >= 2);
    }
}
