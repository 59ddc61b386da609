using System.Text.Json;
using Xunit;

public class CombatTests
{
    private const string Home = "res://scenes/home.tscn";
    private const string Menu = "UI/ContentArea/CombatMenu/MarginContainer/VBox/";

    private static string UserWith(string combatJson)
    {
        string user = Program.NewUserDir();
        File.WriteAllText(Path.Combine(user, "combat.json"), combatJson);
        return user;
    }

    private static string Hold(string key) => $"key {key} down\nwait 0.1\nkey {key} up\n";

    /// <summary>The Black Hole row's name has a space: its paths are quoted.</summary>
    [Fact]
    public void SkillPointsMoveAndADroppedSkillIsSavedAndUsedAfterRestart()
    {
        string user = UserWith("{\"AvailablePoints\":3,\"SkillLevels\":{},\"ActionMappings\":{}}");
        string row = Menu + "ScrollContainer/SkillList/Black Hole/";
        var r = Program.Run($"wait 1\npress {Program.TopBar}CombatButton\npress \"{row}Button2\"\npress \"{row}Button2\"\ntree {Menu}Header/TotalPointsLabel\ntree \"{row}Label2\"\npress \"{row}Button\"\ntree {Menu}Header/TotalPointsLabel\n"
            + $"press \"{row}Button3\"\ntree {Menu}Header/TotalPointsLabel\ndrop \"{row}DraggableSkillControl\" {Menu}ActionButtons/JumpButton\n", Home, user);
        var points = r.Out.Split('\n').Where(l => l.Contains("Header/TotalPointsLabel")).ToList();
        Assert.Contains("Available Points: 1", points[0]);
        Assert.Contains("text=\"2\"", Program.Line(r.Out, "Black Hole/Label2"));
        Assert.Contains("Available Points: 2", points[1]);
        Assert.Contains("Available Points: 3", points[2]);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(user, "combat.json"))).RootElement;
        Assert.Equal("Black Hole", saved.GetProperty("ActionMappings").GetProperty("JUMP").GetString());

        var again = Program.Run($"wait 1\nkey M\n{Hold("Space")}wait 0.1\ntree UI/MobileTouchUI/JumpButton\n", Home, user);
        Assert.Contains("[Player] Performing Skill: Black Hole", again.Out);
        Assert.Contains("text=\"Black Hole\"", Program.Line(again.Out, "MobileTouchUI/JumpButton"));
    }

    [Fact]
    public void EachSlotFiresItsSkillWhereThePlayerIsAndPushesBodies()
    {
        string user = UserWith("{\"AvailablePoints\":0,\"SkillLevels\":{},\"ActionMappings\":{\"JUMP\":\"Shockwave\",\"CROUCH\":\"Black Hole\",\"FIRE\":\"Pulse Step\",\"DASH\":\"Leap Slam\",\"BOOST\":\"White Nova\"}}");
        var r = Program.Run($"wait 1\ntree Player\nkey M\n{Hold("Space")}{Hold("Space")}wait 0.1\n{Hold("C")}{Hold("R")}{Hold("E")}{Hold("F")}wait 0.2\ntree /root/Home\n", Home, user);
        foreach (var skill in new[] { "Shockwave", "Black Hole", "Pulse Step", "Leap Slam", "White Nova" })
            Assert.Contains($"[Player] Performing Skill: {skill}", r.Out);
        Assert.Equal(1, r.Out.Split('\n').Count(l => l.Contains("Performing Skill: Shockwave")));
        Assert.Matches(@"\[Shockwave\] Hit [1-9]\d* objects in radius 15", r.Out);
        var player = r.Out.Split('\n').First(l => l.StartsWith("/root/Home/Player (Player)"));
        var wave = r.Out.Split('\n').First(l => l.StartsWith("/root/Home/ShockwaveEffect (ShockwaveEffect)"));
        Assert.Equal(player[(player.LastIndexOf(" at (") + 5)..].Split(',')[0][..3], wave[(wave.LastIndexOf(" at (") + 5)..].Split(',')[0][..3]);
        Assert.Contains(r.Out.Split('\n'), l => l.StartsWith("/root/Home/BlackHoleEffect (BlackHoleEffect)"));
        Assert.Matches(@"\[PulseStep\] Explosion hit \d+ objects", r.Out);
    }

    /// <summary>On the planet E brings it to, White Nova bursts on the ground it hits, before its lifetime ends.</summary>
    [Fact]
    public void WhiteNovaBurstsOnWhatItHits()
    {
        string user = UserWith("{\"AvailablePoints\":0,\"SkillLevels\":{},\"ActionMappings\":{\"BOOST\":\"White Nova\"}}");
        var r = Program.Run($"wait 1.5\n{Hold("E")}wait 0.5\nkey M\n{Hold("F")}wait 1\n", Home, user);
        Assert.Contains("[WhiteNova] Hit ", r.Out);
    }

    [Fact]
    public void EnterShattersThePlayer()
    {
        var r = Program.Run("wait 1\nkey Enter\nwait 4.5\n", Home);
        Assert.Contains("[Shatter] 💥 Triggering shatter effect!", r.Out);
        Assert.Contains("[Shatter] 📷 Shatter camera sequence complete", r.Out);
    }

    /// <summary>E moves the player to the lasso target (from the start, a bubble on the planet below) with a
    /// portal where it left and one where it arrived.</summary>
    [Fact]
    public void TeleportingToTheLassoTargetOpensAPortalAtBothEnds()
    {
        var r = Program.Run($"wait 1.5\n{Hold("E")}wait 0.1\ntree /root/Home\n", Home);
        var portals = System.Text.RegularExpressions.Regex.Matches(r.Out, @"\[Home\] ✨ Spawned portal at (\(.*\))").Select(m => Program.At("at " + m.Groups[1].Value)).ToList();
        Assert.Equal(2, portals.Count);
        Assert.InRange(portals[0].DistanceTo(new Godot.Vector3(0, 800, 0)), 100, 103);
        Assert.InRange(portals[1].DistanceTo(Godot.Vector3.Zero), 99, 101);
        Assert.Equal(2, r.Out.Split('\n').Count(l => l.StartsWith("/root/Home/PortalEffect") && l.Contains("(PortalEffect)")));
        Assert.True(Program.At(r.Out.Split('\n').First(l => l.StartsWith("/root/Home/Player (Player)"))).DistanceTo(portals[1]) < 3);
    }

    /// <summary>The touch TELE button sets its flag for one frame (the reset is deferred): the player's
    /// physics step sees it, so it teleports, and in combat mode it fires the DASH slot's skill.</summary>
    [Fact]
    public void TheTouchTeleButtonTeleportsAndInCombatModeFiresTheDashSkill()
    {
        string user = UserWith("{\"AvailablePoints\":0,\"SkillLevels\":{},\"ActionMappings\":{\"DASH\":\"Leap Slam\"}}");
        var r = Program.Run($"wait 1.5\n{Program.ClosePanels}press UI/MobileTouchUI/TeleportButton\nwait 0.5\ntoggle UI/MobileTouchUI/CombatModeToggle on\nwait 0.6\npress UI/MobileTouchUI/TeleportButton\nwait 0.5\n", Home, user);
        var teleport = r.Out.IndexOf("[MobileTouchUI] Teleport pressed!");
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(r.Out[teleport..], @"\[Home\] ✨ Spawned portal at").Count);
        Assert.Contains("[Player] Performing Skill: Leap Slam", r.Out[r.Out.LastIndexOf("[MobileTouchUI] Teleport pressed!")..]);
    }
}

public class HostileTests
{
    /// <summary>The player teleported (after Play) under the organic planet (grid 0, 5, 0), where it lives.</summary>
    private static string OnTheOrganicPlanet(float x, float y, float z)
        => $"wait 1\npress {Program.PlayButton}\n" + Program.TeleportTo(x, y, z) + "wait 2\n";

    /// <summary>The laser on the anomalous tower below the player turns the planet hostile: its vehicles
    /// chase, the swarm starts, explosions knock the player back and the hostile track plays.</summary>
    [Fact]
    public void LaseringAnAnomalousTowerTurnsItsPlanetHostile()
    {
        string probes = string.Concat(Enumerable.Repeat("wait 0.25\ntree /root/KnockbackExplosion\n", 40));
        var r = Program.Run(OnTheOrganicPlanet(10, 3920, 0) + $"key R down\nwait 3\nkey R up\n{probes}", "res://scenes/home.tscn", timeoutSeconds: 90);
        Assert.Contains("[AnomalousTower] Hit by laser! Triggering swarm...", r.Out);
        Assert.Contains("[Planet] 🔴 HOSTILE MODE ACTIVATED on Organic planet!", r.Out);
        Assert.Contains("[HostileAI] organic is now HOSTILE!", r.Out);
        Assert.Contains("[MusicPlayer] Request to play: res://assets/audio/BioFoundry_Title_Screen.mp3", r.Out);
        Assert.Contains("[PixelWars] 🚨 STARTING INVASION", r.Out);
        Assert.Contains(r.Out.Split('\n'), l => l.StartsWith("/root/KnockbackExplosion (KnockbackExplosion)"));
    }

    /// <summary>The laser on a blob of the organic planet destroys it: it splits into mini blobs, adds a
    /// skill point and drops a coin.</summary>
    [Fact]
    public void TheLaserSplitsAnOrganicBlobIntoMiniBlobs()
    {
        var r = Program.Run(OnTheOrganicPlanet(-13, 3902, 17) + "key R down\nwait 8\nkey R up\ntree /root\n", "res://scenes/home.tscn", timeoutSeconds: 90);
        Assert.Contains("[Planet] Initialized at (0, 5, 0) with biome: Organic", r.Out);
        Assert.Contains("[CombatMenu] Awarded 1 skill point(s)", r.Out);
        Assert.Contains("[Coin] Ready!", r.Out);
        Assert.InRange(r.Out.Split('\n').Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^/root/organic\d* \(RigidBody3D\) scale \(0\.4")), 3, 5);
    }
}
