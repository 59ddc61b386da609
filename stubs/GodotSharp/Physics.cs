// A plain stand-in for the Godot engine's C# API: physics bodies, areas and shapes, moved by a
// plain step (velocity, forces, impulses, gravity, damping); overlaps are found with bounding
// spheres and rays against the same spheres; the only contact solved is a body resting on a static
// sphere (a static body or a frozen one).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Shape3D : Resource { internal virtual float BoundingRadius => 0.5f; public float CustomSolverBias { get; set; } public float Margin { get; set; } = 0.04f; }
    public partial class BoxShape3D : Shape3D { public Vector3 Size { get; set; } = Vector3.One; internal override float BoundingRadius => Size.Length() / 2; }
    public partial class SphereShape3D : Shape3D { public float Radius { get; set; } = 0.5f; internal override float BoundingRadius => Radius; }
    public partial class CapsuleShape3D : Shape3D { public float Radius { get; set; } = 0.5f; public float Height { get; set; } = 2; internal override float BoundingRadius => Math.Max(Radius, Height / 2); }
    public partial class CylinderShape3D : Shape3D { public float Radius { get; set; } = 0.5f; public float Height { get; set; } = 2; internal override float BoundingRadius => MathF.Sqrt(Radius * Radius + Height * Height / 4); }
    public partial class ConvexPolygonShape3D : Shape3D { public Vector3[] Points { get; set; } = Array.Empty<Vector3>(); internal override float BoundingRadius => Points.Length == 0 ? 0.5f : Points.Max(p => p.Length()); }
    public partial class ConcavePolygonShape3D : Shape3D { }
    public partial class WorldBoundaryShape3D : Shape3D { }

    public partial class CollisionShape3D : Node3D { public Shape3D Shape { get; set; } public bool Disabled { get; set; } }
    public partial class CollisionPolygon3D : Node3D { public bool Disabled { get; set; } public float Depth { get; set; } = 1; }

    public partial class PhysicsMaterial : Resource { public float Friction { get; set; } = 1; public float Bounce { get; set; } public bool Rough { get; set; } public bool Absorbent { get; set; } }

    public partial class CollisionObject3D : Node3D
    {
        private readonly Rid _rid;
        public CollisionObject3D() { _rid = new Rid(this); }
        public uint CollisionLayer { get; set; } = 1;
        public uint CollisionMask { get; set; } = 1;
        public float CollisionPriority { get; set; } = 1;
        public bool InputRayPickable { get; set; } = true;
        public Rid GetRid() => _rid;
        public void SetCollisionLayerValue(int layer, bool value) { if (value) CollisionLayer |= 1u << (layer - 1); else CollisionLayer &= ~(1u << (layer - 1)); }
        public void SetCollisionMaskValue(int layer, bool value) { if (value) CollisionMask |= 1u << (layer - 1); else CollisionMask &= ~(1u << (layer - 1)); }
        public bool GetCollisionLayerValue(int layer) => (CollisionLayer & (1u << (layer - 1))) != 0;
        public bool GetCollisionMaskValue(int layer) => (CollisionMask & (1u << (layer - 1))) != 0;
        /// <summary>The radius of a sphere around the body's origin that holds its enabled shapes.</summary>
        internal float Radius()
        {
            float r = 0;
            var scale = GlobalBasis.Scale.Abs();
            float s = MathF.Max(scale.X, MathF.Max(scale.Y, scale.Z));
            for (int i = 0; i < GetChildCount(); i++)
                if (GetChild(i) is CollisionShape3D c && !c.Disabled && c.Shape != null) r = MathF.Max(r, (c.Position.Length() + c.Shape.BoundingRadius * c.Scale.Abs().X) * s);
            return r;
        }
        internal bool HasShapes => GetChildren().OfType<CollisionShape3D>().Any(c => !c.Disabled && c.Shape != null);
    }

    public partial class PhysicsBody3D : CollisionObject3D
    {
        public void AddCollisionExceptionWith(Node body) => _exceptions.Add(body);
        public void RemoveCollisionExceptionWith(Node body) => _exceptions.Remove(body);
        internal readonly HashSet<Node> _exceptions = new();
        public PhysicsBody3D GetCollisionExceptions() => null;
    }

    public partial class StaticBody3D : PhysicsBody3D
    {
        public PhysicsMaterial PhysicsMaterialOverride { get; set; }
        public Vector3 ConstantLinearVelocity { get; set; }
        public Vector3 ConstantAngularVelocity { get; set; }
    }
    public partial class AnimatableBody3D : StaticBody3D { public bool SyncToPhysics { get; set; } = true; }

    public partial class RigidBody3D : PhysicsBody3D
    {
        public enum FreezeModeEnum { Static, Kinematic }
        public enum CenterOfMassModeEnum { Auto, Custom }
        public enum DampMode { Combine, Replace }
        public new class SignalName : PhysicsBody3D.SignalName
        {
            public static readonly StringName BodyEntered = "body_entered", BodyExited = "body_exited", SleepingStateChanged = "sleeping_state_changed";
        }
        public float Mass { get; set; } = 1;
        public Vector3 LinearVelocity { get; set; }
        public Vector3 AngularVelocity { get; set; }
        public float GravityScale { get; set; } = 1;
        public float LinearDamp { get; set; }
        public float AngularDamp { get; set; }
        public DampMode LinearDampMode { get; set; }
        public DampMode AngularDampMode { get; set; }
        public bool Freeze { get; set; }
        public FreezeModeEnum FreezeMode { get; set; }
        public bool Sleeping { get; set; }
        public bool CanSleep { get; set; } = true;
        public bool LockRotation { get; set; }
        public bool ContinuousCd { get; set; }
        public bool ContactMonitor { get; set; }
        public int MaxContactsReported { get; set; }
        public bool CustomIntegrator { get; set; }
        public PhysicsMaterial PhysicsMaterialOverride { get; set; }
        public CenterOfMassModeEnum CenterOfMassMode { get; set; }
        public Vector3 CenterOfMass { get; set; }
        public Vector3 Inertia { get; set; }
        public bool AxisLockLinearX { get; set; }
        public bool AxisLockLinearY { get; set; }
        public bool AxisLockLinearZ { get; set; }
        public bool AxisLockAngularX { get; set; }
        public bool AxisLockAngularY { get; set; }
        public bool AxisLockAngularZ { get; set; }
        internal Vector3 Force, Torque, ConstantForce, ConstantTorque;
        internal readonly HashSet<Node> Contacts = new();

        public event Action<Node> BodyEntered { add => On(SignalName.BodyEntered, value); remove => Off(SignalName.BodyEntered, value); }
        public event Action<Node> BodyExited { add => On(SignalName.BodyExited, value); remove => Off(SignalName.BodyExited, value); }

        public virtual void _IntegrateForces(PhysicsDirectBodyState3D state) { }
        public void ApplyCentralImpulse(Vector3 impulse) { LinearVelocity += impulse / Mass; Sleeping = false; }
        public void ApplyImpulse(Vector3 impulse, Vector3? position = null)
        {
            LinearVelocity += impulse / Mass;
            if (position is { } p) AngularVelocity += p.Cross(impulse) / Mass;
            Sleeping = false;
        }
        public void ApplyTorqueImpulse(Vector3 impulse) { AngularVelocity += impulse / Mass; Sleeping = false; }
        public void ApplyCentralForce(Vector3 force) => Force += force;
        public void ApplyForce(Vector3 force, Vector3? position = null) { Force += force; if (position is { } p) Torque += p.Cross(force); }
        public void ApplyTorque(Vector3 torque) => Torque += torque;
        public void AddConstantCentralForce(Vector3 force) => ConstantForce += force;
        public void AddConstantTorque(Vector3 torque) => ConstantTorque += torque;
        public Vector3 ConstantForceValue { get => ConstantForce; set => ConstantForce = value; }
        public Collections.Array<Node3D> GetCollidingBodies() => new(Contacts.OfType<Node3D>().ToList());
        public int GetContactCount() => Contacts.Count;
        public void SetAxisVelocity(Vector3 axisVelocity) { var n = axisVelocity.Normalized(); LinearVelocity = LinearVelocity - n * LinearVelocity.Dot(n) + axisVelocity; }
    }

    public partial class PhysicsDirectBodyState3D : GodotObject
    {
        private readonly RigidBody3D _body;
        internal PhysicsDirectBodyState3D(RigidBody3D body) { _body = body; }
        public Vector3 LinearVelocity { get => _body.LinearVelocity; set => _body.LinearVelocity = value; }
        public Vector3 AngularVelocity { get => _body.AngularVelocity; set => _body.AngularVelocity = value; }
        public Transform3D Transform { get => _body.GlobalTransform; set => _body.GlobalTransform = value; }
        public Vector3 TotalGravity => PhysicsServer3D.GravityAt(_body);
        public float Step => 1f / 60f;
        public void ApplyCentralForce(Vector3 force) => _body.ApplyCentralForce(force);
        public void ApplyCentralImpulse(Vector3 impulse) => _body.ApplyCentralImpulse(impulse);
        public int GetContactCount() => _body.Contacts.Count;
    }

    public partial class CharacterBody3D : PhysicsBody3D
    {
        public enum MotionModeEnum { Grounded, Floating }
        public Vector3 Velocity { get; set; }
        public Vector3 UpDirection { get; set; } = Vector3.Up;
        public float FloorMaxAngle { get; set; } = 0.785398f;
        public MotionModeEnum MotionMode { get; set; }
        private bool _onFloor;
        /// <summary>Moves by the velocity over one physics frame; the body stops at y = 0 when it has no
        /// other floor, so a walker on plain ground stays on it.</summary>
        public bool MoveAndSlide()
        {
            float dt = 1f / Engine.PhysicsTicksPerSecond;
            var next = GlobalPosition + Velocity * dt;
            _onFloor = false;
            if (MotionMode == MotionModeEnum.Grounded && UpDirection == Vector3.Up && GlobalPosition.Y >= 0 && next.Y <= 0)
            {
                next.Y = 0; _onFloor = true;
                if (Velocity.Y < 0) Velocity = new Vector3(Velocity.X, 0, Velocity.Z);
            }
            GlobalPosition = next;
            return false;
        }
        public bool IsOnFloor() => _onFloor;
        public bool IsOnWall() => false;
        public bool IsOnCeiling() => false;
        public Vector3 GetFloorNormal() => UpDirection;
        public int GetSlideCollisionCount() => 0;
    }

    public partial class Area3D : CollisionObject3D
    {
        public enum SpaceOverride { Disabled, Combine, CombineReplace, Replace, ReplaceCombine }
        public new class SignalName : CollisionObject3D.SignalName
        {
            public static readonly StringName BodyEntered = "body_entered", BodyExited = "body_exited", AreaEntered = "area_entered", AreaExited = "area_exited";
        }
        public bool Monitoring { get; set; } = true;
        public bool Monitorable { get; set; } = true;
        public SpaceOverride GravitySpaceOverride { get; set; }
        public bool GravityPoint { get; set; }
        public Vector3 GravityPointCenter { get; set; } = new(0, -1, 0);
        public float GravityPointUnitDistance { get; set; }
        public Vector3 GravityDirection { get; set; } = new(0, -1, 0);
        public float Gravity { get; set; } = 9.8f;
        public float LinearDamp { get; set; } = 0.1f;
        public float AngularDamp { get; set; } = 0.1f;
        public int Priority { get; set; }
        internal readonly HashSet<Node3D> Overlaps = new();
        public event Action<Node3D> BodyEntered { add => On(SignalName.BodyEntered, value); remove => Off(SignalName.BodyEntered, value); }
        public event Action<Node3D> BodyExited { add => On(SignalName.BodyExited, value); remove => Off(SignalName.BodyExited, value); }
        public event Action<Area3D> AreaEntered { add => On(SignalName.AreaEntered, value); remove => Off(SignalName.AreaEntered, value); }
        public event Action<Area3D> AreaExited { add => On(SignalName.AreaExited, value); remove => Off(SignalName.AreaExited, value); }
        public Collections.Array<Node3D> GetOverlappingBodies() => new(Overlaps.Where(b => b is not Area3D).ToList());
        public Collections.Array<Area3D> GetOverlappingAreas() => new(Overlaps.OfType<Area3D>().ToList());
        public bool OverlapsBody(Node body) => body is Node3D n && Overlaps.Contains(n);
        public bool HasOverlappingBodies() => Overlaps.Any(b => b is not Area3D);
    }

    public partial class Joint3D : Node3D
    {
        public NodePath NodeA { get; set; } = "";
        public NodePath NodeB { get; set; } = "";
        public bool ExcludeNodesFromCollision { get; set; } = true;
    }
    public partial class PinJoint3D : Joint3D
    {
        public enum Param { Bias, Damping, ImpulseClamp }
        private readonly Dictionary<Param, float> _params = new();
        public void SetParam(Param param, float value) => _params[param] = value;
        public float GetParam(Param param) => _params.TryGetValue(param, out var v) ? v : 0;
    }
    public partial class ConeTwistJoint3D : Joint3D
    {
        public enum Param { SwingSpan, TwistSpan, Bias, Softness, Relaxation }
        private readonly Dictionary<Param, float> _params = new();
        public void SetParam(Param param, float value) => _params[param] = value;
        public float GetParam(Param param) => _params.TryGetValue(param, out var v) ? v : 0;
    }
    public partial class Generic6DofJoint3D : Joint3D { }
    public partial class HingeJoint3D : Joint3D { }

    public partial class PhysicsRayQueryParameters3D : RefCounted
    {
        public Vector3 From { get; set; }
        public Vector3 To { get; set; }
        public uint CollisionMask { get; set; } = uint.MaxValue;
        public Collections.Array<Rid> Exclude { get; set; } = new();
        public bool CollideWithBodies { get; set; } = true;
        public bool CollideWithAreas { get; set; }
        public bool HitFromInside { get; set; }
        public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = uint.MaxValue, Collections.Array<Rid> exclude = null)
            => new() { From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new() };
    }

    public partial class PhysicsDirectSpaceState3D : GodotObject
    {
        private readonly World3D _world;
        internal PhysicsDirectSpaceState3D(World3D world) { _world = world; }
        /// <summary>The nearest body (or area, where asked) whose bounding sphere the segment meets.</summary>
        public Collections.Dictionary IntersectRay(PhysicsRayQueryParameters3D q)
        {
            var result = new Collections.Dictionary();
            var dir = q.To - q.From;
            float len = dir.Length();
            if (len <= 0) return result;
            dir /= len;
            float best = float.MaxValue;
            CollisionObject3D hit = null;
            foreach (var o in PhysicsServer3D.Objects(_world))
            {
                if (o is Area3D ? !q.CollideWithAreas : !q.CollideWithBodies) continue;
                if ((o.CollisionLayer & q.CollisionMask) == 0 || q.Exclude.Contains(o.GetRid())) continue;
                float r = o.Radius();
                if (r <= 0) continue;
                var c = o.GlobalPosition;
                var m = q.From - c;
                float b = m.Dot(dir), cc = m.Dot(m) - r * r;
                if (cc > 0 && b > 0) continue;
                float disc = b * b - cc;
                if (disc < 0) continue;
                float t = -b - MathF.Sqrt(disc);
                if (t < 0) { if (!q.HitFromInside) t = 0; else t = 0; }
                if (t > len || t >= best) continue;
                best = t; hit = o;
            }
            if (hit == null) return result;
            var point = q.From + dir * best;
            result["position"] = point;
            result["normal"] = (point - hit.GlobalPosition).Normalized();
            result["collider"] = hit;
            result["collider_id"] = (long)hit.GetInstanceId();
            result["rid"] = hit.GetRid();
            result["shape"] = 0;
            return result;
        }
    }

    public static class PhysicsServer3D
    {
        public enum AreaParameter { GravityOverrideMode, Gravity, GravityVector, GravityIsPoint, GravityPointUnitDistance, LinearDampOverrideMode, LinearDamp, AngularDampOverrideMode, AngularDamp, Priority }
        private static readonly Dictionary<Rid, Dictionary<AreaParameter, Variant>> Spaces = new();
        public static int ActiveBodies { get; private set; }
        public static float DefaultLinearDamp = 0.1f, DefaultAngularDamp = 0.1f;

        internal static void RegisterSpace(Rid space)
        {
            lock (Spaces) Spaces[space] = new() { [AreaParameter.Gravity] = 9.8f, [AreaParameter.GravityVector] = Vector3.Down };
        }
        public static void AreaSetParam(Rid area, AreaParameter param, Variant value) { lock (Spaces) { if (!Spaces.ContainsKey(area)) RegisterSpace(area); Spaces[area][param] = value; } }
        public static Variant AreaGetParam(Rid area, AreaParameter param) { lock (Spaces) return Spaces.TryGetValue(area, out var p) && p.TryGetValue(param, out var v) ? v : default; }
        public static void SetActive(bool active) { }

        internal static IEnumerable<CollisionObject3D> Objects(World3D world)
            => SceneTree.Instance.Root.SelfAndDescendants().OfType<CollisionObject3D>().Where(o => o.IsInsideTree() && !o.IsFreed && o.GetWorld3D() == world);

        /// <summary>The gravity that acts on a body: its world's, changed by the areas it is in, in
        /// order of priority, as their override modes say.</summary>
        internal static Vector3 GravityAt(RigidBody3D body, List<Area3D> areas = null)
        {
            var world = body.GetWorld3D();
            Vector3 g = Vector3.Down * 9.8f;
            if (world != null)
                lock (Spaces)
                    if (Spaces.TryGetValue(world.Space, out var p))
                        g = p[AreaParameter.GravityVector].AsVector3() * p[AreaParameter.Gravity].AsSingle();
            Vector3 combined = Vector3.Zero;
            bool replaced = false;
            foreach (var a in (areas ?? Objects(world).OfType<Area3D>().Where(x => x.GravitySpaceOverride != Area3D.SpaceOverride.Disabled)).Where(a => a.GetWorld3D() == world && a.Overlaps.Contains(body)).OrderByDescending(a => a.Priority))
            {
                Vector3 ag;
                if (a.GravityPoint)
                {
                    var center = a.GlobalTransform * a.GravityPointCenter;
                    var d = center - body.GlobalPosition;
                    float dist = d.Length();
                    float strength = a.Gravity;
                    if (a.GravityPointUnitDistance > 0 && dist > 0) strength *= MathF.Pow(a.GravityPointUnitDistance / dist, 2);
                    ag = dist > 0 ? d / dist * strength : Vector3.Zero;
                }
                else ag = a.GlobalBasis * a.GravityDirection * a.Gravity;
                switch (a.GravitySpaceOverride)
                {
                    case Area3D.SpaceOverride.Combine: combined += ag; break;
                    case Area3D.SpaceOverride.CombineReplace: combined += ag; replaced = true; break;
                    case Area3D.SpaceOverride.Replace: combined = ag; replaced = true; break;
                    case Area3D.SpaceOverride.ReplaceCombine: combined = ag; break;
                }
                if (replaced) break;
            }
            return replaced ? combined : g + combined;
        }

        /// <summary>One physics frame for every body and area in the tree.</summary>
        internal static void Step(SceneTree tree, double delta)
        {
            float dt = (float)delta;
            var all = tree.Root.SelfAndDescendants().OfType<CollisionObject3D>().Where(o => o.IsInsideTree() && o.CanProcess()).ToList();
            var gravityAreas = all.OfType<Area3D>().Where(a => a.GravitySpaceOverride != Area3D.SpaceOverride.Disabled).ToList();
            int active = 0;
            foreach (var body in all.OfType<RigidBody3D>())
            {
                if (body.Freeze || body.Sleeping) { body.Force = body.Torque = Vector3.Zero; continue; }
                active++;
                float mass = body.Mass <= 0 ? 1 : body.Mass;
                var g = GravityAt(body, gravityAreas) * body.GravityScale;
                body.LinearVelocity += (g + (body.Force + body.ConstantForce) / mass) * dt;
                body.AngularVelocity += (body.Torque + body.ConstantTorque) / mass * dt;
                body.Force = body.Torque = Vector3.Zero;
                float ld = body.LinearDampMode == RigidBody3D.DampMode.Replace ? body.LinearDamp : body.LinearDamp + DefaultLinearDamp;
                float ad = body.AngularDampMode == RigidBody3D.DampMode.Replace ? body.AngularDamp : body.AngularDamp + DefaultAngularDamp;
                body.LinearVelocity *= MathF.Max(0, 1 - ld * dt);
                body.AngularVelocity *= MathF.Max(0, 1 - ad * dt);
                var v = body.LinearVelocity;
                if (body.AxisLockLinearX) v.X = 0;
                if (body.AxisLockLinearY) v.Y = 0;
                if (body.AxisLockLinearZ) v.Z = 0;
                body.LinearVelocity = v;
                if (body.Overrides_("_IntegrateForces")) body._IntegrateForces(new PhysicsDirectBodyState3D(body));
                var gt = body.GlobalTransform;
                gt.Origin += body.LinearVelocity * dt;
                var w = body.LockRotation ? Vector3.Zero : body.AngularVelocity;
                if (w.LengthSquared() > 1e-12f) gt.Basis = new Basis(w.Normalized(), w.Length() * dt) * gt.Basis;
                body.GlobalTransform = gt;
            }
            ActiveBodies = active;

            // Ground: a moving body that reaches a static sphere (a planet, a frozen body) rests on its surface.
            var grounds = all.OfType<PhysicsBody3D>().Where(s => (s is StaticBody3D || s is RigidBody3D { Freeze: true, FreezeMode: RigidBody3D.FreezeModeEnum.Static })
                    && s.HasShapes && s.GetChildren().OfType<CollisionShape3D>().All(c => c.Disabled || c.Shape is SphereShape3D))
                .Select(s => (s, r: s.Radius(), c: s.GlobalPosition)).ToList();
            foreach (var body in all.OfType<RigidBody3D>().Where(b => !b.Freeze))
            {
                float bodyRadius = body.Radius();
                foreach (var (ground, r, c) in grounds)
                {
                    var d = body.GlobalPosition - c;
                    float reach = r + bodyRadius;
                    if ((body.CollisionMask & ground.CollisionLayer) == 0 || d.LengthSquared() >= reach * reach || d.LengthSquared() < 1e-6f) continue;
                    var n = d.Normalized();
                    body.GlobalPosition = c + n * reach;
                    body.LinearVelocity -= n * MathF.Min(0, body.LinearVelocity.Dot(n));
                }
            }

            // Overlaps: areas with monitoring, and bodies with contact monitoring, by bounding spheres
            // (each object's sphere is measured once a step).
            var shaped = all.Select(o => (o, r: o.Radius(), c: o.GlobalPosition)).Where(x => x.r > 0).ToList();
            foreach (var (watcher, r, c) in shaped)
            {
                bool isArea = watcher is Area3D ar && ar.Monitoring;
                bool isBody = watcher is RigidBody3D rb && rb.ContactMonitor;
                if (!isArea && !isBody) continue;
                var now = new HashSet<Node3D>();
                foreach (var (other, otherR, otherC) in shaped)
                {
                    if (other == watcher || (watcher.CollisionMask & other.CollisionLayer) == 0) continue;
                    if (isBody && other is Area3D) continue;
                    if (c.DistanceSquaredTo(otherC) > (r + otherR) * (r + otherR)) continue;
                    if (other is PhysicsBody3D pb && watcher is PhysicsBody3D wb && (wb._exceptions.Contains(other) || pb._exceptions.Contains(watcher))) continue;
                    now.Add(other);
                }
                var before = isArea ? ((Area3D)watcher).Overlaps : ((RigidBody3D)watcher).Contacts.OfType<Node3D>().ToHashSet();
                var entered = now.Except(before).ToList();
                var exited = before.Except(now).ToList();
                if (isArea) { var set = ((Area3D)watcher).Overlaps; set.Clear(); set.UnionWith(now); }
                else { var set = ((RigidBody3D)watcher).Contacts; set.Clear(); set.UnionWith(now); }
                foreach (var e in entered)
                    watcher.EmitSignal(e is Area3D ? Area3D.SignalName.AreaEntered : Area3D.SignalName.BodyEntered, e);
                foreach (var e in exited)
                    watcher.EmitSignal(e is Area3D ? Area3D.SignalName.AreaExited : Area3D.SignalName.BodyExited, e);
            }
        }
    }
}
