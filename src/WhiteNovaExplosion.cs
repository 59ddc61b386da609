using Godot;
using System.Collections.Generic;

/// <summary>
/// White Nova skill: white explosion that damages and knocks back nearby objects
/// </summary>
public partial class WhiteNovaExplosion : Node3D
{
    public int SkillLevel { get; set; } = 1;
    public Node3D Instigator { get; set; }

    private float _lifetime = 1.2f;
    private float _radius = 15.0f;
    private float _damage = 30.0f;
    private float _knockback = 60.0f;  // Strong knockback

    /// <summary>
    /// Values grow linearly with SkillLevel, which must be set before the node enters the tree. At
    /// level 3 the radius is 21, damage 50 and knockback 90.
    /// </summary>
    public override void _Ready()
    {
        // Calculate radius and damage based on skill level
        _radius = 15.0f + (SkillLevel - 1) * 3.0f;
        _damage = 30.0f + (SkillLevel - 1) * 10.0f;

        // Knockback also grows with skill level
        _knockback = 60.0f + (SkillLevel - 1) * 15.0f;

        // Visuals and damage read _radius, so they must run after the scaling above. The damage is
        // deferred so the spawner has set GlobalPosition first.
        CreateVisuals();
        CallDeferred(nameof(ApplyDamage));

        // Sound effect
        var sound = new AudioStreamPlayer3D();
        sound.Stream = GD.Load<AudioStream>("res://assets/audio/explode_bubble.mp3");
        sound.VolumeDb = 0;
        sound.MaxDistance = 100.0f;
        AddChild(sound);
        sound.Play();

        // Cleanup timer
        GetTree().CreateTimer(_lifetime).Timeout += () => QueueFree();

        GD.Print($"[WhiteNova] Explosion at {GlobalPosition} - Radius: {_radius}, Damage: {_damage}");
    }

    private void CreateVisuals()
    {
        // Central explosion burst
        var burst = new GpuParticles3D();
        burst.Emitting = true;
        burst.OneShot = true;
        burst.Amount = 200;
        // The burst lasts exactly as long as the node before QueueFree removes it.
        burst.Lifetime = _lifetime;
        burst.Explosiveness = 1.0f;

        var burstMat = new ParticleProcessMaterial();
        burstMat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        burstMat.EmissionSphereRadius = 1.0f;
        burstMat.Spread = 180.0f;  // Full sphere
        burstMat.InitialVelocityMin = 15.0f;
        burstMat.InitialVelocityMax = 30.0f;
        burstMat.Gravity = Vector3.Zero;  // No gravity - pure explosion
        burstMat.ScaleMin = 0.3f;
        burstMat.ScaleMax = 0.8f;
        burstMat.Color = new Color(1f, 1f, 1f, 1f);  // Pure white

        burst.ProcessMaterial = burstMat;
        var burstMesh = new SphereMesh();
        burstMesh.Radius = 0.2f;
        burstMesh.Height = 0.4f;
        burst.DrawPass1 = burstMesh;
        AddChild(burst);

        // Expanding shockwave ring
        for (int i = 0; i < 4; i++)
        {
            var ring = new MeshInstance3D();
            var torus = new TorusMesh();
            torus.InnerRadius = 0.2f;
            torus.OuterRadius = 0.8f;
            ring.Mesh = torus;

            var material = new StandardMaterial3D();
            material.AlbedoColor = new Color(1f, 1f, 1f, 0.8f);  // Pure white
            material.EmissionEnabled = true;
            material.Emission = new Color(1f, 0.95f, 0.9f, 1f);  // White emission
            material.EmissionEnergyMultiplier = 12.0f;
            material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
            ring.MaterialOverride = material;
            AddChild(ring);

            // Expand ring over time
            float delay = i * 0.08f;
            var tween = CreateTween();
            tween.SetParallel(true);

            ring.Scale = Vector3.One * 0.5f;
            // The final scale includes the torus outer radius of 0.8, so at level 1 the ring spans
            // about 14.4.
            tween.TweenProperty(ring, "scale", Vector3.One * _radius * 1.2f, 0.5f)
                .SetDelay(delay)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.Out);

            // The timer belongs to the SceneTree and can fire after the explosion, and its child
            // rings, were freed.
            GetTree().CreateTimer(delay + 0.5).Timeout += () => {
                if (IsInstanceValid(ring))
                    ring.QueueFree();
            };
        }

        // White starburst rays
        for (int i = 0; i < 12; i++)
        {
            var ray = new MeshInstance3D();
            var rayMesh = new CylinderMesh();
            rayMesh.TopRadius = 0.1f;
            rayMesh.BottomRadius = 0.3f;
            rayMesh.Height = _radius;
            ray.Mesh = rayMesh;

            var rayMat = new StandardMaterial3D();
            rayMat.AlbedoColor = new Color(1f, 1f, 1f, 0.6f);  // White
            rayMat.EmissionEnabled = true;
            rayMat.Emission = new Color(1f, 1f, 1f, 1f);  // Pure white
            rayMat.EmissionEnergyMultiplier = 15.0f;
            rayMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            rayMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
            ray.MaterialOverride = rayMat;
            AddChild(ray);

            float angle = i * (Mathf.Tau / 12);
            ray.Rotation = new Vector3(Mathf.Pi / 2, angle, 0);  // Flat starburst
            ray.Position = new Vector3(0, 0, 0);  // Center

            GetTree().CreateTimer(_lifetime * 0.6).Timeout += () => {
                if (IsInstanceValid(ray))
                    ray.QueueFree();
            };
        }
    }

    private void ApplyDamage()
    {
        int hitCount = 0;
        // Walks every node under the scene root on each cast, so cost grows with scene size.
        foreach (var rb in GetAllRigidBodies(GetTree().Root))
        {
            // Skip if instigator (caster)
            if (rb == Instigator)
                continue;

            // Skip if not an RB3D or is invalid
            if (rb is not RigidBody3D body || !IsInstanceValid(body))
                continue;

            float dist = GlobalPosition.DistanceTo(body.GlobalPosition);

            // Strict less-than, so a body exactly at the radius edge is skipped. A body at the
            // center gets a zero vector from Normalized(), so the upward bias below sends it
            // straight up.
            if (dist < _radius)
            {
                // Direction from explosion center to target
                Vector3 dir = (body.GlobalPosition - GlobalPosition).Normalized();

                // Add upward bias for natural knockback
                dir = (dir + Vector3.Up * 0.5f).Normalized();

                // Falloff with distance from the center
                float falloff = 1.0f - (dist / _radius);
                // Falloff runs from 1 at the center to 0 at the edge. At half the radius it is
                // 0.5, and the square root raises it to about 0.71.
                falloff = Mathf.Pow(falloff, 0.5f);  // Square root for strong close-range effect

                // Strong knockback
                float force = _knockback * falloff * 10.0f;
                // Scaling by Mass gives every body the same velocity change, dir * force. At level
                // 1 a centered body gets 600.
                body.ApplyCentralImpulse(dir * force * body.Mass);
                hitCount++;

                // Player-specific damage with combat knockback
                if (body is Player player)
                {
                    // Damage uses the same falloff. At level 1 that is 30 at the center and about
                    // 21.2 at half the radius.
                    float dmg = _damage * falloff;
                    player.ApplyCombatKnockback(dir * force, dmg);

                    GD.Print($"[WhiteNova] Hit {player.Name} for {dmg:F1} damage at {dist:F1}m");
                }
            }
        }

        GD.Print($"[WhiteNova] Explosion hit {hitCount} objects in radius {_radius}");
    }

    private System.Collections.Generic.IEnumerable<Node> GetAllRigidBodies(Node root)
    {
        if (root is RigidBody3D)
            yield return root;
        foreach (var child in root.GetChildren())
            foreach (var rb in GetAllRigidBodies(child))
                yield return rb;
    }
}
