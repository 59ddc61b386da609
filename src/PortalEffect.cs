/*
 * Builds a self-removing teleport effect: when the node enters the tree it creates two glowing
 * torus rings, a point light, a continuous upward particle stream and a positional sound, all as
 * its children. Each frame it spins the rings in opposite directions and fades the ring alpha and
 * the light energy linearly over _lifetime seconds. When that time has passed it frees itself,
 * which also removes every child, including the sound. SetColor has an effect only if it is called
 * before _Ready, because the colour is copied into the materials and the light when they are
 * created.
 */
using Godot;

public partial class PortalEffect : Node3D
{
    /// <summary>
    /// Seconds until removal and the divisor of the fade. With 0 the node is freed on its first
    /// frame.
    /// </summary>
    private float _lifetime = 2.0f;
    private float _elapsedTime = 0.0f;
    private float _rotationSpeed = 3.0f;
    private Color _portalColor = new Color(0.2f, 0.8f, 1.0f, 1.0f); // ciano/azul

    private MeshInstance3D _outerRing;
    private MeshInstance3D _innerRing;
    private OmniLight3D _light;
    private GpuParticles3D _particles;
    private AudioStreamPlayer3D _audioPlayer;

    public override void _Ready()
    {
        CreatePortalVisual();
        PlayTeleportSound();
    }

    private void CreatePortalVisual()
    {
        // Cria anel externo rotativo
        _outerRing = new MeshInstance3D();
        var outerMesh = new TorusMesh();
        outerMesh.InnerRadius = 1.5f;
        outerMesh.OuterRadius = 2.0f;
        outerMesh.Rings = 32;
        outerMesh.RingSegments = 16;
        _outerRing.Mesh = outerMesh;

        var outerMat = new StandardMaterial3D();
        outerMat.AlbedoColor = _portalColor;
        outerMat.EmissionEnabled = true;
        outerMat.Emission = _portalColor;
        outerMat.EmissionEnergyMultiplier = 3.0f;
        outerMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        outerMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        _outerRing.SetSurfaceOverrideMaterial(0, outerMat);
        // The quarter turn stands the flat torus on edge, so the per-frame RotateY spins it about
        // the Y axis.
        _outerRing.RotateX(Mathf.Pi / 2);
        AddChild(_outerRing);

        // Cria anel interno menor
        _innerRing = new MeshInstance3D();
        var innerMesh = new TorusMesh();
        innerMesh.InnerRadius = 0.8f;
        innerMesh.OuterRadius = 1.2f;
        innerMesh.Rings = 24;
        innerMesh.RingSegments = 12;
        _innerRing.Mesh = innerMesh;

        var innerMat = new StandardMaterial3D();
        // The multiply scales every channel, alpha included. For example, (0.2, 0.8, 1.0, 1.0)
        // becomes (0.3, 1.2, 1.5, 1.5), and _Process overwrites that alpha anyway.
        innerMat.AlbedoColor = _portalColor * 1.5f;
        innerMat.EmissionEnabled = true;
        innerMat.Emission = _portalColor * 1.5f;
        innerMat.EmissionEnergyMultiplier = 4.0f;
        innerMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        innerMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        _innerRing.SetSurfaceOverrideMaterial(0, innerMat);
        _innerRing.RotateX(Mathf.Pi / 2);
        AddChild(_innerRing);

        // Luz central
        _light = new OmniLight3D();
        _light.LightColor = _portalColor;
        _light.LightEnergy = 2.0f;
        _light.OmniRange = 10.0f;
        AddChild(_light);

        // Partículas brilhantes subindo
        _particles = new GpuParticles3D();
        _particles.Amount = 50;
        // With zero gravity (set below), each particle travels 2 to 4 units along its emission
        // direction during its one-second life. The particles are not faded with the rings.
        _particles.Lifetime = 1.0;
        _particles.Emitting = true;
        _particles.OneShot = false;

        var particleMaterial = new ParticleProcessMaterial();
        particleMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring;
        particleMaterial.EmissionRingRadius = 2.0f;
        particleMaterial.EmissionRingHeight = 0.1f;
        particleMaterial.Direction = new Vector3(0, 1, 0);
        particleMaterial.Spread = 20.0f;
        particleMaterial.InitialVelocityMin = 2.0f;
        particleMaterial.InitialVelocityMax = 4.0f;
        particleMaterial.Gravity = new Vector3(0, 0, 0);
        particleMaterial.ScaleMin = 0.5f;
        particleMaterial.ScaleMax = 0.5f;
        _particles.ProcessMaterial = particleMaterial;

        var particleMesh = new SphereMesh();
        particleMesh.Radius = 0.1f;
        particleMesh.Height = 0.2f;
        var particleMat = new StandardMaterial3D();
        particleMat.AlbedoColor = _portalColor;
        particleMat.EmissionEnabled = true;
        particleMat.Emission = _portalColor;
        particleMat.EmissionEnergyMultiplier = 2.0f;
        particleMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        // The sphere carries its own emissive material because the particles are drawn with this
        // mesh.
        particleMesh.Material = particleMat;
        _particles.DrawPass1 = particleMesh;

        AddChild(_particles);
    }

    public override void _Process(double delta)
    {
        _elapsedTime += (float)delta;

        // Rotaciona os anéis (dão sensação de giro mágico)
        if (_outerRing != null)
        {
            _outerRing.RotateY(_rotationSpeed * (float)delta);
        }
        if (_innerRing != null)
        {
            // Runs opposite to the outer ring at 1.5 times its speed: -4.5 rad/s against 3 rad/s
            // with the defaults.
            _innerRing.RotateY(-_rotationSpeed * 1.5f * (float)delta);
        }

        // Fade out gradual
        float fadeProgress = _elapsedTime / _lifetime;
        // With a lifetime of 2 s, at 0.5 s fadeAmount is 0.75, giving an outer alpha of 0.525, an
        // inner alpha of 0.6 and a light energy of 1.5. On the final frame it is 0 or below.
        float fadeAmount = 1.0f - fadeProgress;

        // Reduz opacidade dos anéis
        if (_outerRing != null)
        {
            // This reads back the same material instance made in CreatePortalVisual, so only its
            // alpha channel changes and the colour is kept.
            var mat = _outerRing.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
            if (mat != null)
            {
                Color alpha = mat.AlbedoColor;
                alpha.A = fadeAmount * 0.7f;
                mat.AlbedoColor = alpha;
            }
        }
        if (_innerRing != null)
        {
            var mat = _innerRing.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
            if (mat != null)
            {
                Color alpha = mat.AlbedoColor;
                alpha.A = fadeAmount * 0.8f;
                mat.AlbedoColor = alpha;
            }
        }

        // Reduz luz gradualmente
        if (_light != null)
        {
            _light.LightEnergy = 2.0f * fadeAmount;
        }

        // Remove quando tempo acabar
        if (_elapsedTime >= _lifetime)
        {
            // The node and all its children are deleted at the end of the frame, which cuts the
            // sound off at the lifetime.
            QueueFree();
        }
    }

    public void SetColor(Color color)
    {
        _portalColor = color;
    }

    public void SetLifetime(float lifetime)
    {
        // Takes effect at any time, because _Process reads _lifetime every frame.
        _lifetime = lifetime;
    }

    private void PlayTeleportSound()
    {
        _audioPlayer = new AudioStreamPlayer3D();
        _audioPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/teleport.mp3");
        _audioPlayer.VolumeDb = -15.0f;
        _audioPlayer.MaxDistance = 50.0f;
        _audioPlayer.Autoplay = false;
        AddChild(_audioPlayer);
        // Play is called only after AddChild, once the player is inside the tree. Autoplay stays
        // off, so the sound starts just this once.
        _audioPlayer.Play();
    }
}
