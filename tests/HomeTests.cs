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

    /// <summary>The same second of W, without and then with boost (F).</summary>
    [Fact]
    public void MovementKeysMoveThePlayerAndBoostMovesItFarther()
    {
        string w = "key W down\nwait 1\nkey W up\ntree Player\nwait 3\ntree Player\n";
        var at = Program.Players(Program.Run($"wait 1\npress {Program.PlayButton}\ntree Player\n{w}key F down\nwait 0.1\nkey F up\n{w}", Home).Out);
        Assert.True(at[0].DistanceTo(at[1]) > 10, $"W moved the player from {at[0]} to {at[1]}");
        Assert.True(at[2].DistanceTo(at[3]) > 1.5f * at[0].DistanceTo(at[1]), $"boosted {at[2].DistanceTo(at[3])}, not {at[0].DistanceTo(at[1])}");
    }

    /// <summary>The player starts on the underside of the planet at (0, 800, 0), whose surface is 100 units out.</summary>
    [Fact]
    public void ThePlanetHoldsThePlayerOnItsUndersideAndSideAndAJumpComesBack()
    {
        var center = new Godot.Vector3(0, 800, 0);
        var r = Program.Run($"wait 1\npress {Program.PlayButton}\nwait 1\ntree Player\nkey Space down\nwait 0.1\nkey Space up\nwait 1\ntree Player\nwait 5\ntree Player\n"
            + Program.TeleportTo(0, 800, 103) + "wait 2\ntree Player\nwait 3\ntree Player\n", Home);
        var at = Program.Players(r.Out);
        Assert.InRange(at[0].DistanceTo(center), 100, 101.5f);
        Assert.True(at[0].Y < 710, $"under the planet: {at[0]}");
        Assert.True(at[1].DistanceTo(center) > 105, $"jumped to {at[1].DistanceTo(center)}");
        Assert.InRange(at[2].DistanceTo(center), 100, 101.5f);
        Assert.InRange(at[3].DistanceTo(center), 100, 101.5f);
        Assert.True(at[3].DistanceTo(at[4]) < 1, $"slid from {at[3]} to {at[4]}");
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

    /// <summary>Max planets builds that many planets; LOD tower on with the LOD grid off prints the engine's
    /// index errors and goes on, and the next start builds the world with them saved.</summary>
    [Fact]
    public void SettingsTakeEffectAndAreSaved()
    {
        string user = Program.NewUserDir();
        string graphics = Settings + "GraphicsSection/";
        var r = Program.Run($"wait 0.5\npress {Embodied}SettingsButton\nvalue {graphics}MaxPlanetsContainer/MaxPlanetsSlider 7\nvalue {Settings}NetworkSection/PortConfigBox/TCPInput 9123\n"
            + $"toggle {graphics}LODGridContainer/LODGridCheckButton off\ntoggle {graphics}LODTowerContainer/LODTowerCheckButton on\nwait 0.5\ntree {Settings}\ntree /root/Home/ProceduralGeneration\n", Home, user);
        Assert.Contains("text=\"7\"", Program.Line(r.Out, "MaxPlanetsContainer/Header/ValueLabel"));
        Assert.Equal(7, r.Out.Split('\n').Count(l => l.Contains(" (Planet) ")));
        Assert.Contains("TCP Port updated: 9123", r.Out);
        Assert.Contains("is out of bounds (multimesh->instances = 0)", r.Err);
        string saved = File.ReadAllText(Path.Combine(user, "settings.json"));
        Assert.Contains("\"lod_tower\":true", saved);
        Assert.Contains("\"lod_grid\":false", saved);

        var again = Program.Run("wait 1\ntree\n", Home, user);
        Assert.DoesNotContain("Exception", again.Err);
        Assert.Contains("/root/Home/Player (Player)", again.Out);
        Assert.Contains("/root/Home/UI/TopBar/MarginContainer/HBox/StoreButton (Button)", again.Out);
    }

    private const string Embodied = "UI/ContentArea/MainMenuPanel/MarginContainer/VBox/MenuGrid/EmbodiedAIPanel/MarginContainer/VBox/";

    /// <summary>W is held throughout: the player stops while paused and moves again after Play. Exit quits,
    /// and quitting runs each node's _ExitTree: Home's saves the agents' network.</summary>
    [Fact]
    public void PauseFreezesTheWorldPlayResumesAndExitQuits()
    {
        string menu = $"press {Program.TopBar}MenuButton\n";
        var r = Program.Run($"wait 1\npress {Embodied}PlayButton\nkey W down\n{menu}press {Embodied}PauseButton\ntree Player\nwait 1\ntree Player\npress {Embodied}PlayButton\nwait 1\ntree Player\n{menu}press {Embodied}ExitButton\nwait 30\n", Home, timeoutSeconds: 25);
        var at = Program.Players(r.Out);
        Assert.Equal(at[0], at[1]);
        Assert.NotEqual(at[1], at[2]);
        Assert.Contains("Exit button pressed. Quitting game...", r.Out);
        Assert.Contains("[Loom] LoomSaveModel called with modelID: cube_driver_v1", r.Out[r.Out.IndexOf("Quitting game")..]);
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
