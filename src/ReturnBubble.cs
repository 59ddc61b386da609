using Godot;
using System;

public partial class ReturnBubble : Node3D
{
	private RigidBody3D _targetBody;
	private MeshInstance3D _targetMesh;
	private StandardMaterial3D _targetMaterial;
	private AudioStreamPlayer3D _chargeSoundPlayer;
	private bool _isLassoed = false;
	private float _lassoTimer = 0f;
	private const float LASSO_EXIT_TIME = 5.0f;

	public override void _Ready()
	{
		Initialize();
	}

	private void Initialize()
	{
		// 1. Target Body (Lasso Target) - RigidBody3D, group="lasso_target", layer=1, mask=1, freeze=True
		_targetBody = new RigidBody3D();
		_targetBody.Name = "ReturnBubbleTarget";
		_targetBody.AddToGroup("lasso_target");
		_targetBody.CollisionLayer = 1;
		_targetBody.CollisionMask = 1;
		_targetBody.Freeze = true;
		
		// 2. Collision Shape (Trigger Zone) - Radius 5.0
		var collisionShape = new CollisionShape3D();
		var sphereShape = new SphereShape3D();
		sphereShape.Radius = 5.0f;
		collisionShape.Shape = sphereShape;
		_targetBody.AddChild(collisionShape);
		
		// 3. Visual Mesh - Sphere Radius 5.0
		_targetMesh = new MeshInstance3D();
		_targetMesh.Name = "ReturnBubbleMesh";
		var sphereMesh = new SphereMesh();
		sphereMesh.Radius = 5.0f;
		sphereMesh.Height = 10.0f; // Height = 2 * Radius
		_targetMesh.Mesh = sphereMesh;

		// 3b. Create Red Material
		_targetMaterial = new StandardMaterial3D();
		_targetMaterial.AlbedoColor = new Color(1, 0, 0, 1);
		_targetMaterial.EmissionEnabled = true;
		_targetMaterial.Emission = new Color(1, 0, 0, 1);
		_targetMaterial.EmissionEnergyMultiplier = 0.5f;
		_targetMesh.MaterialOverride = _targetMaterial;
		
		_targetBody.AddChild(_targetMesh);

		// 3c. Charge Sound Player
		_chargeSoundPlayer = new AudioStreamPlayer3D();
		_chargeSoundPlayer.Name = "ChargeSound";
		_chargeSoundPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/charge_bubble.mp3");
		_chargeSoundPlayer.UnitSize = 20.0f;
		_chargeSoundPlayer.MaxDb = 0.0f; // Max volume
		_chargeSoundPlayer.PitchScale = 1.0f;
		_chargeSoundPlayer.Autoplay = false;
		_targetBody.AddChild(_chargeSoundPlayer);

		AddChild(_targetBody);
	}

	/// <summary>
	/// Only real changes in state act: grabbing an already held bubble does not restart the sound,
	/// and a release resets the timer, visuals and sound.
	/// </summary>
	public void SetLassoed(bool lassoed)
	{
		bool wasLassoed = _isLassoed;
		_isLassoed = lassoed;
		
		if (lassoed && !wasLassoed)
		{
			// Start Charging
			// Start low pitch (0.8) and rise to high pitch (2.0)
			if (_chargeSoundPlayer != null)
			{
				_chargeSoundPlayer.PitchScale = 0.8f;
				_chargeSoundPlayer.Play();
			}
		}
		else if (!lassoed && wasLassoed)
		{
			// Reset
			_lassoTimer = 0f;
			ResetVisuals();
			
			// Stop Sound (interrupt if needed)
			if (_chargeSoundPlayer != null)
			{
				_chargeSoundPlayer.Stop();
			}
		}
	}

	public override void _Process(double delta)
	{
		if (_isLassoed)
		{
			_lassoTimer += (float)delta;
			UpdateLassoVisuals();
			
			if (_lassoTimer >= LASSO_EXIT_TIME)
			{
				ExitScene();
			}
		}
	}

	private void UpdateLassoVisuals()
	{
		if (_targetMaterial == null) return;
		
		// t runs from 0 at the start of the hold to 1 at LASSO_EXIT_TIME, since the exit fires as
		// soon as the timer reaches it.
		float t = _lassoTimer / LASSO_EXIT_TIME; // 0.0 to 1.0

		// 1. Color Transition: Red -> White
		// We can use Lerp on Emission color
		var colorRed = new Color(1, 0, 0, 1);
		var colorWhite = new Color(1, 0.9f, 0.5f, 1); // Warm white/yellowish
		var currentColor = colorRed.Lerp(colorWhite, t);
		
		// Update Emission
		_targetMaterial.Emission = currentColor;
		
		// 2. Vibration (Flickering Intensity)
		// Increase flicker as t goes up
		// Base intensity increases non-linearly
		float flicker = 1.0f + (Mathf.Sin(_lassoTimer * 50.0f) * 0.2f * t);
		// The base energy is t squared times 50 plus 0.5, so 0.5 at t=0, 13 at t=0.5 and 50.5 at
		// t=1; the flicker then moves it by up to 20 percent either way.
		_targetMaterial.EmissionEnergyMultiplier = (0.5f + (t * t * 50.0f)) * flicker; // Exponential intensity
		
		// 3. Scaling (The "Balloon Inflate" Effect)
		// Slow linear growth first, then a sudden swell shortly before the exit
		// Scale = 1.0 + (t * 0.5) + (t^4 * 5)
		// At t=0.5: ~1.56
		// At t=1.0: 6.5
		
		float scale = 1.0f + (t * 0.5f) + Mathf.Pow(t, 4) * 5.0f;
		// Scaling the body scales the collision sphere along with the mesh, so the trigger zone
		// grows with the bubble.
		_targetBody.Scale = Vector3.One * scale;

		// 4. Sound Pitch Up
		// Pitch from 0.8 to 2.0 (noticeably higher, reaching end at ~5.0s)
		if (_chargeSoundPlayer != null && _chargeSoundPlayer.Playing)
		{
			// The pitch rises linearly from 0.8 at t=0 to 2.0 at t=1, for example 1.4 at 2.5
			// seconds.
			_chargeSoundPlayer.PitchScale = 0.8f + (t * 1.2f);
		}
	}

	private void ResetVisuals()
	{
		if (_targetMaterial != null)
		{
			_targetMaterial.EmissionEnergyMultiplier = 0.5f;
			_targetMaterial.Emission = new Color(1, 0, 0, 1);
		}
		if (_targetBody != null)
		{
			_targetBody.Scale = Vector3.One;
		}
	}

	private async void ExitScene()
	{
		GD.Print("[ReturnBubble] 🚪 Lasso exit triggered!");
		
		// 1. Stop Lassoing Logic & Stop Charge Sound & SET FALSE
		_isLassoed = false; 
		if (_chargeSoundPlayer != null) _chargeSoundPlayer.Stop();
		
		// 2. Play Exit Sound at deepest pitch (0.8)
		PlayExitSound();

		// 3. Small delay so the scale explosion is visible before the picture changes
		await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);

		// Call Home to exit viewer mode
		var home = GetTree().Root.GetNodeOrNull("Home");
		if (home == null)
		{
			foreach (var child in GetTree().Root.GetChildren())
			{
				if (child is Node node && node.Name == "Home") 
				{
					home = node;
					break;
				}
			}
		}
		
		if (home != null)
		{
			var homeScript = home as Home;
			if (homeScript != null)
			{
				// The method is found by reflection, with non-public methods included, so it can
				// be invoked whatever its access level; a missing method is only logged.
				var method = home.GetType().GetMethod("ExitViewerModeDirectly", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				if (method != null)
				{
					GD.Print("[ReturnBubble] Invoking ExitViewerModeDirectly...");
					method.Invoke(home, null);
					
					// Home handles cleanup, so this node does not delete itself here.
				}
				else
				{
					GD.PrintErr("[ReturnBubble] ❌ Could not find ExitViewerModeDirectly method!");
				}
			}
		}
		else
		{
			GD.PrintErr("[ReturnBubble] ❌ Could not find Home node!");
		}
	}
	
	private void PlayExitSound()
	{
		// Plays a simple AudioStreamPlayer at root so the pitch can be set manually.
		try 
		{
			var audioPlayer = new AudioStreamPlayer();
			audioPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/explode_bubble.mp3");
			audioPlayer.VolumeDb = 0f;
			audioPlayer.PitchScale = 0.8f; // Low pitch

			GetTree().Root.AddChild(audioPlayer);
			// The player frees itself once playback ends, so repeated exits leave no stale nodes
			// under the root.
			audioPlayer.Finished += () => audioPlayer.QueueFree();
			audioPlayer.Play();
		}
		catch (Exception e) 
		{
			GD.PrintErr("[ReturnBubble] Failed to play sound: " + e.Message);
		}
	}
}
