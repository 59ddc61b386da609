/*
 * A Godot visual and physics effect with two modes chosen by IsDeparture, which _Ready reads once,
 * so it must be set before the node enters the tree. _Ready scales radius and force from
 * SkillLevel, builds the glowing core, particles and, for arrival, shockwave rings, plays a sound
 * and schedules the node's own removal. In departure mode _Process pulls each RigidBody3D within
 * the radius toward the center on every frame. In arrival mode one deferred call pushes those
 * bodies outward once. Both force passes walk the whole scene tree through GetAllRigidBodies and
 * skip Instigator.
 */
using Godot;
using System;

/// <summary>
/// Pulse Step visual effect - vortex/explosion
/// Type configured via IsDeparture property - set BEFORE AddChild
/// </summary>
public partial class PulseStepVortex : Node3D
{
    public bool IsDeparture { get; set; } = true; // Default: departure
    /// <summary>
    /// Read in _Ready for radius and force, and again in ApplyExplosionForce for a Player's upward
    /// push.
    /// </summary>
    public int SkillLevel { get; set; } = 1; // Skill level for damage scaling
    
    /// <summary>
    /// Excluded from both suction and explosion; left null, no body is excluded.
    /// </summary>
    public Node3D Instigator { get; set; }
    
    /// <summary>
    /// Drives the core tween lengths, the particle lifetime and the self-destruct timer, which
    /// fires at 1.5 + 0.5 = 2 seconds.
    /// </summary>
    private float _lifetime = 1.5f;
    private float _timer = 0f;
    private float _radius = 10f; // Exposion radius
    private float _force = 30f; // Power
    
    private GpuParticles3D _particles;
    private MeshInstance3D _core;

    public override void _Ready()
    {
        // Increase power based on skill level
        _radius = 10f + (SkillLevel - 1) * 2f;
        // Level 1 gives radius 10 and force 30; level 3 gives 14 and 40. There is no clamp, so
        // level 0 gives 8 and 25.
        _force = 30f + (SkillLevel - 1) * 5f;
        
        // Must come after the scaling above, because the departure particle sphere and the ring
        // scale both read _radius.
        CreateVisuals();
        // The arrival burst pushes once, after the spawner has placed the vortex.
        if (!IsDeparture) CallDeferred(nameof(ApplyExplosionForce));
        
        // Play sound
        var audio = new AudioStreamPlayer3D();
        // Departure uses the suction sound and arrival the burst sound.
        if (IsDeparture)
        {
            audio.Stream = GD.Load<AudioStream>("res://assets/audio/blackhole.mp3");
        }
        else
        {
            audio.Stream = GD.Load<AudioStream>("res://assets/audio/explode_bubble.mp3");
        }
        audio.VolumeDb = 0f;
        audio.MaxDistance = 100f;
        // As a child, the player is freed together with the vortex.
        AddChild(audio);
        audio.Play();
        
        // Auto-destroy
        GetTree().CreateTimer(_lifetime + 0.5).Timeout += () => QueueFree();
        
        GD.Print($"[PulseStep] Vortex spawned - Type: {(IsDeparture ? "Departure (Suction)" : "Arrival (Explosion)")}, Radius: {_radius}, Force: {_force}");
    }

    private void CreateVisuals()
    {
        // Cyan for departure, white for arrival; the core, particles and rings all reuse this
        // colour.
        Color color = IsDeparture ? new Color(0.0f, 0.8f, 1.0f, 1.0f) : new Color(1.0f, 1.0f, 1.0f, 1.0f);
        
        // Central core
        _core = new MeshInstance3D();
        var sphereMesh = new SphereMesh();
        sphereMesh.Radius = 1.0f;
        sphereMesh.Height = 2.0f;
        _core.Mesh = sphereMesh;
        
        var coreMat = new StandardMaterial3D();
        coreMat.AlbedoColor = color;
        coreMat.EmissionEnabled = true;
        coreMat.Emission = color;
        coreMat.EmissionEnergyMultiplier = 10.0f;
        coreMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        coreMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        _core.MaterialOverride = coreMat;
        
        AddChild(_core);
        
        // Animation
        var tween = CreateTween();
        // In parallel mode every tweener starts at once, so the arrival shrink below needs
        // SetDelay to run after the growth.
        tween.SetParallel();
        
        if (IsDeparture)
        {
            // Shrink effect (Vortex closing) + Rotation
            _core.Scale = Vector3.One * 3.0f;
            // Shrinks from 3 to 0.1 over 1.5 s with ease-in, so it speeds up at the end; the
            // rotation to -4π is two full turns.
            tween.TweenProperty(_core, "scale", Vector3.One * 0.1f, _lifetime)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.In);
            
            // Continuous rotation
            tween.TweenProperty(_core, "rotation:y", -Mathf.Pi * 4, _lifetime)
                .SetTrans(Tween.TransitionType.Linear);
        }
        else
        {
            // Expand effect (Explosion)
            _core.Scale = Vector3.One * 0.1f;
            // Grows from 0.1 to 5 in 0.75 s, then the delayed shrink runs from 0.75 s to 1.5 s.
            tween.TweenProperty(_core, "scale", Vector3.One * 5.0f, _lifetime * 0.5f)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.Out);
            tween.TweenProperty(_core, "scale", Vector3.One * 0.1f, _lifetime * 0.5f)
                .SetDelay(_lifetime * 0.5f)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.In);
        }
        
        // Particles
        _particles = new GpuParticles3D();
        _particles.Emitting = true;
        _particles.OneShot = true;
        _particles.Amount = 100;
        _particles.Lifetime = _lifetime;
        // A value of 0 spreads the 100 particles over the lifetime; 1 emits them all at once as a
        // burst.
        _particles.Explosiveness = IsDeparture ? 0.0f : 1.0f;
        
        var particleMat = new ParticleProcessMaterial();
        particleMat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        // Departure particles spawn across the whole pull radius and converge, while arrival
        // particles start near the unit core.
        particleMat.EmissionSphereRadius = IsDeparture ? _radius : 1.0f;
        
        if (IsDeparture)
        {
            // Suction (Inward)
            particleMat.Direction = new Vector3(0, 0, 0);
            // Negative radial acceleration draws particles toward the emitter center, and the
            // tangential term makes them orbit.
            particleMat.RadialAccelMin = -20.0f;
            particleMat.RadialAccelMax = -20.0f;
            particleMat.TangentialAccelMin = 10.0f; // Spin
            particleMat.TangentialAccelMax = 10.0f;
        }
        else
        {
            // Explosion (Outward)
            particleMat.Spread = 180.0f;
            particleMat.InitialVelocityMin = 10.0f;
            particleMat.InitialVelocityMax = 20.0f;
            particleMat.RadialAccelMin = 5.0f;
            particleMat.RadialAccelMax = 5.0f;
        }
        
        // Zero gravity keeps particle paths purely radial or swirling.
        particleMat.Gravity = Vector3.Zero;
        particleMat.ScaleMin = 0.2f;
        particleMat.ScaleMax = 0.5f;
        particleMat.Color = color;
        
        _particles.ProcessMaterial = particleMat;
        
        var mesh = new SphereMesh();
        mesh.Radius = 0.15f;
        mesh.Height = 0.3f;
        _particles.DrawPass1 = mesh;
        
        AddChild(_particles);
        
        // Shockwave ring for explosion
        if (!IsDeparture)
        {
            CreateShockwaveRings(color);
        }
    }

    /// <summary>
    /// Runs only for arrival and adds three torus rings that each expand and remove themselves.
    /// </summary>
    private void CreateShockwaveRings(Color color)
    {
        // 3 shockwave rings for explosion
        for (int i = 0; i < 3; i++)
        {
            var ring = new MeshInstance3D();
            var torusMesh = new TorusMesh();
            torusMesh.InnerRadius = 0.1f;
            torusMesh.OuterRadius = 0.5f;
            ring.Mesh = torusMesh;
            
            var ringMat = new StandardMaterial3D();
            ringMat.AlbedoColor = new Color(color.R, color.G, color.B, 0.7f);
            ringMat.EmissionEnabled = true;
            ringMat.Emission = color;
            ringMat.EmissionEnergyMultiplier = 8.0f;
            ringMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            ringMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
            ring.MaterialOverride = ringMat;
            
            AddChild(ring);
            
            // Staggered expansion animation
            var delay = i * 0.1f;
            var ringTween = CreateTween();
            ringTween.SetParallel();
            
            ring.Scale = Vector3.One * 0.1f;
            // Scale multiplies the 0.5 outer radius, so at level 1 the ring edge reaches 5 units.
            // Ring delays are 0, 0.1 and 0.2 s.
            ringTween.TweenProperty(ring, "scale", Vector3.One * _radius, 0.6f)
                .SetDelay(delay)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.Out);
            
            // Cleanup rings after animation
            GetTree().CreateTimer(delay + 0.6).Timeout += () => {
                // Skips rings that are already freed, for example when the vortex itself was freed
                // before this timer fires.
                if (GodotObject.IsInstanceValid(ring))
                {
                    ring.QueueFree();
                }
            };
        }
    }

    public override void _Process(double delta)
    {
        _timer += (float)delta;
        
        // Suction runs every frame until the node is freed at about 2 s, which outlasts the 1.5 s
        // visuals.
        if (IsDeparture)
        {
            // Sustained vacuum effect
            ApplySuctionForce();
        }
    }

    /// <summary>
    /// Uses a continuous central force that is reapplied each frame, unlike the single impulse of
    /// the explosion.
    /// </summary>
    private void ApplySuctionForce()
    {
        // Find all objects in scene
        foreach (var node in GetAllRigidBodies(GetTree().Root))
        {
            if (node is RigidBody3D rb && rb != Instigator && GodotObject.IsInstanceValid(rb))
            {
                Vector3 direction = (GlobalPosition - rb.GlobalPosition);
                float distance = direction.Length();
                
                // Bodies within 0.1 of the center are skipped, so the direction is never
                // normalized from a near-zero vector.
                if (distance < _radius && distance > 0.1f)
                {
                    Vector3 suctionDir = direction.Normalized();
                    // Force increases as distance decreases (approaching center)
                    float suctionForce = _force * rb.Mass / (distance + 1.0f) * 20.0f;
                    
                    rb.ApplyCentralForce(suctionDir * suctionForce);
                }
            }
        }
    }

    /// <summary>
    /// Called once, deferred from _Ready, so it uses the position the spawner set after AddChild.
    /// </summary>
    private void ApplyExplosionForce()
    {
        int count = 0;
        
        // Find all objects in scene
        foreach (var node in GetAllRigidBodies(GetTree().Root))
        {
            if (node is RigidBody3D rb && rb != Instigator && GodotObject.IsInstanceValid(rb))
            {
                Vector3 direction = (rb.GlobalPosition - GlobalPosition);
                float distance = direction.Length();
                
                // There is no minimum distance. A body exactly at the center normalizes to zero,
                // so its knockback becomes straight up.
                if (distance < _radius)
                {
                    // Calculate knockback direction - upward arc
                    Vector3 horizontalDir = (rb.GlobalPosition - GlobalPosition).Normalized();
                    // Adding 0.3 of Up before normalizing tilts a horizontal push about 17 degrees
                    // upward.
                    Vector3 knockbackDir = horizontalDir + Vector3.Up * 0.3f;
                    knockbackDir = knockbackDir.Normalized();
                    
                    // Force decreases with distance
                    float falloff = 1.0f - (distance / _radius);
                    // At radius 10 and distance 5, falloff is 0.5, so force 30 gives 300. Falloff
                    // reaches zero at the edge.
                    float appliedForce = _force * falloff * 20.0f;
                    
                    // Apply impulse
                    rb.ApplyCentralImpulse(knockbackDir * appliedForce * rb.Mass);
                    count++;
                    
                    // If player, force locomotion disable via ApplyCombatKnockback
                    if (rb is Player player)
                    {
                        // Level 1 gives 15 and level 3 gives 25; this is scaled by the same
                        // falloff before being passed on.
                        float upwardForce = 15.0f + (SkillLevel - 1) * 5.0f;
                        player.ApplyCombatKnockback(knockbackDir * appliedForce, upwardForce * falloff);
                    }
                }
            }
        }
        
        GD.Print($"[PulseStep] Explosion hit {count} objects - {_force * 100f} force, {_radius} radius");
    }

    /// <summary>
    /// Depth-first recursion that yields a node before its children and visits the entire tree on
    /// every call, so the per-frame suction cost grows with scene size.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Node> GetAllRigidBodies(Node root)
    {
        if (root is RigidBody3D)
            yield return root;
            
        foreach (Node child in root.GetChildren())
        {
            foreach (Node n in GetAllRigidBodies(child))
                yield return n;
        }
    }
}
