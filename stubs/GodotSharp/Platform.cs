// A plain stand-in for the Godot engine's C# API: GD, OS, Engine, Time, DisplayServer,
// ProjectSettings (res:// and user://), FileAccess, DirAccess, ConfigFile, Json and Performance.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Godot
{
    public static class GD
    {
        private static Random _rng = new();
        private static readonly object Out = new();
        public static void Print(string what) { lock (Out) Console.Out.WriteLine(what); }
        public static void Print(params object[] what) => Print(string.Concat(what.Select(Variant.Stringify)));
        public static void PrintRich(params object[] what) => Print(what);
        public static void PrintErr(string what) { lock (Out) Console.Error.WriteLine(what); }
        public static void PrintErr(params object[] what) => PrintErr(string.Concat(what.Select(Variant.Stringify)));
        public static void PushWarning(string message) => PrintErr("WARNING: " + message);
        public static void PushWarning(params object[] what) => PushWarning(string.Concat(what.Select(Variant.Stringify)));
        public static void PushError(string message) => PrintErr("ERROR: " + message);
        public static void PushError(params object[] what) => PushError(string.Concat(what.Select(Variant.Stringify)));
        public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
        public static Resource Load(string path) => ResourceLoader.Load(path);
        public static void Seed(ulong seed) { lock (Out) _rng = new Random((int)(seed ^ (seed >> 32))); }
        public static void Randomize() { lock (Out) _rng = new Random(); }
        public static float Randf() { lock (Out) return (float)_rng.NextDouble(); }
        public static uint Randi() { lock (Out) return (uint)_rng.NextInt64(0, uint.MaxValue + 1L); }
        public static double RandRange(double from, double to) { lock (Out) return from + _rng.NextDouble() * (to - from); }
        public static int RandRange(int from, int to) { lock (Out) return _rng.Next(Math.Min(from, to), Math.Max(from, to) + 1); }
        public static double Randfn(double mean, double deviation)
        {
            double u1, u2;
            lock (Out) { u1 = 1.0 - _rng.NextDouble(); u2 = _rng.NextDouble(); }
            return mean + deviation * Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        }
        public static string VarToStr(Variant v) => v.ToString();
    }

    public class RandomNumberGenerator : RefCounted
    {
        private Random _rng = new();
        private ulong _seed;
        public ulong Seed { get => _seed; set { _seed = value; _rng = new Random((int)(value ^ (value >> 32))); } }
        public void Randomize() => _rng = new Random();
        public float Randf() => (float)_rng.NextDouble();
        public uint Randi() => (uint)_rng.NextInt64(0, uint.MaxValue + 1L);
        public float RandfRange(float from, float to) => from + (float)_rng.NextDouble() * (to - from);
        public int RandiRange(int from, int to) => _rng.Next(Math.Min(from, to), Math.Max(from, to) + 1);
        public float Randfn(float mean = 0, float deviation = 1)
        {
            double u1 = 1.0 - _rng.NextDouble(), u2 = _rng.NextDouble();
            return mean + deviation * (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
        }
    }

    public static class ProjectSettings
    {
        /// <summary>The folder that res:// names: the one holding project.godot.</summary>
        public static string ResourceDir { get; set; } = FindProjectRoot();
        /// <summary>The folder that user:// names; GODOT_USER_DIR points it elsewhere (tests use a temporary folder).</summary>
        public static string UserDir { get; set; } = System.Environment.GetEnvironmentVariable("GODOT_USER_DIR")
            ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "game");

        private static string FindProjectRoot()
        {
            for (var d = new DirectoryInfo(Directory.GetCurrentDirectory()); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "project.godot"))) return d.FullName;
            return Directory.GetCurrentDirectory();
        }

        public static string GlobalizePath(string path)
        {
            if (path == null) return null;
            if (path.StartsWith("res://")) return Path.Combine(ResourceDir, path.Substring(6));
            if (path.StartsWith("user://")) { Directory.CreateDirectory(UserDir); return Path.Combine(UserDir, path.Substring(7)); }
            return path;
        }
        public static string LocalizePath(string path)
        {
            string full = Path.GetFullPath(path);
            if (full.StartsWith(ResourceDir)) return "res://" + full.Substring(ResourceDir.Length).TrimStart('/');
            return path;
        }
        private static readonly Dictionary<string, Variant> Settings = new();
        public static Variant GetSetting(string name, Variant defaultValue = default) => Settings.TryGetValue(name, out var v) ? v : defaultValue;
        public static void SetSetting(string name, Variant value) => Settings[name] = value;
        public static bool HasSetting(string name) => Settings.ContainsKey(name);
    }

    public static class OS
    {
        /// <summary>Set by the host from its command line: every argument, and those after `--`.</summary>
        public static string[] CmdlineArgs { get; set; } = Array.Empty<string>();
        public static string[] CmdlineUserArgs { get; set; } = Array.Empty<string>();
        public static string[] GetCmdlineArgs() => CmdlineArgs;
        public static string[] GetCmdlineUserArgs() => CmdlineUserArgs;
        public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsAndroid() ? "Android" : "Linux";
        public static string GetModelName() => "GenericDevice";
        public static string GetProcessorName() => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int GetProcessorCount() => System.Environment.ProcessorCount;
        public static string GetVersion() => System.Environment.OSVersion.VersionString;
        public static string GetLocale() => CultureInfo.CurrentCulture.Name;
        public static string GetExecutablePath() => System.Environment.ProcessPath;
        public static string GetUserDataDir() => ProjectSettings.UserDir;
        public static int GetProcessId() => System.Environment.ProcessId;
        public static ulong GetStaticMemoryUsage() => (ulong)GC.GetTotalMemory(false);
        public static ulong GetStaticMemoryPeakUsage() => (ulong)System.Environment.WorkingSet;
        public static bool HasFeature(string tag) => tag switch { "pc" or "linux" or "desktop" or "64" => OperatingSystem.IsLinux(), "debug" => true, _ => false };
        public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
        public static bool HasEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) != null;
        public static bool IsDebugBuild() => true;
        public static void DelayMsec(int msec) => System.Threading.Thread.Sleep(msec);

        /// <summary>Does what the system browser would with an http(s) link: requests it and follows
        /// its redirects, so a redirect back to a local listener reaches it. Other links are printed.</summary>
        public static Error ShellOpen(string uri)
        {
            GD.Print($"[OS] ShellOpen: {uri}");
            if (!uri.StartsWith("http://") && !uri.StartsWith("https://")) return Error.Ok;
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    using var resp = await http.GetAsync(uri);
                    GD.Print($"[OS] Browser landed on {resp.RequestMessage?.RequestUri} ({(int)resp.StatusCode})");
                }
                catch (Exception e) { GD.PrintErr($"[OS] Browser could not open {uri}: {e.Message}"); }
            });
            return Error.Ok;
        }
    }

    public static class Engine
    {
        private static readonly Dictionary<string, GodotObject> Singletons = new();
        public static double TimeScale { get; set; } = 1.0;
        public static int MaxFps { get; set; }
        public static int PhysicsTicksPerSecond { get; set; } = 60;
        public static bool IsEditorHint() => false;
        public static double GetFramesPerSecond() => 60.0;
        public static ulong GetPhysicsFrames() => SceneTree.Instance?.FrameCount ?? 0;
        public static ulong GetProcessFrames() => SceneTree.Instance?.FrameCount ?? 0;
        /// <summary>Registers an engine singleton, as a platform plugin does (the host's billing stand-in).</summary>
        public static void RegisterSingleton(StringName name, GodotObject instance) => Singletons[name] = instance;
        public static bool HasSingleton(StringName name) => Singletons.ContainsKey(name);
        public static GodotObject GetSingleton(StringName name) => Singletons.TryGetValue(name, out var o) ? o : null;
        public static Collections.Dictionary GetVersionInfo() => new() { ["major"] = 4, ["minor"] = 4, ["patch"] = 1, ["string"] = "4.4.1.stable (stand-in)" };
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
        public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000 / System.Diagnostics.Stopwatch.Frequency);
        public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false)
            => (utc ? DateTime.UtcNow : DateTime.Now).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        public static Collections.Dictionary GetDatetimeDictFromSystem(bool utc = false)
        {
            var n = utc ? DateTime.UtcNow : DateTime.Now;
            return new() { ["year"] = n.Year, ["month"] = n.Month, ["day"] = n.Day, ["hour"] = n.Hour, ["minute"] = n.Minute, ["second"] = n.Second, ["weekday"] = (int)n.DayOfWeek };
        }
    }

    public static class DisplayServer
    {
        public enum WindowMode { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
        private static string _clipboard = "";
        private static Vector2I _size = new(1152, 648);
        public static WindowMode Mode { get; private set; }
        public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
        public static string ClipboardGet() => _clipboard;
        public static Vector2I WindowGetSize(int windowId = 0) => _size;
        public static void WindowSetSize(Vector2I size, int windowId = 0) => _size = size;
        public static void WindowSetMode(WindowMode mode, int windowId = 0) => Mode = mode;
        public static WindowMode WindowGetMode(int windowId = 0) => Mode;
        public static void WindowSetTitle(string title, int windowId = 0) { }
        public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
        public static bool IsTouchscreenAvailable() => false;
        public static string GetName() => "headless";
    }

    public static class RenderingServer
    {
        public static Color DefaultClearColor { get; private set; } = new(0.3f, 0.3f, 0.3f);
        public static void SetDefaultClearColor(Color color) => DefaultClearColor = color;
        public static string GetVideoAdapterName() => "stand-in (no renderer)";
        public static string GetVideoAdapterVendor() => "none";
    }

    public static class Performance
    {
        public enum Monitor
        {
            TimeFps, TimeProcess, TimePhysicsProcess, TimeNavigationProcess, MemoryStatic, MemoryStaticMax, MemoryMessageBufferMax,
            ObjectCount, ObjectResourceCount, ObjectNodeCount, ObjectOrphanNodeCount, RenderTotalObjectsInFrame,
            RenderTotalPrimitivesInFrame, RenderTotalDrawCallsInFrame, RenderVideoMemUsed, RenderTextureMemUsed,
            RenderBufferMemUsed, Physics2DActiveObjects, Physics2DCollisionPairs, Physics2DIslandCount,
            Physics3DActiveObjects, Physics3DCollisionPairs, Physics3DIslandCount,
        }
        public static double GetMonitor(Monitor monitor) => monitor switch
        {
            Monitor.TimeFps => 60,
            Monitor.TimeProcess or Monitor.TimePhysicsProcess => 1.0 / 60,
            Monitor.MemoryStatic or Monitor.MemoryStaticMax => GC.GetTotalMemory(false),
            Monitor.ObjectNodeCount => SceneTree.Instance?.GetNodeCount() ?? 0,
            Monitor.ObjectCount => SceneTree.Instance?.GetNodeCount() ?? 0,
            Monitor.Physics3DActiveObjects => PhysicsServer3D.ActiveBodies,
            _ => 0,
        };
    }

    public partial class FileAccess : RefCounted
    {
        public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }
        private static Error _lastError;
        private FileStream _stream;
        private FileAccess(FileStream s) { _stream = s; }

        public static FileAccess Open(string path, ModeFlags flags)
        {
            string p = ProjectSettings.GlobalizePath(path);
            try
            {
                if (flags != ModeFlags.Read && Path.GetDirectoryName(p) is { Length: > 0 } dir && !Directory.Exists(dir)) { _lastError = Error.FileCantOpen; return null; }
                var s = flags switch
                {
                    ModeFlags.Read => new FileStream(p, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                    ModeFlags.Write or ModeFlags.WriteRead => new FileStream(p, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite),
                    _ => new FileStream(p, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite),
                };
                _lastError = Error.Ok;
                return new FileAccess(s);
            }
            catch (FileNotFoundException) { _lastError = Error.FileNotFound; }
            catch (DirectoryNotFoundException) { _lastError = Error.FileNotFound; }
            catch (Exception) { _lastError = Error.FileCantOpen; }
            return null;
        }
        public static Error GetOpenError() => _lastError;
        public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
        public static string GetFileAsString(string path) { var p = ProjectSettings.GlobalizePath(path); return File.Exists(p) ? File.ReadAllText(p) : ""; }
        public static byte[] GetFileAsBytes(string path) { var p = ProjectSettings.GlobalizePath(path); return File.Exists(p) ? File.ReadAllBytes(p) : Array.Empty<byte>(); }
        public ulong GetLength() => (ulong)_stream.Length;
        public ulong GetPosition() => (ulong)_stream.Position;
        public void Seek(ulong position) => _stream.Position = (long)position;
        public bool EofReached() => _stream.Position >= _stream.Length;
        public string GetAsText(bool skipCr = false)
        {
            _stream.Position = 0;
            using var r = new StreamReader(_stream, Encoding.UTF8, true, 4096, leaveOpen: true);
            return r.ReadToEnd();
        }
        public string GetLine()
        {
            var bytes = new List<byte>();
            int b;
            while ((b = _stream.ReadByte()) != -1 && b != '\n') bytes.Add((byte)b);
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
        public byte[] GetBuffer(long length)
        {
            var buf = new byte[Math.Max(0, Math.Min(length, _stream.Length - _stream.Position))];
            int read = 0;
            while (read < buf.Length) { int n = _stream.Read(buf, read, buf.Length - read); if (n <= 0) break; read += n; }
            return buf;
        }
        public void StoreString(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); _stream.Write(b, 0, b.Length); }
        public void StoreLine(string s) => StoreString((s ?? "") + "\n");
        public void StoreBuffer(byte[] buffer) => _stream.Write(buffer, 0, buffer.Length);
        public void Flush() => _stream.Flush();
        public Error GetError() => Error.Ok;
        public void Close() { _stream?.Dispose(); _stream = null; }
        internal override void OnFree() => Close();
        protected override void Dispose(bool disposing) => Close();
    }

    public partial class DirAccess : RefCounted
    {
        private readonly string _path;
        private List<(string name, bool dir)> _entries;
        private int _index;
        private bool _currentIsDir;
        public bool IncludeHidden { get; set; }
        public bool IncludeNavigational { get; set; }
        private DirAccess(string path) { _path = path; }
        public static DirAccess Open(string path)
        {
            string p = ProjectSettings.GlobalizePath(path);
            return Directory.Exists(p) ? new DirAccess(p) : null;
        }
        public static Error MakeDirRecursiveAbsolute(string path) { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        public static Error MakeDirAbsolute(string path) => MakeDirRecursiveAbsolute(path);
        public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));
        public static Error RemoveAbsolute(string path)
        {
            string p = ProjectSettings.GlobalizePath(path);
            try
            {
                if (File.Exists(p)) File.Delete(p);
                else if (Directory.Exists(p)) Directory.Delete(p);
                else return Error.FileNotFound;
                return Error.Ok;
            }
            catch { return Error.Failed; }
        }
        public static Error RenameAbsolute(string from, string to) { File.Move(ProjectSettings.GlobalizePath(from), ProjectSettings.GlobalizePath(to), true); return Error.Ok; }
        public static Error CopyAbsolute(string from, string to, int chmod = -1) { File.Copy(ProjectSettings.GlobalizePath(from), ProjectSettings.GlobalizePath(to), true); return Error.Ok; }
        public static string[] GetFilesAt(string path) => new DirAccess(ProjectSettings.GlobalizePath(path)).GetFiles();
        public static string[] GetDirectoriesAt(string path) => new DirAccess(ProjectSettings.GlobalizePath(path)).GetDirectories();
        public Error ListDirBegin()
        {
            _entries = Directory.GetDirectories(_path).Select(d => (Path.GetFileName(d), true))
                .Concat(Directory.GetFiles(_path).Select(f => (Path.GetFileName(f), false)))
                .Where(e => IncludeHidden || !e.Item1.StartsWith(".")).OrderBy(e => e.Item1, StringComparer.Ordinal).ToList();
            if (IncludeNavigational) _entries.InsertRange(0, new[] { (".", true), ("..", true) });
            _index = 0;
            return Error.Ok;
        }
        public string GetNext()
        {
            if (_entries == null || _index >= _entries.Count) return "";
            var e = _entries[_index++];
            _currentIsDir = e.dir;
            return e.name;
        }
        public bool CurrentIsDir() => _currentIsDir;
        public void ListDirEnd() => _entries = null;
        public string[] GetFiles() => Directory.GetFiles(_path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        public string[] GetDirectories() => Directory.GetDirectories(_path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        public bool FileExists(string path) => File.Exists(Path.Combine(_path, path));
        public bool DirExists(string path) => Directory.Exists(Path.Combine(_path, path));
        public Error MakeDir(string path) { Directory.CreateDirectory(Path.Combine(_path, path)); return Error.Ok; }
        public Error MakeDirRecursive(string path) => MakeDir(path);
        public Error Remove(string path)
        {
            string p = Path.Combine(_path, ProjectSettings.GlobalizePath(path));
            if (File.Exists(p)) File.Delete(p); else if (Directory.Exists(p)) Directory.Delete(p); else return Error.FileNotFound;
            return Error.Ok;
        }
        public Error Rename(string from, string to) { File.Move(Path.Combine(_path, from), Path.Combine(_path, to), true); return Error.Ok; }
        public string GetCurrentDir() => _path;
    }

    /// <summary>An INI-style file of sections and keys whose values are written as engine values.</summary>
    public partial class ConfigFile : RefCounted
    {
        private readonly Dictionary<string, Dictionary<string, Variant>> _data = new();
        public void SetValue(string section, string key, Variant value)
        {
            if (!_data.TryGetValue(section, out var s)) _data[section] = s = new();
            s[key] = value;
        }
        public Variant GetValue(string section, string key, Variant @default = default)
            => _data.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : @default;
        public bool HasSection(string section) => _data.ContainsKey(section);
        public bool HasSectionKey(string section, string key) => _data.TryGetValue(section, out var s) && s.ContainsKey(key);
        public string[] GetSections() => _data.Keys.ToArray();
        public string[] GetSectionKeys(string section) => _data.TryGetValue(section, out var s) ? s.Keys.ToArray() : Array.Empty<string>();
        public void EraseSection(string section) => _data.Remove(section);
        public void Clear() => _data.Clear();
        public Error Save(string path)
        {
            var sb = new StringBuilder();
            foreach (var (section, keys) in _data)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var (k, v) in keys) sb.Append(k).Append('=').Append(Json.Stringify(v)).Append('\n');
                sb.Append('\n');
            }
            try { File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString()); return Error.Ok; }
            catch { return Error.FileCantWrite; }
        }
        public Error Load(string path)
        {
            string p = ProjectSettings.GlobalizePath(path);
            if (!File.Exists(p)) return Error.FileNotFound;
            _data.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(p))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; if (!_data.ContainsKey(section)) _data[section] = new(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                SetValue(section, line[..eq].Trim(), Json.ParseString(line[(eq + 1)..].Trim()));
            }
            return Error.Ok;
        }
    }

    /// <summary>JSON to engine values and back: objects become Dictionaries, arrays Arrays, numbers
    /// doubles. Engine vectors are written as the engine writes them in text ("Vector3(x, y, z)").</summary>
    public partial class Json : Resource
    {
        public Variant Data { get; set; }
        private string _error = "";
        private int _errorLine;
        public Error Parse(string jsonText, bool keepText = false)
        {
            try { Data = FromElement(JsonDocument.Parse(jsonText).RootElement); _error = ""; return Error.Ok; }
            catch (JsonException e) { _error = e.Message; _errorLine = (int)(e.LineNumber ?? 0); return Error.ParseError; }
        }
        public string GetErrorMessage() => _error;
        public int GetErrorLine() => _errorLine;
        public static Variant ParseString(string jsonString)
        {
            var s = jsonString?.Trim() ?? "";
            var m = System.Text.RegularExpressions.Regex.Match(s, @"^(Vector3|Vector2|Vector3i|Vector2i|Color)\(([^)]*)\)$");
            if (m.Success)
            {
                var f = m.Groups[2].Value.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return m.Groups[1].Value switch
                {
                    "Vector3" => new Vector3(f[0], f[1], f[2]), "Vector2" => new Vector2(f[0], f[1]),
                    "Vector3i" => new Vector3I((int)f[0], (int)f[1], (int)f[2]), "Vector2i" => new Vector2I((int)f[0], (int)f[1]),
                    _ => new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f),
                };
            }
            try { return FromElement(JsonDocument.Parse(s).RootElement); }
            catch (JsonException) { return default; }
        }
        private static Variant FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Collections.Dictionary();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = FromElement(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var a = new Collections.Array();
                    foreach (var i in e.EnumerateArray()) a.Add(FromElement(i));
                    return a;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return default;
            }
        }
        public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
        {
            var sb = new StringBuilder();
            Write(sb, data.Obj, indent, "", sortKeys);
            return sb.ToString();
        }
        private static void Write(StringBuilder sb, object o, string indent, string cur, bool sortKeys)
        {
            string nl = indent.Length > 0 ? "\n" : "", next = cur + indent, sep = indent.Length > 0 ? ": " : ":";
            switch (o)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                case double d: sb.Append(d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture)); break;
                case string s: sb.Append(JsonSerializer.Serialize(s)); break;
                case StringName sn: sb.Append(JsonSerializer.Serialize(sn.ToString())); break;
                case Vector3 or Vector2 or Vector3I or Vector2I or Color:
                    sb.Append(JsonSerializer.Serialize(o switch
                    {
                        Vector3 v => $"Vector3{v}", Vector2 v => $"Vector2{v}", Vector3I v => $"Vector3i{v}", Vector2I v => $"Vector2i{v}",
                        Color c => $"Color{c}", _ => "",
                    }));
                    break;
                case Collections.Dictionary dict:
                    var keys = dict.Keys.ToList();
                    if (sortKeys) keys = keys.OrderBy(k => k.ToString(), StringComparer.Ordinal).ToList();
                    sb.Append('{').Append(nl);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        sb.Append(next).Append(JsonSerializer.Serialize(keys[i].ToString())).Append(sep);
                        Write(sb, dict[keys[i]].Obj, indent, next, sortKeys);
                        if (i < keys.Count - 1) sb.Append(',');
                        sb.Append(nl);
                    }
                    sb.Append(cur).Append('}');
                    break;
                case System.Collections.IEnumerable en:
                    var items = en.Cast<object>().ToList();
                    sb.Append('[').Append(nl);
                    for (int i = 0; i < items.Count; i++)
                    {
                        sb.Append(next);
                        Write(sb, items[i] is Variant v ? v.Obj : items[i], indent, next, sortKeys);
                        if (i < items.Count - 1) sb.Append(',');
                        sb.Append(nl);
                    }
                    sb.Append(cur).Append(']');
                    break;
                default: sb.Append(JsonSerializer.Serialize(o.ToString())); break;
            }
        }
    }

    public static class StringExtensions
    {
        public static byte[] ToUtf8Buffer(this string instance) => Encoding.UTF8.GetBytes(instance ?? "");
        public static byte[] ToAsciiBuffer(this string instance) => Encoding.ASCII.GetBytes(instance ?? "");
        public static string GetStringFromUtf8(this byte[] instance) => Encoding.UTF8.GetString(instance ?? Array.Empty<byte>());
        public static string GetFile(this string instance) => instance.Substring(instance.LastIndexOf('/') + 1);
        public static string GetBaseDir(this string instance) { int i = instance.LastIndexOf('/'); return i < 0 ? "" : instance.Substring(0, i); }
        public static string GetExtension(this string instance) { int i = instance.LastIndexOf('.'); return i < 0 ? "" : instance.Substring(i + 1); }
        public static string GetBaseName(this string instance) { int i = instance.LastIndexOf('.'); return i < 0 ? instance : instance.Substring(0, i); }
        public static string PathJoin(this string instance, string file) => instance.TrimEnd('/') + "/" + file;
        public static bool IsValidInt(this string instance) => int.TryParse(instance, out _);
        public static bool IsValidFloat(this string instance) => double.TryParse(instance, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        public static int ToInt(this string instance) => int.TryParse(instance, out var v) ? v : 0;
        public static float ToFloat(this string instance) => float.TryParse(instance, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        public static string Capitalize(this string instance) => string.Join(" ", instance.Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant()));
    }
}
