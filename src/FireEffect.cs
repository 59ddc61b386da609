/*
 * Builds a flame with particles, a flickering light, a small trigger sphere and two 3D sounds, all
 * created in code by CreateFireEffect; nothing happens until that call. Rigid bodies entering the
 * sphere are tracked in bodyChargeTime, and _PhysicsProcess adds elapsed time to each one. When a
 * body reaches CHARGE_TIME, it gets an impulse along the node's up axis, an explosion sound plays
 * and the shared eruptionTimer starts. _Process reads the charge times and eruptionTimer to pick
 * particle and light settings. DestroyFireEffect frees the created children and forgets all
 * tracked bodies.
 */
using Godot;
using System.Linq;
using System.Collections.Generic;

public partial class FireEffect : Node3D
{
    /// <summary>
    /// These fields stay null until CreateFireEffect runs, and DestroyFireEffect sets them back to
    /// null; the per-frame code checks them before use.
    /// </summary>
    private GpuParticles3D particles;
    private OmniLight3D fireLight;
    private Area3D pushArea;
    private string seed;

    private const float CHARGE_TIME = 2.0f; // Time for continuous push before launch
    /// <summary>
    /// Also used as the sizzle sound's MaxDistance, so changing it changes how far away that sound
    /// can be heard.
    /// </summary>
    private const float LAUNCH_IMPULSE = 50.0f; // Impulse for upward launch
    private const float ERUPTION_DURATION = 0.5f; // Duration of eruption after launch
    private AudioStreamPlayer3D sizzleSound; // Sound for charging
    private AudioStreamPlayer3D explodeSound; // Sound for explosion

    // Track charge state for each body
    private Dictionary<RigidBody3D, float> bodyChargeTime = new Dictionary<RigidBody3D, float>();
    /// <summary>
    /// Shared by all bodies: any launch resets it to ERUPTION_DURATION, so back-to-back launches
    /// extend the eruption rather than stacking it.
    /// </summary>
    private float eruptionTimer = 0.0f; // Timer for eruption state

    public void Initialize(string seed)
    {
        this.seed = seed;
    }

    public override void _Ready()
    {
        // Node is created empty; effect is applied via CreateFireEffect
    }

    /// <summary>
    /// Calling this again adds a second set of children and points the fields at the newest set.
    /// </summary>
    public void CreateFireEffect()
    {
        // Create particle effect
        particles = new GpuParticles3D();

        // Configure particles
        particles.Amount = 50;
        particles.Lifetime = 1.5f;
        particles.Explosiveness = 0.1f;
        particles.Randomness = 0.5f;
        // The box starts at (-5,-5,-5) with size (10,30,10), so it reaches y = 25 and keeps tall
        // eruption plumes inside the visible bounds.
        particles.VisibilityAabb = new Aabb(new Vector3(-5, -5, -5), new Vector3(10, 30, 10));

        // Create process material
        var processMaterial = new ParticleProcessMaterial();
        processMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        processMaterial.EmissionSphereRadius = 0.1f;
        processMaterial.Direction = new Vector3(0, 1, 0);
        processMaterial.Spread = 25.0f;
        processMaterial.Flatness = 0.0f;
        processMaterial.InitialVelocityMin = 0.5f;
        processMaterial.InitialVelocityMax = 1.5f;
        // Positive Y gravity makes particles rise; the negative linear acceleration set below
        // slows them along their motion.
        processMaterial.Gravity = new Vector3(0, 0.5f, 0);
        processMaterial.ScaleMin = 0.3f;
        processMaterial.ScaleMax = 0.5f;

        // Create Curve and CurveTexture for scale curve
        var scaleCurve = new Curve();
        // Particles shrink from full size at birth to 20% at the end of their lifetime.
        scaleCurve.AddPoint(new Vector2(0, 1.0f));
        scaleCurve.AddPoint(new Vector2(1, 0.2f));
        processMaterial.ScaleCurve = new CurveTexture { Curve = scaleCurve };

        // Create Gradient and GradientTexture1D for color ramp
        var gradient = new Gradient();
        // Color runs from pale yellow through orange and red to a dark, fully transparent color,
        // so particles fade out as they die.
        gradient.AddPoint(0.0f, new Color(1, 1, 0.5f, 1));
        gradient.AddPoint(0.3f, new Color(1, 0.5f, 0.0f, 1));
        gradient.AddPoint(0.6f, new Color(1, 0.2f, 0.0f, 0.8f));
        gradient.AddPoint(1.0f, new Color(0.1f, 0.05f, 0.0f, 0.0f));
        processMaterial.ColorRamp = new GradientTexture1D { Gradient = gradient };

        processMaterial.LinearAccelMin = -0.5f;
        processMaterial.LinearAccelMax = -0.2f;

        particles.ProcessMaterial = processMaterial;

        // Mesh
        var mesh = new QuadMesh();
        mesh.Size = new Vector2(0.5f, 0.5f);
        particles.DrawPass1 = mesh;

        // Material
        var particleMaterial = new StandardMaterial3D();
        particleMaterial.ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded;
        particleMaterial.Transparency = StandardMaterial3D.TransparencyEnum.Alpha;
        // With additive blending on an unshaded material, overlapping quads brighten each other
        // instead of hiding each other.
        particleMaterial.BlendMode = StandardMaterial3D.BlendModeEnum.Add;
        particleMaterial.BillboardMode = StandardMaterial3D.BillboardModeEnum.Enabled;
        particleMaterial.AlbedoColor = new Color(1, 0.8f, 0.3f, 1);
        particles.MaterialOverride = particleMaterial;

        particles.Emitting = true;

        AddChild(particles);

        // Create OmniLight
        fireLight = new OmniLight3D();
        fireLight.LightColor = new Color(1, 0.4f, 0.1f, 1);
        fireLight.LightEnergy = 2.0f;
        fireLight.OmniRange = 3.0f;
        fireLight.OmniAttenuation = 2.0f;
        AddChild(fireLight);

        // Create Area3D for pushing
        pushArea = new Area3D();
        pushArea.Name = "FirePushArea";
        // These are bitmasks: value 4 sets only physics layer 3, and mask 1 detects only bodies on
        // layer 1.
        pushArea.CollisionLayer = 4; // Fire collision layer
        pushArea.CollisionMask = 1;  // Collide with layer_1 bodies
        pushArea.Monitoring = true;
        var collisionShape = new CollisionShape3D();
        var sphereShape = new SphereShape3D();
        sphereShape.Radius = 0.3f;
        collisionShape.Shape = sphereShape;
        pushArea.AddChild(collisionShape);
        AddChild(pushArea);

        // Connect body signals
        pushArea.BodyEntered += OnBodyEntered;
        pushArea.BodyExited += OnBodyExited;

        // Create sizzle sound
        sizzleSound = new AudioStreamPlayer3D();
        sizzleSound.Stream = GD.Load<AudioStream>("res://assets/audio/sizzle.mp3");
        sizzleSound.MaxDistance = LAUNCH_IMPULSE;
        sizzleSound.UnitSize = 5.0f;
        sizzleSound.VolumeDb = 5.0f;
        sizzleSound.AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseSquareDistance;
        AddChild(sizzleSound);

        // Create explode sound
        explodeSound = new AudioStreamPlayer3D();
        explodeSound.Stream = GD.Load<AudioStream>("res://assets/audio/chunky_rock_explode.mp3");
        explodeSound.MaxDistance = 100.0f;
        explodeSound.UnitSize = 10.0f;
        explodeSound.VolumeDb = 10.0f;
        explodeSound.AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseSquareDistance;
        AddChild(explodeSound);
    }

    /// <summary>
    /// QueueFree frees each child at the end of the frame, and nulling the fields makes _Process
    /// skip them. The IsInstanceValid checks skip children that are already gone.
    /// </summary>
    public void DestroyFireEffect()
    {
        // Clean up resources to prevent memory leaks
        if (particles != null && GodotObject.IsInstanceValid(particles))
        {
            particles.QueueFree();
            particles = null;
        }
        if (fireLight != null && GodotObject.IsInstanceValid(fireLight))
        {
            fireLight.QueueFree();
            fireLight = null;
        }
        if (pushArea != null && GodotObject.IsInstanceValid(pushArea))
        {
            pushArea.QueueFree();
            pushArea = null;
        }
        if (sizzleSound != null && GodotObject.IsInstanceValid(sizzleSound))
        {
            sizzleSound.QueueFree();
            sizzleSound = null;
        }
        if (explodeSound != null && GodotObject.IsInstanceValid(explodeSound))
        {
            explodeSound.QueueFree();
            explodeSound = null;
        }
        // Clear charge tracking to prevent orphaned timers
        bodyChargeTime.Clear();
    }

    private void OnBodyEntered(Node3D body)
    {
        // The ContainsKey check keeps an existing charge when the signal repeats. The sound starts
        // only if it is not already playing, so several bodies share one sizzle.
        if (body is RigidBody3D rigidBody && !bodyChargeTime.ContainsKey(rigidBody))
        {
            bodyChargeTime[rigidBody] = 0.0f;
            if (sizzleSound != null && !sizzleSound.Playing)
            {
                sizzleSound.Play();
            }
        }
    }

    private void OnBodyExited(Node3D body)
    {
        if (body is RigidBody3D rigidBody && bodyChargeTime.ContainsKey(rigidBody))
        {
            bodyChargeTime.Remove(rigidBody);
            // Stop sizzing if no bodies are in the area
            if (bodyChargeTime.Count == 0 && sizzleSound != null && sizzleSound.Playing)
            {
                sizzleSound.Stop();
            }
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // Process charging for all bodies in bodyChargeTime
        foreach (var kvp in bodyChargeTime.ToArray())
        {
            var body = kvp.Key;
            float chargeTime = kvp.Value;
            // A body freed while inside the area is removed here, because its exit may never reach
            // OnBodyExited.
            if (body != null && GodotObject.IsInstanceValid(body))
            {
                // Increase charge time
                chargeTime += (float)delta;
                if (chargeTime >= CHARGE_TIME)
                {
                    // Launch upward after 2 seconds
                    Vector3 launchDirection = GlobalTransform.Basis.Y;
                    body.ApplyCentralImpulse(launchDirection * LAUNCH_IMPULSE);

                    // Start eruption timer
                    eruptionTimer = ERUPTION_DURATION;

                    // Stop sizzle sound before the explosion
                    if (sizzleSound != null && sizzleSound.Playing)
                    {
                        sizzleSound.Stop();
                    }

                    // Play explode sound once
                    if (explodeSound != null)
                    {
                        explodeSound.Play();
                    }

                    // Reset charge time for repeated charging
                    bodyChargeTime[body] = 0.0f;

                    // Restart sizzle sound for new charge cycle
                    if (sizzleSound != null)
                    {
                        // Both sounds use separate players, so the new sizzle overlaps the
                        // explosion that just started.
                        sizzleSound.Play();
                    }
                }
                else
                {
                    bodyChargeTime[body] = chargeTime;
                }
            }
            else
            {
                // Body is invalid; remove it
                bodyChargeTime.Remove(body);
            }
        }

        // Update eruption timer
        if (eruptionTimer > 0)
        {
            // The timer can drop slightly below zero; isErupting only tests for a value above
            // zero.
            eruptionTimer -= (float)delta;
        }
    }

    /// <summary>
    /// Progress comes from the body closest to launch. For example, a maximum charge of 1.0 s gives
    /// progress 0.5, which sets Amount to 30, Spread to 17.5 and velocity to 0.35–1.0.
    /// </summary>
    public override void _Process(double delta)
    {
        // Find maximum charge time among bodies
        float maxChargeTime = 0.0f;
        foreach (var charge in bodyChargeTime.Values)
        {
            if (charge > maxChargeTime) maxChargeTime = charge;
        }
        float chargeProgress = Mathf.Clamp(maxChargeTime / CHARGE_TIME, 0.0f, 1.0f);
        bool isErupting = eruptionTimer > 0;

        // Update particle emitter
        if (particles != null)
        {
            // The eruption check comes first, so it overrides charge-based visuals. Because
            // launched bodies restart at zero charge, the normal branch returns once the timer
            // runs out.
            if (isErupting)
            {
                // Eruption state
                particles.Amount = 200;
                particles.Emitting = true;
                particles.Lifetime = 2.0f;
                if (particles.ProcessMaterial is ParticleProcessMaterial processMaterial)
                {
                    processMaterial.Spread = 30.0f;
                    processMaterial.InitialVelocityMin = 8.0f;
                    processMaterial.InitialVelocityMax = 15.0f;
                    processMaterial.Gravity = new Vector3(0, 2, 0);
                }
            }
            else if (chargeProgress >= 0.9f) // 1.8s as 90% of charge time
            {
                particles.Emitting = false;
                particles.Lifetime = 1.5f; // Reset lifetime
            }
            else
            {
                particles.Emitting = true;
                // The value is cast to int, which truncates the result: progress 0.3 gives 38.
                particles.Amount = (int)Mathf.Lerp(50, 10, chargeProgress);
                particles.Lifetime = 1.5f; // Reset lifetime
                if (particles.ProcessMaterial is ParticleProcessMaterial processMaterial)
                {
                    processMaterial.Spread = Mathf.Lerp(25.0f, 10.0f, chargeProgress);
                    processMaterial.InitialVelocityMin = Mathf.Lerp(0.5f, 0.2f, chargeProgress);
                    processMaterial.InitialVelocityMax = Mathf.Lerp(1.5f, 0.5f, chargeProgress);
                    processMaterial.Gravity = new Vector3(0, 0.5f, 0); // Reset gravity
                }
            }
        }

        // Update light
        if (fireLight != null)
        {
            if (isErupting)
            {
                // Bright, golden light during eruption
                fireLight.LightEnergy = 10.0f;
                fireLight.LightColor = new Color(1, 1, 0.8f, 1);
            }
            else if (chargeProgress >= 0.9f)
            {
                // Red pulse at full charge
                float pulseEnergy = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() * 0.05f);
                fireLight.LightEnergy = pulseEnergy;
                fireLight.LightColor = new Color(1, 0.2f, 0, 1);
            }
            else
            {
                // Original fire light
                float noise1 = Mathf.Sin(Time.GetTicksMsec() * 0.01f);
                float noise2 = Mathf.Sin(Time.GetTicksMsec() * 0.023f);
                fireLight.LightEnergy = 1.5f + 0.5f * noise1 + 0.3f * noise2;
                fireLight.LightColor = new Color(1, 0.4f, 0.1f, 1);
            }
        }
    }
}
