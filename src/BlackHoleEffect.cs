/*
 * A Godot node that creates a timed vortex. When it enters the tree, it derives its lifetime, pull
 * radius and pull strength from SkillLevel, builds its visuals and a looping sound as child nodes,
 * and schedules its own removal. Each rendered frame pulses and brightens the core and fades it
 * near the end. Each physics frame searches the whole scene tree for RigidBody3D nodes and pushes
 * those within range toward its centre, skipping Instigator. SkillLevel must be set before the
 * node enters the tree, because _Ready reads it only once.
 */
using Godot;
using System.Collections.Generic;

public partial class BlackHoleEffect : Node3D
{
	public int SkillLevel { get; set; } = 1;

	// Scaled by level
	private float _lifetime = 3.0f;
	/// <summary>
	/// Seconds accumulated by _Process; it drives the pulse, the lifetime progress and the
	/// debug-print gate.
	/// </summary>
	private float _timer = 0;
	private float _pullRadius = 15.0f;
	private float _pullStrength = 50.0f; 
	public Node3D Instigator { get; set; }  // Player who cast it

	private MeshInstance3D _coreMesh;
	private StandardMaterial3D _coreMaterial;
	private GpuParticles3D _spiralParticles;

	public override void _Ready()
	{
		// Scale with skill level: +0.5s duration, +3m radius, +10 strength per level
		_lifetime = 3.0f + (SkillLevel - 1) * 0.5f;
		// Example: SkillLevel 3 gives a lifetime of 4.0 s, a radius of 31 and a strength of 70.
		_pullRadius = 25.0f + (SkillLevel - 1) * 3.0f;
		_pullStrength = 50.0f + (SkillLevel - 1) * 10.0f;
		
		// This has to run after the three values above are set, because the particle emission
		// sphere and the wave growth read _pullRadius.
		CreateVisuals();
		
		// Black hole/vortex active loop sound - continues until free
		var audioPlayer = new AudioStreamPlayer3D();
		audioPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/blackhole.mp3");
		audioPlayer.VolumeDb = 0f;
		audioPlayer.MaxDistance = 100f;
		AddChild(audioPlayer);
		audioPlayer.Play();
		
		// The scene-tree timer is separate from _timer. Freeing the node also removes its child
		// sound, meshes and particles.
		GetTree().CreateTimer(_lifetime + 1.0).Timeout += () => QueueFree();
		
		GD.Print($"[BlackHole] Spawned at {GlobalPosition} - Radius: {_pullRadius}, Strength: {_pullStrength}");
	}

	private void CreateVisuals()
	{
		// 1. CENTRAL BLACK HOLE CORE - Sphere with purple/black glow
		_coreMesh = new MeshInstance3D();
		var sphereMesh = new SphereMesh();
		sphereMesh.Radius = 2.0f;
		sphereMesh.Height = 4.0f;
		_coreMesh.Mesh = sphereMesh;
		
		_coreMaterial = new StandardMaterial3D();
		_coreMaterial.AlbedoColor = new Color(0.05f, 0f, 0.15f, 1f);  // Very dark purple
		_coreMaterial.EmissionEnabled = true;
		_coreMaterial.Emission = new Color(0.3f, 0f, 0.8f, 1f);  // Purple glow
		_coreMaterial.EmissionEnergyMultiplier = 4.0f;
		_coreMaterial.Metallic = 1.0f;
		_coreMaterial.Roughness = 0.0f;
		_coreMesh.MaterialOverride = _coreMaterial;
		AddChild(_coreMesh);

		// 2. SWIRLING ACCRETION DISK - Multiple spinning torus rings
		for (int i = 0; i < 3; i++)
		{
			var torus = new MeshInstance3D();
			var torusMesh = new TorusMesh();
			// The rings span radii 3–3.5, 5–5.5 and 7–7.5, with alpha 0.6, 0.45 and 0.3 and
			// emission 5, 4 and 3.
			torusMesh.InnerRadius = 3.0f + i * 2.0f;
			torusMesh.OuterRadius = 3.5f + i * 2.0f;
			torus.Mesh = torusMesh;
			
			var torusMat = new StandardMaterial3D();
			torusMat.AlbedoColor = new Color(0.5f, 0f, 1f, 0.6f - i * 0.15f);
			torusMat.EmissionEnabled = true;
			torusMat.Emission = new Color(0.8f, 0.2f, 1f, 1f);
			torusMat.EmissionEnergyMultiplier = 5.0f - i;
			torusMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
			torusMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
			torus.MaterialOverride = torusMat;
			AddChild(torus);
			
			// Continuous spinning
			var spinTween = CreateTween();
			spinTween.SetLoops();
			// Even rings spin one way and odd rings the other, at 2, 2.5 and 3 turns per second.
			// AsRelative adds to the current angle each loop instead of snapping back.
			float spinDir = (i % 2 == 0) ? 1.0f : -1.0f;
			float speed = 2.0f + i * 0.5f;
			spinTween.TweenProperty(torus, "rotation:y", spinDir * Mathf.Pi * 2f * speed, 1.0f)
				.AsRelative()
				.SetTrans(Tween.TransitionType.Linear);
		}

		// 3. SPIRALING PARTICLES - Getting pulled in
		_spiralParticles = new GpuParticles3D();
		_spiralParticles.Emitting = true;
		_spiralParticles.Amount = 200;
		_spiralParticles.Lifetime = 2.0;
		_spiralParticles.Explosiveness = 0f;
		_spiralParticles.Randomness = 0.3f;
		
		var particleMat = new ParticleProcessMaterial();
		particleMat.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
		particleMat.EmissionSphereRadius = _pullRadius;
		particleMat.Direction = new Vector3(0, 0, 0);
		particleMat.InitialVelocityMin = 0f;
		particleMat.InitialVelocityMax = 0f;
		// With zero initial velocity and gravity, particles move only by the radial acceleration
		// (negative means inward) and the tangential acceleration, which together make the spiral.
		particleMat.Gravity = new Vector3(0, 0, 0);
		// Radial attraction toward center
		particleMat.RadialAccelMin = -30;
		particleMat.RadialAccelMax = -30;
		// Tangential for spiral
		particleMat.TangentialAccelMin = 15;
		particleMat.TangentialAccelMax = 15;
		particleMat.ScaleMin = 0.2f;
		particleMat.ScaleMax = 0.4f;
		particleMat.Color = new Color(1f, 0.5f, 1f, 1f);
		_spiralParticles.ProcessMaterial = particleMat;
		
		var particleMesh = new SphereMesh();
		particleMesh.Radius = 0.1f;
		particleMesh.Height = 0.2f;
		_spiralParticles.DrawPass1 = particleMesh;
		AddChild(_spiralParticles);

		// 4. DISTORTION WAVES - Expanding spheres
		CreateDistortionWaves();
	}

	private void CreateDistortionWaves()
	{
		for (int i = 0; i < 3; i++)
		{
			var wave = new MeshInstance3D();
			var sphereMesh = new SphereMesh();
			sphereMesh.Radius = 0.1f;
			sphereMesh.Height = 0.2f;
			wave.Mesh = sphereMesh;
			
			var mat = new StandardMaterial3D();
			mat.AlbedoColor = new Color(0.4f, 0f, 0.8f, 0.3f);
			mat.EmissionEnabled = true;
			mat.Emission = new Color(0.8f, 0.3f, 1f, 1f);
			mat.EmissionEnergyMultiplier = 3.0f;
			mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
			mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
			mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
			wave.MaterialOverride = mat;
			AddChild(wave);
			
			// The delays of 0, 0.6 and 1.2 s stagger the waves. Each loop waits, grows for 1.8 s,
			// then the callback resets the scale. With a mesh radius of 0.1 and a pull radius of
			// 25, a wave reaches a world radius of 2.5.
			float delay = i * 0.6f;
			
			var tween = CreateTween();
			tween.SetLoops();
			wave.Scale = Vector3.One * 0.1f;
			tween.TweenProperty(wave, "scale", Vector3.One * _pullRadius, 1.8f)
				.SetDelay(delay)
				.SetTrans(Tween.TransitionType.Quad)
				.SetEase(Tween.EaseType.Out);
			tween.TweenCallback(Callable.From(() => wave.Scale = Vector3.One * 0.1f));
		}
	}

	public override void _Process(double delta)
	{
		_timer += (float)delta;

		// Core pulsing
		float pulse = 1.0f + Mathf.Sin(_timer * 3f) * 0.2f;
		_coreMesh.Scale = Vector3.One * pulse;

		// Emission intensifies as time passes
		float progress = _timer / _lifetime;
		// Emission rises from 4 to 10 as progress reaches 1.
		_coreMaterial.EmissionEnergyMultiplier = 4.0f + progress * 6.0f;

		// Fade out near end
		if (progress > 0.8f)
		{
			// Example: progress 0.9 gives fadeProgress 0.5, so alpha is 0.5; at progress 1, alpha
			// is 0.
			float fadeProgress = (progress - 0.8f) / 0.2f;
			_coreMaterial.AlbedoColor = new Color(_coreMaterial.AlbedoColor.R, _coreMaterial.AlbedoColor.G, _coreMaterial.AlbedoColor.B, 1.0f - fadeProgress);
		}
	}

	public override void _PhysicsProcess(double delta)
	{
		// SUCTION FORCE - The main pulling effect
		ApplySuctionForce();
	}

	private void ApplySuctionForce()
	{
		int pulledCount = 0;
		// The whole tree is searched from the root on every physics frame, so the cost grows with
		// the size of the scene.
		foreach (var body in GetAllRigidBodies(GetTree().Root))
		{
			if (body is RigidBody3D rb && rb != Instigator && IsInstanceValid(rb))
			{
				float distance = GlobalPosition.DistanceTo(rb.GlobalPosition);
				
				// Apply suction when within pull radius
				if (distance < _pullRadius && distance > 0.5f)
				{
					Vector3 pullDir = (GlobalPosition - rb.GlobalPosition).Normalized();
					
					// Stronger pull when closer
					float strength = 1.0f - (distance / _pullRadius);
					// Example: radius 25, strength 50, mass 2, distance 5 gives a falloff of 0.8
					// and a force of 4000. The cap only applies when _pullStrength × falloff
					// exceeds 200, which requires SkillLevel 17 or higher.
					float finalForce = _pullStrength * rb.Mass * strength * 50.0f;
					
					// Cap final force to prevent teleporting
					float maxForce = rb.Mass * 10000.0f;
					finalForce = Mathf.Min(finalForce, maxForce);
					
					// A central force lasts only one physics step, so it is applied again every
					// frame.
					rb.ApplyCentralForce(pullDir * finalForce);
					pulledCount++;
				}
			}
		}
		
		// Debug output
		if (pulledCount > 0 && _timer < 0.1f)
		{
			// This prints only while _timer is below 0.1 s, which limits output to the first few
			// physics frames.
			GD.Print($"[BlackHole] Pulling {pulledCount} objects in radius {_pullRadius}");
		}
	}

	private IEnumerable<Node> GetAllRigidBodies(Node root)
	{
		// Lazy depth-first pre-order walk: each node is yielded before its children, through
		// nested iterators.
		if (root is RigidBody3D) yield return root;
		foreach (Node child in root.GetChildren()) foreach (var result in GetAllRigidBodies(child)) yield return result;
	}
}
