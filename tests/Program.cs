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

    /// <summary>The line of a `tree` listing for the node whose path ends so.</summary>
    public static string Line(string output, string pathEnd)
        => output.Split('\n').LastOrDefault(l => l.Split(" (")[0].EndsWith(pathEnd)) ?? "";
}
