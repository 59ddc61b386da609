using System.Diagnostics;
using System.Text.Json;
using Xunit;

public class LoomTests
{
    [Fact]
    public void BootCheckBuildsANetworkAndTheFadeRunsToItsEnd()
    {
        var r = Program.Run("wait 3\ntree\nwait 8.5\n", "res://loading.tscn");
        Assert.Contains("text=\"CPU NN loaded\" on", Program.Line(r.Out, "/CpuOk"));
        var values = Program.Line(r.Out, "/CpuOutput").Split("CPU: ")[1].TrimEnd('"').Split(", ");
        Assert.Equal(5, values.Length);
        Assert.All(values, v => Assert.InRange(float.Parse(v, System.Globalization.CultureInfo.InvariantCulture), 0f, 1f));
        var os = Program.Line(r.Out, "/OsCheck");
        Assert.Contains("OS: Linux", os);
        Assert.Contains("welvet/linux_x86_64/libloom.so\\nExists: True", os);
        Assert.Contains("LoadScene not set on Loading.cs", r.Err);
    }

    [Fact]
    public void BuildLoomModelWritesAModelThatLoadsAgainAndQuits()
    {
        string model = Path.Combine(Program.Root, "models", "loom_mnist.json");
        if (File.Exists(model)) File.Delete(model);
        var clock = Stopwatch.StartNew();
        var r = Program.Run("wait 30\n", "res://build_loom_model.tscn");
        Assert.True(clock.Elapsed.TotalSeconds < 25, "the program quit by itself");
        Assert.Contains("Model created and saved successfully", r.Out);
        using var doc = JsonDocument.Parse(File.ReadAllText(model));
        var sizes = doc.RootElement.GetProperty("layers").EnumerateArray().Select(l => l.GetProperty("output_size").GetInt32()).ToArray();
        Assert.Equal(new[] { 784, 128, 10 }, sizes);
        Assert.Contains("\"success\":true", LoomInterop.LoomModelBuilder.LoadModelFromFile("res://models/loom_mnist.json"));
    }
}
