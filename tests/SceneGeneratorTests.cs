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
