/*
 * Builds GPU particle emitters as children of this node and switches them on and off. _Ready
 * creates three fixed emitters once: a boost trail, and a comet trail and aura that are toggled
 * together. Each starts with Emitting false and is driven by its public setter. A fourth,
 * swappable cosmetic trail is chosen by name in SetTrail, which frees the old one, builds the new
 * one with a Create method and applies the on/off flag last passed to SetTrailActive.
 * SetTrailColor recolors whichever trail is currently equipped.
 */
using Godot;
using System;

public partial class TrailEffects : Node3D
{
    /// <summary>
    /// The swappable cosmetic emitter. It is null before the first SetTrail call and after a name
    /// of null, empty or "None"; otherwise each SetTrail call replaces it.
    /// </summary>
    private GpuParticles3D _currentTrail;
    private GpuParticles3D _boostTrail;
    /// <summary>
    /// Remembered on/off state, true by default. Trails built later by SetTrail inherit it, so a
    /// trail equipped while disabled starts silent.
    /// </summary>
    private bool _trailActive = true;
    /// <summary>
    /// The comet trail and aura are only ever switched as a pair by SetCometTrailActive.
    /// </summary>
    private GpuParticles3D _cometTrail;
    private GpuParticles3D _cometAura;

    /// <summary>
    /// Only the fixed emitters are built here; the cosmetic trail exists only after SetTrail is
    /// called.
    /// </summary>
    public override void _Ready()
    {
        SetupBoostTrail();
        SetupCometTrail();
        SetupCometAura();
    }

    public void SetCometTrailActive(bool active)
    {
        // The null checks let this be called before _Ready has created the emitters.
        if (_cometTrail != null) _cometTrail.Emitting = active;
        if (_cometAura != null) _cometAura.Emitting = active;
    }

    private void SetupCometAura()
    {
        // LocalCoords true makes live particles move with the node, so the aura stays wrapped
        // around it instead of being left behind.
        _cometAura = new GpuParticles3D();
        _cometAura.Amount = 50;
        _cometAura.Lifetime = 0.5f;
        _cometAura.Emitting = false;
        _cometAura.LocalCoords = true;
        
        var material = new ParticleProcessMaterial();
        material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        material.EmissionSphereRadius = 0.6f;
        
        material.Direction = Vector3.Up;
        // A 180-degree spread around Up sends particles in every direction, giving a halo around
        // the sphere they are emitted from.
        material.Spread = 180; 
        material.Gravity = Vector3.Zero;
        material.InitialVelocityMin = 1.0f;
        material.InitialVelocityMax = 3.0f;
        
        material.ScaleMin = 0.2f;
        material.ScaleMax = 0.5f;
        // The 0.6 alpha reaches the mesh because VertexColorUseAsAlbedo is set below.
        material.Color = new Color(0.6f, 0.8f, 1f, 0.6f);

        var mesh = new SphereMesh();
        mesh.Radius = 0.1f;
        mesh.Height = 0.2f;
        
        var mat = new StandardMaterial3D();
        mat.VertexColorUseAsAlbedo = true;
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0.6f, 0.8f, 1f, 1f);
        mat.EmissionEnergyMultiplier = 3f;
        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        // Additive blending brightens whatever lies behind, so overlapping particles glow rather
        // than hide each other.
        mat.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
        mesh.Material = mat;
        
        _cometAura.ProcessMaterial = material;
        _cometAura.DrawPass1 = mesh;
        AddChild(_cometAura);
    }

    private void SetupCometTrail()
    {
        _cometTrail = new GpuParticles3D();
        _cometTrail.Amount = 200;
        _cometTrail.Lifetime = 2.0f;
        _cometTrail.Emitting = false;
        // World-space particles stay where they spawned, so they form a streak behind a moving
        // node. Amount 200 over a 2 s lifetime is roughly 100 new particles per second.
        _cometTrail.LocalCoords = false; 
        
        var material = new ParticleProcessMaterial();
        material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        material.EmissionSphereRadius = 0.8f;
        
        // Particles head along +Z within a 10-degree cone, at 0 to 2 units/s, so some hang almost
        // still where they were born.
        material.Direction = new Vector3(0, 0, 1);
        material.Spread = 10; 
        material.Gravity = Vector3.Zero;
        material.InitialVelocityMin = 0.0f;
        material.InitialVelocityMax = 2.0f;
        
        material.ScaleMin = 0.5f;
        material.ScaleMax = 1.5f;
        material.Color = new Color(0.8f, 0.9f, 1f, 0.8f);
        
        var mesh = new SphereMesh();
        mesh.Radius = 0.2f;
        mesh.Height = 0.4f;
        
        var mat = new StandardMaterial3D();
        mat.VertexColorUseAsAlbedo = true;
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0.8f, 0.9f, 1f, 1f);
        mat.EmissionEnergyMultiplier = 5f;
        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        mat.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
        mesh.Material = mat;
        
        _cometTrail.ProcessMaterial = material;
        _cometTrail.DrawPass1 = mesh;
        AddChild(_cometTrail);
    }

    public void SetBoostTrailEmitting(bool emitting)
    {
        // Null before _Ready has run; the call is then ignored.
        if (_boostTrail != null)
        {
            _boostTrail.Emitting = emitting;
        }
    }

    private void SetupBoostTrail()
    {
        _boostTrail = new GpuParticles3D();
        _boostTrail.Amount = 100;
        _boostTrail.Lifetime = 0.8f;
        _boostTrail.Emitting = false;
        // OneShot false keeps the emitter spawning continuously for as long as Emitting is true.
        _boostTrail.OneShot = false;
        
        _boostTrail.ProcessMaterial = new ParticleProcessMaterial();
        // The cast reads back the material assigned on the line above, so it cannot be null here.
        var processMaterial = _boostTrail.ProcessMaterial as ParticleProcessMaterial;
        
        processMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        processMaterial.EmissionSphereRadius = 0.5f;
        processMaterial.Direction = new Vector3(0, 0, 1);
        processMaterial.Spread = 20;
        processMaterial.InitialVelocityMin = 5.0f;
        processMaterial.InitialVelocityMax = 10.0f;
        processMaterial.Gravity = new Vector3(0, -5.0f, 0);
        processMaterial.ScaleMin = 0.3f;
        processMaterial.ScaleMax = 0.6f;
        processMaterial.Color = new Color(0.3f, 0.8f, 1.0f, 1.0f);
        // Equal min and max give every particle the same deceleration of 5 along its direction of
        // travel. Ignoring gravity, one launched at 5 units/s would need 1 s to stop, longer than
        // its 0.8 s life.
        processMaterial.LinearAccelMin = -5.0f;
        processMaterial.LinearAccelMax = -5.0f;
        
        var mesh = new SphereMesh();
        mesh.Radius = 0.15f;
        mesh.Height = 0.3f;
        
        var meshMaterial = new StandardMaterial3D();
        meshMaterial.AlbedoColor = new Color(0.3f, 0.8f, 1.0f, 1.0f);
        meshMaterial.EmissionEnabled = true;
        meshMaterial.Emission = new Color(0.3f, 0.8f, 1.0f, 1.0f);
        meshMaterial.EmissionEnergyMultiplier = 2.0f;
        // Unshaded keeps scene lighting from darkening the trail. Vertex color is not used as
        // albedo, so the mesh shows AlbedoColor.
        meshMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        meshMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        mesh.Material = meshMaterial;
        
        _boostTrail.DrawPass1 = mesh;
        AddChild(_boostTrail);
        
        // The position is relative to this node, placing the emitter 1 unit along local +Z.
        _boostTrail.Position = new Vector3(0, 0, 1.0f);
    }

    public void SetTrailActive(bool active)
    {
        // The flag is stored even when no trail exists, so the next SetTrail call applies it.
        _trailActive = active;
        if (_currentTrail != null) _currentTrail.Emitting = active;
    }

    /// <summary>
    /// Recolors only the current trail. Any later SetTrail call rebuilds the trail with its preset
    /// colors and discards this one. Emission is changed only when the draw pass is a SphereMesh
    /// with a StandardMaterial3D, so the box-mesh trails (Matrix, Confetti, Fire) keep their
    /// emission colors.
    /// </summary>
    public void SetTrailColor(Color color)
    {
        if (_currentTrail != null)
        {
            // Pattern matching skips silently when the trail uses a different material type.
            if (_currentTrail.ProcessMaterial is ParticleProcessMaterial mat)
                mat.Color = color;
            
            if (_currentTrail.DrawPass1 is SphereMesh mesh && 
                mesh.Material is StandardMaterial3D smat)
                smat.Emission = color;
        }
    }

    /// <summary>
    /// The old trail is always removed first. QueueFree defers deletion to the end of the frame,
    /// but clearing the field at once means the setters no longer reach the dying node. For
    /// example, "Fire" builds the fire trail, while any unrecognised name falls back to a cyan
    /// standard trail.
    /// </summary>
    public void SetTrail(string trailName)
    {
        if (_currentTrail != null)
        {
            _currentTrail.QueueFree();
            _currentTrail = null;
        }

        // Returning here leaves _currentTrail null, so SetTrailActive and SetTrailColor affect
        // nothing until another trail is set.
        if (string.IsNullOrEmpty(trailName) || trailName == "None") return;

        GD.Print($"[TrailEffects] Equipping trail: {trailName}");
        
        switch (trailName)
        {
            case "Matrix": CreateMatrixTrail(); break;
            case "Confetti": CreateConfettiTrail(); break;
            case "Solar": CreateSolarTrail(); break;
            case "Fire": CreateFireTrail(); break;
            case "Void": CreateVoidTrail(); break;
            case "Flies": CreateFliesTrail(); break;
            default: CreateStandardTrail(new Color(0, 1, 1, 1)); break;
        }

        // Each switch branch assigns _currentTrail. Here the remembered flag replaces whatever
        // Emitting state the new node was created with.
        if (_currentTrail != null)
        {
            _currentTrail.Emitting = _trailActive;
        }
    }

    /// <summary>
    /// Green boxes are spawned inside a box with half-extents of 0.5, and a weak downward gravity
    /// acts on them.
    /// </summary>
    private void CreateMatrixTrail()
    {
        _currentTrail = new GpuParticles3D();
        _currentTrail.Amount = 50;
        _currentTrail.Lifetime = 1.0f;
        _currentTrail.LocalCoords = false;
        
        var material = new ParticleProcessMaterial();
        material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
        material.EmissionBoxExtents = new Vector3(0.5f, 0.5f, 0.5f);
        material.Direction = new Vector3(0, 1, 0);
        material.Gravity = new Vector3(0, -1, 0);
        material.Color = new Color(0, 1, 0, 1); 
        material.ScaleMin = 0.1f;
        material.ScaleMax = 0.2f;
        
        var mesh = new BoxMesh();
        mesh.Size = new Vector3(0.05f, 0.1f, 0.05f);
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(0, 1, 0, 1);
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0, 1, 0, 1);
        mat.EmissionEnergyMultiplier = 2.0f;
        mesh.Material = mat;
        
        _currentTrail.ProcessMaterial = material;
        _currentTrail.DrawPass1 = mesh;
        AddChild(_currentTrail);
    }

    /// <summary>
    /// The base color is white and the hue variation ranges over 0 to 1, so each particle gets a
    /// hue from anywhere on the wheel.
    /// </summary>
    private void CreateConfettiTrail()
    {
        _currentTrail = new GpuParticles3D();
        _currentTrail.Amount = 60;
        _currentTrail.Lifetime = 2.0f;
        _currentTrail.LocalCoords = false;
        
        var material = new ParticleProcessMaterial();
        material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        material.EmissionSphereRadius = 0.5f;
        material.Gravity = new Vector3(0, -2, 0);
        material.ScaleMin = 0.5f;
        material.ScaleMax = 1.0f;
        
        material.HueVariationMin = 0.0f;
        material.HueVariationMax = 1.0f;
        // Random starting rotation between -720 and 720 degrees, so the flat pieces land at varied
        // angles.
        material.AngleMin = -720;
        material.AngleMax = 720; 
        material.Color = new Color(1, 1, 1, 1);

        var mesh = new BoxMesh();
        mesh.Size = new Vector3(0.1f, 0.01f, 0.05f);
        
        var mat = new StandardMaterial3D();
        // Taking albedo from vertex color lets the per-particle hue show on the mesh. Disabling
        // culling keeps the thin flat box visible from both sides.
        mat.VertexColorUseAsAlbedo = true;
        mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        mat.Roughness = 0.5f;
        mesh.Material = mat;

        _currentTrail.ProcessMaterial = material;
        _currentTrail.DrawPass1 = mesh;
        AddChild(_currentTrail);
    }

    /// <summary>
    /// Particles spawn on a ring of radius 0.5. With zero gravity, radial acceleration pushes them
    /// outward from the center, like a flare.
    /// </summary>
    private void CreateSolarTrail()
    {
        _currentTrail = new GpuParticles3D();
        _currentTrail.Amount = 60;
        _currentTrail.Lifetime = 0.8f;
        _currentTrail.LocalCoords = false;
        
        var material = new ParticleProcessMaterial();
        material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring;
        material.EmissionRingRadius = 0.5f;
        material.Gravity = Vector3.Zero;
        material.RadialAccelMin = 1.0f;
        material.Color = new Color(1.0f, 0.8f, 0.0f, 1.0f);
        material.ScaleMin = 0.1f;
        material.ScaleMax = 0.3f;

        var mesh = new SphereMesh();
        mesh.Radius = 0.08f;
        mesh.Height = 0.16f;
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(1.0f, 0.8f, 0.0f, 1.0f);
        mat.EmissionEnabled = true;
        mat.Emission = new Color(1.0f, 0.6f, 0.0f, 1.0f);
        mat.EmissionEnergyMultiplier = 2.0f;
        mesh.Material = mat;
        
        _currentTrail.ProcessMaterial = material;
        _currentTrail.DrawPass1 = mesh;
        AddChild(_currentTrail);
    }

    private void CreateFireTrail()
    {
        _currentTrail = new GpuParticles3D();
        _currentTrail.Amount = 40;
        _currentTrail.Lifetime = 0.6f;
        _currentTrail.LocalCoords = false;
        
        var material = new ParticleProcessMaterial();
        material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        material.EmissionSphereRadius = 0.3f;
        // Positive Y gravity makes particles rise, and the short 0.6 s lifetime keeps the trail
        // low.
        material.Gravity = new Vector3(0, 3, 0);
        material.Color = new Color(1, 0.5f, 0, 1);
        material.ScaleMin = 0.2f;
        material.ScaleMax = 0.5f;
        
        var mesh = new BoxMesh();
        mesh.Size = new Vector3(0.15f, 0.15f, 0.15f);
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(1.0f, 0.4f, 0.0f, 1.0f);
        mat.EmissionEnabled = true;
        mat.Emission = new Color(1.0f, 0.2f, 0.0f, 1.0f);
        mat.EmissionEnergyMultiplier = 3.0f;
        mesh.Material = mat;
        
        _currentTrail.ProcessMaterial = material;
        _currentTrail.DrawPass1 = mesh;
        AddChild(_currentTrail);
    }

    /// <summary>
    /// With zero gravity, orbit velocity sends particles circling the emitter center instead of
    /// drifting away. They are dark purple with weak emission.
    /// </summary>
    private void CreateVoidTrail()
    {
        _currentTrail = new GpuParticles3D();
        _currentTrail.Amount = 40;
        _currentTrail.Lifetime = 1.2f;
        _currentTrail.LocalCoords = false;
        
        var material = new ParticleProcessMaterial();
        material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        material.EmissionSphereRadius = 0.6f;
        material.Gravity = new Vector3(0, 0, 0);
        
        material.OrbitVelocityMin = 0.5f;
        
        material.Color = new Color(0.2f, 0.0f, 0.4f, 1.0f);
        material.ScaleMin = 0.1f;
        material.ScaleMax = 0.4f;

        var mesh = new SphereMesh();
        mesh.Radius = 0.1f;
        mesh.Height = 0.2f;
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(0.1f, 0.0f, 0.2f, 1.0f);
        mat.EmissionEnabled = true;
        mat.Emission = new Color(0.3f, 0.0f, 0.6f, 1.0f);
        mat.EmissionEnergyMultiplier = 1.0f;
        
        mesh.Material = mat;
        
        _currentTrail.ProcessMaterial = material;
        _currentTrail.DrawPass1 = mesh;
        AddChild(_currentTrail);
    }

    /// <summary>
    /// A few tiny black spheres that live 2 s and are kept in world space. Turbulence with noise
    /// strength 2 makes them wander irregularly.
    /// </summary>
    private void CreateFliesTrail()
    {
        _currentTrail = new GpuParticles3D();
        _currentTrail.Amount = 15;
        _currentTrail.Lifetime = 2.0f;
        _currentTrail.LocalCoords = false;

        var material = new ParticleProcessMaterial();
        material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        material.EmissionSphereRadius = 0.8f;
        material.Gravity = Vector3.Zero;
            
        material.TurbulenceEnabled = true;
        material.TurbulenceNoiseStrength = 2.0f;
        
        material.Color = Godot.Colors.Black;
        material.ScaleMin = 0.05f;
        material.ScaleMax = 0.08f;

        var mesh = new SphereMesh();
        mesh.Radius = 0.05f;
        // A height equal to the radius squashes the sphere to half its natural height.
        mesh.Height = 0.05f;
        
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = Godot.Colors.Black;
        // No emission is enabled, so the flies are lit by the scene like normal objects.
        mesh.Material = mat;

        _currentTrail.ProcessMaterial = material;
        _currentTrail.DrawPass1 = mesh;
        AddChild(_currentTrail);
    }

    /// <summary>
    /// Used only as the fallback for unknown names, with cyan. One color drives particle color,
    /// albedo and emission, and SetTrailColor can change emission because the draw pass is a
    /// SphereMesh. No emission shape is set, and Gravity of +1 lets particles drift slowly upward.
    /// </summary>
    private void CreateStandardTrail(Color color)
    {
        _currentTrail = new GpuParticles3D();
        _currentTrail.Amount = 20;
        _currentTrail.Lifetime = 1.0f;
        _currentTrail.LocalCoords = false;
        
        var material = new ParticleProcessMaterial();
        material.Gravity = new Vector3(0, 1, 0);
        material.ScaleMin = 0.1f;
        material.ScaleMax = 0.3f;
        material.Color = color;
        
        var mesh = new SphereMesh();
        mesh.Radius = 0.05f;
        mesh.Height = 0.1f;
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = color;
        mat.EmissionEnabled = true;
        mat.Emission = color;
        mesh.Material = mat;
        
        _currentTrail.ProcessMaterial = material;
        _currentTrail.DrawPass1 = mesh;
        AddChild(_currentTrail);
    }
}
