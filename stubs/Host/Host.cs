// The host: a plain stand-in for the Godot engine's runtime. Run from the project root, it reads
// project.godot, creates the autoloads under /root, opens the main scene (or the scene path given on
// its command line), steps frames at a fixed 1/60 s in real time and reads typed commands on standard
// input, one a line:
//   wait SECONDS | press PATH | toggle PATH on|off | text PATH TEXT | submit PATH | value PATH NUMBER
//   select PATH INDEX | key NAME [down|up] | touch X Y [down|up] | drag X Y | drop FROM TO | tree [PATH] | quit
// Scenes are not written: a res:// scene path opens the project class named like the file (case and
// `_` ignored), and SceneTable names the few whose root is named otherwise. A PATH with spaces is
// quoted ("A/Leap Slam/B"); a control command on a control that isn't visible does nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Godot;

public static class Host
{
    /// <summary>Scenes whose root is not the class named like the file ("" for a scene that holds no
    /// project class), and the named children a job needs that a scene's root carries.</summary>
    private static readonly Dictionary<string, string> SceneTable = new()
    {
        ["res://main.tscn"] = "MainMenu",
        ["res://objs/TreeGenerator.tscn"] = "Vegetation",
        ["res://scenes/bubble.tscn"] = "",
        ["res://scenes/organic.tscn"] = "",
    };

    /// <summary>Named children with a script that a scene's root carries and a job needs.</summary>
    private static readonly Dictionary<string, (string path, string type)[]> SceneChildren = new()
    {
        ["res://scenes/home.tscn"] = new[]
        {
            ("UI/MobileTouchUI", "MobileTouchUI"),
            ("UI/ContentArea/ShopPanel", "Shop"),
            ("UI/ContentArea/StorePanel/MarginContainer/VBox/ShopButton", "Button"),
            ("UI/ContentArea/StatsPanel/MarginContainer/VBox/PerformanceStats", "PerformanceStats"),
            ("UI/FPS", "FPS"),
            ("ToggleCanvas", "ToggleCanvas"),
        },
        ["res://squishy_ball.tscn"] = new[] { ("MeshInstance3D", "MeshInstance3D") },
        // A planet's ground.
        ["res://objs/planet.tscn"] = new[] { ("StaticBody3D", "StaticBody3D"), ("StaticBody3D/CollisionShape3D", "CollisionShape3D") },
        // The vehicles a planet spawns carry the HostileAI that turns them on the player; an organic
        // blob is also destructible, with its script under the name its code looks for.
        ["res://scenes/ship_small.tscn"] = new[] { ("HostileAI", "HostileAI") },
        ["res://scenes/boulder.tscn"] = new[] { ("HostileAI", "HostileAI") },
        ["res://scenes/ute.tscn"] = new[] { ("HostileAI", "HostileAI") },
        ["res://scenes/sled.tscn"] = new[] { ("HostileAI", "HostileAI") },
        ["res://scenes/crystal.tscn"] = new[] { ("HostileAI", "HostileAI") },
        ["res://scenes/grapes.tscn"] = new[] { ("HostileAI", "HostileAI") },
        ["res://scenes/organic.tscn"] = new[] { ("OrganicBlobScript", "OrganicBlob"), ("DestructibleObject", "DestructibleObject"), ("HostileAI", "HostileAI") },
        ["res://example.tscn"] = new[]
        {
            ("CanvasLayer", "CanvasLayer"),
            ("CanvasLayer/CanvasLayer", "CanvasLayer"),
            ("CanvasLayer/CanvasLayer/Menu", "Control"),
            ("CanvasLayer/CanvasLayer/Menu/HostButton", "Button"),
            ("CanvasLayer/CanvasLayer/Menu/JoinButton", "Button"),
            ("CanvasLayer/CanvasLayer/Menu/Ip", "LineEdit"),
            ("CanvasLayer/CanvasLayer/Menu/Panel/UDPPort", "LineEdit"),
            ("CanvasLayer/CanvasLayer/Menu/Panel/TCPPort", "LineEdit"),
            ("CanvasLayer/CanvasLayer/Menu/Panel/TCPWorkers", "LineEdit"),
            ("MultiplayerSpawner", "MultiplayerSpawner"),
        },
    };

    /// <summary>Signals a scene's file connects to its nodes' methods (the code has no other caller for them).</summary>
    private static readonly Dictionary<string, (string path, string signal, string target, string method)[]> SceneConnections = new()
    {
        ["res://example.tscn"] = new[]
        {
            ("CanvasLayer/CanvasLayer/Menu/HostButton", "pressed", ".", "OnHostPressed"),
            ("CanvasLayer/CanvasLayer/Menu/JoinButton", "pressed", ".", "OnJoinPressed"),
        },
        // The store panel's button opens the shop over it (the shop's own close button hides it).
        ["res://scenes/home.tscn"] = new[] { ("UI/ContentArea/StorePanel/MarginContainer/VBox/ShopButton", "pressed", "UI/ContentArea/ShopPanel", "show") },
    };

    /// <summary>Settings a scene file gives its children: a property set, or a method called with one value.</summary>
    private static readonly Dictionary<string, (string path, string member, Variant value)[]> SceneSettings = new()
    {
        // A planet is the engine's unit sphere scaled to 100 units across its radius (the code places
        // its trees and bubbles at a local radius of 0.5 and treats the surface as 100 units out),
        // with a sphere body for its ground.
        ["res://objs/planet.tscn"] = new (string, string, Variant)[]
        {
            (".", "scale", new Vector3(200, 200, 200)),
            ("StaticBody3D/CollisionShape3D", "shape", new SphereShape3D()),
        },
        ["res://scenes/home.tscn"] = new (string, string, Variant)[] { ("UI/ContentArea/StorePanel/MarginContainer/VBox/ShopButton", "text", "Shop") },
        // The squishy ball's mesh carries the squish shader its script sets (as Example.cs builds it).
        ["res://squishy_ball.tscn"] = new (string, string, Variant)[]
        {
            ("MeshInstance3D", "material_override", new ShaderMaterial { Shader = new Shader { Code = "shader_type spatial;\nuniform float squish_amount = 0.0;\nvoid vertex() {\n\tVERTEX.y *= 1.0 - (squish_amount * 2.0);\n\tVERTEX.xz *= 1.0 + (squish_amount * 1.5);\n}\n" } }),
        },
        // A checkpoint bubble can be lassoed, like every other target the code makes.
        ["res://scenes/bubble.tscn"] = new (string, string, Variant)[] { (".", "add_to_group", "lasso_target") },
        // The example's avatars reach every peer through a spawner under the root.
        ["res://example.tscn"] = new (string, string, Variant)[]
        {
            ("MultiplayerSpawner", "spawn_path", ".."),
            ("MultiplayerSpawner", "add_spawnable_scene", "res://player_character/player_character.tscn"),
        },
    };

    /// <summary>Scene roots whose name the code reads (a player avatar is named by its peer id).</summary>
    private static readonly Dictionary<string, string> RootNames = new()
    {
        ["res://player_char_with_graity.tscn"] = "1",
    };

    private static readonly Dictionary<string, Type> Classes = typeof(MainMenu).Assembly.GetTypes()
        .Where(t => typeof(Node).IsAssignableFrom(t) && !t.IsAbstract)
        .GroupBy(t => ClassKey(t.Name)).ToDictionary(g => g.Key, g => g.First());

    private static string ClassKey(string name) => name.Replace("_", "").ToLowerInvariant();

    /// <summary>The root node of a scene path, for the type the code asks for (null: opened as the
    /// current scene). A scene whose class is a plain Node under a body root gets the body of the type
    /// asked, with the script as its child; a scene with no class (art) is a blank node of the type
    /// asked; a current scene with no class does not exist.</summary>
    public static Node MakeScene(string path, Type asked)
    {
        string name = SceneTable.TryGetValue(path, out var n) ? n : Path.GetFileNameWithoutExtension(path);
        Classes.TryGetValue(ClassKey(name), out var type);
        if (type == null && asked == null) return null;
        Node node;
        if (type == null || (asked != null && !asked.IsAssignableFrom(type) && !asked.IsAbstract))
        {
            var rootType = asked == null || asked == typeof(Node) || asked.IsAbstract ? typeof(Node3D) : asked;
            node = (Node)Activator.CreateInstance(rootType);
            if (type != null) node.AddChild((Node)Activator.CreateInstance(type));
        }
        else node = (Node)Activator.CreateInstance(type);
        node.Name = type?.Name ?? Path.GetFileNameWithoutExtension(path);
        node.SceneFilePath = path;
        if (RootNames.TryGetValue(path, out var rootName)) node.Name = rootName;
        foreach (var (childPath, childType) in SceneChildren.GetValueOrDefault(path, Array.Empty<(string, string)>()))
        {
            var t = Classes.GetValueOrDefault(ClassKey(childType)) ?? typeof(Node).Assembly.GetType("Godot." + childType);
            if (node.GetNodeOrNull(childPath) == null) node.AddSceneChild(childPath, (Node)Activator.CreateInstance(t));
        }
        foreach (var (childPath, member, value) in SceneSettings.GetValueOrDefault(path, Array.Empty<(string, string, Variant)>()))
        {
            var child = node.GetNode(childPath);
            if (child.HasMethod(member)) child.Call(member, value); else child.Set(member, value);
        }
        foreach (var (childPath, signal, target, method) in SceneConnections.GetValueOrDefault(path, Array.Empty<(string, string, string, string)>()))
            node.GetNode(childPath).Connect(signal, new Callable(node.GetNode(target), method));
        return node;
    }

    public static int Main(string[] args) => Run(args, Console.In);

    /// <summary>Runs the program on these arguments, reading typed commands from the input.</summary>
    public static int Run(string[] args, TextReader input)
    {
        int dash = Array.IndexOf(args, "--");
        string[] engineArgs = dash < 0 ? args : args[..dash];
        OS.CmdlineArgs = engineArgs;
        OS.CmdlineUserArgs = dash < 0 ? Array.Empty<string>() : args[(dash + 1)..];

        string projectFile = Path.Combine(ProjectSettings.ResourceDir, "project.godot");
        if (!File.Exists(projectFile)) { Console.Error.WriteLine("host: no project.godot here or above"); return 1; }
        var project = File.ReadAllLines(projectFile);

        MainLoopQueue.InstallOnThisThread();
        Node.CreateMissingNodes = true;
        SceneTree.SceneFactory = MakeScene;
        var tree = new SceneTree();
        Engine.RegisterSingleton("GodotGooglePlayBilling", new BillingStandIn());

        foreach (var (name, path) in Section(project, "autoload"))
        {
            string p = path.Trim('"').TrimStart('*');
            Node node = p.EndsWith(".cs") && Classes.TryGetValue(ClassKey(Path.GetFileNameWithoutExtension(p)), out var t)
                ? (Node)Activator.CreateInstance(t) : MakeScene(p, null);
            if (node == null) { GD.PrintErr($"ERROR: Failed to instantiate an autoload: {p}"); continue; }
            node.Name = name;
            tree.AddToRoot(node);
        }

        string scene = engineArgs.FirstOrDefault(a => a.StartsWith("res://"))
            ?? Section(project, "application").Where(kv => kv.key == "run/main_scene").Select(kv => kv.value.Trim('"')).FirstOrDefault();
        if (scene == null || tree.ChangeSceneToFile(scene) != Error.Ok) { GD.PrintErr($"ERROR: Can't open the main scene '{scene}'."); return 1; }

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = input.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        const double dt = 1.0 / 60.0;
        var clock = Stopwatch.StartNew();
        long frame = 0;
        double waitUntil = 0;
        while (!tree.QuitRequested)
        {
            if (tree.Time >= waitUntil && tree.FrameCount > 0)
            {
                // One command a frame, as input: the frame's physics step then sees what it did,
                // and the calls it deferred run after that step, as in the engine.
                if (commands.TryTake(out var cmd))
                {
                    try { waitUntil = Run(tree, cmd.Trim(), waitUntil); }
                    catch (Exception e) { GD.PrintErr($"host: {cmd}: {e.GetType().Name}: {e.Message}\n{e.StackTrace}"); }
                }
                else if (commands.IsCompleted) break;
            }
            tree.Step(dt);
            frame++;
            double ahead = frame * dt - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
        // Quitting takes every node out of the tree (its _ExitTree runs), the last added first, then frees it.
        foreach (var node in tree.Root.GetChildren().Reverse()) { tree.Root.RemoveChild(node); node.Free(); }
        tree.Root.Free();
        return tree.ExitCode;
    }

    private static IEnumerable<(string key, string value)> Section(string[] lines, string section)
    {
        bool inside = false;
        foreach (var raw in lines)
        {
            string line = raw.Trim();
            if (line.StartsWith("[")) { inside = line == $"[{section}]"; continue; }
            int eq = line.IndexOf('=');
            if (inside && eq > 0) yield return (line[..eq].Trim(), line[(eq + 1)..].Trim());
        }
    }

    private static Node Find(SceneTree tree, string path)
    {
        var from = path.StartsWith("/") ? tree.Root : tree.CurrentScene ?? tree.Root;
        var node = from.GetNodeOrNull(path);
        if (node == null) throw new ArgumentException($"no node at '{path}'");
        return node;
    }

    /// <summary>Runs one typed command; returns the game time until which to step frames before the next.</summary>
    private static double Run(SceneTree tree, string line, double waitUntil)
    {
        if (line.Length == 0 || line.StartsWith("#")) return waitUntil;
        // A path with spaces is quoted: press "Skills/Leap Slam/Button".
        var m = Regex.Match(line, @"^(\S+)(?:\s+(""[^""]*""|\S+))?(?:\s+(.*))?$");
        string cmd = m.Groups[1].Value, path = m.Groups[2].Value.Trim('"'), rest = m.Groups[3].Value;
        // A control that isn't visible in the tree (it or an ancestor hidden) can't be reached, as on screen.
        var target = cmd is "press" or "toggle" or "text" or "submit" or "value" or "select" or "drop" ? Find(tree, path) : null;
        string dropPath = rest.Trim().Trim('"');
        var dropTo = cmd == "drop" ? Find(tree, dropPath) : null;
        foreach (var (node, at) in new[] { (target, path), (dropTo, dropPath) })
            if (node is CanvasItem c && !c.IsVisibleInTree() || node is Window w && !w.Visible)
            {
                GD.PrintErr($"host: {cmd}: '{at}' is not visible, so it can't be reached; nothing done");
                return waitUntil;
            }
        switch (cmd)
        {
            case "wait":
                return tree.Time + double.Parse(path, CultureInfo.InvariantCulture);
            case "quit":
                tree.Quit();
                break;
            case "press":
                ((BaseButton)target).Click();
                break;
            case "toggle":
                ((BaseButton)target).ButtonPressed = rest.Trim() == "on";
                break;
            case "text":
                switch (target) { case LineEdit le: le.Type(rest); break; case TextEdit te: te.Type(rest); break; }
                break;
            case "submit":
                ((LineEdit)target).Submit();
                break;
            case "value":
                ((Godot.Range)target).Value = double.Parse(rest, CultureInfo.InvariantCulture);
                break;
            case "select":
                int index = int.Parse(rest, CultureInfo.InvariantCulture);
                switch (target)
                {
                    case OptionButton ob: ob.Choose(index); break;
                    case PopupMenu pm: pm.Choose(index); break;
                    case ItemList il: il.Choose(index); break;
                    case TabContainer tc: tc.CurrentTab = index; break;
                }
                break;
            case "key":
                SendKey(tree, path, rest.Trim());
                break;
            case "touch":
            {
                // touch X Y [down|up]: a finger on the screen at that position (index 0).
                var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var at = new Vector2(float.Parse(path, CultureInfo.InvariantCulture), float.Parse(parts[0], CultureInfo.InvariantCulture));
                string state = parts.Length > 1 ? parts[1] : "";
                if (state != "up") tree.PushInput(new InputEventScreenTouch { Position = at, Pressed = true });
                if (state != "down") tree.PushInput(new InputEventScreenTouch { Position = at, Pressed = false });
                _touchAt = at;
                break;
            }
            case "drag":
            {
                // drag X Y: the finger moves to that position.
                var at = new Vector2(float.Parse(path, CultureInfo.InvariantCulture), float.Parse(rest, CultureInfo.InvariantCulture));
                tree.PushInput(new InputEventScreenDrag { Position = at, Relative = at - _touchAt });
                _touchAt = at;
                break;
            }
            case "drop":
            {
                // drop FROM TO: drags what FROM offers and drops it on TO, as a user's drag and drop does.
                var from = (Control)target;
                var to = (Control)dropTo;
                var data = from._GetDragData(Vector2.Zero);
                if (to._CanDropData(Vector2.Zero, data)) to._DropData(Vector2.Zero, data);
                break;
            }
            case "tree":
                foreach (var n in (path.Length > 0 ? Find(tree, path) : tree.Root).SelfAndDescendantsPublic()) Console.Out.WriteLine(Describe(n));
                break;
            default:
                throw new ArgumentException($"unknown command '{cmd}'");
        }
        return waitUntil;
    }

    private static Vector2 _touchAt;

    private static void SendKey(SceneTree tree, string name, string state)
    {
        if (!Enum.TryParse<Key>(name, true, out var key))
            key = name.ToLowerInvariant() switch { "esc" => Key.Escape, "return" => Key.Enter, _ => throw new ArgumentException($"unknown key '{name}'") };
        if (state != "up") tree.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        if (state != "down") tree.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
    }

    private static IEnumerable<Node> SelfAndDescendantsPublic(this Node n)
    {
        yield return n;
        foreach (var c in n.GetChildren()) foreach (var d in c.SelfAndDescendantsPublic()) yield return d;
    }

    /// <summary>A node's path, type, visibility and its text or value: how a user reads the screen here.</summary>
    private static string Describe(Node n)
    {
        string s = $"{n.GetPath()} ({n.GetType().Name})";
        bool? visible = n switch { CanvasItem c => c.IsVisibleInTree(), Node3D s3 => s3.IsVisibleInTree(), Window w => w.Visible, _ => null };
        if (visible == false) s += " hidden";
        string text = n switch
        {
            Button b => b.Text, Label l => l.Text, LineEdit le => le.Text, TextEdit te => te.Text, RichTextLabel r => r.Text, Label3D l3 => l3.Text,
            AcceptDialog d => d.DialogText, _ => null,
        };
        if (!string.IsNullOrEmpty(text)) s += " text=\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
        if (n is Godot.Range r2) s += " value=" + r2.Value.ToString(CultureInfo.InvariantCulture);
        if (n is BaseButton bb && bb.ToggleMode) s += bb.ButtonPressed ? " on" : " off";
        if (n is BaseButton bd && bd.Disabled) s += " disabled";
        if (n is AudioStreamPlayer a) s += $" {(a.Playing ? "playing" : "stopped")} {a.Stream?.ResourcePath} volume_db={a.VolumeDb.ToString(CultureInfo.InvariantCulture)}";
        if (n is Node3D scaled && scaled.Scale.DistanceTo(Vector3.One) > 1e-3f) s += " scale " + scaled.Scale;
        if (n is Node3D n3 && n is not Camera3D) s += " at " + n3.GlobalPosition;
        if (n is Camera3D cam) s += (cam.Current ? " current" : "") + " at " + cam.GlobalPosition;
        return s;
    }
}
