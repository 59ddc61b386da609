// A plain stand-in for the Godot engine's C# API: objects, names, paths, Variant, Callable, signals
// by name, deferred calls and the main-thread SynchronizationContext.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Godot
{
    public enum Error { Ok = 0, Failed = 1, Unavailable = 2, InvalidParameter = 31, FileNotFound = 7, FileCantOpen = 12, FileCantRead = 16, FileCantWrite = 15, CantOpen = 19, CantCreate = 20, ParseError = 43, AlreadyInUse = 22, CantConnect = 25, ConnectionError = 27, Busy = 44, Timeout = 24 }

    public enum PropertyHint { None = 0, Range = 1, Enum = 2, File = 13, Dir = 14, MultilineText = 18 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
    }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalClassAttribute : Attribute { }

    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _value;
        public StringName() { _value = ""; }
        public StringName(string name) { _value = name ?? ""; }
        public static implicit operator StringName(string s) => s == null ? null : new StringName(s);
        public static implicit operator string(StringName s) => s?._value;
        public bool IsEmpty => _value.Length == 0;
        public static bool operator ==(StringName a, StringName b) => ReferenceEquals(a, b) || (a is not null && b is not null && a._value == b._value);
        public static bool operator !=(StringName a, StringName b) => !(a == b);
        public bool Equals(StringName o) => this == o;
        public override bool Equals(object obj) => obj is StringName s ? this == s : obj is string str && str == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value;
    }

    public sealed class NodePath : IEquatable<NodePath>
    {
        private readonly string _path;
        public NodePath() { _path = ""; }
        public NodePath(string path) { _path = path ?? ""; }
        public static implicit operator NodePath(string s) => s == null ? null : new NodePath(s);
        public static implicit operator string(NodePath p) => p?._path;
        public bool IsEmpty => _path.Length == 0;
        public bool IsAbsolute() => _path.StartsWith("/");
        public static bool operator ==(NodePath a, NodePath b) => ReferenceEquals(a, b) || (a is not null && b is not null && a._path == b._path);
        public static bool operator !=(NodePath a, NodePath b) => !(a == b);
        public bool Equals(NodePath o) => this == o;
        public override bool Equals(object obj) => obj is NodePath p && this == p;
        public override int GetHashCode() => _path.GetHashCode();
        public override string ToString() => _path;
    }

    public readonly struct Rid : IEquatable<Rid>
    {
        private static long _next;
        internal readonly long Id;
        internal readonly object Owner;
        internal Rid(object owner) { Id = Interlocked.Increment(ref _next); Owner = owner; }
        public bool IsValid => Id != 0;
        public bool Equals(Rid o) => Id == o.Id;
        public override bool Equals(object obj) => obj is Rid r && r.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
        public static bool operator ==(Rid a, Rid b) => a.Id == b.Id;
        public static bool operator !=(Rid a, Rid b) => a.Id != b.Id;
        public override string ToString() => $"RID({Id})";
    }

    /// <summary>Holds any engine value; integers are kept as long and reals as double, as in the engine.</summary>
    public partial struct Variant : IEquatable<Variant>
    {
        public enum Type { Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D, Vector4, Vector4I, Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName, NodePath, Rid, Object, Callable, Signal, Dictionary, Array, PackedByteArray, PackedInt32Array, PackedInt64Array, PackedFloat32Array, PackedFloat64Array, PackedStringArray, PackedVector2Array, PackedVector3Array, PackedColorArray }

        private readonly object _obj;
        private Variant(object obj) { _obj = Normalize(obj); }
        public static Variant From<T>(T value) => new(value);
        public static Variant CreateFrom(object value) => new(value);

        private static object Normalize(object o) => o switch
        {
            Variant v => v._obj,
            int i => (long)i, short s => (long)s, byte b => (long)b, sbyte sb => (long)sb, uint ui => (long)ui, ushort us => (long)us, ulong ul => (long)ul,
            float f => (double)f,
            Enum e => System.Convert.ToInt64(e, CultureInfo.InvariantCulture),
            _ => o,
        };

        public object Obj => _obj;

        public Type VariantType => _obj switch
        {
            null => Type.Nil, bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String,
            Godot.Vector2 => Type.Vector2, Godot.Vector2I => Type.Vector2I, Godot.Vector3 => Type.Vector3, Godot.Vector3I => Type.Vector3I,
            Godot.Rect2 => Type.Rect2, Godot.Rect2I => Type.Rect2I, Godot.Quaternion => Type.Quaternion, Godot.Aabb => Type.Aabb,
            Godot.Basis => Type.Basis, Godot.Transform3D => Type.Transform3D, Godot.Color => Type.Color,
            Godot.StringName => Type.StringName, Godot.NodePath => Type.NodePath, Godot.Rid => Type.Rid,
            GodotObject => Type.Object, Godot.Callable => Type.Callable, Collections.Dictionary => Type.Dictionary,
            Collections.Array => Type.Array, byte[] => Type.PackedByteArray, int[] => Type.PackedInt32Array,
            long[] => Type.PackedInt64Array, float[] => Type.PackedFloat32Array, double[] => Type.PackedFloat64Array,
            string[] => Type.PackedStringArray, Godot.Vector2[] => Type.PackedVector2Array, Godot.Vector3[] => Type.PackedVector3Array,
            Godot.Color[] => Type.PackedColorArray,
            _ => Type.Object,
        };

        public T As<T>() => (T)Convert(_obj, typeof(T));
        public bool AsBool() => As<bool>();
        public int AsInt32() => As<int>();
        public long AsInt64() => As<long>();
        public float AsSingle() => As<float>();
        public double AsDouble() => As<double>();
        public string AsString() => ToString();
        public StringName AsStringName() => As<StringName>();
        public Vector2 AsVector2() => As<Vector2>();
        public Vector3 AsVector3() => As<Vector3>();
        public Color AsColor() => As<Color>();
        public GodotObject AsGodotObject() => _obj as GodotObject;
        public Collections.Array AsGodotArray() => As<Collections.Array>();
        public Collections.Dictionary AsGodotDictionary() => As<Collections.Dictionary>();
        public byte[] AsByteArray() => As<byte[]>();
        public string[] AsStringArray() => As<string[]>();

        /// <summary>Converts a value to the given type the way the engine marshals a Variant.</summary>
        public static object Convert(object value, System.Type t)
        {
            if (value is Variant v) value = v._obj;
            if (t == typeof(Variant)) return new Variant(value);
            if (t == typeof(object)) return value;
            if (value == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(value)) return value;
            if (Nullable.GetUnderlyingType(t) is { } under) return Convert(value, under);
            if (t == typeof(string)) return Stringify(value);
            if (t == typeof(StringName)) return new StringName(Stringify(value));
            if (t == typeof(NodePath)) return new NodePath(Stringify(value));
            if (t.IsEnum) return Enum.ToObject(t, System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (value is string s && t.IsPrimitive)
            {
                if (t == typeof(bool)) return s.Length > 0 && s != "false" && s != "0";
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? System.Convert.ChangeType(d, t, CultureInfo.InvariantCulture) : Activator.CreateInstance(t);
            }
            if (t.IsPrimitive && value is IConvertible) return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            if (t == typeof(Collections.Array) && value is System.Collections.IEnumerable en && value is not string)
            {
                var arr = new Collections.Array();
                foreach (var item in en) arr.Add(new Variant(item));
                return arr;
            }
            if (t.IsArray && value is System.Collections.IEnumerable items)
            {
                var list = items.Cast<object>().Select(i => Convert(i, t.GetElementType())).ToList();
                var result = System.Array.CreateInstance(t.GetElementType(), list.Count);
                for (int i = 0; i < list.Count; i++) result.SetValue(list[i], i);
                return result;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Collections.Array<>) && value is Collections.Array plain)
                return Activator.CreateInstance(t, plain);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Collections.Dictionary<,>) && value is Collections.Dictionary plainDict)
                return Activator.CreateInstance(t, plainDict);
            if (t == typeof(Collections.Array) && value is Collections.IGenericGodotArray ga) return ga.UnderlyingArray;
            if (t == typeof(Collections.Dictionary) && value is Collections.IGenericGodotDictionary gd) return gd.UnderlyingDictionary;
            if (t == typeof(Vector3) && value is Vector3I v3i) return (Vector3)v3i;
            if (t == typeof(Vector2) && value is Vector2I v2i) return (Vector2)v2i;
            if (t.IsValueType) return Activator.CreateInstance(t);
            return null;
        }

        internal static string Stringify(object o) => o switch
        {
            null => "<null>",
            bool b => b ? "true" : "false",
            double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
            float f => Stringify((double)f),
            IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
            _ => o.ToString(),
        };

        public override string ToString() => _obj switch { null => "<null>", double or float or bool => Stringify(_obj), _ => _obj.ToString() };
        public bool Equals(Variant o) => Equals(_obj, o._obj);
        public override bool Equals(object obj) => obj is Variant v ? Equals(v) : Equals(_obj, Normalize(obj));
        public override int GetHashCode() => _obj?.GetHashCode() ?? 0;
        public static bool operator ==(Variant a, Variant b) => a.Equals(b);
        public static bool operator !=(Variant a, Variant b) => !a.Equals(b);

        public static implicit operator Variant(bool v) => new(v);
        public static implicit operator Variant(int v) => new(v);
        public static implicit operator Variant(long v) => new(v);
        public static implicit operator Variant(uint v) => new(v);
        public static implicit operator Variant(ulong v) => new(v);
        public static implicit operator Variant(float v) => new(v);
        public static implicit operator Variant(double v) => new(v);
        public static implicit operator Variant(string v) => new(v);
        public static implicit operator Variant(StringName v) => new(v);
        public static implicit operator Variant(NodePath v) => new(v);
        public static implicit operator Variant(Vector2 v) => new(v);
        public static implicit operator Variant(Vector2I v) => new(v);
        public static implicit operator Variant(Vector3 v) => new(v);
        public static implicit operator Variant(Vector3I v) => new(v);
        public static implicit operator Variant(Color v) => new(v);
        public static implicit operator Variant(Basis v) => new(v);
        public static implicit operator Variant(Quaternion v) => new(v);
        public static implicit operator Variant(Transform3D v) => new(v);
        public static implicit operator Variant(Aabb v) => new(v);
        public static implicit operator Variant(Rect2 v) => new(v);
        public static implicit operator Variant(Rid v) => new(v);
        public static implicit operator Variant(Callable v) => new(v);
        public static implicit operator Variant(GodotObject v) => new(v);
        public static implicit operator Variant(Collections.Array v) => new(v);
        public static implicit operator Variant(Collections.Dictionary v) => new(v);
        public static implicit operator Variant(byte[] v) => new(v);
        public static implicit operator Variant(int[] v) => new(v);
        public static implicit operator Variant(float[] v) => new(v);
        public static implicit operator Variant(string[] v) => new(v);
        public static implicit operator Variant(Vector3[] v) => new(v);

        public static explicit operator bool(Variant v) => v.As<bool>();
        public static explicit operator int(Variant v) => v.As<int>();
        public static explicit operator long(Variant v) => v.As<long>();
        public static explicit operator float(Variant v) => v.As<float>();
        public static explicit operator double(Variant v) => v.As<double>();
        public static explicit operator string(Variant v) => v.AsString();
        public static explicit operator StringName(Variant v) => v.As<StringName>();
        public static explicit operator Vector2(Variant v) => v.As<Vector2>();
        public static explicit operator Vector3(Variant v) => v.As<Vector3>();
        public static explicit operator Vector3I(Variant v) => v.As<Vector3I>();
        public static explicit operator Color(Variant v) => v.As<Color>();
        public static explicit operator Quaternion(Variant v) => v.As<Quaternion>();
        public static explicit operator Transform3D(Variant v) => v.As<Transform3D>();
        public static explicit operator GodotObject(Variant v) => v.AsGodotObject();
        public static explicit operator Collections.Array(Variant v) => v.AsGodotArray();
        public static explicit operator Collections.Dictionary(Variant v) => v.AsGodotDictionary();
        public static explicit operator byte[](Variant v) => v.As<byte[]>();
        public static explicit operator string[](Variant v) => v.As<string[]>();
    }

    /// <summary>A method of an object, or a C# delegate, that a signal or a caller can invoke.</summary>
    public readonly struct Callable : IEquatable<Callable>
    {
        private readonly Delegate _delegate;
        public GodotObject Target { get; }
        public StringName Method { get; }
        public Callable(GodotObject target, StringName method) { Target = target; Method = method; _delegate = null; }
        private Callable(Delegate d) { _delegate = d; Target = d?.Target as GodotObject; Method = d?.Method.Name; }
        public static Callable From(Action action) => new(action);
        public static Callable From<T0>(Action<T0> action) => new(action);
        public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
        public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);
        public static Callable From<TResult>(Func<TResult> func) => new(func);
        /// <summary>Wraps any delegate; the generated signal events use this.</summary>
        public static Callable From(Delegate d) => new(d);

        public bool IsValid() => _delegate != null || (Target != null && GodotObject.IsInstanceValid(Target));

        public Variant Call(params Variant[] args)
        {
            if (_delegate != null) return Variant.CreateFrom(Invoke(_delegate.Method, _delegate, args, true));
            if (Target == null || !GodotObject.IsInstanceValid(Target)) return default;
            return Target.Call(Method, args);
        }

        public void CallDeferred(params Variant[] args) { var self = this; MainLoopQueue.Defer(() => self.Call(args)); }

        internal static object Invoke(MethodInfo method, object target, Variant[] args, bool isDelegate)
        {
            var ps = method.GetParameters();
            var converted = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].GetCustomAttribute<ParamArrayAttribute>() != null)
                {
                    var rest = args.Skip(i).ToArray();
                    converted[i] = ps[i].ParameterType == typeof(Variant[]) ? rest : Variant.Convert(rest.Select(a => a.Obj).ToArray(), ps[i].ParameterType);
                    break;
                }
                converted[i] = i < args.Length ? Variant.Convert(args[i], ps[i].ParameterType)
                    : ps[i].HasDefaultValue ? ps[i].DefaultValue : Variant.Convert(null, ps[i].ParameterType);
            }
            try
            {
                return isDelegate ? ((Delegate)target).DynamicInvoke(converted) : method.Invoke(target, converted);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public bool Equals(Callable o) => _delegate != null ? Equals(_delegate, o._delegate) : o._delegate == null && Target == o.Target && Method == o.Method;
        public override bool Equals(object obj) => obj is Callable c && Equals(c);
        public override int GetHashCode() => _delegate?.GetHashCode() ?? HashCode.Combine(Target, Method);
    }

    /// <summary>The work that runs on the main thread between frames: deferred calls, then the `await`
    /// continuations that the SynchronizationContext brings back from other threads (the engine
    /// flushes its message queue during the frame and runs C# continuations at the frame's end).</summary>
    public static class MainLoopQueue
    {
        private static readonly ConcurrentQueue<Action> Deferred = new();
        private static readonly ConcurrentQueue<Action> Continuations = new();
        public static int MainThreadId { get; private set; } = System.Environment.CurrentManagedThreadId;
        public static void Defer(Action a) => Deferred.Enqueue(a);

        /// <summary>Called by the host on the main thread: installs the context that brings `await`
        /// continuations back to the frame loop.</summary>
        public static void InstallOnThisThread()
        {
            MainThreadId = System.Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
        }

        /// <summary>Runs what is queued now (work queued while running waits for the next call).</summary>
        public static void Flush()
        {
            Run(Deferred);
            Run(Continuations);
        }
        private static void Run(ConcurrentQueue<Action> queue)
        {
            int n = queue.Count;
            for (int i = 0; i < n && queue.TryDequeue(out var a); i++)
            {
                try { a(); }
                catch (Exception e) { GD.PrintErr($"ERROR: {e.GetType().Name}: {e.Message}\n{e.StackTrace}"); }
            }
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Continuations.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (System.Environment.CurrentManagedThreadId == MainThreadId) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Continuations.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class GodotObject : IDisposable
    {
        public enum ConnectFlags : uint { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }

        private static long _nextId = 1;
        private static readonly ConcurrentDictionary<ulong, GodotObject> Live = new();
        private readonly ulong _id;
        private readonly Dictionary<string, Variant> _meta = new();
        private readonly Dictionary<string, List<(Callable callable, uint flags)>> _signals = new();
        internal bool IsFreed;

        public GodotObject()
        {
            _id = (ulong)Interlocked.Increment(ref _nextId);
            Live[_id] = this;
        }

        public class MethodName { public static readonly StringName EmitSignal = "emit_signal", Call = "call", QueueFree = "queue_free", Free = "free"; }
        public class SignalName { }
        public class PropertyName { }

        public ulong GetInstanceId() => _id;
        public static GodotObject InstanceFromId(ulong id) => Live.TryGetValue(id, out var o) ? o : null;
        public static bool IsInstanceValid(GodotObject obj) => obj != null && !obj.IsFreed;
        public string GetClass() => GetType().Name;
        public bool IsClass(string name) { for (var t = GetType(); t != null; t = t.BaseType) if (t.Name == name) return true; return false; }

        public virtual void Free()
        {
            if (IsFreed) return;
            OnFree();
            IsFreed = true;
            Live.TryRemove(_id, out _);
        }
        internal virtual void OnFree() { }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        public virtual void _Notification(int what) { }
        public void Notification(int what, bool reversed = false) => _Notification(what);

        // Metadata
        public void SetMeta(StringName name, Variant value) => _meta[name] = value;
        public Variant GetMeta(StringName name, Variant @default = default) => _meta.TryGetValue(name, out var v) ? v : @default;
        public bool HasMeta(StringName name) => _meta.ContainsKey(name);
        public void RemoveMeta(StringName name) => _meta.Remove(name);
        public void SetScript(Variant script) { }

        // Signals
        public Error Connect(StringName signal, Callable callable, uint flags = 0)
        {
            lock (_signals)
            {
                if (!_signals.TryGetValue(signal, out var list)) _signals[signal] = list = new();
                if (list.Any(c => c.callable.Equals(callable))) return Error.InvalidParameter;
                list.Add((callable, flags));
            }
            return Error.Ok;
        }
        public void Disconnect(StringName signal, Callable callable)
        {
            lock (_signals) if (_signals.TryGetValue(signal, out var list)) list.RemoveAll(c => c.callable.Equals(callable));
        }
        public bool IsConnected(StringName signal, Callable callable)
        {
            lock (_signals) return _signals.TryGetValue(signal, out var list) && list.Any(c => c.callable.Equals(callable));
        }
        public bool HasSignal(StringName signal) => true;
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            List<(Callable callable, uint flags)> targets;
            lock (_signals)
            {
                if (!_signals.TryGetValue(signal, out var list) || list.Count == 0) return Error.Unavailable;
                targets = list.ToList();
                list.RemoveAll(c => (c.flags & (uint)ConnectFlags.OneShot) != 0);
            }
            foreach (var (callable, flags) in targets)
            {
                if (callable.Target != null && callable.Target.IsFreed) continue;
                if ((flags & (uint)ConnectFlags.Deferred) != 0) { callable.CallDeferred(args); continue; }
                try { callable.Call(args); }
                catch (Exception e) { GD.PrintErr($"ERROR: in signal '{signal}': {e.GetType().Name}: {e.Message}\n{e.StackTrace}"); }
            }
            return Error.Ok;
        }
        public Error EmitSignal(StringName signal, ReadOnlySpan<Variant> args) => EmitSignal(signal, args.ToArray());

        /// <summary>Connects a C# event of an engine class to the signal of that name.</summary>
        protected void On(StringName signal, Delegate d) { if (d != null) Connect(signal, Callable.From(d)); }
        protected void Off(StringName signal, Delegate d) { if (d != null) Disconnect(signal, Callable.From(d)); }

        public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

        // Calls and properties by name
        private static readonly ConcurrentDictionary<(System.Type, string), MemberInfo> MemberCache = new();
        internal static string ToPascal(string name)
        {
            if (name.Length == 0) return name;
            var parts = name.Split('_', StringSplitOptions.RemoveEmptyEntries);
            string pascal = string.Concat(parts.Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
            return name.StartsWith("_") ? "_" + pascal : pascal;
        }
        private MemberInfo FindMember(string name, bool method)
        {
            return MemberCache.GetOrAdd((GetType(), (method ? "m:" : "p:") + name), key =>
            {
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
                foreach (var candidate in new[] { name, ToPascal(name) })
                    for (var t = GetType(); t != null; t = t.BaseType)
                    {
                        if (method)
                        {
                            var m = t.GetMethods(all | BindingFlags.DeclaredOnly).Where(x => x.Name == candidate).OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
                            if (m != null) return m;
                        }
                        else
                        {
                            MemberInfo p = t.GetProperty(candidate, all | BindingFlags.DeclaredOnly) ?? (MemberInfo)t.GetField(candidate, all | BindingFlags.DeclaredOnly);
                            if (p != null) return p;
                        }
                    }
                return null;
            });
        }
        public bool HasMethod(StringName method) => FindMember(method, true) != null;

        public Variant Call(StringName method, params Variant[] args)
        {
            if (method == MethodName.EmitSignal && args.Length > 0) { EmitSignal(args[0].AsString(), args.Skip(1).ToArray()); return default; }
            if (FindMember(method, true) is not MethodInfo m)
            {
                GD.PrintErr($"ERROR: Invalid call. Nonexistent function '{method}' in base '{GetType().Name}'.");
                return default;
            }
            return Variant.CreateFrom(Callable.Invoke(m, this, args, false));
        }
        public void CallDeferred(StringName method, params Variant[] args) => MainLoopQueue.Defer(() => { if (!IsFreed) Call(method, args); });
        public void CallDeferred(StringName method, ReadOnlySpan<Variant> args) => CallDeferred(method, args.ToArray());

        public void Set(StringName property, Variant value)
        {
            switch (FindMember(property, false))
            {
                case PropertyInfo p when p.CanWrite: p.SetValue(this, Variant.Convert(value, p.PropertyType)); break;
                case FieldInfo f: f.SetValue(this, Variant.Convert(value, f.FieldType)); break;
                default: SetMeta("__prop_" + property, value); break;
            }
        }
        public Variant Get(StringName property) => FindMember(property, false) switch
        {
            PropertyInfo p => Variant.CreateFrom(p.GetValue(this)),
            FieldInfo f => Variant.CreateFrom(f.GetValue(this)),
            _ => GetMeta("__prop_" + property),
        };
        public void SetDeferred(StringName property, Variant value) => MainLoopQueue.Defer(() => Set(property, value));

        public override string ToString() => $"<{GetType().Name}#{_id}>";
    }

    /// <summary>What `await ToSignal(...)` waits on: the signal's arguments once it is emitted.</summary>
    public sealed class SignalAwaiter : INotifyCompletion
    {
        private Action _continuation;
        private Variant[] _result;
        private bool _done;
        public SignalAwaiter(GodotObject source, StringName signal)
        {
            source.Connect(signal, Callable.From((Delegate)new Action<Variant[]>(Complete)), (uint)GodotObject.ConnectFlags.OneShot);
        }
        private void Complete(params Variant[] args)
        {
            _result = args; _done = true;
            var c = _continuation; _continuation = null;
            c?.Invoke();
        }
        public SignalAwaiter GetAwaiter() => this;
        public bool IsCompleted => _done;
        public void OnCompleted(Action continuation) => _continuation = continuation;
        public Variant[] GetResult() => _result;
    }

    public abstract class RefCounted : GodotObject { }

    public partial class Script : Resource { }

    public class Resource : RefCounted
    {
        public string ResourcePath { get; set; } = "";
        public string ResourceName { get; set; } = "";
        public virtual Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
    }
}
