using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

public class BubbleTests
{
    /// <summary>A bubble popped before (its cache under user://planet/) comes back as a display case holding
    /// the cached scene, 3 units out from the bubble.</summary>
    private static string UserWithPoppedBubble(string cell, int index, string extraNode = null)
    {
        string user = Program.NewUserDir();
        string cache = Directory.CreateDirectory(Path.Combine(user, "planet", cell)).FullName;
        string scene = File.ReadAllText(Path.Combine(Program.Root, "assets/isocard/stair_case.json"));
        if (extraNode != null) scene = "[" + extraNode + "," + scene.TrimStart()[1..];
        File.WriteAllText(Path.Combine(cache, $"bubble_{index}.json"), JsonSerializer.Serialize(new[] { new { BubbleIndex = index, MetaSlug = "offline_ai", SceneJson = scene } }));
        return user;
    }

    [Fact]
    public void APoppedBubbleRespawnsItsDisplayCaseFromTheCache()
    {
        string user = UserWithPoppedBubble("0_1_0", 0);

        var r = Program.Run("wait 3\ntree /root/Home/ProceduralGeneration/PlanetManager/Planet/Dync\n", "res://scenes/home.tscn", user);

        Assert.Contains("[Dync] ✅ Loaded scene from bubble cache JSON", r.Out);
        for (int step = 1; step <= 5; step++) Assert.Contains($"/Planet/Dync/Step {step} (MeshInstance3D)", r.Out);
        var bubble = Regex.Match(r.Out, @"spawned at bubble (\([^)]*\))").Groups[1].Value;
        var dync = r.Out.Split('\n').First(l => l.StartsWith("/root/Home/ProceduralGeneration/PlanetManager/Planet/Dync (Dync)"));
        Assert.Equal(3f, Program.At("x at " + bubble).DistanceTo(Program.At(dync)), 2);
    }

    /// <summary>From the start the camera's cone holds bubble 8 of the planet below: 5 s of laser pop it into
    /// a display case (cached), lassoing the case's target for 5 s enters viewer mode, and Exit Scene
    /// brings the open world back.</summary>
    [Fact]
    public void ALaseredBubbleBecomesADisplayCaseWhoseTargetOpensViewerMode()
    {
        string user = Program.NewUserDir();
        const string Viewer = "ViewerUIContainer/";
        var r = Program.Run($"wait 1.5\nkey R down\nwait 5.5\nkey R up\nwait 2.5\nkey Q down\nwait 0.1\nkey Q up\nwait 6\n"
            + $"press {Viewer}HBoxContainer/Button\nwait 0.2\ntree ViewerUIContainer\npress {Viewer}Button\nwait 1\n", "res://scenes/home.tscn", user, 90);
        Assert.Contains("[Bubble] Bubble 8 completed by Player", r.Out);
        Assert.Contains("[Dync] 📥 Cached bubble pop to user://planet/0_0_0/bubble_8.json", r.Out);
        Assert.True(File.Exists(Path.Combine(user, "planet", "0_0_0", "bubble_8.json")));
        Assert.Contains("[Dync] 🚪 Lasso entry triggered!", r.Out);
        Assert.Contains("[Home] 🚀 Switching to Viewer Mode...", r.Out);
        Assert.Contains("/root/Home/ViewerUIContainer/HBoxContainer/Button (Button) text=\"▶ Play Physics\"", r.Out);
        Assert.Contains("[Home] ✨ Welcome back to the Open World!", r.Out);
    }

    /// <summary>With the touch UI's scene source on online, a popped bubble's case holds a random scene from
    /// the scenes stand-in, which is cached under user://lab/ by its maker and name.</summary>
    [Fact]
    public void WithOnlineScenesAPoppedBubbleShowsARandomOnlineScene()
    {
        string scenes = Program.NewUserDir(), user = Program.NewUserDir();
        File.Copy(Path.Combine(Program.Root, "assets/isocard/stair_case.json"), Path.Combine(scenes, "tall_stairs.json"));
        using var server = new SignInServer(Program.FreePort(), "builder", scenes);
        var r = Program.Run($"wait 1.5\n{Program.ClosePanels}toggle UI/MobileTouchUI/SceneSourceToggle on\nkey R down\nwait 5.5\nkey R up\nwait 2\n", "res://scenes/home.tscn", user,
            env: new() { ["SCENES_BASE_URL"] = server.BaseUrl });
        Assert.Contains("[Home] Scene source set to online random scenes", r.Out);
        Assert.Contains("[Dync] ✅ Using online scene data", r.Out);
        Assert.Contains("[Dync] 🔍 Oriented Dync node to planet surface and scaled to 0.001", r.Out);
        Assert.Contains("\"Step 1\"", File.ReadAllText(Path.Combine(user, "lab/builder/tall_stairs/scene.json")));
    }

    /// <summary>In viewer mode (entered from a cached case in the start camera's cone) Switch Cam moves
    /// between the scene's camera and the player's; the player stands on the return bubble, and once the
    /// laser has cleared the agent beside it, the bubble lassoed for 5 s brings the player back.</summary>
    [Fact]
    public void ViewerModeSwitchesCamerasAndTheReturnBubbleLeavesIt()
    {
        string user = UserWithPoppedBubble("0_0_0", 8, "{ \"type\": \"camera\", \"pos\": [0, 4, 8], \"lookAt\": [0, 0, 0] }");
        var r = Program.Run("wait 2.5\nkey Q down\nwait 0.1\nkey Q up\nwait 7\npress ViewerUIContainer/HBoxContainer/Button2\ntree ViewerUIContainer/HBoxContainer\n"
            + "press ViewerUIContainer/HBoxContainer/Button2\ntree ViewerUIContainer/HBoxContainer\nkey R down\nwait 7\nkey R up\nwait 1\n"
            + "key Q down\nwait 0.1\nkey Q up\nwait 0.5\nkey Q down\nwait 0.1\nkey Q up\nwait 6\ntree Player\n", "res://scenes/home.tscn", user, 90);
        Assert.Contains("[Home] 🚀 Switching to Viewer Mode...", r.Out);
        Assert.Contains("/HBoxContainer/Button2 (Button) text=\"👤 Player Cam\"", r.Out);
        Assert.Contains("/HBoxContainer/Button2 (Button) text=\"📷 Scene Cam\"", r.Out);
        Assert.Matches(@"Rope chain created: Player -> \d+ segments -> ReturnBubbleTarget", r.Out);
        Assert.Contains("[ReturnBubble] 🚪 Lasso exit triggered!", r.Out);
        Assert.Contains("[Home] ✨ Welcome back to the Open World!", r.Out);
        Assert.InRange(Program.At(Program.Line(r.Out, "/root/Home/Player")).DistanceTo(new Godot.Vector3(0, 800, 0)), 99, 103);
    }
}
