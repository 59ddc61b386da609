/*
 * Builds a small cartoon character at runtime from primitive meshes and rigid bodies, then drives
 * all of its cosmetic effects: skin materials, one attachment at a time, a shield bubble, a laser
 * beam with a plasma stream, combat glow, trails, an infection label and a shatter dissolve.
 * Initialize must run first, because it stores the physics flag and parent body path and calls
 * BuildCharacter, which creates every child that the public setters and _Process later reach
 * through fields. With physics on and a parent path given, the antenna and limb joints are created
 * in a deferred call, after the parts have been added. Each frame, _Process updates the infection
 * label, fades a shield flash, moves the laser and aims the plasma particles at the locked target.
 * Skin, colour, comet and glow calls all go through ApplyMaterialToAllParts, so whichever of them
 * ran last decides how the body looks.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class PlayerVisuals : Node3D
{
    /// <summary>
    /// Base size of the head. The head mesh uses 0.8 of it and the torso 0.6, and BuildAntenna and
    /// SetupAntennaJoints repeat the 0.8 factor to find the top of the head, so changing it moves
    /// the antennas and their joints together.
    /// </summary>
    private float _sphereRadius = 0.8f;
    /// <summary>
    /// Capsule radius of an antenna stick; the antenna collision capsule is 1.5 times this value.
    /// </summary>
    private float _antennaStickRadius = 0.05f;
    /// <summary>
    /// Stick height. The stick mesh and collision are centred at 0.15 and the tip at 0.3, so those
    /// offsets assume this stays 0.3.
    /// </summary>
    private float _antennaStickHeight = 0.3f;
    private float _antennaTipRadius = 0.1f;
    private float _eyeRadius = 0.25f;
    /// <summary>
    /// Albedo for every body part at build time. SetBodyColor overwrites it, skin shaders leave it
    /// unchanged, and CreateShatterParticles reads it to colour the dissolve particles.
    /// </summary>
    private Color _bodyColor = new Color(0.95f, 0.95f, 0.95f);
    private Color _eyeColor = new Color(0.2f, 0.6f, 1.0f);
    /// <summary>
    /// Head mesh. The face manager draws onto it, and head-mounted attachments are parented to it,
    /// so they inherit its flattened scale.
    /// </summary>
    private MeshInstance3D _sphereMesh;
    /// <summary>
    /// Antennas, arms and legs are RigidBody3D nodes, so Shatter can release them into the physics
    /// simulation. Without physics they stay frozen and have no collision.
    /// </summary>
    private RigidBody3D _leftAntenna;
    private RigidBody3D _rightAntenna;
    private MeshInstance3D _torsoMesh;
    private RigidBody3D _leftArm;
    private RigidBody3D _rightArm;
    private RigidBody3D _leftLeg;
    private RigidBody3D _rightLeg;
    /// <summary>
    /// Receives the head mesh and body colour at build time, and SetBodyColor updates it.
    /// </summary>
    private FaceManager _faceManager;
    /// <summary>
    /// Holds every ConeTwistJoint3D that is created, so Shatter can free them all before it lets
    /// the parts fly loose.
    /// </summary>
    private List<ConeTwistJoint3D> _joints = new List<ConeTwistJoint3D>();

    /// <summary>
    /// Shield bubble shared by the flash, permanent, combat and laser shield modes. Each mode
    /// writes its own colour into the same override material.
    /// </summary>
    private MeshInstance3D _shieldMesh;
    /// <summary>
    /// True while the bubble is shown, whether by a timed flash or a permanent mode.
    /// </summary>
    private bool _shieldEnabled = false;
    /// <summary>
    /// Seconds left in the current flash. It only counts down while the shield is not permanently
    /// on.
    /// </summary>
    private float _shieldTimer = 0.0f;
    /// <summary>
    /// A flash lasts this many seconds. The alpha in _Process falls from 0.7 to 0 across this span.
    /// </summary>
    private const float SHIELD_FLASH_DURATION = 0.3f;
    /// <summary>
    /// When true, _Process leaves the shield alone, so it stays at its set alpha with no fade.
    /// IsShieldActive reports this flag.
    /// </summary>
    private bool _shieldPermanentlyOn = false;

    // Laser properties
    private MeshInstance3D _laserBeam;
    /// <summary>
    /// Particles along the beam. UpdateLaser places them at the beam midpoint and stretches their
    /// emission box to the beam length.
    /// </summary>
    private GpuParticles3D _laserParticles;
    /// <summary>
    /// Burst emitter that UpdateLaser and the plasma code in _Process move onto the target each
    /// frame.
    /// </summary>
    private GpuParticles3D _laserImpactParticles;
    /// <summary>
    /// Light placed at the beam start by UpdateLaser and recoloured by SetLaserColor.
    /// </summary>
    private OmniLight3D _laserLight;
    /// <summary>
    /// Plasma stream emitter built by CreateWaterEffect. SetLaserActive starts and stops it, and
    /// _Process turns it toward the locked target.
    /// </summary>
    private GpuParticles3D _waterParticles; // Renamed functionality to Plasma
    /// <summary>
    /// Ember emitter that SetCombatShield toggles. Its call is guarded, so nothing happens while
    /// the field is null.
    /// </summary>
    private GpuParticles3D _combatAuraParticles;
    /// <summary>
    /// Red shadow-casting light that only SetCombatGlow shows or hides.
    /// </summary>
    private OmniLight3D _combatLight;
    /// <summary>
    /// Created near the end of BuildCharacter. Every trail setter checks it for null, so calls made
    /// before Initialize do nothing.
    /// </summary>
    private TrailEffects _trailEffects;
    /// <summary>
    /// Forwards the trail name unchanged; it does nothing until BuildCharacter has created the
    /// trail node.
    /// </summary>
    public void SetTrail(string trailName)
    {
        if (_trailEffects != null) _trailEffects.SetTrail(trailName);
    }

    public void SetTrailColor(Color color)
    {
        if (_trailEffects != null) _trailEffects.SetTrailColor(color);
    }

    public void SetTrailActive(bool active)
    {
        if (_trailEffects != null) _trailEffects.SetTrailActive(active);
    }
    /// <summary>
    /// Starts or stops the boost trail particles without touching the body materials.
    /// </summary>
    public void SetBoostTrailEmitting(bool emitting)
    {
        if (_trailEffects != null) _trailEffects.SetBoostTrailEmitting(emitting);
    }
    /// <summary>
    /// Turning comet mode on both starts the comet trail and puts the Comet shader on every body
    /// part. Turning it off only stops the trail, so the body keeps the comet look until another
    /// colour, skin or glow call replaces it.
    /// </summary>
    public void SetCometMode(bool active)
    {
        if (_trailEffects != null) _trailEffects.SetCometTrailActive(active);
        
        if (active)
        {
            // Apply Comet Shader to body
            var cometMat = GetSkinShader("Comet");
            // A fresh ShaderMaterial is built on every activation, because GetSkinShader compiles
            // new shader code each time it is called.
            if (cometMat != null) ApplyMaterialToAllParts(cometMat);
        }
    }
    /// <summary>
    /// The start, loop and stop players are created in CreateLaserBeam. The loop player is started
    /// from a timer in SetLaserActive, and the stop player plays when the laser is switched off.
    /// </summary>
    private AudioStreamPlayer3D _laserStartSound;
    private AudioStreamPlayer3D _laserLoopSound;
    private AudioStreamPlayer3D _laserStopSound;
    /// <summary>
    /// Gate for UpdateLaser and for the delayed loop-sound callback, which rechecks it so a quick
    /// off after on does not start the loop.
    /// </summary>
    private bool _laserActive = false;
    /// <summary>
    /// SetLaserActive sets this and _laserLockedTarget to the same node and clears them together.
    /// The beam and plasma code read only the locked one.
    /// </summary>
    private Node3D _laserTarget = null;
    private Node3D _laserLockedTarget = null; // Target locked when laser is activated
    /// <summary>
    /// Default red. SetLaserColor replaces it, and CreateLaserBeam reads it when building the beam
    /// materials, particles and light.
    /// </summary>
    private Color _laserColor = new Color(1.0f, 0.2f, 0.2f);
    /// <summary>
    /// Grows by twice the frame delta while the laser runs, and UpdateLaser uses it as the vertical
    /// UV offset that makes the mid beam texture scroll.
    /// </summary>
    private float _laserAnimationTime = 0.0f;

    // Attachment 
    private Node3D _currentAttachment;

    /// <summary>
    /// Decides in CreateAntennaPart and CreateLimb whether parts are simulated with damping or
    /// frozen with no collision layers.
    /// </summary>
    private bool _physicsEnabled = false;
    /// <summary>
    /// NodeA for every joint. Joints are created only when this is non-null and physics is on.
    /// </summary>
    private NodePath _parentBodyPath;

    /// <summary>
    /// Billboarded text above the head showing infection as a percentage, with a dark quad behind
    /// it.
    /// </summary>
    private Label3D _infectionLabel;

    /// <summary>
    /// Entry point that must run before any other public method, since the shield, laser and parts
    /// exist only after BuildCharacter.
    /// </summary>
    public void Initialize(bool physicsEnabled, NodePath parentBodyPath = null)
    {
        _physicsEnabled = physicsEnabled;
        _parentBodyPath = parentBodyPath;
        BuildCharacter();
    }

    /// <summary>
    /// Runs once per frame. It works through the label, the shield fade, the laser and then the
    /// plasma aim in that order, so the plasma block's impact placement and turquoise colour are
    /// the last ones applied in a frame.
    /// </summary>
    public override void _Process(double delta)
    {
        // Update Infection Label
        var parent = GetParent() as Player;
        // The label only updates when the direct parent is a Player. Under any other parent the
        // label keeps whatever state it last had.
        if (parent != null)
        {
            // Values at or below 0.01 count as no infection and hide the label.
            if (parent.SwarmInfection > 0.01f)
            {
                if (_infectionLabel != null)
                {
                    _infectionLabel.Visible = true;
                    // F0 rounds to whole percent; for example, 0.372 becomes 37%.
                    _infectionLabel.Text = $"{parent.SwarmInfection * 100:F0}%";
                    
                    // Always visible, modulated by glitch effect but never invisible
                    _infectionLabel.Modulate = Colors.White;
                    
                    // The clamp keeps the shake bounded even if the infection value goes outside 0
                    // to 1.
                    float factor = Mathf.Clamp(parent.SwarmInfection, 0f, 1f);
                    
                    // Glitch effect for position only
                    if (factor > 0.5f)
                    {
                        // Shake grows from 0 at half infection to 0.05 at full. At 0.9 the shake
                        // is 0.04, so each axis jitters within ±0.04 around (0, 1.5, 0), and the
                        // position is re-randomised every frame.
                        float shake = (factor - 0.5f) * 0.1f;
                        _infectionLabel.Position = new Vector3((float)GD.RandRange(-shake, shake), 1.5f + (float)GD.RandRange(-shake, shake), (float)GD.RandRange(-shake, shake));
                    }
                    else
                    {
                        // At or below half infection the label sits steady at its resting height.
                        _infectionLabel.Position = new Vector3(0, 1.5f, 0);
                    }
                }
            }
            else
            {
                if (_infectionLabel != null) _infectionLabel.Visible = false;
            }
        }

        // Shield flash update
        if (_shieldEnabled && !_shieldPermanentlyOn)
        {
            // Only a timed flash counts down; a permanent shield skips this whole block.
            _shieldTimer -= (float)delta;
            // When the timer runs out the bubble hides. Otherwise alpha drops in a straight line
            // from 0.7; for example, 0.15 s left gives 0.5 × 0.7 = 0.35.
            if (_shieldTimer <= 0.0f)
            {
                _shieldEnabled = false;
                _shieldMesh.Visible = false;
            }
            else
            {
                // Flash effect: fade out over SHIELD_FLASH_DURATION
                float alpha = Mathf.Clamp(_shieldTimer / SHIELD_FLASH_DURATION, 0.0f, 1.0f) * 0.7f;
                var mat = _shieldMesh.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
                if (mat != null)
                {
                    // Resets the colour to cyan each frame, so a flash always shows cyan whatever
                    // colour a combat shield left behind.
                    mat.AlbedoColor = new Color(0.2f, 0.8f, 1.0f, alpha);
                }
            }
        }

        // Runs before the plasma block, which then moves the impact emitter again and recolours
        // it.
        UpdateLaser(delta);

        // Plasma particles aim at the locked target while emitting
        if (_waterParticles != null && _waterParticles.Emitting)
        {
            // The re-aim depends on the process material being a ParticleProcessMaterial, which
            // CreateWaterEffect assigns.
            var mat = _waterParticles.ProcessMaterial as ParticleProcessMaterial;
            if (mat != null)
            {
                if (_laserLockedTarget != null && Godot.GodotObject.IsInstanceValid(_laserLockedTarget))
                {
                    // LookAt points local -Z at the target, which is the process material's
                    // Direction. Because the particles are not in local coordinates, particles
                    // already emitted keep their paths when the emitter turns.
                    _waterParticles.LookAt(_laserLockedTarget.GlobalPosition);
                }
            }
            
            // Handle Impact
             if (_laserLockedTarget != null && Godot.GodotObject.IsInstanceValid(_laserLockedTarget))
            {
                // With no locked target, or a freed one, the impact burst is switched off instead.
                if (_laserImpactParticles != null)
                {
                    _laserImpactParticles.GlobalPosition = _laserLockedTarget.GlobalPosition;
                    // Set every frame, so the burst stays on for as long as the plasma emits at a
                    // valid target.
                    _laserImpactParticles.Emitting = true; // Keep running while beam is there
                    
                    var impactMat = _laserImpactParticles.ProcessMaterial as ParticleProcessMaterial;
                    if (impactMat != null)
                    {
                        // Turquoise plasma color
                        impactMat.Color = new Color(0.2f, 1.0f, 1.0f, 1.0f); 
                        // These scale and colour values overwrite those set in CreateLaserBeam and
                        // SetLaserColor while the plasma runs.
                        impactMat.ScaleMin = 0.3f;
                        impactMat.ScaleMax = 0.6f;
                    }
                }
            }
            else 
            {
                if (_laserImpactParticles != null) _laserImpactParticles.Emitting = false;
            }
        }
    }

    /// <summary>
    /// Sets both the permanent and enabled flags, so _Process never fades a combat shield. Turning
    /// it off hides the bubble even if SetShieldActive had turned it on, since all modes share the
    /// same mesh and flags.
    /// </summary>
    public void SetCombatShield(bool active)
    {
        _shieldPermanentlyOn = active;
        _shieldEnabled = active;
        _shieldMesh.Visible = active;

        // The colour swap only happens when the override material is a StandardMaterial3D, which
        // CreateShield assigns.
        var mat = _shieldMesh.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
        if (mat != null)
        {
            if (active)
            {
                // Deep red combat shield
                mat.AlbedoColor = new Color(1.0f, 0.2f, 0.2f, 0.3f); 
                // The emission also turns red here. SetShieldActive and ActivateShieldFlash change
                // only the albedo, so the emission stays red until this method runs with false.
                mat.Emission = new Color(1.0f, 0.2f, 0.2f);
            }
            else
            {
                // Restore default
                mat.AlbedoColor = new Color(0.2f, 0.8f, 1.0f, 0.0f);
                // Restores the cyan emission from CreateShield, with alpha 0 so the material is
                // fully clear.
                mat.Emission = new Color(0.4f, 0.9f, 1.0f);
            }
        }
        
        // Combat Aura
        if (_combatAuraParticles != null)
        {
            // Guarded because the aura emitter may not exist.
            _combatAuraParticles.Emitting = active;
        }
    }

    /// <summary>
    /// Turning the glow on replaces every body material with one emissive red material. Turning it
    /// off only hides the light, so the body stays red until another material call.
    /// </summary>
    public void SetCombatGlow(bool active)
    {
        if (active)
        {
            // Turn entire body deep red to show "Hacker" mode
            var mat = new StandardMaterial3D();
            mat.AlbedoColor = new Color(1.0f, 0.0f, 0.0f); // Deep Red
            mat.EmissionEnabled = true;
            mat.Emission = new Color(1.0f, 0.0f, 0.0f);
            // An energy multiplier of 5 makes the red look self-lit even in dark scenes.
            mat.EmissionEnergyMultiplier = 5.0f;

            ApplyMaterialToAllParts(mat);
        }
        
        // Combat Light
        if (_combatLight != null)
        {
            _combatLight.Visible = active;
        }
    }

    /// <summary>
    /// Order matters. The head is built first because the face manager and BuildAntenna both read
    /// it, the shield and laser are built before anything can toggle them, and the trail node comes
    /// after the meshes.
    /// </summary>
    private void BuildCharacter()
    {
        // Main sphere body  
        _sphereMesh = new MeshInstance3D();
        var sphereMeshRes = new SphereMesh();
        // The radius comes to 0.64 and the height to 1.28. After the 0.7 Y scale the head is about
        // 0.9 tall, centred at 0.3, so its top sits at 0.748.
        sphereMeshRes.Radius = _sphereRadius * 0.8f; // Smaller body
        sphereMeshRes.Height = _sphereRadius * 2 * 0.8f;
        _sphereMesh.Mesh = sphereMeshRes;
        _sphereMesh.Position = new Vector3(0, 0.3f, 0);
        _sphereMesh.Scale = new Vector3(1.0f, 0.7f, 1.0f); // Flatten slightly

        // A single material instance is shared by head and torso; changing its colour affects both
        // until ApplyMaterialToAllParts replaces them.
        var bodyMaterial = new StandardMaterial3D();
        bodyMaterial.AlbedoColor = _bodyColor;
        _sphereMesh.SetSurfaceOverrideMaterial(0, bodyMaterial);
        _sphereMesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
        AddChild(_sphereMesh);

        // Torso
        _torsoMesh = new MeshInstance3D();
        var torsoMeshRes = new SphereMesh();
        // Radius 0.48 and height 0.96, squashed to about 0.77 tall by the 0.8 Y scale, and centred
        // 0.25 below the origin.
        torsoMeshRes.Radius = _sphereRadius * 0.6f;
        torsoMeshRes.Height = _sphereRadius * 2 * 0.6f;
        _torsoMesh.Mesh = torsoMeshRes;
        _torsoMesh.Position = new Vector3(0, -0.25f, 0);
        _torsoMesh.Scale = new Vector3(1.0f, 0.8f, 1.0f);
        _torsoMesh.SetSurfaceOverrideMaterial(0, bodyMaterial);
        _torsoMesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
        AddChild(_torsoMesh);

        // Face manager for eyes, brow, and mouth
        _faceManager = new FaceManager();
        // Added before ApplyFaceToMesh so the face manager is already in the tree when it receives
        // the head mesh.
        AddChild(_faceManager);
        _faceManager.ApplyFaceToMesh(_sphereMesh, _bodyColor);

        // Antenna (visible, connected to body)
        BuildAntenna();

        // Arms and legs
        BuildArmsAndLegs();

        // Shield
        CreateShield();

        // Laser beam
        CreateLaserBeam();

        // Water effect
        CreateWaterEffect();

        // Combat systems
        CreateCombatLight();
        
        // Trail Effects
        _trailEffects = new TrailEffects();
        AddChild(_trailEffects);

        // Built last, so it shows up as a late child of this node.
        CreateInfectionLabel();
    }

    private void CreateInfectionLabel()
    {
        // Text starts empty and is filled in by _Process once infection passes 0.01.
        _infectionLabel = new Label3D();
        _infectionLabel.Text = "";
        _infectionLabel.PixelSize = 0.005f;
        _infectionLabel.Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
        _infectionLabel.Position = new Vector3(0, 1.5f, 0); // Above head
        // This initial red is replaced by white on every frame that the label is shown.
        _infectionLabel.Modulate = new Color(1, 0, 0, 1);
        _infectionLabel.OutlineRenderPriority = 10;
        _infectionLabel.OutlineModulate = new Color(0, 0, 0, 1);
        _infectionLabel.FontSize = 64;
        AddChild(_infectionLabel);
        
        // Dark background
        var bg = new MeshInstance3D();
        // 1.5 × 0.8 backdrop quad, sized for large text with a PixelSize of 0.005 and a FontSize
        // of 64.
        var quad = new QuadMesh();
        quad.Size = new Vector2(1.5f, 0.8f); 
        bg.Mesh = quad;
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(0f, 0f, 0f, 0.5f); // Semi-transparent to prevent occlusion culling issues
        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        // Both faces are drawn, so the backdrop shows from either side.
        mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled; // Two-sided
        mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        bg.SetSurfaceOverrideMaterial(0, mat);
        bg.Position = new Vector3(0, 0, -0.01f); // Slightly behind text
        // Parented to the label so it follows every position change, including the glitch shake.
        _infectionLabel.AddChild(bg);
    }

    private void BuildAntenna()
    {
        // One capsule, one tip sphere and one material are shared by both antennas, so editing any
        // of these resources changes both.
        var capsuleMesh = new CapsuleMesh();
        capsuleMesh.Radius = _antennaStickRadius;
        capsuleMesh.Height = _antennaStickHeight;

        var tipSphere = new SphereMesh();
        tipSphere.Radius = _antennaTipRadius;

        var antennaMaterial = new StandardMaterial3D();
        antennaMaterial.AlbedoColor = _bodyColor;

        // Better attachment points for "antenna state" - higher up the sphere
        float topHeight = _sphereMesh.Position.Y + (_sphereRadius * 0.8f * 0.7f);
        
        // The top of the head is 0.3 + 0.8 × 0.8 × 0.7 = 0.748. The antennas sit at x = ±0.3 at
        // that height, tilted ±0.4 rad about Z into a V.
        _leftAntenna = CreateAntennaPart("LeftAntenna", 
            new Vector3(-0.3f, topHeight, 0),
            new Vector3(0, 0, 0.4f), // Rotated more for "V" shape
            capsuleMesh, tipSphere, antennaMaterial);
        AddChild(_leftAntenna);

        _rightAntenna = CreateAntennaPart("RightAntenna",
            new Vector3(0.3f, topHeight, 0),
            new Vector3(0, 0, -0.4f),
            capsuleMesh, tipSphere, antennaMaterial);
        AddChild(_rightAntenna);

        // Joints are built on a deferred call so both antennas are already in the tree before
        // GetPath reads their paths.
        if (_physicsEnabled && _parentBodyPath != null)
        {
            CallDeferred(MethodName.SetupAntennaJoints);
        }
    }

    /// <summary>
    /// Builds a rigid body whose pivot is at its base: the stick is centred half its height above
    /// the origin and the tip sits at the far end.
    /// </summary>
    private RigidBody3D CreateAntennaPart(string name, Vector3 position, Vector3 rotation, CapsuleMesh stickMesh, SphereMesh tipMesh, StandardMaterial3D material)
    {
        var part = new RigidBody3D();
        part.Name = name;
        part.Position = position;
        part.Rotation = rotation;

        // Light mass with no gravity and strong damping lets an antenna wobble on its joint
        // without falling or drifting away.
        if (_physicsEnabled)
        {
            // Use physics with high damping and no gravity effect
            part.Mass = 0.05f;
            part.GravityScale = 0; // No gravity - wobbly but contained
            part.LinearDamp = 1.5f;
            part.AngularDamp = 1.5f;
            // Continuous collision detection keeps these small, fast-moving parts from passing
            // through colliders between physics steps.
            part.ContinuousCd = true;
        }
        else
        {
            // Freeze it completely
            part.Freeze = true;
            // A frozen part with no layers or mask is purely decorative and never touches the
            // physics world.
            part.CollisionLayer = 0;
            part.CollisionMask = 0;
        }

        // Visual mesh - fully opaque, outward facing
        var meshInstance = new MeshInstance3D();
        meshInstance.Mesh = stickMesh;
        // 0.15 is half the 0.3 stick height, so the capsule starts at the body's origin.
        meshInstance.Position = new Vector3(0, 0.15f, 0);
        meshInstance.SetSurfaceOverrideMaterial(0, material);
        part.AddChild(meshInstance);

        // Tip sphere 
        var tipInstance = new MeshInstance3D();
        tipInstance.Mesh = tipMesh;
        tipInstance.Position = new Vector3(0, 0.3f, 0);
        tipInstance.SetSurfaceOverrideMaterial(0, material);
        part.AddChild(tipInstance);

        // Collision
        var collision = new CollisionShape3D();
        var shape = new CapsuleShape3D();
        // Collision is 1.5 times thicker than the visible stick and shares its height and offset.
        shape.Radius = _antennaStickRadius * 1.5f;
        shape.Height = _antennaStickHeight;
        collision.Shape = shape;
        collision.Position = new Vector3(0, 0.15f, 0);
        part.AddChild(collision);

        return part;
    }



    private void SetupAntennaJoints()
    {
        // Antenna Joints (Connect to Top Sphere)
        float topHeight = _sphereMesh.Position.Y + (_sphereRadius * 0.8f * 0.7f);

        // Left Antenna Joint
        var leftJoint = new ConeTwistJoint3D();
        // Uses the same 0.748 height as BuildAntenna, so each joint sits exactly at its antenna's
        // base.
        leftJoint.NodeA = _parentBodyPath;
        leftJoint.NodeB = _leftAntenna.GetPath();
        leftJoint.Position = new Vector3(-0.3f, topHeight, 0);
        // Swing is 1.0 rad, and twist is limited to 0.3 rad about the stick axis. Softness and
        // relaxation keep the motion loose.
        leftJoint.SetParam(ConeTwistJoint3D.Param.SwingSpan, 1.0f);
        leftJoint.SetParam(ConeTwistJoint3D.Param.TwistSpan, 0.3f);
        leftJoint.SetParam(ConeTwistJoint3D.Param.Bias, 0.3f);
        leftJoint.SetParam(ConeTwistJoint3D.Param.Softness, 0.8f);
        leftJoint.SetParam(ConeTwistJoint3D.Param.Relaxation, 1.0f);
        // Added as a child of this node, so its Position is in the same space as the antenna
        // positions.
        AddChild(leftJoint);
        // Recorded so Shatter can free it.
        _joints.Add(leftJoint);

        // Right Antenna Joint  
        var rightJoint = new ConeTwistJoint3D();
        rightJoint.NodeA = _parentBodyPath;
        rightJoint.NodeB = _rightAntenna.GetPath();
        rightJoint.Position = new Vector3(0.3f, topHeight, 0); // Match the new offset
        rightJoint.SetParam(ConeTwistJoint3D.Param.SwingSpan, 1.0f);
        rightJoint.SetParam(ConeTwistJoint3D.Param.TwistSpan, 0.3f);
        rightJoint.SetParam(ConeTwistJoint3D.Param.Bias, 0.3f);
        rightJoint.SetParam(ConeTwistJoint3D.Param.Softness, 0.8f);
        rightJoint.SetParam(ConeTwistJoint3D.Param.Relaxation, 1.0f);
        AddChild(rightJoint);
        _joints.Add(rightJoint);
    }

    private void BuildArmsAndLegs()
    {
        // One material shared by all four limbs until a later material call replaces it.
        var limbMaterial = new StandardMaterial3D();
        limbMaterial.AlbedoColor = _bodyColor;

        // Arms are small and stay close to body
        float armRadius = 0.12f;
        // Arms and legs are both 0.12 thick. The legs are 0.05 longer.
        float armLength = 0.35f;
        
        // Legs are slightly longer to keep character tall and cute
        float legRadius = 0.12f;
        float legLength = 0.4f;

        // Arm shape
        var armCapsule = new CapsuleMesh();
        // Both arms share this capsule, and both legs share the leg capsule below.
        armCapsule.Radius = armRadius;
        armCapsule.Height = armLength;

        // Leg shape
        var legCapsule = new CapsuleMesh();
        legCapsule.Radius = legRadius;
        legCapsule.Height = legLength;

        var tipSphere = new SphereMesh();
        // Tip radius comes to 0.156 and is reused on the legs too, so every limb ends in the same
        // ball.
        tipSphere.Radius = armRadius * 1.3f;

        // Attachment points - closer to body rim for smaller arms
        float armAttachX = 0.5f; // Closer to body
        // SetupLimbJoints repeats these attach coordinates, so any change here must be copied
        // there or the joints will not sit at the limb tops.
        float armAttachY = -0.15f; // Higher on body
        
        float legAttachX = 0.2f;
        float legAttachY = -0.55f;
        float legAttachZ = 0.0f;

        // LEFT ARM - small, slightly angled
        _leftArm = CreateLimb("LeftArm", new Vector3(-armAttachX, armAttachY, 0), 
            armCapsule, tipSphere, limbMaterial, armLength);
        // Set after CreateLimb, so the tilt applies around the top of the limb. Arms splay ±0.3
        // rad and legs ±0.1 rad.
        _leftArm.Rotation = new Vector3(0, 0, 0.3f);
        AddChild(_leftArm);

        // RIGHT ARM - small, slightly angled
        _rightArm = CreateLimb("RightArm", new Vector3(armAttachX, armAttachY, 0), 
            armCapsule, tipSphere, limbMaterial, armLength);
        _rightArm.Rotation = new Vector3(0, 0, -0.3f); // Slightly angled for natural look
        AddChild(_rightArm);

        // LEFT LEG - vertical, short
        _leftLeg = CreateLimb("LeftLeg", new Vector3(-legAttachX, legAttachY, legAttachZ), 
            legCapsule, tipSphere, limbMaterial, legLength);
        _leftLeg.Rotation = new Vector3(0, 0, 0.1f);
        AddChild(_leftLeg);

        // RIGHT LEG - vertical, short
        _rightLeg = CreateLimb("RightLeg", new Vector3(legAttachX, legAttachY, legAttachZ), 
            legCapsule, tipSphere, limbMaterial, legLength);
        _rightLeg.Rotation = new Vector3(0, 0, -0.1f);
        AddChild(_rightLeg);

        // Create joints if physics enabled
        if (_physicsEnabled && _parentBodyPath != null)
        {
            // Deferred for the same reason as the antenna joints: the limb paths must resolve once
            // they are in the tree.
            CallDeferred(MethodName.SetupLimbJoints);
        }
    }

    private RigidBody3D CreateLimb(string name, Vector3 position, CapsuleMesh limbMesh, 
        SphereMesh tipMesh, StandardMaterial3D material, float length)
    {
        // Builds a rigid body that hangs down from its origin. For an arm of length 0.35, the
        // capsule is centred at y = -0.175 and the tip ball sits at -0.35.
        var limb = new RigidBody3D();
        limb.Name = name;
        limb.Position = position;

        if (_physicsEnabled)
        {
            // Use physics with high damping and no gravity effect
            limb.Mass = 0.03f;
            // Mass of 0.03 is lighter than an antenna's, with the same zero gravity and damping.
            limb.GravityScale = 0; // No gravity - stays contained
            limb.LinearDamp = 1.5f;
            limb.AngularDamp = 1.5f;
            limb.ContinuousCd = true;
        }
        else
        {
            // Freeze it completely
            limb.Freeze = true;
            // A frozen limb with empty layers never collides.
            limb.CollisionLayer = 0;
            limb.CollisionMask = 0;
        }

        // Limb mesh - fully opaque
        var meshInstance = new MeshInstance3D();
        meshInstance.Mesh = limbMesh;
        meshInstance.Position = new Vector3(0, -length / 2, 0);
        meshInstance.SetSurfaceOverrideMaterial(0, material);
        limb.AddChild(meshInstance);

        // Rounded tip sphere
        var bottomSphere = new MeshInstance3D();
        bottomSphere.Mesh = tipMesh;
        bottomSphere.Position = new Vector3(0, -length, 0);
        bottomSphere.SetSurfaceOverrideMaterial(0, material);
        limb.AddChild(bottomSphere);

        // Collision
        var collision = new CollisionShape3D();
        var shape = new CapsuleShape3D();
        // For an arm the collision radius comes to 0.18, 1.5 times the mesh radius of 0.12.
        shape.Radius = limbMesh.Radius * 1.5f;
        shape.Height = length;
        collision.Shape = shape;
        // Shares the mesh's half-length offset, so collision and visual line up.
        collision.Position = new Vector3(0, -length / 2, 0);
        limb.AddChild(collision);

        return limb;
    }

    private void SetupLimbJoints()
    {
        // Common attach points
        float armAttachX = 0.5f;
        // These must match the attach points in BuildArmsAndLegs. Arms get a wider 1.2 rad swing
        // and 0.5 rad twist, legs 1.0 and 0.3.
        float armAttachY = -0.15f;
        float legAttachX = 0.2f;
        float legAttachY = -0.55f;

        // Left Arm Joint - tighter constraints for natural movement
        CreateLimbJoint(_leftArm, new Vector3(-armAttachX, armAttachY, 0), 
            1.2f, 0.5f);

        // Right Arm Joint
        CreateLimbJoint(_rightArm, new Vector3(armAttachX, armAttachY, 0), 
            1.2f, 0.5f);

        // Left Leg Joint - constrained for stability
        CreateLimbJoint(_leftLeg, new Vector3(-legAttachX, legAttachY, 0), 
            1.0f, 0.3f);

        // Right Leg Joint
        CreateLimbJoint(_rightLeg, new Vector3(legAttachX, legAttachY, 0), 
            1.0f, 0.3f);
    }

    private void CreateLimbJoint(RigidBody3D limb, Vector3 position, float swing, float twist)
    {
        // Links the parent body (NodeA) to the limb (NodeB) at the limb's top, with the shared
        // bias, softness and relaxation values.
        var joint = new ConeTwistJoint3D();
        joint.NodeA = _parentBodyPath;
        joint.NodeB = limb.GetPath();
        joint.Position = position;
        joint.SetParam(ConeTwistJoint3D.Param.SwingSpan, swing);
        joint.SetParam(ConeTwistJoint3D.Param.TwistSpan, twist);
        joint.SetParam(ConeTwistJoint3D.Param.Bias, 0.3f);
        joint.SetParam(ConeTwistJoint3D.Param.Softness, 0.8f);
        joint.SetParam(ConeTwistJoint3D.Param.Relaxation, 1.0f);
        AddChild(joint);
        // Listed for cleanup in Shatter.
        _joints.Add(joint);
    }

    public void SetBodyColor(Color color)
    {
        // Stored so later shatter particles use this colour.
        _bodyColor = color;

        // A plain new material replaces any skin shader, comet look or combat glow on every part.
        var material = new StandardMaterial3D();
        material.AlbedoColor = color;

        // Apply to body parts
        ApplyMaterialToAllParts(material);
        
        // Update face manager to match body color (eye glow, blush, etc.)
        if (_faceManager != null)
        {
            // Keeps the face manager's base colour matched to the body.
            _faceManager.SetBaseColor(color);
        }
    }

    public void SetSkinEffect(string effectName)
    {
        // Logs every request, including unknown names.
        GD.Print($"Setting Skin Effect: {effectName}");
        // A null result means GetSkinShader does not know the name, and the plain material below
        // is used instead.
        var mat = GetSkinShader(effectName);
        if (mat != null)
        {
            ApplyMaterialToAllParts(mat);
        }
        else
        {
            // Fall back to a plain standard material
            var material = new StandardMaterial3D();
            if (effectName == "Camo")
            {
                 material.AlbedoColor = new Color(0.1f, 0.3f, 0.1f);
                 material.Roughness = 0.9f;
            }
            else
            {
                // Any unknown effect name ends up with a plain white body.
                material.AlbedoColor = Colors.White;
            }
            
            ApplyMaterialToAllParts(material);
        }
    }

    /// <summary>
    /// Sets the same material instance on head, torso and every limb and antenna mesh. Attachments
    /// are children of the head or torso but are not touched here, so they keep their own
    /// materials.
    /// </summary>
    private void ApplyMaterialToAllParts(Material mat)
    {
        if (_sphereMesh != null) _sphereMesh.SetSurfaceOverrideMaterial(0, mat);
        if (_torsoMesh != null) _torsoMesh.SetSurfaceOverrideMaterial(0, mat);
        ApplyMaterialRecursively(_leftArm, mat);
        ApplyMaterialRecursively(_rightArm, mat);
        ApplyMaterialRecursively(_leftLeg, mat);
        ApplyMaterialRecursively(_rightLeg, mat);
        ApplyMaterialRecursively(_leftAntenna, mat);
        ApplyMaterialRecursively(_rightAntenna, mat);
    }

    // Recursively finds MeshInstances and applies material (in case they are deep within RigidBodies)
    private void ApplyMaterialRecursively(Node node, Material mat)
    {
        if (node == null) return;
        
        // Only surface 0 is overridden, which covers every primitive mesh these parts are built
        // from.
        if (node is MeshInstance3D mesh)
        {
            mesh.SetSurfaceOverrideMaterial(0, mat);
        }
        
        // Recursion reaches a part's stick and tip meshes; its collision shape children pass
        // through without change.
        foreach (Node child in node.GetChildren())
        {
            ApplyMaterialRecursively(child, mat);
        }
    }

    // Helper to get shader material
    private ShaderMaterial GetSkinShader(string effectName)
    {
        // Each call compiles new shader source into a new material, so two parts given separately
        // fetched materials do not share one.
        string shaderCode = "";
        
        switch (effectName)
        {
            case "Magma":
                // Lava and rock are blended by sine and cosine noise that moves with TIME.
                // Emission grows with the lava share, so glowing streaks are also the smoothest
                // areas, since roughness is 1 minus that share.
                shaderCode = @"
shader_type spatial;

void fragment() {
    float noise = sin(UV.x * 10.0 + TIME) * cos(UV.y * 10.0 + TIME * 0.5);
    float flow = sin(TIME * 2.0 + UV.y * 5.0);
    
    vec3 lava_color = vec3(1.0, 0.3, 0.0);
    vec3 rock_color = vec3(0.2, 0.05, 0.05);
    
    float mix_val = smoothstep(-0.2, 0.5, noise + flow * 0.2);
    
    ALBEDO = mix(rock_color, lava_color, mix_val);
    EMISSION = lava_color * mix_val * 5.0;
    ROUGHNESS = 1.0 - mix_val;
}
";
                break;
                
            case "Ocean":
                // Two waves, each mapped into 0 to 1, are averaged to blend deep and shallow
                // water. Where the average is at least 0.9, foam is mixed in at half strength.
                shaderCode = @"
shader_type spatial;

void fragment() {
    // Two layers of waves for complexity
    float wave1 = sin(UV.x * 20.0 + TIME * 1.5) * 0.5 + 0.5;
    float wave2 = cos(UV.y * 15.0 + TIME * 1.0) * 0.5 + 0.5;
    float combined_wave = (wave1 + wave2) * 0.5;
    
    vec3 deep_water = vec3(0.0, 0.05, 0.2);
    vec3 shallow_water = vec3(0.0, 0.3, 0.5);
    vec3 foam = vec3(0.8, 0.9, 1.0);
    
    // Mix based on wave height
    vec3 water_color = mix(deep_water, shallow_water, combined_wave);
    
    // Add foam tips
    float foam_mask = step(0.9, combined_wave);
    
    ALBEDO = mix(water_color, foam, foam_mask * 0.5);
    ROUGHNESS = 0.05; // Very smooth/wet
    METALLIC = 0.8;   // Reflective
    SPECULAR = 1.0;
    EMISSION = shallow_water * 0.2; // Slight glow for visibility
}
";
                break;
                
            case "Toxic":
                // Sets a hard 0/1 slime mask wherever the sludge value is at least 0.3. Slime
                // emission pulses between 2 and 3 times its colour.
                shaderCode = @"
shader_type spatial;

void fragment() {
    float pulse = sin(TIME * 3.0) * 0.5 + 0.5;
    float sludge = sin(UV.y * 10.0 - TIME * 0.5) * cos(UV.x * 10.0);
    
    vec3 base_color = vec3(0.1, 0.1, 0.1);
    vec3 slime_color = vec3(0.2, 1.0, 0.0);
    
    float mask = step(0.3, sludge);
    
    ALBEDO = mix(base_color, slime_color, mask);
    EMISSION = slime_color * mask * (2.0 + pulse);
}
";
                break;
                
            case "Ice":
                // A Fresnel term lightens edges toward white, and a sine hash of moving UVs lights
                // sparse sparkle pixels at 5 times brightness.
                shaderCode = @"
shader_type spatial;

void fragment() {
    float sparkle = step(0.98, fract(sin(dot(UV + TIME * 0.1, vec2(12.9898, 78.233))) * 43758.5453));
    
    vec3 ice_color = vec3(0.6, 0.9, 1.0);
    vec3 white = vec3(1.0);
    
    float fresnel = pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), 3.0);
    
    ALBEDO = mix(ice_color, white, fresnel);
    EMISSION = white * sparkle * 5.0 + ice_color * 0.5;
    ROUGHNESS = 0.1;
    METALLIC = 0.3;
}
";
                break;
                
            case "Camo":
                // Smoothed value noise over a 10 × 10 UV grid picks one of three flat colours:
                // below 0.4, below 0.7, or above.
                shaderCode = @"
shader_type spatial;

float random(vec2 uv) {
    return fract(sin(dot(uv, vec2(12.9898, 78.233))) * 43758.5453123);
}

float noise(vec2 uv) {
    vec2 i = floor(uv);
    vec2 f = fract(uv);
    float a = random(i);
    float b = random(i + vec2(1.0, 0.0));
    float c = random(i + vec2(0.0, 1.0));
    float d = random(i + vec2(1.0, 1.0));
    vec2 u = f * f * (3.0 - 2.0 * f);
    return mix(a, b, u.x) + (c - a)* u.y * (1.0 - u.x) + (d - b) * u.x * u.y;
}

void fragment() {
    float n = noise(UV * 10.0);
    
    vec3 color1 = vec3(0.1, 0.2, 0.05); // Dark Green
    vec3 color2 = vec3(0.3, 0.2, 0.1);  // Brown
    vec3 color3 = vec3(0.05, 0.05, 0.05); // Black
    
    vec3 final_color;
    if (n < 0.4) {
        final_color = color1;
    } else if (n < 0.7) {
        final_color = color2;
    } else {
        final_color = color3;
    }
    
    ALBEDO = final_color;
    ROUGHNESS = 0.9;
    METALLIC = 0.0;
}
";
                break;

            case "Galaxy":
                // Stars come from a hash of slowly drifting UVs with a very high threshold, so few
                // pixels light, each at 20 times emission over a dark purple nebula blend.
                shaderCode = @"
shader_type spatial;

void fragment() {
    vec2 moving_uv = UV + vec2(TIME * 0.02, TIME * 0.01);
    float stars = step(0.998, fract(sin(dot(moving_uv, vec2(12.9898, 78.233))) * 43758.5453));
    float nebula = sin(UV.x * 3.0 + TIME * 0.5) * cos(UV.y * 3.0 - TIME * 0.2);
    
    vec3 void_color = vec3(0.0, 0.0, 0.05); // Deep void
    vec3 nebula_color = vec3(0.1, 0.0, 0.3); // Dark purple
    
    ALBEDO = mix(void_color, nebula_color, nebula * 0.5 + 0.5);
    EMISSION = vec3(1.0) * stars * 20.0 + nebula_color * 0.2;
    ROUGHNESS = 0.3;
}
";
                break;

            case "Glitch":
                // The vertex pass jitters geometry only while sin(TIME × 30) is at least 0.95. The
                // fragment pass draws scrolling gold bars with white sparkles.
                shaderCode = @"
shader_type spatial;

void vertex() {
    float twitch = step(0.95, sin(TIME * 30.0));
    VERTEX.x += twitch * sin(TIME * 50.0) * 0.05;
    VERTEX.y += twitch * cos(TIME * 40.0) * 0.05;
}

void fragment() {
    float bar = step(0.9, sin(UV.y * 50.0 + TIME * 10.0));
    
    // Sparkle noise
    float sparkle = step(0.95, fract(sin(dot(UV + TIME * 0.5, vec2(12.9898, 78.233))) * 43758.5453));
    
    vec3 dark_gold = vec3(0.5, 0.4, 0.1);
    vec3 bright_gold = vec3(1.0, 0.9, 0.0);
    vec3 white = vec3(1.0);
    
    // Mix base gold with sparkles
    vec3 final_color = mix(dark_gold, bright_gold, bar);
    final_color = mix(final_color, white, sparkle);
    
    ALBEDO = final_color;
    METALLIC = 1.0;
    ROUGHNESS = 0.1;
    EMISSION = bright_gold * bar * 5.0 + white * sparkle * 5.0;
}
";
                break;

            case "Holo":
                // Writing ALPHA makes this skin transparent. Opacity rises toward the rim and
                // ripples with scanlines.
                shaderCode = @"
shader_type spatial;

void fragment() {
    float scanline = sin(UV.y * 100.0 - TIME * 5.0);
    float rim = pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), 2.0);
    
    vec3 holo_color = vec3(0.0, 1.0, 1.0);
    
    ALBEDO = holo_color;
    ALPHA = (rim + scanline * 0.2) * 0.5;
    EMISSION = holo_color * rim * 2.0;
}
";

                break;

            case "Comet":
                // This is the skin SetCometMode applies. Flow bands are scaled by a time pulse,
                // sparkles are added on top, and emission pulses between 2 and 4 times the colour.
                shaderCode = @"
shader_type spatial;

void fragment() {
    // Shimmering noise
    float noise = fract(sin(dot(UV + TIME * 0.5, vec2(12.9898, 78.233))) * 43758.5453);
    float pulse = sin(TIME * 5.0) * 0.5 + 0.5;
    
    // Flowing energy
    float flow = sin(UV.y * 20.0 + TIME * 10.0) * 0.5 + 0.5;
    
    vec3 core_color = vec3(0.8, 0.9, 1.0); // Bright white-blue
    vec3 glow_color = vec3(0.4, 0.6, 1.0); // Blueish glow
    
    // Mix based on flow and pulse
    vec3 final_color = mix(glow_color, core_color, flow * pulse);
    
    // Add sparkles
    float sparkle = step(0.97, noise);
    final_color += vec3(1.0) * sparkle * 2.0;
    
    ALBEDO = final_color;
    EMISSION = final_color * (2.0 + pulse * 2.0); // Pulsing emission
    ROUGHNESS = 0.1;
    METALLIC = 0.5;
}
";
                break;
                
            default:
                // Unknown names return here, before any Shader object is created.
                return null; // Default / None
        }
        
        var shader = new Shader();
        shader.Code = shaderCode;
        
        // The new material has no parameters set, because every shader above works from built-ins
        // only.
        var smat = new ShaderMaterial();
        smat.Shader = shader;
        return smat;
    }
    // ================== ATTACHMENTS ==================

    public void ClearAttachments()
    {
        // Safe to call with nothing equipped.
        if (_currentAttachment != null)
        {
            // QueueFree removes the node at the end of the frame, so clearing the field right away
            // stops it from being reused or freed twice.
            _currentAttachment.QueueFree();
            _currentAttachment = null;
        }
    }

    public void SetAttachment(string attachmentName)
    {
        // Clears first, so an unknown name still leaves the character with no attachment.
        ClearAttachments();

        GD.Print($"Equipping attachment: {attachmentName}");

        // Each builder sets _currentAttachment itself, and returns early without one if its parent
        // mesh is missing.
        switch (attachmentName)
        {
            case "DevilWings":
                BuildDevilWings();
                break;
            case "AngelWings":
                BuildAngelWings();
                break;
            case "Halo":
                BuildHalo();
                break;
            case "Shades":
                BuildShades();
                break;
            case "Headphones":
                BuildHeadphones();
                break;
            case "Horns":
                BuildHorns();
                break;
            case "Crown":
                BuildCrown();
                break;
            case "Jetpack":
                BuildJetpack();
                break;
            case "ClownNose":
                BuildClownNose();
                break;
            default:
                GD.PrintErr($"Unknown attachment: {attachmentName}");
                break;
        }
    }

    private void CreateAttachmentLight(Node3D parent, Color color, float range = 1.0f, float energy = 1.0f)
    {
        // Default range and energy are both 1. Callers pass larger ranges for wing and jetpack
        // glows.
        var light = new OmniLight3D();
        light.LightColor = color;
        light.OmniRange = range;
        light.LightEnergy = energy;
        parent.AddChild(light);
    }

    private void CreateAttachmentParticles(Node3D parent, Color color, string type = "sparkle")
    {
        // Builds 15 small sphere particles with a 1 s lifetime. The type picks the emission shape,
        // size and upward gravity: smoke and fire rise from a sphere, and any other type falls
        // through to a loose sparkle box.
        var particles = new GpuParticles3D();
        var mat = new ParticleProcessMaterial();
        // Every branch below overwrites this gravity.
        mat.Gravity = new Vector3(0, 0.5f, 0);
        mat.Color = color;

        switch (type)
        {
            case "smoke":
                mat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
                mat.EmissionSphereRadius = 0.3f;
                mat.ScaleMin = 0.1f;
                mat.ScaleMax = 0.3f;
                mat.Gravity = new Vector3(0, 1.0f, 0);
                mat.AlphaCurve = new CurveTexture();
                break;
            case "fire":
                mat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
                mat.EmissionSphereRadius = 0.2f;
                mat.Gravity = new Vector3(0, 2.0f, 0); // Rise up
                mat.ScaleMin = 0.1f;
                mat.ScaleMax = 0.2f;
                break;
            default: // sparkle
                mat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
                mat.EmissionBoxExtents = new Vector3(0.3f, 0.3f, 0.3f);
                mat.Gravity = new Vector3(0, 0.1f, 0);
                mat.ScaleMin = 0.05f;
                mat.ScaleMax = 0.1f;
                break;
        }

        particles.ProcessMaterial = mat;
        var mesh = new SphereMesh();
        mesh.Radius = 0.02f;
        mesh.Height = 0.04f;
        particles.DrawPass1 = mesh;
        // Amount, lifetime and draw mesh are the same for every type; only the process material
        // differs.
        particles.Amount = 15;
        particles.Lifetime = 1.0f;
        parent.AddChild(particles);
    }

    private void BuildDevilWings()
    {
        // Wings hang on the torso, so they inherit its 0.8 Y scale and move with it.
        if (_torsoMesh == null) return;

        var devilNode = new Node3D();
        
        // Membrane material
        var mat = new StandardMaterial3D();
        // One two-sided emissive material is captured by the local segment helper, so all six wing
        // pieces share it.
        mat.AlbedoColor = new Color(0.6f, 0.0f, 0.0f);
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0.8f, 0.0f, 0.0f);
        mat.EmissionEnergyMultiplier = 2.0f;
        mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled; // Two-sided for wings

        // Left Wing
        var leftWing = new Node3D();
        // Torso-local (−0.3, 0.3, −0.4). After the torso's 0.8 Y scale and −0.25 offset this is
        // about y = −0.01, just behind the torso's 0.48 radius.
        leftWing.Position = new Vector3(-0.3f, 0.3f, -0.4f);
        leftWing.RotationDegrees = new Vector3(-10, 30, 0);
        
        // Helper to create bat-like wing from segments
        void CreateBatSegment(Node3D parent, Vector3 pos, Vector3 rot, Vector3 scale) 
        {
             // Each segment is a PrismMesh at its default size, stretched into a thin blade by the
             // scale argument.
             var mesh = new PrismMesh();
             var inst = new MeshInstance3D();
             inst.Mesh = mesh;
             inst.Position = pos;
             inst.RotationDegrees = rot;
             inst.Scale = scale;
             inst.SetSurfaceOverrideMaterial(0, mat);
             parent.AddChild(inst);
        }

        // The right wing mirrors these with x and Z rotations negated.
        CreateBatSegment(leftWing, Vector3.Zero, new Vector3(0, 0, -30), new Vector3(0.2f, 0.6f, 0.05f)); // Main finger
        CreateBatSegment(leftWing, new Vector3(-0.3f, 0.2f, 0), new Vector3(0, 0, -60), new Vector3(0.15f, 0.5f, 0.02f)); // Upper membrane
        CreateBatSegment(leftWing, new Vector3(-0.2f, -0.2f, 0), new Vector3(180, 0, 0), new Vector3(0.15f, 0.4f, 0.02f)); // Lower membrane
        
        devilNode.AddChild(leftWing);


        // Right Wing
        var rightWing = new Node3D();
        rightWing.Position = new Vector3(0.3f, 0.3f, -0.4f);
        rightWing.RotationDegrees = new Vector3(-10, -30, 0);
        
        CreateBatSegment(rightWing, Vector3.Zero, new Vector3(0, 0, 30), new Vector3(0.2f, 0.6f, 0.05f));
        CreateBatSegment(rightWing, new Vector3(0.3f, 0.2f, 0), new Vector3(0, 0, 60), new Vector3(0.15f, 0.5f, 0.02f));
        CreateBatSegment(rightWing, new Vector3(0.2f, -0.2f, 0), new Vector3(180, 0, 0), new Vector3(0.15f, 0.4f, 0.02f));

        devilNode.AddChild(rightWing);
        
        // Grey smoke rises from the wing root.
        CreateAttachmentParticles(devilNode, new Color(0.2f, 0.2f, 0.2f), "smoke");

        // Infernal Glow
        CreateAttachmentLight(devilNode, new Color(1.0f, 0.1f, 0.1f), 2.0f);

        // Parenting to the torso also means Shatter's delayed hiding of the torso takes the wings
        // with it.
        _torsoMesh.AddChild(devilNode);
        _currentAttachment = devilNode;
    }

    private void BuildAngelWings()
    {
        // Same layout as the devil wings, but the segments are swept back 45 to 70 degrees and the
        // yaw is ±20 instead of ±30.
        if (_torsoMesh == null) return;

        var angelNode = new Node3D();
        
        // Feather material
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = Colors.White;
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0.9f, 0.9f, 1.0f);
        mat.EmissionEnergyMultiplier = 2.0f;

        // Left Wing
        var leftWing = new Node3D();
        leftWing.Position = new Vector3(-0.3f, 0.3f, -0.4f);
        leftWing.RotationDegrees = new Vector3(-10, 20, 0);
        
        // Helper for feather segments
        void CreateFeather(Node3D parent, Vector3 pos, Vector3 rot, Vector3 scale) 
        {
             var mesh = new PrismMesh();
             var inst = new MeshInstance3D();
             inst.Mesh = mesh;
             inst.Position = pos;
             inst.RotationDegrees = rot;
             inst.Scale = scale;
             inst.SetSurfaceOverrideMaterial(0, mat);
             parent.AddChild(inst);
        }

        // Three overlapping feathers per wing, each one smaller and more steeply angled than the
        // last.
        CreateFeather(leftWing, Vector3.Zero, new Vector3(0, 0, -45), new Vector3(0.15f, 0.6f, 0.05f)); // Main wing
        CreateFeather(leftWing, new Vector3(-0.2f, -0.1f, 0), new Vector3(0, 0, -60), new Vector3(0.1f, 0.4f, 0.03f)); // Overlap
        CreateFeather(leftWing, new Vector3(-0.3f, -0.2f, 0), new Vector3(0, 0, -70), new Vector3(0.1f, 0.3f, 0.03f)); // Tips

        angelNode.AddChild(leftWing);


        // Right Wing
        var rightWing = new Node3D();
        rightWing.Position = new Vector3(0.3f, 0.3f, -0.4f);
        rightWing.RotationDegrees = new Vector3(-10, -20, 0);
        
        CreateFeather(rightWing, Vector3.Zero, new Vector3(0, 0, 45), new Vector3(0.15f, 0.6f, 0.05f));
        CreateFeather(rightWing, new Vector3(0.2f, -0.1f, 0), new Vector3(0, 0, 60), new Vector3(0.1f, 0.4f, 0.03f));
        CreateFeather(rightWing, new Vector3(0.3f, -0.2f, 0), new Vector3(0, 0, 70), new Vector3(0.1f, 0.3f, 0.03f));

        angelNode.AddChild(rightWing);
        
        CreateAttachmentParticles(angelNode, new Color(1.0f, 1.0f, 0.8f), "sparkle");

        // Holy Glow
        CreateAttachmentLight(angelNode, new Color(0.9f, 0.9f, 1.0f), 2.0f, 0.8f);

        // Like the devil wings, this inherits the torso's transform and visibility.
        _torsoMesh.AddChild(angelNode);
        _currentAttachment = angelNode;
    }

    private void BuildHalo()
    {
        // Head-mounted, so it inherits the head's (1, 0.7, 1) scale.
        if (_sphereMesh == null) return;

        // A thin ring 0.05 wide, between radii 0.3 and 0.35, flattened further by the head's Y
        // scale.
        var mesh = new TorusMesh();
        mesh.InnerRadius = 0.3f;
        mesh.OuterRadius = 0.35f;
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(1.0f, 0.9f, 0.2f); // Gold
        mat.EmissionEnabled = true;
        mat.Emission = new Color(1.0f, 0.9f, 0.2f);
        mat.EmissionEnergyMultiplier = 3.0f;

        var instance = new MeshInstance3D();
        instance.Mesh = mesh;
        // Head-local 0.8 becomes 0.56 after the 0.7 scale, which puts the halo at 0.86 in this
        // node's space, above the 0.748 head top.
        instance.Position = new Vector3(0, 0.8f, 0); // Above head
        instance.RotationDegrees = new Vector3(10, 0, 5); // Slight tilt
        instance.SetSurfaceOverrideMaterial(0, mat);
        
        CreateAttachmentParticles(instance, new Color(1, 1, 0), "sparkle");
        CreateAttachmentLight(instance, new Color(1, 0.8f, 0), 1.5f);

        // Light and sparkles are children of the ring, so they move and hide with it.
        _sphereMesh.AddChild(instance);
        _currentAttachment = instance;
    }

    private void BuildShades()
    {
        if (_sphereMesh == null) return;

        var root = new Node3D();
        
        // Visor - Simple Box for reliability
        var visorMesh = new BoxMesh();
        // Both lenses share this box. Z is not scaled by the head, so a lens centred at z = 0.65
        // spans 0.625 to 0.675, just past the 0.64 head radius.
        visorMesh.Size = new Vector3(0.25f, 0.15f, 0.05f);
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(0.0f, 0.0f, 0.0f);
        mat.Roughness = 0.1f;
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0.2f, 0.2f, 0.5f);
        mat.EmissionEnergyMultiplier = 1.0f;

        // Left Lens
        var leftLens = new MeshInstance3D();
        leftLens.Mesh = visorMesh;
        // Lenses sit ±0.15 apart at head-local y 0.1, and the bridge between them is centred.
        leftLens.Position = new Vector3(-0.15f, 0.1f, 0.65f);
        leftLens.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(leftLens);

        // Right Lens
        var rightLens = new MeshInstance3D();
        rightLens.Mesh = visorMesh;
        rightLens.Position = new Vector3(0.15f, 0.1f, 0.65f);
        rightLens.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(rightLens);
        
        // Bridge
        var bridgeMesh = new BoxMesh();
        bridgeMesh.Size = new Vector3(0.1f, 0.02f, 0.02f);
        var bridge = new MeshInstance3D();
        bridge.Mesh = bridgeMesh;
        bridge.Position = new Vector3(0, 0.1f, 0.65f);
        bridge.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(bridge);

        CreateAttachmentParticles(root, new Color(1f, 1f, 1f), "sparkle");
        CreateAttachmentLight(root, new Color(0.2f, 0.5f, 1f), 1f, 0.5f);

        // A single root node lets ClearAttachments remove lenses, bridge, particles and light in
        // one call.
        _sphereMesh.AddChild(root);
        _currentAttachment = root;


    }

    private void BuildHeadphones()
    {
        if (_sphereMesh == null) return;

        var root = new Node3D();
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(0.2f, 0.2f, 0.2f);
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0, 1, 1);
        mat.EmissionEnergyMultiplier = 1.5f;

        // Headband
        var band = new TorusMesh();
        // A ring of radius 0.65 to 0.7 with its Z scaled to 0.2 becomes a thin hoop around the
        // head.
        band.InnerRadius = 0.65f;
        band.OuterRadius = 0.7f;
        
        var bandInst = new MeshInstance3D();
        bandInst.Mesh = band;
        bandInst.Position = new Vector3(0, 0.1f, 0);
        bandInst.Scale = new Vector3(1, 1, 0.2f); // Flatten to make it an arc ish
        bandInst.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(bandInst);

        // Ear Cups
        var cupMesh = new CylinderMesh();
        // Both ear cups share one short, wide cylinder.
        cupMesh.TopRadius = 0.2f;
        cupMesh.BottomRadius = 0.2f;
        cupMesh.Height = 0.1f;
        
        var leftCup = new MeshInstance3D();
        leftCup.Mesh = cupMesh;
        leftCup.Position = new Vector3(-0.7f, 0.1f, 0);
        // Rotating 90 degrees about Z lays the cylinder's axis along X, so each cup's flat face
        // points sideways.
        leftCup.RotationDegrees = new Vector3(0, 0, 90);
        leftCup.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(leftCup);

        var rightCup = new MeshInstance3D();
        rightCup.Mesh = cupMesh;
        rightCup.Position = new Vector3(0.7f, 0.1f, 0);
        rightCup.RotationDegrees = new Vector3(0, 0, 90);
        rightCup.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(rightCup);
        
        CreateAttachmentParticles(root, new Color(0, 1, 1), "sparkle");
        CreateAttachmentLight(root, new Color(0, 1, 1), 1f, 0.5f);

        _sphereMesh.AddChild(root);
        _currentAttachment = root;
    }

    private void BuildHorns()
    {
        if (_sphereMesh == null) return;

        var root = new Node3D();
        // A top radius of 0 makes a cone. Both horns share this mesh and material.
        var horn = new CylinderMesh();
        horn.TopRadius = 0f;
        horn.BottomRadius = 0.1f;
        horn.Height = 0.4f;
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(0.8f, 0f, 0f);
        mat.EmissionEnabled = true;
        mat.Emission = new Color(1.0f, 0.2f, 0f);
        mat.EmissionEnergyMultiplier = 2.0f;

        // Left Horn
        var leftHorn = new MeshInstance3D();
        leftHorn.Mesh = horn;
        // Head-local y 0.7 is about 0.79 in this node's space, near the head top. The horns lean
        // ±30 degrees outward and 20 degrees forward.
        leftHorn.Position = new Vector3(-0.3f, 0.7f, 0.2f);
        leftHorn.RotationDegrees = new Vector3(-20, 0, -30);
        leftHorn.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(leftHorn);

        // Right Horn
        var rightHorn = new MeshInstance3D();
        rightHorn.Mesh = horn;
        rightHorn.Position = new Vector3(0.3f, 0.7f, 0.2f);
        rightHorn.RotationDegrees = new Vector3(-20, 0, 30);
        rightHorn.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(rightHorn);

        // Fire-type particles give the horns a rising ember effect.
        CreateAttachmentParticles(root, new Color(1.0f, 0.2f, 0), "fire");
        CreateAttachmentLight(root, new Color(1, 0.2f, 0), 1.5f, 0.8f);

        _sphereMesh.AddChild(root);
        _currentAttachment = root;
    }

    private void BuildCrown()
    {
        if (_sphereMesh == null) return;

        var root = new Node3D();
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(1.0f, 0.8f, 0f);
        mat.Metallic = 0.8f;
        mat.Roughness = 0.2f;
        mat.EmissionEnabled = true;
        mat.Emission = new Color(1.0f, 0.8f, 0);
        mat.EmissionEnergyMultiplier = 1.5f;

        // Simplified crown: cylinder base + spikes
        var cylinder = new CylinderMesh();
        // The band is a flat disc of radius 0.4 at head-local y 0.7, with spikes placed just above
        // it.
        cylinder.TopRadius = 0.4f;
        cylinder.BottomRadius = 0.4f;
        cylinder.Height = 0.1f;
        
        var crownBand = new MeshInstance3D();
        crownBand.Mesh = cylinder;
        crownBand.Position = new Vector3(0, 0.7f, 0);
        crownBand.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(crownBand);

        // Spikes around the band
        var spikeMesh = new PrismMesh();
        // All five spikes share one prism.
        spikeMesh.Size = new Vector3(0.15f, 0.3f, 0.05f);
        
        // Five spikes at 72-degree steps cover the full circle once.
        for(int i=0; i<5; i++)
        {
            var spike = new MeshInstance3D();
            spike.Mesh = spikeMesh;
            // Converts degrees to radians; for example, i = 1 gives 1.2566 rad.
            float angle = i * 72 * (Mathf.Pi / 180f);
            // For i = 1, sin and cos scaled by 0.4 put the spike at (0.38, 0.85, 0.12) on the
            // band's edge.
            spike.Position = new Vector3(Mathf.Sin(angle) * 0.4f, 0.85f, Mathf.Cos(angle) * 0.4f);
            // Yaw equals the placement angle, so each spike turns with its position around the
            // ring.
            spike.Rotation = new Vector3(0, angle, 0);
            spike.SetSurfaceOverrideMaterial(0, mat);
            root.AddChild(spike);
        }

        CreateAttachmentParticles(root, new Color(1, 1, 0), "sparkle");
        CreateAttachmentLight(root, new Color(1, 0.8f, 0), 1.5f, 0.8f);

        _sphereMesh.AddChild(root);
        _currentAttachment = root;
    }

    private void BuildJetpack()
    {
        // Torso-mounted, so the pack sits on the back and inherits the torso's scale.
        if (_torsoMesh == null) return;

        var root = new Node3D();
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(0.6f, 0.6f, 0.7f);
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0.2f, 0.2f, 0.5f);
        mat.EmissionEnergyMultiplier = 0.5f;

        // Tanks
        var tankMesh = new BoxMesh();
        // The tank is centred at z = −0.5, against the torso's 0.48 radius. Its 0.3 depth makes it
        // overlap the body slightly.
        tankMesh.Size = new Vector3(0.6f, 0.6f, 0.3f);
        
        var back = new MeshInstance3D();
        back.Mesh = tankMesh;
        back.Position = new Vector3(0, 0.1f, -0.5f);
        back.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(back);

        // Nozzle left
        var nozzleMesh = new CylinderMesh();
        // The nozzles narrow toward the top and share one mesh.
        nozzleMesh.TopRadius = 0.1f;
        nozzleMesh.BottomRadius = 0.15f;
        nozzleMesh.Height = 0.4f;

        var leftNoz = new MeshInstance3D();
        leftNoz.Mesh = nozzleMesh;
        leftNoz.Position = new Vector3(-0.2f, -0.3f, -0.5f);
        leftNoz.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(leftNoz);

        var rightNoz = new MeshInstance3D();
        rightNoz.Mesh = nozzleMesh;
        rightNoz.Position = new Vector3(0.2f, -0.3f, -0.5f);
        rightNoz.SetSurfaceOverrideMaterial(0, mat);
        root.AddChild(rightNoz);

        // Flame cones below the nozzles
        var flameMesh = new CylinderMesh();
        // A bottom radius of 0 turns each flame into a cone pointing down below its nozzle.
        flameMesh.TopRadius = 0.1f;
        flameMesh.BottomRadius = 0f;
        flameMesh.Height = 0.3f;
        
        var flameMat = new StandardMaterial3D();
        flameMat.AlbedoColor = new Color(1, 0.5f, 0);
        flameMat.EmissionEnabled = true;
        flameMat.Emission = new Color(1, 0.5f, 0);

        var leftFlame = new MeshInstance3D();
        leftFlame.Mesh = flameMesh;
        // Flames sit 0.3 below the nozzles at the same x and z.
        leftFlame.Position = new Vector3(-0.2f, -0.6f, -0.5f);
        leftFlame.SetSurfaceOverrideMaterial(0, flameMat);
        root.AddChild(leftFlame);

        var rightFlame = new MeshInstance3D();
        rightFlame.Mesh = flameMesh;
        rightFlame.Position = new Vector3(0.2f, -0.6f, -0.5f);
        rightFlame.SetSurfaceOverrideMaterial(0, flameMat);
        root.AddChild(rightFlame);

        CreateAttachmentParticles(root, new Color(1, 0.5f, 0), "fire");
        CreateAttachmentLight(root, new Color(1, 0.5f, 0), 2.0f, 1.0f);

        _torsoMesh.AddChild(root);
        _currentAttachment = root;
    }

    private void BuildClownNose()
    {
        // Head-mounted, on the face side of the head.
        if (_sphereMesh == null) return;

        var mesh = new SphereMesh();
        mesh.Radius = 0.15f;
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(1.0f, 0f, 0f);
        mat.Roughness = 0.2f;
        mat.EmissionEnabled = true;
        mat.Emission = new Color(1f, 0f, 0f);
        mat.EmissionEnergyMultiplier = 1.0f;

        var instance = new MeshInstance3D();
        instance.Mesh = mesh;
        // A radius-0.15 ball at z = 0.75 spans 0.6 to 0.9, so it is partly sunk into the 0.64 head
        // radius.
        instance.Position = new Vector3(0, 0.1f, 0.75f); // On the face
        instance.SetSurfaceOverrideMaterial(0, mat);

        CreateAttachmentParticles(instance, new Color(1, 0, 1), "sparkle");
        CreateAttachmentLight(instance, new Color(1, 0, 0), 1.0f, 0.5f);

        _sphereMesh.AddChild(instance);
        _currentAttachment = instance;
    }

    // ================== SHIELD ==================

    public void SetShieldActive(bool active)
    {
        // Sets permanent mode first, so switching off also cancels any flash in progress. The
        // bubble hides at once even if a flash had time left.
        _shieldPermanentlyOn = active;
        if (active)
        {
            _shieldEnabled = true;
            _shieldMesh.Visible = true;
            // Only the albedo alpha changes, to 0.65. Any red emission left by a combat shield
            // stays.
            var mat = _shieldMesh.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
            if (mat != null)
            {
                mat.AlbedoColor = new Color(0.2f, 0.8f, 1.0f, 0.65f);
            }
        }
        else
        {
            _shieldEnabled = false;
            _shieldMesh.Visible = false;
        }
    }

    public bool IsShieldActive()
    {
        // Reports only permanent mode; a running flash counts as inactive.
        return _shieldPermanentlyOn;
    }

    public void ActivateShieldFlash()
    {
        // Always restarts the full 0.3 s countdown. If the shield is already permanent, _Process
        // skips the fade and the bubble stays at this 0.7 alpha.
        _shieldEnabled = true;
        // Restarting the timer on each hit makes repeated flashes extend the effect instead of
        // stacking.
        _shieldTimer = SHIELD_FLASH_DURATION;
        _shieldMesh.Visible = true;

        var mat = _shieldMesh.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
        if (mat != null)
        {
            mat.AlbedoColor = new Color(0.2f, 0.8f, 1.0f, 0.7f); // Full opacity start
        }
        
        // Play bump sound (non-blocking)
        PlayShieldBumpSound();
    }

    private void PlayShieldBumpSound()
    {
        // Creates a new player for each bump, so overlapping bumps each play to the end.
        var audioPlayer = new AudioStreamPlayer3D();
        audioPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/shield_bump.mp3");
        
        // Discrete sound settings
        audioPlayer.MaxDistance = 30.0f;
        // Held at −30 dB so frequent bumps stay in the background.
        audioPlayer.VolumeDb = -30.0f;
        // Autoplay starts the sound as soon as the player enters the tree in the next line.
        audioPlayer.Autoplay = true;
        
        AddChild(audioPlayer);
        // Set after AddChild because a global position can only be set once the node is in the
        // tree.
        audioPlayer.GlobalPosition = GlobalPosition;
        
        // Auto-cleanup asynchronously
        audioPlayer.Finished += () => audioPlayer.QueueFree();
    }
    

    private void CreateShield()
    {
        _shieldMesh = new MeshInstance3D();

        // Use a full SphereMesh for the shield bubble
        var sphereMesh = new SphereMesh();
        // Radius 0.8 × 1.875 = 1.5. Only Radius is set, so Height keeps the SphereMesh default,
        // and the Y scale below stretches the bubble vertically.
        sphereMesh.Radius = 0.8f * 1.875f;
        sphereMesh.RadialSegments = 64;
        sphereMesh.Rings = 32;

        // 64 × 32 segments keep the stretched bubble looking smooth.
        _shieldMesh.Mesh = sphereMesh;
        // Stretched vertically into a capsule-like bubble
        _shieldMesh.Scale = new Vector3(1.0f, 3.0f, 1.0f);

        // Create hexagon polygon texture
        var hexTexture = CreateHexagonGridTexture();

        var shieldMaterial = new StandardMaterial3D();
        shieldMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        // Starts fully clear. Each shield mode writes its own alpha before showing the mesh.
        shieldMaterial.AlbedoColor = new Color(0.2f, 0.8f, 1.0f, 0.0f); // Start transparent
        // The same hex texture drives both albedo and emission, so the cell edges glow while the
        // cell interiors stay nearly clear.
        shieldMaterial.AlbedoTexture = hexTexture;
        shieldMaterial.EmissionEnabled = true;
        shieldMaterial.Emission = new Color(0.4f, 0.9f, 1.0f);
        shieldMaterial.EmissionTexture = hexTexture;
        shieldMaterial.EmissionEnergyMultiplier = 5.0f;
        // Unshaded, so scene lighting does not change the bubble's colour.
        shieldMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        shieldMaterial.CullMode = BaseMaterial3D.CullModeEnum.Disabled; // Two-sided
        shieldMaterial.Rim = 1.0f;
        shieldMaterial.RimTint = 0.5f;
        shieldMaterial.Metallic = 0.8f;
        shieldMaterial.Roughness = 0.3f;
        // Tiles the texture four times across the sphere's UVs.
        shieldMaterial.Uv1Scale = new Vector3(4, 4, 4); // More repetitions for hexagon grid

        _shieldMesh.SetSurfaceOverrideMaterial(0, shieldMaterial);
        // Stays hidden until a flash, permanent, combat or laser call shows it.
        _shieldMesh.Visible = false; // Hidden by default

        AddChild(_shieldMesh);
    }

    private ImageTexture CreateHexagonGridTexture()
    {
        // Draws a 256 × 256 RGBA texture of glowing rings on a staggered grid, pixel by pixel on
        // the CPU.
        int size = 256;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / size;
                float v = (float)y / size;
                
                // More compact hexagon pattern for polygon effect
                float hexSize = 0.15f;
                // A cell is 0.15 of the texture, so about 6.7 cells span the width.
                float px = u / hexSize;
                float py = v / hexSize;
                
                // Offset alternate rows
                float row = Mathf.Floor(py);
                // Shifts odd rows by half a cell. Row 1 moves 0.5 left, while rows 0 and 2 stay
                // put.
                px -= (row % 2) * 0.5f;
                
                // Center of hexagon cell
                float cx = Mathf.Floor(px);
                // The cell's corner is the floor of each coordinate, and the −0.5 below measures
                // from the cell centre.
                float cy = row;
                
                // Distance from cell center
                float dx = px - cx - 0.5f;
                // At pixel (0, 0), dx and dy are both −0.5, giving a distance of 0.707.
                float dy = py - cy - 0.5f;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                
                // Bright edges with glow
                float edgeThick = 0.08f;
                // A ring of radius 0.45 is drawn where the distance is within 0.08 of it. The
                // pixel at distance 0.707 is 0.257 away and gets the faint fill.
                float edgeDist = Mathf.Abs(dist - 0.45f);
                
                if (edgeDist < edgeThick)
                {
                    // Glow is 1 exactly on the ring and falls to 0 at its edge; for example, 0.04
                    // away gives 0.5 brightness and 0.4 alpha.
                    float glow = 1.0f - (edgeDist / edgeThick);
                    image.SetPixel(x, y, new Color(glow, glow, glow, glow * 0.8f));
                }
                else
                {
                    // Inside hexagon - subtle fill
                    image.SetPixel(x, y, new Color(0, 0, 0, 0.05f));
                }
            }
        }

        return ImageTexture.CreateFromImage(image);
    }

    // ================== LASER ==================

    public void SetLaserActive(bool active, Node3D target = null)
    {
        // Switching on locks the target for the whole burst; later target changes need another
        // call. A null target still starts the plasma, but UpdateLaser returns early and nothing
        // re-aims.
        _laserActive = active;

        if (active)
        {
            _laserLockedTarget = target; // Lock target at activation time
            _laserTarget = target; // Keep for backward compatibility
            // The laser forces permanent shield mode, and switching the laser off turns the shield
            // off as well.
            SetShieldActive(true); // Ensure blue shield remains visible

            if (_waterParticles != null)
            {
                 // Made visible and emitting together, so the stream appears as soon as the laser
                 // starts.
                 _waterParticles.Visible = true;
                 _waterParticles.Emitting = true;
            }

            // Configure looping on the loop sound after a short delay
            if (_laserLoopSound != null)
            {
                
                // After 0.3 s, looping is turned on for the stream and the loop starts, but only
                // if the laser is still on and the loop is not already playing.
                GetTree().CreateTimer(0.3).Timeout += () => {
                    if (_laserActive && _laserLoopSound != null && !_laserLoopSound.Playing)
                    {
                        // Enable looping on the stream
                        var stream = _laserLoopSound.Stream;
                        // Looping is set on whichever audio stream type was loaded: the WAV loop
                        // mode or the MP3 loop flag.
                        if (stream is AudioStreamWav wav) wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
                        else if (stream is AudioStreamMP3 mp3) mp3.Loop = true;
                        _laserLoopSound.Play();
                    }
                };
            }
        }
        else
        {
            // Stop loop sound immediately
            if (_laserLoopSound != null && _laserLoopSound.Playing) _laserLoopSound.Stop();
            
            // Play stop sound
            if (_laserStopSound != null) _laserStopSound.Play();

            _laserLockedTarget = null;
            _laserTarget = null;
            // Turning the laser off forces the shield off too, even if it was on before the laser
            // started.
            SetShieldActive(false); // Revert shield on stop

            // Reset visuals
            if (_laserBeam != null) _laserBeam.Visible = false;
            if (_laserParticles != null)
            {
                _laserParticles.Visible = false;
                _laserParticles.Emitting = false;
            }
            if (_laserImpactParticles != null) _laserImpactParticles.Emitting = false;
            if (_laserLight != null) _laserLight.Visible = false;
            // Stopping emission lets particles already in flight finish their lifetime.
            if (_waterParticles != null) 
            {
                _waterParticles.Emitting = false;
            }
        }
    }

    public void SetLaserColor(Color color)
    {
        // Stored so later reads of the beam colour see it. The beam's surface material, beam
        // particles, impact particles and light are recoloured where they exist.
        _laserColor = color;

        if (_laserBeam != null && _laserBeam.GetSurfaceOverrideMaterialCount() > 0)
        {
            var mat = _laserBeam.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
            if (mat != null)
            {
                mat.AlbedoColor = new Color(color.R, color.G, color.B, 0.8f);
                mat.Emission = color;
            }
        }

        if (_laserParticles != null)
        {
            var mat = _laserParticles.ProcessMaterial as ParticleProcessMaterial;
            if (mat != null)
            {
                mat.Color = color;
            }
        }

        // While the plasma emits, _Process repaints the impact particles turquoise every frame,
        // replacing this colour.
        if (_laserImpactParticles != null)
        {
            var mat = _laserImpactParticles.ProcessMaterial as ParticleProcessMaterial;
            if (mat != null)
            {
                mat.Color = color;
            }
        }

        if (_laserLight != null)
        {
            _laserLight.LightColor = color;
        }
    }

    /// <summary>
    /// Each getter returns the raw field. The locked target can be a freed node, so callers must
    /// check it with IsInstanceValid.
    /// </summary>
    public bool IsLaserActive() => _laserActive;
    public Node3D GetLaserTarget() => _laserTarget;
    public Node3D GetLaserLockedTarget() => _laserLockedTarget;

    /// <summary>
    /// Places the beam from just in front of the character to the locked target. For the character
    /// at the origin, a target at (0, 0, 10) and Basis.Y up, the start is (0, 0.2, 1.5), the length
    /// about 8.5 and the beam centre near (0, 0.1, 5.75).
    /// </summary>
    private void UpdateLaser(double delta)
    {
        // Returns early, doing nothing, when the laser is off, has no target, or its target was
        // freed.
        if (!_laserActive || _laserLockedTarget == null || 
            !Godot.GodotObject.IsInstanceValid(_laserLockedTarget)) return;

        _laserAnimationTime += (float)delta * 2.0f;

        // Calculate beam transform
        var turretUp = Basis.Y;

        // Basis.Y is this node's own up axis relative to its parent, so the 0.2 lift follows the
        // character's tilt.
        Vector3 targetPos = _laserLockedTarget.GlobalPosition;
        Vector3 direction = (targetPos - GlobalPosition).Normalized();
        // The start is 1.5 out along the flat direction to the target, which places it outside the
        // shield bubble's 1.5 radius.
        Vector3 beamStart = GlobalPosition + (direction * 1.5f) + (turretUp * 0.2f);

        Vector3 beamDir = (targetPos - beamStart).Normalized();
        float distance = beamStart.DistanceTo(targetPos);

        // Position beam
        _laserBeam.GlobalPosition = beamStart + (beamDir * (distance / 2.0f));
        // LookAt turns -Z toward the target. The 90-degree turn about X then lines the cylinders'
        // Y axis up with the beam.
        _laserBeam.LookAt(targetPos, Vector3.Up);
        _laserBeam.RotateObjectLocal(Vector3.Right, Mathf.Pi / 2.0f);

        // The cylinders are 1 unit tall, so a Y scale equal to the distance makes the beam reach
        // exactly from start to target.
        _laserBeam.Scale = new Vector3(1.0f, distance, 1.0f);

        // Animate UVs
        var midBeam = _laserBeam.GetNodeOrNull<MeshInstance3D>("MidBeam");
        // Found by the name set in CreateLaserBeam; renaming either one stops the scroll.
        if (midBeam != null)
        {
            var mat = midBeam.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
            if (mat != null)
            {
                mat.Uv1Offset = new Vector3(0, _laserAnimationTime, 0);
            }
        }

        // Update particles position
        _laserParticles.GlobalPosition = beamStart + (beamDir * (distance / 2.0f));
        // Copies the beam's rotation, so the emission box's long Y extent runs along the beam.
        _laserParticles.GlobalRotation = _laserBeam.GlobalRotation;

        // Update particle emission box to match beam length
        var particleMat = _laserParticles.ProcessMaterial as ParticleProcessMaterial;
        if (particleMat != null)
        {
            // Box extents are half-sizes, so a beam of 8.5 gives 4.25.
            particleMat.EmissionBoxExtents = new Vector3(0.1f, distance / 2.0f, 0.1f);
        }

        // Update impact particles position
        _laserImpactParticles.GlobalPosition = targetPos;
        // Switched on every frame so the burst resumes after any other code switches it off.
        _laserImpactParticles.Emitting = true; // Start impact particles when beam is active

        // Update light position
        _laserLight.GlobalPosition = beamStart;
    }

    private void CreateLaserBeam()
    {
        // Main beam mesh - replacing the cone particle beam
        _laserBeam = new MeshInstance3D();
        // The beam root holds no mesh; its three cylinder children are the visible layers.
        _laserBeam.Visible = false;
        AddChild(_laserBeam);

        // Create a thick cylinder for the base
        var baseMesh = new MeshInstance3D();
        // Core, mid and outer cylinders have radii 0.08, 0.15 and 0.25, all 1 unit tall so
        // UpdateLaser can scale them to length.
        var cylinder = new CylinderMesh();
        cylinder.TopRadius = 0.08f;
        cylinder.BottomRadius = 0.08f;
        cylinder.Height = 1.0f; // Length scaled via variable
        cylinder.RadialSegments = 16;
        baseMesh.Mesh = cylinder;
        
        var baseMat = new StandardMaterial3D();
        baseMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        baseMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        baseMat.AlbedoColor = new Color(1.0f, 1.0f, 1.0f, 1.0f); // White core
        baseMat.EmissionEnabled = true;
        baseMat.Emission = new Color(1.0f, 1.0f, 1.0f);
        baseMat.EmissionEnergyMultiplier = 5.0f;
        baseMesh.SetSurfaceOverrideMaterial(0, baseMat);
        _laserBeam.AddChild(baseMesh);
        
        // Middle beam (animated flow)
        var midMesh = new MeshInstance3D();
        // Only this layer has the flow texture and the name that UpdateLaser looks up to scroll
        // it.
        var midCyl = new CylinderMesh();
        midCyl.TopRadius = 0.15f;
        midCyl.BottomRadius = 0.15f;
        midCyl.Height = 1.0f;
        midCyl.RadialSegments = 16;
        midMesh.Mesh = midCyl;
        
        var midMat = new StandardMaterial3D();
        midMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        midMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        midMat.AlbedoColor = new Color(_laserColor.R, _laserColor.G, _laserColor.B, 0.8f); // Match laser color
        var flowTexture = CreateLaserFlowTexture();
        midMat.AlbedoTexture = flowTexture;
        midMat.EmissionEnabled = true;
        midMat.Emission = _laserColor; // Match laser color
        midMat.EmissionTexture = flowTexture;
        midMat.EmissionEnergyMultiplier = 3.0f;
        // Repeats the texture four times along the beam.
        midMat.Uv1Scale = new Vector3(1, 4, 1); // Vertical stripes
        midMesh.SetSurfaceOverrideMaterial(0, midMat);
        midMesh.Name = "MidBeam";
        _laserBeam.AddChild(midMesh);
        
        // Outer glow
        var outerMesh = new MeshInstance3D();
        // A wide layer at 0.3 alpha gives the beam a soft halo.
        var outerCyl = new CylinderMesh();
        outerCyl.TopRadius = 0.25f;
        outerCyl.BottomRadius = 0.25f;
        outerCyl.Height = 1.0f;
        outerCyl.RadialSegments = 16;
        outerMesh.Mesh = outerCyl;
        
        var outerMat = new StandardMaterial3D();
        outerMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        outerMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        outerMat.AlbedoColor = new Color(_laserColor.R, _laserColor.G, _laserColor.B, 0.3f); // Match laser color
        outerMat.EmissionEnabled = true;
        outerMat.Emission = _laserColor; // Match laser color
        outerMat.EmissionEnergyMultiplier = 2.0f;
        outerMesh.SetSurfaceOverrideMaterial(0, outerMat);
        _laserBeam.AddChild(outerMesh);

        // Particles along beam
        _laserParticles = new GpuParticles3D();
        // 50 particles with a 0.3 s lifetime, drifting along the beam's Y axis with a 5-degree
        // spread.
        _laserParticles.Amount = 50;
        _laserParticles.Lifetime = 0.3f;
        _laserParticles.Emitting = false;

        var particleMat = new ParticleProcessMaterial();
        particleMat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
        // Replaced each frame in UpdateLaser with half the current beam length.
        particleMat.EmissionBoxExtents = new Vector3(0.1f, 5.0f, 0.1f); // Length will be set dynamically
        particleMat.Direction = new Vector3(0, 1, 0);
        particleMat.Spread = 5;
        particleMat.InitialVelocityMin = 0.5f;
        particleMat.InitialVelocityMax = 1.5f;
        particleMat.Gravity = Vector3.Zero;
        particleMat.ScaleMin = 0.05f;
        particleMat.ScaleMax = 0.15f;
        particleMat.Color = _laserColor;
        _laserParticles.ProcessMaterial = particleMat;

        var particleMesh = new SphereMesh();
        particleMesh.Radius = 0.1f;
        particleMesh.Height = 0.2f;
        _laserParticles.DrawPass1 = particleMesh;
        _laserParticles.Visible = false;

        AddChild(_laserParticles);

        // Impact particles at target
        _laserImpactParticles = new GpuParticles3D();
        // An explosiveness of 0.8 releases most of the 30 impact particles at once, scattering
        // them in all directions under downward gravity.
        _laserImpactParticles.Amount = 30;
        _laserImpactParticles.Lifetime = 0.5;
        _laserImpactParticles.Emitting = false;
        _laserImpactParticles.Explosiveness = 0.8f;

        var impactMat = new ParticleProcessMaterial();
        impactMat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        impactMat.EmissionSphereRadius = 0.3f;
        impactMat.Direction = new Vector3(0, 0, 0);
        impactMat.Spread = 180;
        impactMat.InitialVelocityMin = 2.0f;
        impactMat.InitialVelocityMax = 5.0f;
        impactMat.Gravity = new Vector3(0, -5.0f, 0);
        impactMat.ScaleMin = 0.1f;
        impactMat.ScaleMax = 0.3f;
        impactMat.Color = _laserColor;
        _laserImpactParticles.ProcessMaterial = impactMat;

        var impactMesh = new SphereMesh();
        impactMesh.Radius = 0.15f;
        impactMesh.Height = 0.3f;
        _laserImpactParticles.DrawPass1 = impactMesh;

        AddChild(_laserImpactParticles);

        // Light for laser
        _laserLight = new OmniLight3D();
        // Starts hidden; the laser colour is copied in now, and SetLaserColor changes it later.
        _laserLight.LightColor = _laserColor;
        _laserLight.LightEnergy = 2.0f;
        _laserLight.OmniRange = 5.0f;
        _laserLight.Visible = false;
        AddChild(_laserLight);

        // Laser Sound Effect
        _laserStartSound = new AudioStreamPlayer3D();
        // All three sounds reach up to 50 units; the loop sits 3 dB below the others.
        _laserStartSound.Stream = GD.Load<AudioStream>("res://assets/audio/starting_lazor.mp3");
        _laserStartSound.MaxDistance = 50.0f;
        _laserStartSound.VolumeDb = 0.0f;
        AddChild(_laserStartSound);

        _laserLoopSound = new AudioStreamPlayer3D();
        _laserLoopSound.Stream = GD.Load<AudioStream>("res://assets/audio/repeating_lazor.mp3");
        _laserLoopSound.MaxDistance = 50.0f;
        _laserLoopSound.VolumeDb = -3.0f;
        AddChild(_laserLoopSound);

        _laserStopSound = new AudioStreamPlayer3D();
        _laserStopSound.Stream = GD.Load<AudioStream>("res://assets/audio/stopping_lazor.mp3");
        _laserStopSound.MaxDistance = 50.0f;
        _laserStopSound.VolumeDb = 0.0f;
        AddChild(_laserStopSound);
    }


    /// <summary>
    /// Draws a 256 × 256 texture of diagonal white streams mixed with turbulence and highlights.
    /// </summary>
    private ImageTexture CreateLaserFlowTexture()
    {
        int size = 256;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / size; // Width 
                float v = (float)y / size; // Length 

                // Flowing stream pattern from bottom to top
                float flow = v * 8.0f + u * 2.0f;
                // Sine bands move along v eight times faster than along u, so the stripes run
                // mostly across the beam length.
                float stream = Mathf.Sin(flow * Mathf.Pi);
                
                // Add some turbulence
                float turbulence = Mathf.Sin(u * 20.0f) * 0.2f + Mathf.Cos(v * 15.0f) * 0.2f;
                
                // Combine for rich stream effect
                float intensity = (stream + turbulence + 1.0f) / 2.0f;
                // At pixel (0, 0) the stream is 0 and the turbulence 0.2, so the intensity is 0.6
                // after shifting into 0 to 1. The clamp catches sums outside that range.
                intensity = Mathf.Clamp(intensity, 0.0f, 1.0f);
                
                // Create highlights
                float highlight = Mathf.Sin((v * 10.0f + u * 3.0f) * Mathf.Pi);
                // At pixel (0, 0) the highlight is sin 0, which maps to 0.5.
                highlight = (highlight + 1.0f) / 2.0f;
                
                float finalIntensity = intensity * 0.6f + highlight * 0.4f;

                // White streams
                float alpha = finalIntensity * 0.9f;
                // At pixel (0, 0) the final intensity is 0.6 × 0.6 + 0.5 × 0.4 = 0.56, with alpha
                // 0.504.
                image.SetPixel(x, y, new Color(finalIntensity, finalIntensity, finalIntensity, alpha));
            }
        }

        return ImageTexture.CreateFromImage(image);
    }

    // Shatter! - Play teleport sound and dissolve the avatar with particles
    public void Shatter()
    {
        // Play teleport sound
        var teleportSound = new AudioStreamPlayer3D();
        // A self-freeing player at the character's spot plays once at −20.3 dB.
        teleportSound.Stream = GD.Load<AudioStream>("res://audio/teleport_into_scene.mp3");
        teleportSound.MaxDistance = 50.0f;
        teleportSound.VolumeDb = -20.3f;
        teleportSound.Autoplay = true;
        AddChild(teleportSound);
        teleportSound.GlobalPosition = GlobalPosition;
        
        // Auto-remove sound after playing
        teleportSound.Finished += () => teleportSound.QueueFree();

        // Remove joints
        foreach (var joint in _joints)
        {
            // Joints are freed before the limbs are unfrozen, so the parts can separate from the
            // parent body.
            if (joint != null && GodotObject.IsInstanceValid(joint))
            {
                joint.QueueFree();
            }
        }
        // Clearing the list makes a second Shatter call skip the joint loop.
        _joints.Clear();
        
        // Configure limbs for teleportation - low gravity, some spin
        ConfigureLimbsForTeleport();
        
        // Create dissolution particle burst
        CreateShatterParticles();
    }
    
    private void ConfigureLimbsForTeleport()
    {
        // Frees every valid antenna and limb: collision off, gravity reversed so they float up,
        // strong damping, a random spin of up to ±0.5 per axis, and a 0.5 upward impulse.
        var rng = new Random();
        var limbs = new[] { _leftAntenna, _rightAntenna, _leftArm, _rightArm, _leftLeg, _rightLeg };
        
        foreach (var limb in limbs)
        {
            if (limb != null && GodotObject.IsInstanceValid(limb))
            {
                limb.Freeze = false;
                limb.CollisionLayer = 0;
                limb.CollisionMask = 0;
                
                // Negative gravity - float to the sky
                limb.GravityScale = -0.5f; 
                
                // High damping so they move slowly
                limb.LinearDamp = 2.0f;
                // With physics on, masses of 0.05 and 0.03 turn the 0.5 impulse into 10 and about
                // 16.7 units/s of upward speed before damping. Parts built frozen keep the default
                // mass of 1, so they get 0.5.
                limb.AngularDamp = 1.0f;
                
                // Some spinning motion
                var randomTorque = new Vector3(
                    (float)(rng.NextDouble() - 0.5) * 1.0f,
                    (float)(rng.NextDouble() - 0.5) * 1.0f,
                    (float)(rng.NextDouble() - 0.5) * 1.0f
                );
                // Torque and push are applied only after unfreezing, so the simulation actually
                // moves the body.
                limb.ApplyTorqueImpulse(randomTorque);
                
                // Small upward push
                limb.ApplyImpulse(new Vector3(0, 0.5f, 0));
            }
        }
    }
    
    /// <summary>
    /// Sets normal gravity back on every part that still exists, undoing the −0.5 float from
    /// teleport setup.
    /// </summary>
    private void EnableGravityOnLimbs()
    {
        if (_leftAntenna != null && GodotObject.IsInstanceValid(_leftAntenna)) _leftAntenna.GravityScale = 1.0f;
        if (_rightAntenna != null && GodotObject.IsInstanceValid(_rightAntenna)) _rightAntenna.GravityScale = 1.0f;
        if (_leftArm != null && GodotObject.IsInstanceValid(_leftArm)) _leftArm.GravityScale = 1.0f;
        if (_rightArm != null && GodotObject.IsInstanceValid(_rightArm)) _rightArm.GravityScale = 1.0f;
        if (_leftLeg != null && GodotObject.IsInstanceValid(_leftLeg)) _leftLeg.GravityScale = 1.0f;
        if (_rightLeg != null && GodotObject.IsInstanceValid(_rightLeg)) _rightLeg.GravityScale = 1.0f;
    }
    
    /// <summary>
    /// Pushes each surviving part harder than the teleport setup does, with impulses up to ±2.5 and
    /// torque up to ±1.5 per axis, drawn from one random sequence per call.
    /// </summary>
    private void ApplyShatterImpulses()
    {
        var rng = new Random();

        var limbs = new[] { _leftAntenna, _rightAntenna, _leftArm, _rightArm, _leftLeg, _rightLeg };

        foreach (var limb in limbs)
        {
            if (limb != null && GodotObject.IsInstanceValid(limb))
            {
                // Send them off more strongly as they dissolve
                var impulse = new Vector3(
                    (float)(rng.NextDouble() - 0.5) * 5.0f,
                    (float)(rng.NextDouble() - 0.5) * 5.0f,
                    (float)(rng.NextDouble() - 0.5) * 5.0f
                );
                // Applied through the body's centre, so the push on its own adds no spin; the
                // torque below adds it.
                limb.ApplyImpulse(impulse);
                
                var torque = new Vector3(
                    (float)(rng.NextDouble() - 0.5) * 3.0f,
                    (float)(rng.NextDouble() - 0.5) * 3.0f,
                    (float)(rng.NextDouble() - 0.5) * 3.0f
                );
                limb.ApplyTorqueImpulse(torque);
            }
        }
    }

    /// <summary>
    /// Makes a one-shot burst of 60 rising particles in the body colour at each part still alive,
    /// then hides the part meshes 0.1 s later so the burst appears to replace them.
    /// </summary>
    private void CreateShatterParticles()
    {
        GD.Print("[PlayerVisuals] ✨ Creating particle dissolution effect...");
        
        // Create a list of all body parts with their names
        var bodyParts = new List<(Node3D part, string name)>();
        
        // Each part is checked for null and for being freed, so a half-destroyed character still
        // shatters what remains.
        if (_sphereMesh != null && GodotObject.IsInstanceValid(_sphereMesh))
            bodyParts.Add((_sphereMesh, "Head"));
        if (_torsoMesh != null && GodotObject.IsInstanceValid(_torsoMesh))
            bodyParts.Add((_torsoMesh, "Torso"));
        if (_leftAntenna != null && GodotObject.IsInstanceValid(_leftAntenna))
            bodyParts.Add((_leftAntenna, "LeftAntenna"));
        if (_rightAntenna != null && GodotObject.IsInstanceValid(_rightAntenna))
            bodyParts.Add((_rightAntenna, "RightAntenna"));
        if (_leftArm != null && GodotObject.IsInstanceValid(_leftArm))
            bodyParts.Add((_leftArm, "LeftArm"));
        if (_rightArm != null && GodotObject.IsInstanceValid(_rightArm))
            bodyParts.Add((_rightArm, "RightArm"));
        if (_leftLeg != null && GodotObject.IsInstanceValid(_leftLeg))
            bodyParts.Add((_leftLeg, "LeftLeg"));
        if (_rightLeg != null && GodotObject.IsInstanceValid(_rightLeg))
            bodyParts.Add((_rightLeg, "RightLeg"));
        
        // Create particle burst for each body part
        foreach (var (part, name) in bodyParts)
        {
            // Parts outside the tree are skipped because GlobalPosition cannot be read from them.
            if (!part.IsInsideTree()) continue;
            
            var partGlobalPos = part.GlobalPosition;
            
            // Create particles for this part
            var particles = new GpuParticles3D();
            // The name suffix keeps the bursts apart when several are children of this node at
            // once.
            particles.Name = "ShatterParticles_" + name;
            particles.Amount = 60; // More particles for dissolution effect
            particles.Lifetime = 1.5;
            particles.OneShot = true;
            particles.Explosiveness = 0.9f;
            
            // Added under this node but made top level, so the burst stays where the part was even
            // if the character moves.
            AddChild(particles);
            
            // CRITICAL: Set top_level BEFORE setting global position
            particles.TopLevel = true;
            
            // Position the particles at the part's location
            particles.GlobalPosition = partGlobalPos;
            
            // Start emitting
            particles.Emitting = true;
            
            // The process material is built after emitting starts; it is assigned in the same
            // frame, before the particles are first processed.
            var processMat = new ParticleProcessMaterial();
            processMat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
            processMat.EmissionSphereRadius = 0.3f;
            processMat.Direction = Vector3.Up; // Float upward like dissolving
            processMat.Spread = 10f; // Less spread for gentle dissolution
            processMat.InitialVelocityMin = 2.0f;
            processMat.InitialVelocityMax = 4.0f;
            // Upward direction and upward gravity together speed the particles skyward.
            processMat.Gravity = new Vector3(0, 8.0f, 0); // Fall upward - dissolve skyward!
            processMat.ScaleMin = 0.1f;
            processMat.ScaleMax = 0.2f;
            
            // Scale down over lifetime for dissolving effect
            var scaleCurve = new Curve();
            // Scale shrinks in a straight line from full at birth to zero at death.
            scaleCurve.AddPoint(new Vector2(0, 1.0f));
            scaleCurve.AddPoint(new Vector2(1, 0.0f)); // Fade to nothing
            var scaleCurveTexture = new CurveTexture();
            scaleCurveTexture.Curve = scaleCurve;
            processMat.ScaleCurve = scaleCurveTexture;
            
            // Color from body color with fade
            processMat.Color = new Color(_bodyColor.R, _bodyColor.G, _bodyColor.B, 0.8f);
            
            // Colour alpha is 0.8, tinted by the body colour stored when the shatter starts.
            particles.ProcessMaterial = processMat;
            
            var drawMesh = new SphereMesh();
            drawMesh.Radius = 0.08f;
            drawMesh.Height = 0.16f;
            particles.DrawPass1 = drawMesh;
            
            // Cleanup timer
            GetTree().CreateTimer(2.0).Timeout += () => {
                // Runs after 2 s, past the 1.5 s lifetime, so the last particles finish first. The
                // validity check covers a burst that was already freed with this node.
                if (particles != null && GodotObject.IsInstanceValid(particles)) particles.QueueFree();
            };
        }
        
        // Hide actual mesh parts for dissolution effect (keep physics limbs for mess)
        // Delay hiding to let particles show first
        GetTree().CreateTimer(0.1).Timeout += () => {
            // Hiding the head and torso also hides any attachment parented to them, since child
            // visibility follows the parent.
            foreach (var (part, name) in bodyParts)
            {
                if (part != null && GodotObject.IsInstanceValid(part))
                {
                    if (part is MeshInstance3D meshPart)
                        meshPart.Visible = false;
                    else if (part is RigidBody3D rigidPart)
                    {
                        // For RigidBody3D parts, hide the mesh children
                        foreach (var child in rigidPart.GetChildren(false))
                        {
                            // Rigid parts hide only their direct mesh children; their bodies and
                            // collision shapes stay in the simulation.
                            if (child is MeshInstance3D meshChild)
                                meshChild.Visible = false;
                        }
                    }
                }
            }
        };
    }

    // ================== GETTERS ==================
    public RigidBody3D GetLeftAntenna() => _leftAntenna;
    /// <summary>
    /// These getters return the fields unchanged and may be null before Initialize.
    /// </summary>
    public RigidBody3D GetRightAntenna() => _rightAntenna;
    public MeshInstance3D GetSphereMesh() => _sphereMesh;
    public FaceManager GetFaceManager() => _faceManager;

    // ================== WATER EFFECT ==================

    private void CreateWaterEffect()
    {
        // 500 particles over 2 s with speeds of 30 to 40 and no gravity travel 60 to 80 units
        // before they fade.
        _waterParticles = new GpuParticles3D();
        _waterParticles.Name = "PlasmaParticles";
        _waterParticles.Amount = 500;
        _waterParticles.Lifetime = 2.0;
        _waterParticles.Emitting = false;
        // Turns off local coordinates through the property name, so particles keep their world
        // paths when the emitter moves or turns.
        _waterParticles.Set("local_coords", false);

        var mat = new ParticleProcessMaterial();
        mat.Direction = new Vector3(0, 0, -1); // Fire forward
        // A spread of 1 degree keeps the stream a tight line along -Z.
        mat.Spread = 1.0f; // Tight beam
        mat.InitialVelocityMin = 30.0f;
        mat.InitialVelocityMax = 40.0f;
        mat.Gravity = Vector3.Zero;
        mat.ScaleMin = 0.5f;
        mat.ScaleMax = 1.0f;

        // Gradient for Turquoise fade
        var gradient = new Gradient();
        // Colour runs from opaque turquoise at birth to transparent purple at death.
        gradient.AddPoint(0.0f, new Color(0.2f, 1.0f, 1.0f, 1.0f)); // Turquoise
        gradient.AddPoint(1.0f, new Color(0.8f, 0.2f, 1.0f, 0.0f)); // Purple fade
        
        var gradTex = new GradientTexture1D();
        gradTex.Gradient = gradient;
        mat.ColorRamp = gradTex;

        _waterParticles.ProcessMaterial = mat;

        var mesh = new SphereMesh();
        mesh.Radius = 0.2f;
        mesh.Height = 0.4f;
        mesh.RadialSegments = 8;
        mesh.Rings = 4;
        
        var meshMat = new StandardMaterial3D();
        meshMat.VertexColorUseAsAlbedo = true;
        meshMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        // Additive blending makes overlapping particles brighter, so dense parts of the stream
        // glow.
        meshMat.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
        meshMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        meshMat.AlbedoColor = new Color(1, 1, 1, 0.8f);
        mesh.Material = meshMat;

        _waterParticles.DrawPass1 = mesh;
        // Sits 0.5 up and 0.8 forward, in front of the face.
        _waterParticles.Position = new Vector3(0, 0.5f, 0.8f); // Emit from center/nose
        
        AddChild(_waterParticles);
    }

    // ================== COMBAT EFFECTS ==================

    private void CreateCombatAura()
    {
        // Builds 50 rising ember particles from a radius-1 sphere, hidden until SetCombatShield
        // starts them, and adds them as a child.
        _combatAuraParticles = new GpuParticles3D();
        _combatAuraParticles.Name = "CombatAura";
        _combatAuraParticles.Amount = 50;
        _combatAuraParticles.Lifetime = 1.5;
        _combatAuraParticles.Emitting = false;

        var mat = new ParticleProcessMaterial();
        mat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        mat.EmissionSphereRadius = 1.0f;
        mat.Direction = Vector3.Up;
        mat.Spread = 0;
        mat.Gravity = new Vector3(0, 2.0f, 0); // Rise up
        mat.InitialVelocityMin = 0.5f;
        mat.InitialVelocityMax = 1.0f;
        mat.ScaleMin = 0.1f;
        mat.ScaleMax = 0.3f;
        
        // Red embers
        var gradient = new Gradient();
        // Embers fade in to 0.8 alpha by a fifth of their life, then fade out while shifting
        // toward orange.
        gradient.AddPoint(0.0f, new Color(1, 0.2f, 0.2f, 0.0f));
        gradient.AddPoint(0.2f, new Color(1, 0.2f, 0.2f, 0.8f));
        gradient.AddPoint(1.0f, new Color(1, 0.5f, 0.0f, 0.0f));
        
        var gradTex = new GradientTexture1D();
        gradTex.Gradient = gradient;
        mat.ColorRamp = gradTex;

        _combatAuraParticles.ProcessMaterial = mat;

        var mesh = new SphereMesh();
        mesh.Radius = 0.1f;
        mesh.Height = 0.2f;
        // Four radial segments and two rings keep each small ember cheap to draw.
        mesh.RadialSegments = 4;
        mesh.Rings = 2;
        
        var meshMat = new StandardMaterial3D();
        meshMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        meshMat.VertexColorUseAsAlbedo = true;
        meshMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        meshMat.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
        mesh.Material = meshMat;

        _combatAuraParticles.DrawPass1 = mesh;
        
        AddChild(_combatAuraParticles);
    }

    private void CreateCombatLight()
    {
        // A strong red light with range 10 that casts shadows. It stays hidden until
        // SetCombatGlow(true).
        _combatLight = new OmniLight3D();
        _combatLight.Name = "CombatLight";
        _combatLight.LightColor = new Color(1, 0, 0);
        _combatLight.LightEnergy = 5.0f;
        _combatLight.OmniRange = 10.0f;
        _combatLight.ShadowEnabled = true;
        _combatLight.Visible = false;
        
        AddChild(_combatLight);
    }
}
