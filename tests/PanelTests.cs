using System.Globalization;
using Xunit;

public class PanelTests
{
    private const string Home = "res://scenes/home.tscn";
    private const string Music = "UI/ContentArea/MusicPlayer/";
    private const string Teleport = "UI/ContentArea/TeleportMenu/MainVBox/HBoxContainer2/";

    [Fact]
    public void MusicVolumeMuteAndUnmute()
    {
        var r = Program.Run($"wait 0.5\npress {Program.TopBar}MusicButton\nvalue {Music}MarginContainer/VBox/VolumeBox/VolumeSlider -12\ntree {Music}AudioPlayer\n"
            + $"press {Music}MarginContainer/VBox/Controls/MuteButton\ntree {Music}\npress {Music}MarginContainer/VBox/Controls/MuteButton\ntree {Music}\n", Home);
        var audio = r.Out.Split('\n').Where(l => l.Contains("MusicPlayer/AudioPlayer (AudioStreamPlayer) playing res://assets/audio/BioFoundry_Battle_Theme_v2.mp3")).ToList();
        Assert.Equal(new[] { "volume_db=-12", "volume_db=-80", "volume_db=-12" }, audio.Select(l => l[l.LastIndexOf("volume_db=")..]));
        Assert.Contains("text=\"🔇\"", r.Out);
        Assert.Contains("text=\"🔊\"", r.Out);
    }

    [Fact]
    public void TeleportToCoordinatesAndSlotsKeptAcrossStarts()
    {
        string user = Program.NewUserDir();
        var first = Program.Run("wait 1\n" + Program.TeleportTo(100, 900, -50) + "wait 0.1\ntree Player\n"
            + $"press {Teleport}VBoxContainer2/HBoxContainer/Button\npress {Teleport}VBoxContainer2/HBoxContainer2/Button2\nwait 0.1\ntree Player\n", Home, user);
        var at = Program.Players(first.Out);
        Assert.True(at[0].DistanceTo(new Godot.Vector3(100, 900, -50)) < 2, at[0].ToString());
        Assert.True(at[1].DistanceTo(at[0]) < 2, "an empty slot does not move the player");
        Assert.Contains("\"WorldPositions\":[[99.", File.ReadAllText(Path.Combine(user, "teleport_saves.json")));

        var second = Program.Run($"wait 1\npress {Program.TopBar}TeleportButton\ntree {Teleport}VBoxContainer2/HBoxContainer\npress {Teleport}VBoxContainer2/HBoxContainer/Button2\nwait 0.1\ntree Player\n", Home, user);
        Assert.DoesNotContain("text=\"Empty\"", Program.Line(second.Out, "VBoxContainer2/HBoxContainer/Label"));
        Assert.True(Program.Players(second.Out)[0].DistanceTo(new Godot.Vector3(100, 900, -50)) < 2);
    }

    [Fact]
    public void TeleportToAGridCellBringsItsPlanetsAndFreesFarOnes()
    {
        string grid = Teleport + "VBoxContainer3/GridContainer/";
        var r = Program.Run($"wait 1\ntree /root/Home/ProceduralGeneration\npress {Program.TopBar}TeleportButton\ntext {grid}LineEdit 4\ntext {grid}LineEdit2 1\ntext {grid}LineEdit3 0\n"
            + $"press {Teleport}VBoxContainer3/Button\nwait 2\ntree /root/Home/ProceduralGeneration\ntree Player\n", Home);
        var listings = r.Out.Split("/root/Home/ProceduralGeneration (ProceduralGeneration)");
        Assert.Contains("(Planet) scale (200, 200, 200) at (0, 800, 800)", listings[1]);
        Assert.Contains("(Planet) scale (200, 200, 200) at (800, 0, 0)", listings[1]);
        Assert.DoesNotContain("(Planet) scale (200, 200, 200) at (3200, 800, 0)", listings[1]);
        Assert.Contains("(Planet) scale (200, 200, 200) at (3200, 800, 0)", listings[2]);
        Assert.DoesNotContain("(Planet) scale (200, 200, 200) at (800, 0, 0)", listings[2]);
        Assert.True(Program.Players(r.Out)[0].DistanceTo(new Godot.Vector3(3200, 800, 0)) < 500);
    }

    [Fact]
    public void OverlaysShowValuesAndEscTogglesTheSplash()
    {
        var r = Program.Run("wait 1.5\ntree UI/ContentArea/StatsPanel\ntree UI/FPS\nkey Escape\ntree ToggleCanvas\n", Home);
        Assert.Contains("text=\"FPS: 60", Program.Line(r.Out, "StatsGrid/FPSLabel"));
        Assert.Matches("text=\"Nodes: \\d+\"", Program.Line(r.Out, "StatsGrid/NodesLabel"));
        Assert.Contains("text=\"FPS: 60\"", Program.Line(r.Out, "/UI/FPS"));
        Assert.Contains("hidden", Program.Line(r.Out, "ToggleCanvas/TextureRect"));
    }
}

public class TouchTests
{
    private const string Home = "res://scenes/home.tscn";

    [Fact]
    public void JoystickMovesThePlayerAndCombatToggleSwitchesMode()
    {
        var r = Program.Run($"wait 1\n{Program.ClosePanels}tree Player\ntouch 0 0 down\ndrag 0 -80\nwait 1.5\ntouch 0 -80 up\ntree Player\n"
            + "toggle UI/MobileTouchUI/CombatModeToggle on\nwait 0.6\ntree UI/MobileTouchUI\n", Home);
        Assert.Contains("[MobileTouchUI] Left joystick touched!", r.Out);
        Assert.Contains("[MobileTouchUI] Left joystick released!", r.Out);
        var at = r.Out.Split('\n').Where(l => l.StartsWith("/root/Home/Player (Player)")).Select(l => l[(l.LastIndexOf(" at (") + 5)..]).ToList();
        Assert.NotEqual(at[0], at[1]);
        Assert.Contains(" on", Program.Line(r.Out, "MobileTouchUI/CombatModeToggle"));
    }

    [Fact]
    public void WeaponMenuSelectsAndAssignsWeaponsToSlots()
    {
        const string Menu = "UI/MobileTouchUI/WeaponSelectionMenu/";
        const string Laser = Menu + "WeaponRadialMenu/MarginContainer/VBox/ScrollContainer/ButtonList/WeaponItem2/VBox/Actions/";
        var r = Program.Run($"wait 1\n{Program.ClosePanels}press UI/MobileTouchUI/WeaponButton\ntree {Menu}WeaponRadialMenu\npress {Laser}Slot2Button\npress {Menu}WeaponSlots/Slot2\npress {Menu}WeaponSlots/Slot3\n"
            + $"press {Laser}PrimaryButton\ntree {Menu}WeaponSlots\n", Home);
        Assert.Contains("[WeaponSelectionMenu] Menu opened", r.Out);
        Assert.Contains("[WeaponSelectionMenu] Assigned Damage Laser to Slot 2", r.Out);
        Assert.Contains("[WeaponSelectionMenu] Switched to weapon from Slot 2: Damage Laser", r.Out);
        Assert.Contains("[WeaponSelectionMenu] Slot 3 is empty!", r.Out);
        Assert.Contains("[WeaponSelectionMenu] Primary weapon selected: Damage Laser", r.Out);
    }
}
