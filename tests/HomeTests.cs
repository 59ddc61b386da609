using System.Globalization;
using Xunit;

public class HomeTests
{
    private const string Home = "res://scenes/home.tscn";
    private const string Settings = "UI/ContentArea/SettingsPanel/MarginContainer/VBox/";


    [Fact]
    public void WorldIsBuiltAroundThePlayerAndItsPositionIsSavedAndRestored()
    {
        string user = Program.NewUserDir();
        var first = Program.Run("wait 1\ntree\nwait 5\n", Home, user);
        Assert.Contains("No saved position found. Using default: (10, 720, 0)", first.Out);
        var lines = first.Out.Split('\n');
        Assert.Contains(lines, l => l.StartsWith("/root/Home/Player (Player)"));
        Assert.True(lines.Count(l => l.Contains(" (Planet) scale (200, 200, 200) at ")) >= 5);
        Assert.Contains("💾 Player position saved:", first.Out);
        string cfg = File.ReadAllText(Path.Combine(user, "player_position.cfg"));
        Assert.Contains("[player]", cfg);

        var second = Program.Run("wait 0.5\n", Home, user);
        Assert.Contains("📂 Player position loaded:", second.Out);
        Assert.DoesNotContain("No saved position found", second.Out);
    }

    [Fact]
    public void MovementKeysMoveThePlayerAndThePlanetPullsIt()
    {
        var r = Program.Run("wait 1\ntree Player\nwait 1\ntree Player\nkey W down\nwait 1.5\nkey W up\ntree Player\n", Home);
        var at = r.Out.Split('\n').Where(l => l.StartsWith("/root/Home/Player (Player)")).Select(Program.At).ToList();
        Assert.Equal(3, at.Count);
        Assert.NotEqual(at[0], at[1]);
        Assert.True(at[1].DistanceTo(at[2]) > 10, $"W moved the player from {at[1]} to {at[2]}");
    }

    [Fact]
    public void TopBarButtonShowsItsPanelAndHidesTheOthers()
    {
        var r = Program.Run("wait 0.5\npress UI/TopBar/MarginContainer/HBox/StatsButton\ntree UI/ContentArea\n", Home);
        Assert.DoesNotContain("hidden", Program.Line(r.Out, "ContentArea/StatsPanel"));
        Assert.Contains("hidden", Program.Line(r.Out, "ContentArea/MusicPlayer"));
        Assert.Contains("hidden", Program.Line(r.Out, "ContentArea/CombatMenu"));
    }

    [Fact]
    public void F10TogglesDebugLogs()
    {
        var r = Program.Run("wait 0.5\nkey F10\nkey F10\n", Home);
        Assert.Contains("[DebugLogs] ENABLED", r.Err);
        Assert.Contains("[DebugLogs] DISABLED", r.Err);
    }

    [Fact]
    public void SettingsTakeEffectAndAreSaved()
    {
        string user = Program.NewUserDir();
        var r = Program.Run($"wait 0.5\nvalue {Settings}GraphicsSection/MaxPlanetsContainer/MaxPlanetsSlider 7\nvalue {Settings}NetworkSection/PortConfigBox/TCPInput 9123\n"
            + $"toggle {Settings}GraphicsSection/LODTowerContainer/LODTowerCheckButton on\ntree {Settings}\n", Home, user);
        Assert.Contains("text=\"7\"", Program.Line(r.Out, "MaxPlanetsContainer/Header/ValueLabel"));
        Assert.Contains("TCP Port updated: 9123", r.Out);
        Assert.Contains("\"lod_tower\":true", File.ReadAllText(Path.Combine(user, "settings.json")));
    }

    private const string Embodied = "UI/ContentArea/MainMenuPanel/MarginContainer/VBox/MenuGrid/EmbodiedAIPanel/MarginContainer/VBox/";

    [Fact]
    public void PauseFreezesTheWorldPlayResumesAndExitQuits()
    {
        var r = Program.Run($"wait 1\npress {Embodied}PlayButton\npress {Embodied}PauseButton\ntree Player\nwait 1\ntree Player\npress {Embodied}PlayButton\nwait 1\ntree Player\npress {Embodied}ExitButton\nwait 30\n", Home, timeoutSeconds: 25);
        var at = r.Out.Split('\n').Where(l => l.StartsWith("/root/Home/Player (Player)")).Select(Program.At).ToList();
        Assert.Equal(at[0], at[1]);
        Assert.NotEqual(at[1], at[2]);
        Assert.Contains("Exit button pressed. Quitting game...", r.Out);
    }

    [Fact]
    public void PHidesTheInterfaceAndUnderConstructionBackArrivesHome()
    {
        var r = Program.Run("wait 0.5\nkey P\ntree UI\n", Home);
        Assert.Contains("[Home] UI hidden", r.Out);
        Assert.Contains("hidden", Program.Line(r.Out, "/Home/UI"));
        var back = Program.Run("wait 0.2\npress CenterContainer/VBoxContainer/BackButton\nwait 1\ntree /root\n", "res://scenes/ui/UnderConstruction.tscn");
        Assert.Contains("/root/Home (Home)", back.Out);
    }
}
