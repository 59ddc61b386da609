using Xunit;

public class StartTests
{
    private const string Top = "VBoxContainer/TopBanner/MarginContainer/HBoxContainer/";
    private const string Footer = "VBoxContainer/BottomFooter/MarginContainer/VBox/";

    [Fact]
    public void MainMenuShowsTheSystemAndReady()
    {
        var r = Program.Run("wait 0.2\ntree\n");
        Assert.Contains($"text=\"System: Linux ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})\"", Program.Line(r.Out, "RightSection/SystemLabel"));
        Assert.Contains("text=\"Ready\"", Program.Line(r.Out, "VBox/StatusLabel"));
    }

    [Fact]
    public void WhatsNewAndVoteSetTheStatus()
    {
        var r = Program.Run($"press {Top}MiddleSection/WhatsNewButton\ntree {Footer}StatusLabel\npress {Top}MiddleSection/VoteButton\ntree {Footer}StatusLabel\n");
        Assert.Contains("text=\"Opening What's New...\"", r.Out);
        Assert.Contains("text=\"Opening voting panel...\"", r.Out);
    }

    [Fact]
    public void TemplateCountsToHundredThenOpensTheLab()
    {
        var r = Program.Run($"press VBoxContainer/ContentArea/MarginContainer/TemplateGrid/Template4/VBox/DownloadButton\nwait 1.3\ntree {Footer}\nwait 1\ntree /root\n");
        Assert.Contains("value=100", Program.Line(r.Out, "VBox/ProgressBar"));
        Assert.Contains("text=\"Launching: Game AI Trainer\"", Program.Line(r.Out, "VBox/StatusLabel"));
        Assert.Contains("/root/Lab (Lab)", r.Out);
    }

    [Fact]
    public void TestOpensTheLabAndChatOpensTheAIChat()
    {
        var r = Program.Run($"press {Top}LeftSection/TestButton\nwait 0.2\ntree /root\n");
        Assert.Contains("/root/Lab (Lab)", r.Out);
        var chat = Program.Run($"press {Top}MiddleSection/ChatButton\nwait 0.2\ntree /root\n");
        Assert.Contains("/root/AIChat (AIChat)", chat.Out);
    }

    [Fact]
    public void LabBuildsItsSceneAndItsBodiesFall()
    {
        var r = Program.Run("wait 0.1\ntree\nwait 2\ntree\n", "res://lab.tscn");
        var lines = r.Out.Split('\n');
        Assert.Contains(lines, l => l.StartsWith("/root/Lab/Camera3D (Camera3D) current"));
        Assert.Contains(lines, l => l.StartsWith("/root/Lab/Ground Plane (StaticBody3D)"));
        var ball = lines.Where(l => l.StartsWith("/root/Lab/Dynamic Ball 2 (RigidBody3D)")).Select(Y).ToList();
        Assert.Equal(2, ball.Count);
        Assert.True(ball[1] < ball[0] - 5, $"the ball fell from {ball[0]} to {ball[1]}");
    }

    private static float Y(string line)
    {
        var at = line[(line.LastIndexOf(" at (") + 5)..].TrimEnd(')').Split(',');
        return float.Parse(at[1], System.Globalization.CultureInfo.InvariantCulture);
    }
}
