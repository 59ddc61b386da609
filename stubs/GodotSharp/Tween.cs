// A plain stand-in for the Godot engine's C# API: Tween and its tweeners, stepped by the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public abstract class Tweener : RefCounted
    {
        internal double Delay;
        internal double Elapsed;
        internal bool Started;
        internal abstract double Duration { get; }
        internal virtual void Start() { }
        internal abstract void Apply(double t);
        /// <summary>Advances by delta; true when done.</summary>
        internal bool Advance(double delta)
        {
            Elapsed += delta;
            if (Elapsed < Delay) return false;
            if (!Started) { Started = true; Start(); }
            double local = Elapsed - Delay;
            Apply(Duration <= 0 ? 1 : Math.Min(1, local / Duration));
            return local >= Duration;
        }
        internal virtual void Reset() { Elapsed = 0; Started = false; }
    }

    public class PropertyTweener : Tweener
    {
        private readonly GodotObject _target;
        private readonly string _property, _sub;
        private readonly Variant _final;
        private readonly double _duration;
        private Variant? _from;
        private Variant _start;
        private bool _relative;
        internal Tween.TransitionType Trans;
        internal Tween.EaseType Ease;
        internal PropertyTweener(GodotObject target, string path, Variant final, double duration, Tween owner)
        {
            _target = target; _final = final; _duration = duration; Trans = owner.DefaultTrans; Ease = owner.DefaultEase;
            var parts = path.Split(':');
            _property = parts[0]; _sub = parts.Length > 1 ? parts[1] : null;
        }
        internal override double Duration => _duration;
        public PropertyTweener SetDelay(double delay) { Delay = delay; return this; }
        public PropertyTweener SetEase(Tween.EaseType ease) { Ease = ease; return this; }
        public PropertyTweener SetTrans(Tween.TransitionType trans) { Trans = trans; return this; }
        public PropertyTweener From(Variant value) { _from = value; return this; }
        public PropertyTweener FromCurrent() { _from = null; return this; }
        public PropertyTweener AsRelative() { _relative = true; return this; }
        private Variant Read() { var v = _target.Get(_property); return _sub == null ? v : SubGet(v.Obj, _sub); }
        internal override void Start() => _start = _from ?? Read();
        internal override void Apply(double t)
        {
            if (!GodotObject.IsInstanceValid(_target)) return;
            double k = Tween.Interpolate(Trans, Ease, t);
            object a = _start.Obj, b = _final.Obj;
            if (_relative) b = Add(a, b);
            object value = Lerp(a, b, k);
            if (_sub == null) _target.Set(_property, Variant.CreateFrom(value));
            else _target.Set(_property, Variant.CreateFrom(SubSet(_target.Get(_property).Obj, _sub, value)));
        }
        private static Variant SubGet(object o, string sub) => o switch
        {
            Vector3 v => sub == "x" ? v.X : sub == "y" ? v.Y : v.Z,
            Vector2 v => sub == "x" ? v.X : v.Y,
            Color c => sub == "r" ? c.R : sub == "g" ? c.G : sub == "b" ? c.B : c.A,
            _ => default,
        };
        private static object SubSet(object o, string sub, object value)
        {
            float f = System.Convert.ToSingle(value);
            switch (o)
            {
                case Vector3 v: if (sub == "x") v.X = f; else if (sub == "y") v.Y = f; else v.Z = f; return v;
                case Vector2 v: if (sub == "x") v.X = f; else v.Y = f; return v;
                case Color c: if (sub == "r") c.R = f; else if (sub == "g") c.G = f; else if (sub == "b") c.B = f; else c.A = f; return c;
                default: return o;
            }
        }
        private static object Add(object a, object b) => (a, b) switch
        {
            (Vector3 x, Vector3 y) => x + y, (Vector2 x, Vector2 y) => x + y, (Color x, Color y) => x + y,
            (double x, double y) => x + y, (long x, long y) => x + y, (long x, double y) => x + y, (double x, long y) => x + y,
            _ => b,
        };
        internal static object Lerp(object a, object b, double k)
        {
            float f = (float)k;
            return (a, b) switch
            {
                (Vector3 x, Vector3 y) => x.Lerp(y, f),
                (Vector2 x, Vector2 y) => x.Lerp(y, f),
                (Color x, Color y) => x.Lerp(y, f),
                (Quaternion x, Quaternion y) => x.Slerp(y, f),
                (Basis x, Basis y) => x.Slerp(y, f),
                (Transform3D x, Transform3D y) => x.InterpolateWith(y, f),
                (double x, double y) => x + (y - x) * k,
                (long x, long y) => (double)(x + (y - x) * k),
                (long x, double y) => x + (y - x) * k,
                (double x, long y) => x + (y - x) * k,
                (null, _) => b,
                _ => k >= 1 ? b : a,
            };
        }
    }

    public class IntervalTweener : Tweener
    {
        private readonly double _time;
        internal IntervalTweener(double time) { _time = time; }
        internal override double Duration => _time;
        internal override void Apply(double t) { }
    }

    public class CallbackTweener : Tweener
    {
        private readonly Callable _callback;
        private bool _called;
        internal CallbackTweener(Callable callback) { _callback = callback; }
        internal override double Duration => 0;
        public CallbackTweener SetDelay(double delay) { Delay = delay; return this; }
        internal override void Apply(double t) { if (!_called) { _called = true; _callback.Call(); } }
        internal override void Reset() { base.Reset(); _called = false; }
    }

    public class MethodTweener : Tweener
    {
        private readonly Callable _method;
        private readonly Variant _from, _to;
        private readonly double _duration;
        internal Tween.TransitionType Trans;
        internal Tween.EaseType Ease;
        internal MethodTweener(Callable method, Variant from, Variant to, double duration, Tween owner) { _method = method; _from = from; _to = to; _duration = duration; Trans = owner.DefaultTrans; Ease = owner.DefaultEase; }
        internal override double Duration => _duration;
        public MethodTweener SetDelay(double delay) { Delay = delay; return this; }
        public MethodTweener SetEase(Tween.EaseType ease) { Ease = ease; return this; }
        public MethodTweener SetTrans(Tween.TransitionType trans) { Trans = trans; return this; }
        internal override void Apply(double t) => _method.Call(Variant.CreateFrom(PropertyTweener.Lerp(_from.Obj, _to.Obj, Tween.Interpolate(Trans, Ease, t))));
    }

    public partial class Tween : RefCounted
    {
        public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
        public enum EaseType { In, Out, InOut, OutIn }
        public enum TweenProcessMode { Physics, Idle }
        public enum TweenPauseMode { Bound, Stop, Process }
        public new class SignalName : GodotObject.SignalName
        {
            public static readonly StringName Finished = "finished", LoopFinished = "loop_finished", StepFinished = "step_finished";
        }

        private readonly Node _bound;
        private readonly List<List<Tweener>> _steps = new();
        private int _current;
        private bool _parallelAll, _nextParallel, _killed, _running = true, _started;
        private int _loops = 1, _loopsDone;
        internal TransitionType DefaultTrans = TransitionType.Linear;
        internal EaseType DefaultEase = EaseType.InOut;
        public TweenPauseMode PauseMode { get; private set; } = TweenPauseMode.Bound;
        internal Tween(Node bound) { _bound = bound; }

        public event Action Finished { add => On(SignalName.Finished, value); remove => Off(SignalName.Finished, value); }

        private T Append<T>(T tweener) where T : Tweener
        {
            if ((_parallelAll || _nextParallel) && _steps.Count > 0) _steps[^1].Add(tweener);
            else _steps.Add(new List<Tweener> { tweener });
            _nextParallel = false;
            return tweener;
        }
        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) => Append(new PropertyTweener(@object, property, finalVal, duration, this));
        public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));
        public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));
        public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) => Append(new MethodTweener(method, from, to, duration, this));
        public Tween SetParallel(bool parallel = true) { _parallelAll = parallel; return this; }
        public Tween Parallel() { _nextParallel = true; return this; }
        public Tween Chain() { _nextParallel = false; _steps.Add(new List<Tweener>()); return this; }
        public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
        public Tween SetEase(EaseType ease) { DefaultEase = ease; return this; }
        public Tween SetTrans(TransitionType trans) { DefaultTrans = trans; return this; }
        public Tween SetPauseMode(TweenPauseMode mode) { PauseMode = mode; return this; }
        public Tween SetProcessMode(TweenProcessMode mode) => this;
        public Tween BindNode(Node node) => this;
        public void Kill() { _killed = true; }
        public void Stop() { _running = false; _current = 0; foreach (var s in _steps) foreach (var t in s) t.Reset(); }
        public void Pause() => _running = false;
        public void Play() => _running = true;
        public bool IsValid() => !_killed;
        public bool IsRunning() => _running && !_killed;

        /// <summary>One frame; false once the tween is over and can be dropped.</summary>
        internal bool Advance(double delta, bool treePaused)
        {
            if (_killed) return false;
            if (_bound != null && (_bound.IsFreed || (!_bound.IsInsideTree() && _started))) { _killed = true; return false; }
            if (!_running) return true;
            if (_bound != null && !_bound.IsInsideTree()) return true;
            if (PauseMode != TweenPauseMode.Process && (_bound != null ? !_bound.CanProcess() : treePaused)) return true;
            _started = true;
            if (_steps.Count == 0 || _steps.All(s => s.Count == 0)) { _killed = true; return false; }
            double remaining = delta;
            int guard = 0;
            while (_current < _steps.Count && guard++ < 1000)
            {
                var step = _steps[_current];
                bool allDone = true;
                foreach (var t in step) if (!t.Advance(remaining)) allDone = false;
                if (!allDone) return true;
                remaining = 0;
                _current++;
                EmitSignal(SignalName.StepFinished, _current - 1);
                if (_current >= _steps.Count)
                {
                    _loopsDone++;
                    if (_loops == 0 || _loopsDone < _loops)
                    {
                        EmitSignal(SignalName.LoopFinished, _loopsDone);
                        _current = 0;
                        foreach (var s in _steps) foreach (var t in s) t.Reset();
                        if (_loops == 0) return true;
                        continue;
                    }
                    _killed = true;
                    EmitSignal(SignalName.Finished);
                    return false;
                }
            }
            return true;
        }

        public static double Interpolate(TransitionType trans, EaseType ease, double t)
        {
            Func<double, double> inCurve = trans switch
            {
                TransitionType.Sine => x => 1 - Math.Cos(x * Math.PI / 2),
                TransitionType.Quad => x => x * x,
                TransitionType.Cubic => x => x * x * x,
                TransitionType.Quart => x => x * x * x * x,
                TransitionType.Quint => x => x * x * x * x * x,
                TransitionType.Expo => x => x == 0 ? 0 : Math.Pow(2, 10 * (x - 1)),
                TransitionType.Circ => x => 1 - Math.Sqrt(1 - x * x),
                TransitionType.Back => x => x * x * (2.70158 * x - 1.70158),
                TransitionType.Elastic => x => x == 0 || x == 1 ? x : -Math.Pow(2, 10 * (x - 1)) * Math.Sin((x - 1.075) * (2 * Math.PI) / 0.3),
                TransitionType.Bounce => x => 1 - BounceOut(1 - x),
                TransitionType.Spring => x => x,
                _ => x => x,
            };
            return ease switch
            {
                EaseType.In => inCurve(t),
                EaseType.Out => 1 - inCurve(1 - t),
                EaseType.InOut => t < 0.5 ? inCurve(t * 2) / 2 : 1 - inCurve((1 - t) * 2) / 2,
                _ => t < 0.5 ? (1 - inCurve(1 - t * 2)) / 2 : 0.5 + inCurve(t * 2 - 1) / 2,
            };
        }
        private static double BounceOut(double x)
        {
            if (x < 1 / 2.75) return 7.5625 * x * x;
            if (x < 2 / 2.75) { x -= 1.5 / 2.75; return 7.5625 * x * x + 0.75; }
            if (x < 2.5 / 2.75) { x -= 2.25 / 2.75; return 7.5625 * x * x + 0.9375; }
            x -= 2.625 / 2.75; return 7.5625 * x * x + 0.984375;
        }
    }
}
