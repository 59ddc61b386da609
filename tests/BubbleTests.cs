using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

public class BubbleTests
{
    /// <summary>A bubble popped before (its cache under user://planet/) comes back as a display case holding
    /// the cached scene, 3 units out from the bubble.</summary>
    [Fact]
    public void APoppedBubbleRespawnsItsDisplayCaseFromTheCache()
    {
        string user = Program.NewUserDir();
        string cache = Directory.CreateDirectory(Path.Combine(user, "planet", "0_1_0")).FullName;
        string scene = File.ReadAllText(Path.Combine(Program.Root, "assets/isocard/stair_case.json"));
        File.WriteAllText(Path.Combine(cache, "bubble_0.json"), JsonSerializer.Serialize(new[] { new { BubbleIndex = 0, MetaSlug = "offline_ai", SceneJson = scene } }));

        var r = Program.Run("wait 3\ntree /root/Home/ProceduralGeneration/PlanetManager/Planet/Dync\n", "res://scenes/home.tscn", user);

        Assert.Contains("[Dync] ✅ Loaded scene from bubble cache JSON", r.Out);
        for (int step = 1; step <= 5; step++) Assert.Contains($"/Planet/Dync/Step {step} (MeshInstance3D)", r.Out);
        var bubble = Regex.Match(r.Out, @"spawned at bubble (\([^)]*\))").Groups[1].Value;
        var dync = r.Out.Split('\n').First(l => l.StartsWith("/root/Home/ProceduralGeneration/PlanetManager/Planet/Dync (Dync)"));
        Assert.Equal(3f, Program.At("x at " + bubble).DistanceTo(Program.At(dync)), 2);
    }
}
