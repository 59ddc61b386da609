using System.Diagnostics;
using Xunit;

public class LibraryAndSceneScriptTests
{
    [Fact]
    public void LibraryExampleRunsTheBenchmarkTelemetryPhasesAndModelBuilder()
    {
        string home = Program.NewUserDir();
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "LibraryCalls.dll")}\"")
        {
            WorkingDirectory = Program.Root, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["HOME"] = home;
        psi.Environment["GODOT_USER_DIR"] = home;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        Assert.True(p.ExitCode == 0, output + err.Result);

        Assert.Contains("=== Case: XL2 ===", output);
        Assert.Matches(@"CPU:\n  time  \d+\.\d+s", output);
        Assert.Contains("Match within 1e-4: 10/10", output);
        var report = Directory.GetFiles(home, "telemetry_*.json").Single();
        Assert.Contains($"Telemetry report: {report}", output);
        Assert.Contains("\"MachineID\"", File.ReadAllText(report));
        Assert.Contains("[\"Forward\",\"ExtractOutput\"", output);
        Assert.Contains("\"accuracy\":1.0", output);
        Assert.Contains("Forward 0 or 1 = 0.9", output);
        Assert.Contains("[LoomModelBuilder] Model loaded successfully", output);
    }

    [Theory]
    [InlineData("res://squishy_ball.tscn", "SquishyBall script attached and ready!", "/root/SquishyBall/MeshInstance3D (MeshInstance3D)")]
    [InlineData("res://anomalous_tower.tscn", "", "/root/AnomalousTower (AnomalousTower)")]
    [InlineData("res://player_light.tscn", "", "/root/PlayerLight/OmniLight3D (OmniLight3D)")]
    [InlineData("res://audio_manager.tscn", "Music file loaded and playing.", "/root/AudioManager (AudioManager)")]
    [InlineData("res://tree_generator.tscn", "Tree initialized with seed: TreeGenerator", "/root/TreeGenerator/MeshInstance3D (MeshInstance3D)")]
    public void SceneScriptRunsItsReadyCode(string scene, string printed, string node)
    {
        var r = Program.Run("wait 0.5\ntree\n", scene);
        Assert.Contains(printed, r.Out);
        Assert.Contains(node, r.Out);
    }

    /// <summary>The ball's mesh carries the squish shader: each physics frame eases the squish toward 0 and sets it.</summary>
    [Fact]
    public void TheSquishyBallSetsItsShadersSquishEachFrame()
    {
        var r = Program.Run("wait 0.5\n", "res://squishy_ball.tscn");
        Assert.Contains("Squish amount set to: 0", r.Out);
        Assert.DoesNotContain("ShaderMaterial is null!", r.Err);
    }

    /// <summary>The lava planet beside the start lights its fire plume (FireEffect.CreateFireEffect); a player
    /// teleported into it is launched away from the planet after 2 s of charge.</summary>
    [Fact]
    public void AFirePlumeLaunchesAPlayerThatStaysInItForTwoSeconds()
    {
        var r = Program.Run("wait 1\ntree /root/Home/ProceduralGeneration/PlanetManager/Planet/FireEffect\n" + Program.TeleportTo(-9.1f, 699, 4.9f)
            + "wait 1\ntree Player\nwait 2.5\ntree Player\n", "res://scenes/home.tscn");
        Assert.Contains("/Planet/FireEffect/FirePushArea (Area3D) at (-9.09", r.Out);
        var heights = Program.Players(r.Out).Select(p => p.DistanceTo(new Godot.Vector3(0, 800, 0))).ToList();
        Assert.InRange(heights[0], 100, 102);
        Assert.True(heights[1] > 110, $"still at {heights[1]}");
    }
}
