// A plain stand-in for the Godot engine's C# API: the node tree, its lifecycle, groups, paths and
// the nodes that a script looks up and no scene file provides.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot
{
    public class Node : GodotObject
    {
        public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
        public enum InternalMode { Disabled, Front, Back }
        public enum DuplicateFlags { Signals = 1, Groups = 2, Scripts = 4, UseInstantiation = 8 }

        public const int NotificationEnterTree = 10, NotificationExitTree = 11, NotificationReady = 13,
            NotificationPaused = 14, NotificationUnpaused = 15, NotificationPhysicsProcess = 16, NotificationProcess = 17,
            NotificationPredelete = 1, NotificationWMCloseRequest = 1006, NotificationApplicationResumed = 2014,
            NotificationApplicationPaused = 2015, NotificationApplicationFocusIn = 2016, NotificationApplicationFocusOut = 2017;

        /// <summary>Set by the host: a node that a script looks up with GetNode and no scene provides is
        /// made then, as the scene would have held it.</summary>
        public static bool CreateMissingNodes { get; set; }

        public new class SignalName : GodotObject.SignalName
        {
            public static readonly StringName Ready = "ready", TreeEntered = "tree_entered", TreeExiting = "tree_exiting", TreeExited = "tree_exited", ChildEnteredTree = "child_entered_tree";
        }
        public new class MethodName : GodotObject.MethodName
        {
            public static readonly StringName AddChild = "add_child", RemoveChild = "remove_child", SetProcess = "set_process";
        }

        private readonly List<Node> _children = new();
        private readonly HashSet<string> _groups = new();
        private string _name;
        private Node _parent;
        internal SceneTree TreeRef;
        private bool _readyCalled;
        private bool? _processEnabled, _physicsEnabled, _inputEnabled, _unhandledEnabled;

        public StringName Name
        {
            get => _name ?? GetType().Name;
            set { _name = value; if (_parent != null) _name = _parent.UniqueChildName(this, _name); }
        }
        public Node Owner { get; set; }
        public ProcessModeEnum ProcessMode { get; set; }
        public string SceneFilePath { get; set; } = "";
        public bool UniqueNameInOwner { get; set; }
        public MultiplayerApi Multiplayer => MultiplayerApi.Default;

        public event Action Ready { add => On(SignalName.Ready, value); remove => Off(SignalName.Ready, value); }
        public event Action TreeEntered { add => On(SignalName.TreeEntered, value); remove => Off(SignalName.TreeEntered, value); }
        public event Action TreeExiting { add => On(SignalName.TreeExiting, value); remove => Off(SignalName.TreeExiting, value); }
        public event Action TreeExited { add => On(SignalName.TreeExited, value); remove => Off(SignalName.TreeExited, value); }

        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _PhysicsProcess(double delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _UnhandledInput(InputEvent @event) { }
        public virtual void _UnhandledKeyInput(InputEvent @event) { }

        // ── Children ──────────────────────────────────────────────────────────
        private string UniqueChildName(Node child, string wanted)
        {
            // Siblings already queued for deletion leave the tree at the frame's end; their names are free.
            string baseName = wanted.Replace("/", "_").Replace(":", "_").Replace("@", "_");
            if (!_children.Any(c => c != child && !c._queued && c._name == baseName)) return baseName;
            string stem = baseName.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            for (int i = 2; ; i++)
                if (!_children.Any(c => c != child && !c._queued && c._name == stem + i)) return stem + i;
        }

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null || node._parent != null) { GD.PushError("Can't add child: it is null or already has a parent."); return; }
            node._parent = this;
            node._name = UniqueChildName(node, node._name ?? node.GetType().Name);
            _children.Add(node);
            if (TreeRef != null) node.PropagateEnter(TreeRef);
        }
        public void AddSibling(Node sibling, bool forceReadableName = false) => _parent?.AddChild(sibling, forceReadableName);
        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this) return;
            if (node.TreeRef != null) node.PropagateExit();
            _children.Remove(node);
            node._parent = null;
        }
        public void Reparent(Node newParent, bool keepGlobalTransform = true)
        {
            var gt = (this as Node3D)?.GlobalTransform;
            _parent?.RemoveChild(this);
            newParent.AddChild(this);
            if (keepGlobalTransform && gt.HasValue) ((Node3D)this).GlobalTransform = gt.Value;
        }
        public void MoveChild(Node child, int toIndex)
        {
            if (!_children.Remove(child)) return;
            if (toIndex < 0) toIndex += _children.Count + 1;
            _children.Insert(Math.Clamp(toIndex, 0, _children.Count), child);
        }
        public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
        public int GetChildCount(bool includeInternal = false) => _children.Count;
        public Node GetChild(int idx, bool includeInternal = false) => idx < 0 ? _children[_children.Count + idx] : _children[idx];
        public T GetChild<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx) as T;
        public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children.ToList());
        public Node GetParent() => _parent;
        public T GetParent<T>() where T : class => _parent as T;
        public Node GetParentOrNull() => _parent;
        public T GetParentOrNull<T>() where T : class => _parent as T;
        public bool IsAncestorOf(Node node) { for (var n = node?._parent; n != null; n = n._parent) if (n == this) return true; return false; }
        public Node FindChild(string pattern, bool recursive = true, bool owned = true)
        {
            foreach (var c in _children)
            {
                if (Matches(c.Name, pattern)) return c;
                if (recursive && c.FindChild(pattern, true, owned) is { } found) return found;
            }
            return null;
        }
        public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
        {
            var result = new List<Node>();
            void Walk(Node n) { foreach (var c in n._children) { if (Matches(c.Name, pattern) && (type == "" || c.IsClass(type))) result.Add(c); if (recursive) Walk(c); } }
            Walk(this);
            return new(result);
        }
        private static bool Matches(string name, string pattern)
            => System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");

        internal IEnumerable<Node> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        // ── Tree membership and lifecycle ─────────────────────────────────────
        public SceneTree GetTree() => TreeRef ?? SceneTree.Instance;
        public bool IsInsideTree() => TreeRef != null;
        public bool IsNodeReady() => _readyCalled;
        public Viewport GetViewport() { for (var n = this; n != null; n = n._parent) if (n is Viewport v) return v; return SceneTree.Instance?.Root; }
        public Window GetWindow() => GetViewport() as Window ?? SceneTree.Instance?.Root;

        private void PropagateEnter(SceneTree tree)
        {
            EnterRecursive(tree);
            ReadyRecursive();
        }
        private void EnterRecursive(SceneTree tree)
        {
            TreeRef = tree;
            if (Owner == null && _parent != null && _parent != tree.Root) Owner = _parent.Owner ?? (_parent._parent == tree.Root ? _parent : null);
            foreach (var g in _groups) tree.AddToGroupIndex(g, this);
            _EnterTree();
            _Notification(NotificationEnterTree);
            EmitSignal(SignalName.TreeEntered);
            foreach (var c in _children.ToList()) if (c._parent == this && c.TreeRef == null) c.EnterRecursive(tree);
        }
        private void ReadyRecursive()
        {
            foreach (var c in _children.ToList()) if (c._parent == this && c.TreeRef != null) c.ReadyRecursive();
            if (_readyCalled || TreeRef == null) return;
            _readyCalled = true;
            if (CreateMissingNodes) FillEmptyExports();
            _Ready();
            _Notification(NotificationReady);
            EmitSignal(SignalName.Ready);
        }
        private void PropagateExit()
        {
            EmitSignal(SignalName.TreeExiting);
            foreach (var c in _children.ToList()) c.PropagateExit();
            _ExitTree();
            _Notification(NotificationExitTree);
            foreach (var g in _groups) TreeRef?.RemoveFromGroupIndex(g, this);
            TreeRef = null;
            EmitSignal(SignalName.TreeExited);
        }

        /// <summary>[Export] node fields that only a scene file would have set get new nodes.</summary>
        private void FillEmptyExports()
        {
            for (var t = GetType(); t != null && t.Assembly != typeof(Node).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetCustomAttribute<ExportAttribute>() != null && typeof(Node).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract && f.GetValue(this) == null)
                    {
                        var n = (Node)Activator.CreateInstance(f.FieldType);
                        n.Name = f.Name;
                        AddChild(n);
                        f.SetValue(this, n);
                    }
        }

        public void QueueFree() => (TreeRef ?? SceneTree.Instance)?.QueueDelete(this);
        public bool IsQueuedForDeletion() => _queued;
        internal bool _queued;
        public override void Free()
        {
            if (IsFreed) return;
            _parent?.RemoveChild(this);
            foreach (var c in _children.ToList()) { c._parent = null; c.Free(); }
            _children.Clear();
            _Notification(NotificationPredelete);
            base.Free();
        }

        // ── Processing ───────────────────────────────────────────────────────
        private static readonly Dictionary<(Type, string), bool> Overrides = new();
        internal bool Overrides_(string method)
        {
            var key = (GetType(), method);
            lock (Overrides)
            {
                if (!Overrides.TryGetValue(key, out bool o))
                {
                    var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Overrides[key] = o = m != null && m.DeclaringType != m.GetBaseDefinition().DeclaringType;
                }
                return o;
            }
        }
        public void SetProcess(bool enable) => _processEnabled = enable;
        public void SetPhysicsProcess(bool enable) => _physicsEnabled = enable;
        public void SetProcessInput(bool enable) => _inputEnabled = enable;
        public void SetProcessUnhandledInput(bool enable) => _unhandledEnabled = enable;
        public bool IsProcessing() => _processEnabled ?? Overrides_(nameof(_Process));
        public bool IsPhysicsProcessing() => _physicsEnabled ?? Overrides_(nameof(_PhysicsProcess));
        internal bool WantsInput => _inputEnabled ?? Overrides_(nameof(_Input));
        internal bool WantsUnhandledInput => _unhandledEnabled ?? (Overrides_(nameof(_UnhandledInput)) || Overrides_(nameof(_UnhandledKeyInput)));
        public bool CanProcess()
        {
            var mode = ProcessMode;
            for (var n = this; mode == ProcessModeEnum.Inherit; ) { n = n._parent; mode = n == null ? ProcessModeEnum.Pausable : n.ProcessMode; }
            bool paused = GetTree()?.Paused ?? false;
            return mode switch { ProcessModeEnum.Disabled => false, ProcessModeEnum.Always => true, ProcessModeEnum.WhenPaused => paused, _ => !paused };
        }

        // ── Groups ───────────────────────────────────────────────────────────
        public void AddToGroup(StringName group, bool persistent = false) { if (_groups.Add(group)) TreeRef?.AddToGroupIndex(group, this); }
        public void RemoveFromGroup(StringName group) { if (_groups.Remove(group)) TreeRef?.RemoveFromGroupIndex(group, this); }
        public bool IsInGroup(StringName group) => _groups.Contains(group);
        public Collections.Array<StringName> GetGroups() => new(_groups.Select(g => (StringName)g));

        // ── Paths ────────────────────────────────────────────────────────────
        public NodePath GetPath()
        {
            var parts = new List<string>();
            for (var n = this; n != null; n = n._parent) parts.Insert(0, n.Name);
            return "/" + string.Join("/", parts);
        }
        public NodePath GetPathTo(Node node, bool useUniquePath = false)
        {
            string from = GetPath(), to = node.GetPath();
            if (to.StartsWith(from + "/")) return to.Substring(from.Length + 1);
            return to;
        }

        private Node Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return this;
            Node cur = this;
            if (path.StartsWith("/"))
            {
                cur = null;
                path = path.TrimStart('/');
                var root = GetTree()?.Root;
                var segs0 = path.Split('/', 2);
                if (root == null || segs0[0] != root.Name) return null;
                cur = root;
                path = segs0.Length > 1 ? segs0[1] : "";
                if (path == "") return cur;
            }
            foreach (var seg in path.Split('/'))
            {
                if (seg == "" || seg == ".") continue;
                if (seg == "..") { cur = cur._parent; if (cur == null) return null; continue; }
                if (seg.StartsWith("%"))
                {
                    var owner = cur.Owner ?? cur;
                    string name = seg.Substring(1);
                    cur = owner.SelfAndDescendants().Skip(1).FirstOrDefault(n => n.Name == name && (n.Owner == owner || n.UniqueNameInOwner));
                    if (cur == null) return null;
                    continue;
                }
                cur = cur._children.Where(c => c.Name == seg).OrderBy(c => c._queued).FirstOrDefault();
                if (cur == null) return null;
            }
            return cur;
        }

        /// <summary>Makes the nodes of a path that no scene provides: intermediate nodes take the kind of
        /// their parent, the last one the type asked for.</summary>
        private Node CreateAlong(string path, Type leafType)
        {
            Node cur = this;
            var segs = path.Split('/');
            for (int i = 0; i < segs.Length; i++)
            {
                string seg = segs[i];
                if (seg == "" || seg == ".") continue;
                if (seg == "..") { cur = cur._parent; if (cur == null) return null; continue; }
                bool unique = seg.StartsWith("%");
                string name = unique ? seg.Substring(1) : seg;
                var owner = unique ? (cur.Owner ?? cur) : null;
                var next = unique ? owner.SelfAndDescendants().Skip(1).FirstOrDefault(n => n.Name == name) : cur._children.FirstOrDefault(c => c.Name == name);
                if (next == null)
                {
                    bool leaf = i == segs.Length - 1;
                    // Intermediate nodes are of the leaf's kind (a Control's layout is Controls), else of their parent's.
                    Type type = leaf ? leafType
                        : typeof(Control).IsAssignableFrom(leafType) ? typeof(Control)
                        : typeof(Node3D).IsAssignableFrom(leafType) ? typeof(Node3D)
                        : cur is Control or CanvasLayer or Window ? typeof(Control) : cur is Node3D ? typeof(Node3D) : typeof(Node);
                    if (type.IsAbstract || type.IsInterface || type == typeof(Node) && cur is Control) type = cur is Node3D ? typeof(Node3D) : cur is Control ? typeof(Control) : typeof(Node);
                    next = (Node)Activator.CreateInstance(type);
                    next._name = name;
                    next._madeByStandIn = true;
                    // A scene's range (a port box, a slider) takes the values its screen offers.
                    if (next is Range range) { range.AllowGreater = range.AllowLesser = true; range.Step = 0; }
                    next.UniqueNameInOwner = unique;
                    next.Owner = owner ?? (cur.Owner ?? cur);
                    (owner ?? cur).AddChild(next);
                }
                cur = next;
            }
            return cur;
        }

        /// <summary>The host's hook for a scene's named child that carries a script: places the node at the
        /// path (making the layout nodes above it, as a lookup would) before the scene enters the tree.</summary>
        public void AddSceneChild(string path, Node node)
        {
            int slash = path.LastIndexOf('/');
            var parent = slash < 0 ? this : CreateAlong(path[..slash], node is Control ? typeof(Control) : node is Node3D ? typeof(Node3D) : typeof(Node));
            node._name = slash < 0 ? path : path[(slash + 1)..];
            node.Owner = this;
            parent.AddChild(node);
        }

        public Node GetNode(NodePath path)
        {
            var n = Resolve(path);
            if (n == null && CreateMissingNodes && !((string)path).StartsWith("/")) n = CreateAlong(path, typeof(Node));
            if (n == null) GD.PrintErr($"ERROR: Node not found: \"{path}\" (relative to \"{GetPath()}\").");
            return n;
        }
        internal bool _madeByStandIn;

        /// <summary>A node the stand-in made for a layout, asked for later as another type, becomes that
        /// type (keeping its name, place and children), as the scene would have held it.</summary>
        private static Node Retype(Node n, Type wanted)
        {
            if (n == null || wanted.IsInstanceOfType(n) || !n._madeByStandIn || wanted.IsAbstract || !typeof(Node).IsAssignableFrom(wanted)) return n;
            var parent = n._parent;
            var fresh = (Node)Activator.CreateInstance(wanted);
            fresh._madeByStandIn = true;
            fresh.Owner = n.Owner;
            int index = n.GetIndex();
            var children = n._children.ToList();
            foreach (var c in children) n.RemoveChild(c);
            parent.RemoveChild(n);
            fresh._name = n._name;
            parent.AddChild(fresh);
            parent.MoveChild(fresh, index);
            foreach (var c in children) fresh.AddChild(c);
            n.Free();
            return fresh;
        }

        public T GetNode<T>(NodePath path) where T : class
        {
            var n = Resolve(path);
            if (CreateMissingNodes) n = Retype(n, typeof(T));
            if (n == null && CreateMissingNodes && !((string)path).StartsWith("/")) n = CreateAlong(path, typeof(T));
            if (n == null) { GD.PrintErr($"ERROR: Node not found: \"{path}\" (relative to \"{GetPath()}\")."); throw new InvalidCastException($"Node not found: {path}"); }
            return (T)(object)n;
        }
        public Node GetNodeOrNull(NodePath path) => Resolve(path);
        public T GetNodeOrNull<T>(NodePath path) where T : class
        {
            var n = Resolve(path);
            if (CreateMissingNodes && typeof(Control).IsAssignableFrom(typeof(T))) n = Retype(n, typeof(T));
            if (n == null && CreateMissingNodes && typeof(Control).IsAssignableFrom(typeof(T)) && !((string)path).StartsWith("/")) n = CreateAlong(path, typeof(T));
            return n as T;
        }
        public bool HasNode(NodePath path) => Resolve(path) != null;

        // ── Misc ─────────────────────────────────────────────────────────────
        public Tween CreateTween() => GetTree().CreateTween(this);
        public int GetMultiplayerAuthority() => _authority;
        public void SetMultiplayerAuthority(int id, bool recursive = true)
        {
            _authority = id;
            if (recursive) foreach (var c in _children) c.SetMultiplayerAuthority(id, true);
        }
        public bool IsMultiplayerAuthority() => Multiplayer.GetUniqueId() == _authority;
        private int _authority = 1;
        public Node Duplicate(int flags = 15)
        {
            var copy = (Node)Activator.CreateInstance(GetType());
            copy._name = _name;
            foreach (var c in _children) copy.AddChild(c.Duplicate(flags));
            return copy;
        }
        public void PrintTreePretty() { foreach (var n in SelfAndDescendants()) GD.Print(n.GetPath()); }
        public override string ToString() => $"{Name}:<{GetType().Name}#{GetInstanceId()}>";
    }

    public partial class Viewport : Node
    {
        private World3D _world;
        private bool _inputHandled;
        public World3D World3D { get => _world ??= new World3D(); set => _world = value; }
        public bool GuiDisableInput { get; set; }
        public bool HandleInputLocally { get; set; } = true;
        public bool TransparentBg { get; set; }
        public bool OwnWorld3D { get; set; }
        public Vector2 VisibleSize { get; set; } = new(1152, 648);
        public World3D GetWorld3D() { for (Node n = this; n != null; n = n.GetParent()) if (n is Viewport v && (v._world != null || v.GetParent() == null)) return v.World3D; return World3D; }
        public Rect2 GetVisibleRect() => new(Vector2.Zero, VisibleSize);
        public Camera3D GetCamera3D() => SelfAndDescendants().OfType<Camera3D>().Where(c => c.IsInsideTree() && c.GetViewport() == this).OrderByDescending(c => c.Current).FirstOrDefault();
        public ViewportTexture GetTexture() => new(this);
        public void SetInputAsHandled() => _inputHandled = true;
        public bool IsInputHandled() => _inputHandled;
        internal void ResetInputHandled() => _inputHandled = false;
        public Vector2 GetMousePosition() => Input.MousePosition;
        public Control GuiGetFocusOwner() => Control.FocusOwner;
    }

    public partial class Window : Viewport
    {
        private bool _visible = true;
        public string Title { get; set; } = "";
        public Vector2I Size { get => new((int)VisibleSize.X, (int)VisibleSize.Y); set => VisibleSize = new(value.X, value.Y); }
        public Vector2I Position { get; set; }
        public bool Visible { get => _visible; set { _visible = value; EmitSignal("visibility_changed"); } }
        public bool Exclusive { get; set; }
        public bool Unresizable { get; set; }
        public Vector2I MinSize { get; set; }
        public event Action CloseRequested { add => On("close_requested", value); remove => Off("close_requested", value); }
        public event Action VisibilityChanged { add => On("visibility_changed", value); remove => Off("visibility_changed", value); }
        public void Show() => Visible = true;
        public void Hide() => Visible = false;
        public void Popup(Rect2I? rect = null) { if (rect.HasValue) { Position = rect.Value.Position; Size = rect.Value.Size; } Visible = true; }
        public void PopupCentered(Vector2I? minsize = null) { if (minsize.HasValue) Size = minsize.Value; Visible = true; }
        public void PopupCenteredRatio(float ratio = 0.8f) => Visible = true;
        public void GrabFocus() { }
    }

    public partial class SubViewport : Viewport
    {
        public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }
        public Vector2I Size { get => new((int)VisibleSize.X, (int)VisibleSize.Y); set => VisibleSize = new(value.X, value.Y); }
        public Vector2I Size2DOverride { get; set; }
        public bool Size2DOverrideStretch { get; set; }
        public UpdateMode RenderTargetUpdateMode { get; set; }
    }
}
