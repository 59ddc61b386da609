using Godot;
using System;

public partial class LeapSlamEffect : Node3D
{
	// The player node that caused this effect (to ensure we don't hit ourselves)
	public Node3D Instigator { get; set; }

	/// <summary>
	/// Freeing the node also frees its flames, tweens and sound, so audio longer than two seconds
	/// is cut off.
	/// </summary>
	public override void _Ready()
	{
		// Cleanup after a few seconds
		GetTree().CreateTimer(2.0).Timeout += () => QueueFree();
	}

	public int SkillLevel { get; set; } = 1; // Default to 1 if unset

	/// <summary>
	/// Call this only after the node is in the tree and Instigator and SkillLevel are set, because
	/// it reads GlobalPosition and hits bodies at once.
	/// </summary>
	public void Initialize()
	{
		// Level 3 gives radius 14, damage 40 and force 70.
		float radius = 10.0f + ((SkillLevel - 1) * 2.0f);
		float damage = 20.0f + ((SkillLevel - 1) * 10.0f);
		float force = 50.0f + ((SkillLevel - 1) * 10.0f);

		// Align to floor if owner is a Player
		if (Instigator is Player p)
		{
			Vector3 upDir = (GlobalPosition - p.CurrentPlanetCenter).Normalized();
			// With the center at zero, upDir would be the position's own direction, so world up is
			// used instead.
			if (p.CurrentPlanetCenter == Vector3.Zero) upDir = Vector3.Up;

			// Failsafe
			if (upDir.LengthSquared() > 0.001f)
			{
				// LookAt points -Z along upDir and the next line turns local Y onto it, so the
				// ring's local XZ plane lies on the surface. Vector3.Right as the up hint fails if
				// upDir is parallel to it.
				LookAt(GlobalPosition + upDir, Vector3.Right);
				RotateObjectLocal(Vector3.Right, -Mathf.Pi / 2);
			}
		}

		CreateVisuals(radius);
		ApplyEffect(radius, damage, force);

		// Audio
		var audio = new AudioStreamPlayer3D();
		audio.Stream = GD.Load<AudioStream>("res://assets/audio/leap_slam.mp3");
		audio.VolumeDb = 0;
		audio.MaxDistance = 100.0f;
		AddChild(audio);
		audio.Play();
	}

	private void CreateVisuals(float radius)
	{
		// Flame colors
		Color flameColor = Colors.Orange;

		// 1. Shockwave Ring (Expanding flame spheres)
		int ringCount = 12;
		float delay = 0.6f; // Fast

		Tween tween = CreateTween();
		// Every tweener starts together, so SetDelay alone orders grow before shrink. A flame is
		// full size by 0.12s and shrinks from 0.36s to 0.54s.
		tween.SetParallel(true);
		tween.SetEase(Tween.EaseType.Out);
		tween.SetTrans(Tween.TransitionType.Quad);

		for (int i = 0; i < ringCount; i++)
		{
			float angle = i * (Mathf.Tau / ringCount);
			Vector3 dir = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));

			var flame = new MeshInstance3D();
			var sphere = new SphereMesh();
			sphere.Radius = 0.4f;
			sphere.Height = 0.8f;
			flame.Mesh = sphere;

			var mat = new StandardMaterial3D();
			mat.AlbedoColor = flameColor;
			mat.EmissionEnabled = true;
			mat.Emission = flameColor;
			mat.EmissionEnergyMultiplier = 8.0f;
			mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
			flame.SetSurfaceOverrideMaterial(0, mat);

			AddChild(flame);
			flame.Position = Vector3.Zero;

			// Animate
			// Move out
			tween.TweenProperty(flame, "position", dir * radius, delay);

			// Pop in, then shrink
			flame.Scale = Vector3.Zero;
			tween.TweenProperty(flame, "scale", Vector3.One, delay * 0.2f);
			tween.TweenProperty(flame, "scale", Vector3.Zero, delay * 0.3f).SetDelay(delay * 0.6f);
		}

		// Vertical Flame Pillars
		int pillarCount = 6;
		for (int i = 0; i < pillarCount; i++)
		{
			var pillar = new MeshInstance3D();
			var cyl = new CylinderMesh();
			cyl.TopRadius = 0.02f;
			cyl.BottomRadius = 0.1f;
			cyl.Height = radius * 0.6f;
			pillar.Mesh = cyl;

			var mat = new StandardMaterial3D();
			mat.AlbedoColor = Colors.White;
			mat.EmissionEnabled = true;
			mat.Emission = flameColor;
			mat.EmissionEnergyMultiplier = 10.0f;
			mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
			pillar.SetSurfaceOverrideMaterial(0, mat);

			AddChild(pillar);

			// Random position around circle
			float angle = i * (Mathf.Tau / pillarCount) + GD.Randf() - 0.5f;
			pillar.Rotation = new Vector3(Mathf.Pi / 2, angle, 0);

			// Position at part of the radius
			Vector3 offset = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
			pillar.Position = offset * (radius * 0.3f) + new Vector3(0, 0.2f, 0); // Slightly above ground

			pillar.Scale = new Vector3(0, 0, 0);
			tween.TweenProperty(pillar, "scale", new Vector3(1, 1, 1), 0.1f).SetDelay(i * 0.05f);
			// Scaling to (0, 1, 0) collapses the width and keeps the height.
			tween.TweenProperty(pillar, "scale", new Vector3(0, 1, 0), 0.2f).SetDelay(0.1f + i * 0.05f);
		}
	}

	private void ApplyEffect(float radius, float damage, float force)
	{
		// Query all rigid bodies in the scene by traversing the root.
		// Since enemies are RigidBodies, we iterate them.

		int hitCount = 0;

		// Every slam walks the whole scene tree.
		foreach (var node in GetAllRigidBodies(GetTree().Root))
		{
			if (node is RigidBody3D body && body != Instigator && GodotObject.IsInstanceValid(body))
			{
				float dist = GlobalPosition.DistanceTo(body.GlobalPosition);
				// The strict bound keeps power in (0, 1]. A body exactly at the center gets a zero
				// direction, which the up bias turns into straight up.
				if (dist < radius)
				{
					// Calculate direction from center
					Vector3 dir = (body.GlobalPosition - GlobalPosition).Normalized();

					// Add some upward bias
					dir += Vector3.Up * 0.5f;
					dir = dir.Normalized();

					// Falloff
					float power = 1.0f - (dist / radius);
					// At level 1, a body at half the radius gets force 50 × power 0.5 × 20 = 500.
					float impulse = force * power * 20.0f; // Multiplier for feeling

					// Impulse is proportional to mass so every body gets the same velocity change.
					body.ApplyCentralImpulse(dir * impulse * body.Mass);

					hitCount++;

					// Hit Feedback (Player only)
					if (body is Player targetPlayer)
					{
						// Apply combat knockback directly (includes damage via health reduction)
						targetPlayer.ApplyCombatKnockback(dir * impulse, damage * power);
					}
				}
			}
		}

		GD.Print($"[LeapSlam] Hit {hitCount} objects in radius {radius}");
	}

	private System.Collections.Generic.IEnumerable<Node> GetAllRigidBodies(Node root)
	{
		if (root is RigidBody3D) yield return root;
		foreach (var child in root.GetChildren())
		{
			foreach (var res in GetAllRigidBodies(child))
				yield return res;
		}
	}
}
