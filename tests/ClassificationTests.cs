using System.Globalization;
using Xunit;

public class ClassificationTests
{
    private const string Scene = "res://scenes/ui/Classification.tscn";
    private const string Open = "ProjectsGrid/PanelContainer/MarginContainer/VBoxContainer/Button";

    /// <summary>Puts a 64x64 picture into a camera folder, where the newest image is the frame: bright or dark stripes.</summary>
    private static void Show(string folder, bool bright)
    {
        var img = Godot.Image.CreateEmpty(64, 64, false, Godot.Image.Format.Rgba8);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                img.SetPixel(x, y, bright ? new Godot.Color(0.95f, 0.9f, (x / 8) % 2) : new Godot.Color(0.05f, 0.1f, (y / 8) % 2 * 0.2f));
        img.SavePng(Path.Combine(folder, bright ? "bright.png" : "dark.png"));
    }

    /// <summary>A camera folder showing one picture.</summary>
    private static Dictionary<string, string> Camera(bool bright)
    {
        string folder = Program.NewUserDir();
        Show(folder, bright);
        return new() { ["CAMERA_FOLDER"] = folder };
    }

    private static float Percent(string output, string className)
    {
        var label = output.Split('\n').Last(l => l.Contains("/InferenceLabel (Label)"));
        var part = label.Split(className + ": ")[1].Split('%')[0];
        return float.Parse(part, CultureInfo.InvariantCulture);
    }

    private static string AddClass(string name) => $"press AddClassBtn\ntext AcceptDialog/LineEdit {name}\npress AcceptDialog/OkButton\nwait 0.2\n";
    private static string Capture(string row) => string.Concat(Enumerable.Repeat($"press ClassContainer/{row}/Button2\nwait 0.1\n", 4));

    /// <summary>The classes are added in an order that isn't alphabetical (the reopened project's folders
    /// list alphabetically): the percentages still land on the class trained for each picture.</summary>
    [Fact]
    public void CaptureTrainAndInferPerClassThenTheProjectLoadsAgain()
    {
        string user = Program.NewUserDir(), camera = Program.NewUserDir();
        Show(camera, bright: true);
        using (var app = Program.Start(Scene, user, new() { ["CAMERA_FOLDER"] = camera }))
        {
            app.Send("wait 0.3\npress TrainButton\npress %CreateProjectBtn\ntext AcceptDialog/VBoxContainer/LineEdit food\npress AcceptDialog/OkButton\nwait 0.2\n"
                + $"press {Open}\nwait 0.2\n{AddClass("tomato")}{AddClass("ocean")}press TrainButton\n{Capture("HBoxContainer")}tree ClassContainer\n");
            app.WaitFor("ClassContainer/HBoxContainer2 \\(");
            Show(camera, bright: false);
            app.Send($"{Capture("HBoxContainer2")}value EpochsSpinBox 15\nvalue LRSpinBox 0.01\npress TrainButton\nwait 6\ntree TrainingStatusLabel\ntoggle RunToggle on\nwait 1.2\ntree InferenceLabel\n");
            app.WaitFor("/InferenceLabel \\(Label\\)", 60);
            Assert.Contains("Need at least 2 samples to train!", app.Output);
            Assert.Contains("text=\"Classes: 2 | Samples: 8 | Ready\"", app.Output);
            Assert.True(Percent(app.Output, "ocean") > Percent(app.Output, "tomato"), app.Output.Split('\n').Last(l => l.Contains("InferenceLabel")));
        }
        Assert.Equal(4, Directory.GetFiles(Path.Combine(user, "projects/classification/food/tomato"), "*.png").Length);
        Assert.True(File.Exists(Path.Combine(user, "projects/classification/food/model.json")));

        var again = Program.Run($"wait 0.3\npress {Open}\nwait 0.2\ntoggle RunToggle on\nwait 1.2\ntree InferenceLabel\n", Scene, user, env: Camera(bright: true));
        Assert.True(Percent(again.Out, "tomato") > Percent(again.Out, "ocean"), again.Out.Split('\n').Last(l => l.Contains("InferenceLabel")));
    }

    [Fact]
    public void ResetClearDeleteClassAndDeleteProjectDoWhatTheySay()
    {
        string user = Program.NewUserDir();
        string project = Path.Combine(user, "projects/classification/toys");
        Directory.CreateDirectory(Path.Combine(project, "ball"));
        Directory.CreateDirectory(Path.Combine(project, "car"));
        File.WriteAllText(Path.Combine(project, "model.json"), "{}");
        var r = Program.Run($"wait 0.3\npress {Open}\nwait 0.2\n"
            + string.Concat(Enumerable.Repeat("press ClassContainer/HBoxContainer/Button2\nwait 0.1\n", 2))
            + "press ResetModelBtn\nselect ClassOptionBtn 0\npress ClearSamplesBtn\nselect ClassOptionBtn 1\npress DeleteClassBtn\nwait 0.2\ntree\n", Scene, user, env: Camera(bright: true));
        Assert.False(File.Exists(Path.Combine(project, "model.json")));
        Assert.Empty(Directory.GetFiles(Path.Combine(project, "ball")));
        Assert.False(Directory.Exists(Path.Combine(project, "car")));
        Assert.Contains("text=\"Classes: 1 | Samples: 0 | Not trained\"", r.Out);

        var last = Program.Run($"wait 0.3\npress {Open}\nwait 0.2\npress DeleteProjectBtn\npress ConfirmationDialog/OkButton\nwait 0.2\npress BackToMenuBtn\nwait 1\ntree /root\n", Scene, user);
        Assert.False(Directory.Exists(project));
        Assert.Contains("/root/Home (Home)", last.Out);
    }

    [Fact]
    public void ASharedProjectIsFoundAndDownloadedWithItsPinAndAWrongPinIsRefused()
    {
        string owner = Program.NewUserDir(), other = Program.NewUserDir();
        string project = Path.Combine(owner, "projects/classification/shapes");
        Directory.CreateDirectory(Path.Combine(project, "round"));
        File.WriteAllText(Path.Combine(project, "round", "s1.png"), "png");
        File.WriteAllText(Path.Combine(project, "model.json"), "{\"layers\":[]}");
        File.WriteAllText(Path.Combine(project, "classes.json"), "[\"round\"]");
        var local = new Dictionary<string, string> { ["SHARE_BROADCAST_ADDRESS"] = "127.0.0.1" };

        using var host = Program.Start(Scene, owner, local);
        host.Send("wait 0.3\ntoggle ShareToggle on\ntree PinLabel\n");
        string pin = host.WaitFor("PinLabel \\(Label\\) text=\"PIN: (\\d+)\"");

        using var finder = Program.Start(Scene, other, local);
        const string Row = "AcceptDialog/VBoxContainer/VBoxContainer/VBoxContainer/HBoxContainer/";
        finder.Send("wait 0.3\npress FindSharesBtn\nwait 3\ntree AcceptDialog\n");
        finder.WaitFor("shapes \\(1 classes\\)");
        finder.Send($"text {Row}LineEdit 000000\npress {Row}Button\nwait 1\ntree {Row}Button\n");
        finder.WaitFor("Button \\(Button\\) text=\"✗ Failed\"");
        finder.Send($"text {Row}LineEdit {pin}\npress {Row}Button\nwait 1.5\ntree {Row}Button\n");
        finder.WaitFor("Button \\(Button\\) text=\"✓ Done!\"");
        // The share carries the model and the class list (ClassificationShareServer.CreateProjectZip).
        string copy = Path.Combine(other, "projects/classification/shapes");
        Assert.True(File.Exists(Path.Combine(copy, "model.json")), string.Join("\n", Directory.GetFiles(other, "*", SearchOption.AllDirectories)) + finder.Output);
        Assert.Equal("[\"round\"]", File.ReadAllText(Path.Combine(copy, "classes.json")));
    }
}
