// A plain stand-in for the Godot engine's C# API: the scene tree and its frame step, timers, tweens,
// packed scenes and resource loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot
{
    public partial class SceneTree : GodotObject
    {
        public static SceneTree Instance { get; private set; }

        /// <summary>Set by the host: makes the root node of a scene path for the type the code asks for
        /// (null when the scene is opened as the current scene), or null where there is no such scene.</summary>
        public static Func<string, Type, Node> SceneFactory { get; set; }

        public new class SignalName : GodotObject.SignalName
        {
            public static readonly StringName ProcessFrame = "process_frame", PhysicsFrame = "physics_frame", NodeAdded = "node_added";
        }

        private readonly Dictionary<string, List<Node>> _groups = new();
        private readonly List<Node> _deleteQueue = new();
        private readonly List<SceneTreeTimer> _timers = new();
        private readonly List<Tween> _tweens = new();
        public Window Root { get; }
        public Node CurrentScene { get; set; }
        public bool Paused { get; set; }
        public bool QuitRequested { get; private set; }
        public int ExitCode { get; private set; }
        public double Time { get; private set; }
        public ulong FrameCount { get; private set; }

        public event Action ProcessFrame { add => On(SignalName.ProcessFrame, value); remove => Off(SignalName.ProcessFrame, value); }
        public event Action PhysicsFrame { add => On(SignalName.PhysicsFrame, value); remove => Off(SignalName.PhysicsFrame, value); }

        public SceneTree()
        {
            Instance = this;
            Root = new Window { Name = "root" };
            Root.TreeRef = this;
        }

        /// <summary>Adds a node under /root as the tree's start does (autoloads, then the main scene).</summary>
        public void AddToRoot(Node node) => Root.AddChild(node);

        internal void AddToGroupIndex(string g, Node n) { if (!_groups.TryGetValue(g, out var l)) _groups[g] = l = new(); if (!l.Contains(n)) l.Add(n); }
        internal void RemoveFromGroupIndex(string g, Node n) { if (_groups.TryGetValue(g, out var l)) l.Remove(n); }
        public Collections.Array<Node> GetNodesInGroup(StringName group) => new(_groups.TryGetValue(group, out var l) ? l.ToList() : new List<Node>());
        public Node GetFirstNodeInGroup(StringName group) => _groups.TryGetValue(group, out var l) ? l.FirstOrDefault() : null;
        public int GetNodeCount() => Root.SelfAndDescendants().Count();
        public void CallGroup(StringName group, StringName method, params Variant[] args) { foreach (var n in GetNodesInGroup(group)) n.Call(method, args); }

        internal void QueueDelete(Node n) { if (!n._queued) { n._queued = true; _deleteQueue.Add(n); } }

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var t = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways };
            _timers.Add(t);
            return t;
        }
        public Tween CreateTween() => CreateTween(null);
        internal Tween CreateTween(Node bound) { var t = new Tween(bound); _tweens.Add(t); return t; }

        // ── Scenes ───────────────────────────────────────────────────────────
        public Error ChangeSceneToFile(string path)
        {
            if (SceneFactory?.Invoke(path, null) is not { } probe)
            {
                GD.PrintErr($"ERROR: Cannot open file '{path}'.");
                GD.PrintErr($"ERROR: Failed loading resource: {path}.");
                return Error.CantOpen;
            }
            probe.Free();
            return ChangeSceneToPacked(new PackedScene { ResourcePath = path, IsMainScene = true });
        }
        public Error ChangeSceneToPacked(PackedScene scene)
        {
            if (scene == null) return Error.InvalidParameter;
            MainLoopQueue.Defer(() =>
            {
                if (CurrentScene != null) { var old = CurrentScene; CurrentScene = null; old.Free(); }
                var node = scene.Instantiate();
                CurrentScene = node;
                Root.AddChild(node);
            });
            return Error.Ok;
        }
        public Error ReloadCurrentScene()
        {
            if (CurrentScene == null) return Error.Unavailable;
            return ChangeSceneToFile(CurrentScene.SceneFilePath);
        }
        public void UnloadCurrentScene() { CurrentScene?.Free(); CurrentScene = null; }
        public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }

        // ── The frame ────────────────────────────────────────────────────────
        /// <summary>One frame: physics, then process, timers and tweens, then queued work and deletions
        /// (calls deferred before the frame, by input among them, run after its physics step).</summary>
        public void Step(double realDelta)
        {
            FrameCount++;
            Time += realDelta;
            double delta = realDelta * Engine.TimeScale;

            MultiplayerApi.Default.Poll();
            PhysicsServer3D.Step(this, delta);
            foreach (var n in Root.SelfAndDescendants().ToList())
                if (n.IsInsideTree() && !n.IsFreed && n.IsPhysicsProcessing() && n.CanProcess()) Guard(() => n._PhysicsProcess(delta));
            EmitSignal(SignalName.PhysicsFrame);

            foreach (var n in Root.SelfAndDescendants().ToList())
            {
                if (!n.IsInsideTree() || n.IsFreed) continue;
                if (n is Timer timer) timer.Advance(delta, n.CanProcess());
                if (n.IsProcessing() && n.CanProcess()) Guard(() => n._Process(delta));
            }
            foreach (var t in _timers.ToList())
            {
                if (Paused && !t.ProcessAlways) continue;
                t.TimeLeft -= delta;
                if (t.TimeLeft <= 0) { _timers.Remove(t); Guard(() => t.EmitSignal(SceneTreeTimer.SignalName.Timeout)); }
            }
            foreach (var t in _tweens.ToList())
            {
                if (!t.Advance(delta, Paused)) _tweens.Remove(t);
            }
            EmitSignal(SignalName.ProcessFrame);
            MainLoopQueue.Flush();
            FlushDeletes();
        }

        internal void FlushDeletes()
        {
            while (_deleteQueue.Count > 0)
            {
                var list = _deleteQueue.ToList();
                _deleteQueue.Clear();
                foreach (var n in list) { if (CurrentScene == n) CurrentScene = null; n.Free(); }
            }
        }

        /// <summary>Sends an input event to the nodes as the engine does: _Input, then _UnhandledInput,
        /// deepest and last nodes first, until one marks it handled.</summary>
        public void PushInput(InputEvent e)
        {
            Input.Feed(e);
            Root.ResetInputHandled();
            var nodes = Root.SelfAndDescendants().Reverse().ToList();
            foreach (var n in nodes)
            {
                if (Root.IsInputHandled()) return;
                if (n.IsInsideTree() && n.WantsInput && n.CanProcess()) Guard(() => n._Input(e));
            }
            foreach (var n in nodes)
            {
                if (Root.IsInputHandled()) return;
                if (n.IsInsideTree() && n.WantsUnhandledInput && n.CanProcess())
                {
                    Guard(() => n._UnhandledInput(e));
                    if (e is InputEventKey) Guard(() => n._UnhandledKeyInput(e));
                }
            }
        }

        private static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { GD.PrintErr($"ERROR: {e.GetType().Name}: {e.Message}\n{e.StackTrace}"); }
        }
    }

    public partial class SceneTreeTimer : RefCounted
    {
        public new class SignalName : GodotObject.SignalName { public static readonly StringName Timeout = "timeout"; }
        public double TimeLeft { get; set; }
        internal bool ProcessAlways;
        public event Action Timeout { add => On(SignalName.Timeout, value); remove => Off(SignalName.Timeout, value); }
    }

    public partial class Timer : Node
    {
        public enum TimerProcessCallback { Physics, Idle }
        public new class SignalName : Node.SignalName { public static readonly StringName Timeout = "timeout"; }
        private bool _running;
        public double WaitTime { get; set; } = 1.0;
        public bool OneShot { get; set; }
        public bool Autostart { get; set; }
        public bool Paused { get; set; }
        public double TimeLeft { get; private set; }
        public TimerProcessCallback ProcessCallback { get; set; } = TimerProcessCallback.Idle;
        public event Action Timeout { add => On(SignalName.Timeout, value); remove => Off(SignalName.Timeout, value); }
        public override void _Notification(int what)
        {
            if (what == NotificationReady && Autostart && !_running) Start();
        }
        public void Start(double timeSec = -1) { if (timeSec > 0) WaitTime = timeSec; TimeLeft = WaitTime; _running = true; }
        public void Stop() { _running = false; TimeLeft = 0; }
        public bool IsStopped() => !_running;
        internal void Advance(double delta, bool canProcess)
        {
            if (!_running || Paused || !canProcess) return;
            TimeLeft -= delta;
            if (TimeLeft > 0) return;
            if (OneShot) { _running = false; TimeLeft = 0; } else TimeLeft += WaitTime;
            EmitSignal(SignalName.Timeout);
        }
    }

    public partial class PackedScene : Resource
    {
        public enum GenEditState { Disabled, Instance, Main, MainInherited }
        internal bool IsMainScene;
        public Node Instantiate(GenEditState editState = GenEditState.Disabled) => Make(typeof(Node));
        public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Make(typeof(T));
        private Node Make(Type asked)
        {
            var n = SceneTree.SceneFactory?.Invoke(ResourcePath, IsMainScene ? null : asked);
            if (n != null && string.IsNullOrEmpty(n.SceneFilePath)) n.SceneFilePath = ResourcePath;
            return n;
        }
        public bool CanInstantiate() => true;
    }

    public static class ResourceLoader
    {
        public enum CacheMode { Ignore, Reuse, Replace }
        private static readonly Dictionary<string, Resource> Cache = new();

        /// <summary>Scene files were never part of the project, so every scene path exists; what it
        /// holds is the host's business (SceneTree.SceneFactory).</summary>
        public static bool Exists(string path, string typeHint = "")
            => path.EndsWith(".tscn") || path.EndsWith(".scn") || File.Exists(ProjectSettings.GlobalizePath(path));

        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class => Load(path, typeof(T)) as T;
        public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) => Load(path, typeof(Resource));

        private static Resource Load(string path, Type wanted)
        {
            if (string.IsNullOrEmpty(path)) return null;
            lock (Cache) if (Cache.TryGetValue(path, out var cached) && wanted.IsInstanceOfType(cached)) return cached;
            Resource res = null;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".tscn" || ext == ".scn")
            {
                res = new PackedScene { ResourcePath = path };
            }
            else if (ext == ".json" || ext == ".txt" || ext == ".cfg")
            {
                string file = ProjectSettings.GlobalizePath(path);
                if (File.Exists(file)) res = new Json { ResourcePath = path, Data = Json.ParseString(File.ReadAllText(file)) };
            }
            else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || ext == ".svg")
            {
                string file = ProjectSettings.GlobalizePath(path);
                var img = File.Exists(file) ? Image.LoadFromFile(file) : null;
                // Missing art is a blank placeholder of the type asked for.
                res = img != null ? ImageTexture.CreateFromImage(img) : Placeholder(wanted, typeof(ImageTexture));
            }
            else if (ext == ".mp3" || ext == ".ogg" || ext == ".wav")
            {
                res = Placeholder(wanted, ext == ".mp3" ? typeof(AudioStreamMP3) : ext == ".wav" ? typeof(AudioStreamWav) : typeof(AudioStreamOggVorbis));
            }
            else if (ext == ".tres" || ext == ".res" || ext == ".gdshader" || ext == ".ttf" || ext == ".otf")
            {
                res = Placeholder(wanted, null);
            }
            if (res == null)
            {
                GD.PrintErr($"ERROR: Cannot open file '{path}'.");
                GD.PrintErr($"ERROR: Failed loading resource: {path}.");
                return null;
            }
            res.ResourcePath = path;
            lock (Cache) Cache[path] = res;
            return res;
        }

        private static Resource Placeholder(Type wanted, Type fallback)
        {
            Type t = wanted != null && !wanted.IsAbstract && wanted != typeof(Resource) ? wanted : fallback;
            return t != null && typeof(Resource).IsAssignableFrom(t) && !t.IsAbstract ? (Resource)Activator.CreateInstance(t) : null;
        }
    }
}
