using System.Diagnostics;

/// <summary>Runs the program through the host as a user would: a scene, typed commands on standard
/// input, and what it printed. Each run has its own user:// folder (and session folder) unless given one.</summary>
public static class Program
{
    public static readonly string Root = FindRoot();
    private static string FindRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "project.godot"))) return d.FullName;
        throw new InvalidOperationException("project.godot not found");
    }

    public static string NewUserDir() => Directory.CreateTempSubdirectory("game-user-").FullName;

    public sealed record Result(string Out, string Err, int Code);

    public static Result Run(string commands, string args = "", string userDir = null, int timeoutSeconds = 60, Dictionary<string, string> env = null)
    {
        userDir ??= NewUserDir();
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" {args}")
        {
            WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["GODOT_USER_DIR"] = userDir;
        psi.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(userDir, "xdg")).FullName;
        foreach (var (k, v) in env ?? new()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(commands.Replace("\r", ""));
        p.StandardInput.Close();
        if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(true); throw new TimeoutException(stdout.Result + stderr.Result); }
        return new Result(stdout.Result, stderr.Result, p.ExitCode);
    }

    /// <summary>A program left running, driven one command at a time while its output is read.</summary>
    public sealed class Session : IDisposable
    {
        private readonly Process _p;
        private readonly System.Text.StringBuilder _out = new();
        public Session(Process p)
        {
            _p = p;
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }
        public string Output { get { lock (_out) return _out.ToString(); } }
        public void Send(string commands) { _p.StandardInput.Write(commands.Replace("\r", "")); _p.StandardInput.Flush(); }
        /// <summary>Waits until the output matches the pattern; returns the match's first group.</summary>
        public string WaitFor(string pattern, int timeoutSeconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < until)
            {
                var m = System.Text.RegularExpressions.Regex.Match(Output, pattern);
                if (m.Success) return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
                Thread.Sleep(100);
            }
            throw new TimeoutException($"'{pattern}' not seen in:\n{Output}");
        }
        public void Dispose() { try { _p.StandardInput.Close(); if (!_p.WaitForExit(10_000)) _p.Kill(true); } catch { } _p.Dispose(); }
    }

    public static Session Start(string args, string userDir, Dictionary<string, string> env = null)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" {args}")
        {
            WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["GODOT_USER_DIR"] = userDir;
        psi.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(userDir, "xdg")).FullName;
        foreach (var (k, v) in env ?? new()) psi.Environment[k] = v;
        return new Session(Process.Start(psi)!);
    }

    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The home world's top bar: each button opens its panel.</summary>
    public const string TopBar = "UI/TopBar/MarginContainer/HBox/";

    /// <summary>Closes the home world's start panel (its main menu), which leaves the touch controls showing.</summary>
    public const string ClosePanels = $"press {TopBar}StatsButton\npress UI/ContentArea/StatsPanel/MarginContainer/VBox/Header/CloseButton\n";

    /// <summary>The home world's Play button (the world starts paused).</summary>
    public const string PlayButton = "UI/ContentArea/MainMenuPanel/MarginContainer/VBox/MenuGrid/EmbodiedAIPanel/MarginContainer/VBox/PlayButton";

    /// <summary>The commands that open the home world's teleport menu and move the player to a world position.</summary>
    public static string TeleportTo(float x, float y, float z)
    {
        const string World = "UI/ContentArea/TeleportMenu/MainVBox/HBoxContainer2/VBoxContainer/";
        return FormattableString.Invariant($"press {TopBar}TeleportButton\ntext {World}GridContainer/LineEdit {x}\ntext {World}GridContainer/LineEdit2 {y}\ntext {World}GridContainer/LineEdit3 {z}\npress {World}Button\n");
    }

    /// <summary>The global position a `tree` line shows ("... at (x, y, z)").</summary>
    public static Godot.Vector3 At(string line)
    {
        var p = line[(line.LastIndexOf(" at (") + 5)..].TrimEnd(')').Split(", ").Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return new Godot.Vector3(p[0], p[1], p[2]);
    }

    /// <summary>The home world player's positions, one per `tree` listing that shows it.</summary>
    public static List<Godot.Vector3> Players(string output)
        => output.Split('\n').Where(l => l.StartsWith("/root/Home/Player (Player)")).Select(At).ToList();

    /// <summary>The line of a `tree` listing for the node whose path ends so.</summary>
    public static string Line(string output, string pathEnd)
        => output.Split('\n').LastOrDefault(l => l.Split(" (")[0].EndsWith(pathEnd)) ?? "";
}
