using Xunit;

public class SceneGeneratorTests
{
    private const string Scene = "res://scene_generator_ai_example.tscn";

    [Fact]
    public void UnlockTrainGenerateThenTheSavedModelLoadsAndResets()
    {
        string user = Program.NewUserDir();
        var first = Program.Run("wait 0.3\nkey T\nkey U\nkey T\nwait 0.3\nkey G\nwait 0.3\ntree\n", Scene, user);
        Assert.Contains("No saved model found. Creating new neural network...", first.Out);
        Assert.Contains("No training scenes available", first.Out);
        Assert.Contains("Total training scenes: 1", first.Out);
        var loss = first.Out.Split('\n').First(l => l.Contains("Final Loss:"));
        Assert.InRange(float.Parse(loss.Split(':')[1], System.Globalization.CultureInfo.InvariantCulture), 0f, 0.05f);
        Assert.True(File.Exists(Path.Combine(user, "scene_gen_model.json")));
        var blocks = first.Out.Split('\n').Where(l => l.StartsWith("/root/SceneGeneratorAIExample/MeshInstance3D")).ToList();
        Assert.Equal(8, blocks.Count);
        Assert.Contains("Scene 'table' generated with 8 blocks", first.Out);

        var second = Program.Run("wait 0.3\nkey R\nwait 0.2\n", Scene, user);
        Assert.Contains("Found saved model at user://scene_gen_model.json", second.Out);
        Assert.Contains("Model loaded successfully", second.Out);
        Assert.Contains("Model deleted. Creating new model...", second.Out);
        Assert.False(File.Exists(Path.Combine(user, "scene_gen_model.json")));
    }
}

[Collection("In-process host")]
public class OnlineSceneTests
{
    /// <summary>The online scene source, through the program's own fetch, against the scenes stand-in.</summary>
    [Fact]
    public async Task ARandomOnlineSceneIsFetchedAndCached()
    {
        string scenes = Program.NewUserDir(), user = Program.NewUserDir();
        File.Copy(Path.Combine(Program.Root, "assets/isocard/stair_case.json"), Path.Combine(scenes, "tall_stairs.json"));
        using var server = new SignInServer(Program.FreePort(), "builder", scenes);
        System.Environment.SetEnvironmentVariable("SCENES_BASE_URL", server.BaseUrl);
        Godot.ProjectSettings.UserDir = user;

        string json = await new SceneGeneratorAI().TryFetchOnlineSceneJsonAsync();

        Assert.Contains("\"Step 1\"", json);
        Assert.Equal(json, File.ReadAllText(Path.Combine(user, "lab/builder/tall_stairs/scene.json")));
    }
}
