using Godot;
using System;
using System.Linq;

public partial class DestructibleObject : Node
{
	// Parent body reference
	private RigidBody3D _parentBody;
	
	// Health properties
	private float _health = 100;
	private float _maxHealth = 100;
	private bool _isDestroyed = false;
	
	// Damage threshold for impacts
	private const float IMPACT_DAMAGE_THRESHOLD = 300f;
	
	// Debug
	private bool _debug = false;
	
	// Impact tracking
	private Vector3 _lastVelocity = Vector3.Zero;
	private float _damageCooldown = 0f;
	
	// Reference to coin scene
	private PackedScene _coinScene = GD.Load<PackedScene>("res://scenes/coin.tscn");
	
	// Visual feedback
	private const float HIT_FLASH_DURATION = 0.1f;
	private MeshInstance3D _mesh;
	private StandardMaterial3D _originalMaterial;
	private StandardMaterial3D _damageMaterial;
	private float _hitFlashTimer = 0f;
	
	// Audio
	private AudioStreamPlayer3D _hitSound;
	private AudioStreamPlayer3D _destroySound;
	
	// Add reference to track the last attacker
	private Node _lastAttacker;
	
	// Add event for destruction
	public event Action<Node> OnDestroyed;
	
	public override void _Ready()
	{
		// Get parent reference
		_parentBody = GetParent() as RigidBody3D;
		
		// Without a RigidBody3D parent, setup stops here. The mesh, the audio players and group
		// membership are then never set up.
		if (_parentBody == null)
		{
			GD.PrintErr("[DestructibleObject] Parent must be a RigidBody3D!");
			return;
		}
		
		// Find mesh recursively
		FindMesh(_parentBody);
		
		// Setup materials if we found a mesh
		if (_mesh != null)
		{
			SetupDamageMaterial();
		}
		
		// Create audio players
		CreateAudioPlayers();
		
		// Add to destructible group
		_parentBody.AddToGroup("destructible");
		
		if (_debug) GD.Print($"[DestructibleObject] Ready on {_parentBody.Name}");
	}

	private void FindMesh(Node node)
	{
		// Early return if we already found one
		if (_mesh != null) return;
		
		// Check if this node is a MeshInstance3D
		if (node is MeshInstance3D meshInstance)
		{
			_mesh = meshInstance;
			return;
		}
		
		// Check children recursively
		foreach (Node child in node.GetChildren())
		{
			FindMesh(child);
			// Early return if we found one in a child
			if (_mesh != null) return;
		}
	}

	private void SetupDamageMaterial()
	{
		// Get or create original material
		if (_mesh.Mesh != null && _mesh.GetActiveMaterial(0) is StandardMaterial3D existingMaterial)
		{
			_originalMaterial = existingMaterial;
		}
		else
		{
			// Create a default material with white color
			_originalMaterial = new StandardMaterial3D();
			_originalMaterial.AlbedoColor = Colors.White;
		}
		
		// Create damage material (bright red flash) with stronger settings
		_damageMaterial = new StandardMaterial3D();
		_damageMaterial.AlbedoColor = new Color(1, 0.3f, 0.3f, 1); // More red
		_damageMaterial.EmissionEnabled = true;
		_damageMaterial.Emission = new Color(1, 0.2f, 0.2f, 1); // Brighter emission
		_damageMaterial.EmissionEnergyMultiplier = 2.0f; // Stronger glow
	}
	
	private void CreateAudioPlayers()
	{
		// Create hit sound
		_hitSound = new AudioStreamPlayer3D();
		_hitSound.Name = "HitSound";
		_hitSound.Bus = "SFX"; // Set to SFX bus
		_hitSound.MaxDistance = 50f;
		AddChild(_hitSound);
		
		// Create destroy sound
		_destroySound = new AudioStreamPlayer3D();
		_destroySound.Name = "DestroySound";
		_destroySound.Bus = "SFX"; // Set to SFX bus
		_destroySound.MaxDistance = 100f;
		AddChild(_destroySound);
		
		// Load audio streams from SFX folder
		AudioStream poofSound = GD.Load<AudioStream>("res://assets/audio/poof.mp3");
		
		// Assign sounds
		if (poofSound != null)
		{
			_destroySound.Stream = poofSound;
			if (_debug) GD.Print("[DestructibleObject] Poof sound loaded successfully!");
		}
		else
		{
			GD.PrintErr("[DestructibleObject] Failed to load poof.mp3!");
		}
	}
	
	public void OnLaserHit(float damage, Node attacker = null)
	{
		// Once destroyed, further hits are ignored. Health can go below zero here, because damage
		// is not clamped.
		if (_isDestroyed) return;
		
		// Store the attacker
		_lastAttacker = attacker;
		
		// Apply damage
		_health -= damage;
		
		// Apply hit flash effect
		if (_mesh != null)
		{
			// The red material overrides surface 0 only. _Process puts the original back after
			// HIT_FLASH_DURATION, and every new hit restarts that 0.1 second window.
			_mesh.SetSurfaceOverrideMaterial(0, _damageMaterial);
			_hitFlashTimer = HIT_FLASH_DURATION;
		}
		
		// Play hit sound
		if (_hitSound != null && !_hitSound.Playing)
		{
			_hitSound.Play();
		}
		
		// Check for destruction
		if (_health <= 0)
		{
			// Any hit that brings health to zero or below destroys the object. For example, 100
			// health takes 60 and then 60, which leaves -20 and triggers Destroy.
			Destroy();
		}
	}
	
	private void Destroy()
	{
		if (_isDestroyed) return;
		
		// The flag is set before any effects run, so a second hit in the same frame cannot trigger
		// destruction twice. OnLaserHit also returns early once this flag is set.
		_isDestroyed = true;
		
		if (_debug) GD.Print($"[DestructibleObject] {_parentBody.Name} destroyed! Spawning coin...");
		
		// Notify that we've been destroyed
		OnDestroyed?.Invoke(_lastAttacker);
		
		// Get position before freeing for effects
		Vector3 effectPosition = _parentBody.GlobalPosition;
		
		// Create and play a self-contained audio player that won't be freed with the node
		AudioStream poofSound = GD.Load<AudioStream>("res://assets/audio/poof.mp3");
		if (poofSound != null)
		{
			// Create a temporary audio player attached to the scene tree root
			var audioPlayer = new AudioStreamPlayer3D();
			audioPlayer.Stream = poofSound;
			audioPlayer.MaxDistance = 100f;
			audioPlayer.VolumeDb = 0f;
			audioPlayer.Autoplay = false;
			
			// Add to root (will persist after this node is freed)
			GetTree().Root.AddChild(audioPlayer);
			
			// Position at the debris location
			audioPlayer.GlobalPosition = effectPosition;
			
			// Play immediately
			audioPlayer.Play();
			
			if (_debug) GD.Print($"[DestructibleObject] Playing poof sound at {effectPosition}");
			
			// Connect to cleanup when it's done playing
			audioPlayer.Finished += () => audioPlayer.QueueFree();
		}
		else
		{
			GD.PrintErr("[DestructibleObject] Failed to load poof.mp3!");
		}
		
		// Spawn the coin
		SpawnCoin();
		
		// Create destruction effect
		CreateDestructionEffect();

		// Disable physics and collisions
		_parentBody.Freeze = true;
		// Clearing the layer and mask removes the body from all collision. Freezing it and
		// disabling processing keep the hidden body inert during the 3 second wait before it is
		// freed.
		_parentBody.CollisionLayer = 0;
		_parentBody.CollisionMask = 0;
		_parentBody.Visible = false;
		
		// Disable all processing on the parent body
		_parentBody.ProcessMode = Node.ProcessModeEnum.Disabled;
		_parentBody.SetPhysicsProcess(false);
		
		// Remove from groups to prevent targeting
		if (_parentBody.IsInGroup("lasso_target"))
		{
			// Taking the body out of these groups means code that looks up targets through them
			// stops seeing it right away, even though it still exists until the timer fires.
			_parentBody.RemoveFromGroup("lasso_target");
		}
		if (_parentBody.IsInGroup("destructible"))
		{
			_parentBody.RemoveFromGroup("destructible");
		}
		// A destroyed agent no longer collects, so the coin it drops flies to a living player.
		if (_parentBody.IsInGroup("player"))
		{
			_parentBody.RemoveFromGroup("player");
		}
		
		// Destroy parent after a delay
		GetTree().CreateTimer(3.0).Timeout += () =>
		{
			// Destroy hid the body but did not free it; it is freed 3 seconds later. The body may
			// already be gone by then, so its validity is checked before QueueFree.
			if (GodotObject.IsInstanceValid(_parentBody))
			{
				_parentBody.QueueFree();
			}
		};
	}
	
	private void SpawnCoin()
	{
		if (_coinScene == null || _parentBody == null)
		{
			GD.PrintErr("[DestructibleObject] Cannot spawn coin - missing scene or parent body");
			return;
		}
		
		try
		{
			// Instance the coin
			RigidBody3D coin = _coinScene.Instantiate<RigidBody3D>();
			if (coin != null)
			{
				// Set position with offset
				Vector3 spawnPos = _parentBody.GlobalPosition + Vector3.Up * 2.0f;
				
				// Placed before it enters the tree (under the root, so its position is global), so the
				// coin's _Ready records where it was dropped and its bobbing stays there.
				coin.Position = spawnPos;
				GetTree().Root.AddChild(coin);
				
				// Add initial upward force
				coin.LinearVelocity = Vector3.Up * 5.0f;
				
				if (_debug) GD.Print($"[DestructibleObject] Coin spawned at {coin.GlobalPosition}");
				
				// Notify player to give free skill point
				var players = GetTree().GetNodesInGroup("player");
				foreach (Node node in players)
				{
					// One free skill point is added for each Player node in the "player" group.
					// With several players, the first combat menu found gets several points.
					if (node is Player)
					{
						var combatMenu = GetTree().GetNodesInGroup("combat_menu").FirstOrDefault() as CombatMenu;
						if (combatMenu != null)
						{
							combatMenu.AddFreeSkillPoints(1);
						}
					}
				}
			}
		}
		catch (Exception e)
		{
			GD.PrintErr($"[DestructibleObject] Failed to spawn coin: {e.Message}");
		}
	}
	
	private void CreateDestructionEffect()
	{
		// Get the position before the parent is freed
		Vector3 effectPosition = _parentBody.GlobalPosition;
		
		// Create particle effect at the saved position
		GpuParticles3D particles = new GpuParticles3D();
		particles.Emitting = true;
		particles.OneShot = true;
		particles.Amount = 50;
		particles.Lifetime = 1.0f;
		particles.Explosiveness = 1.0f;
		
		// Configure particle system
		var particleMaterial = new ParticleProcessMaterial();
		particleMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
		particleMaterial.EmissionSphereRadius = 1.0f;
		particleMaterial.Direction = new Vector3(0, 0, 0);
		particleMaterial.Spread = 180;
		particleMaterial.InitialVelocityMin = 3.0f;
		particleMaterial.InitialVelocityMax = 8.0f;
		particleMaterial.Gravity = new Vector3(0, -5, 0);
		particleMaterial.ScaleMin = 0.2f;
		particleMaterial.ScaleMax = 0.5f;
		particleMaterial.Color = new Color(1, 0.5f, 0.2f, 1); // Color directly, not via Gradient
		
		particles.ProcessMaterial = particleMaterial;
		
		// Set up mesh
		var meshTemplate = new SphereMesh();
		meshTemplate.Radius = 0.2f;
		meshTemplate.Height = 0.4f;
		particles.DrawPass1 = meshTemplate;
		
		// Add to scene at the saved position
		GetTree().Root.AddChild(particles);
		particles.GlobalPosition = effectPosition;
		
		// Remove after lifetime
		GetTree().CreateTimer(2.0).Timeout += () => 
		{
			if (GodotObject.IsInstanceValid(particles))
			{
				particles.QueueFree();
			}
		};
	}
	
	private void TriggerHostileMode()
	{
		// Find the planet
		Node planetAncestor = _parentBody.GetParent();
		while (planetAncestor != null && !(planetAncestor is Planet))
		{
			planetAncestor = planetAncestor.GetParent();
		}
		
		Planet planet = planetAncestor as Planet;
		if (planet != null)
		{
			// Pass the last attacker to the planet's ActivateHostileMode method
			RigidBody3D targetToSet = null;
			
			// If we have a valid last attacker, use it
			if (_lastAttacker != null && GodotObject.IsInstanceValid(_lastAttacker))
			{
				// An attacker that is not a RigidBody3D gives null here, so the code falls back to
				// searching for the nearest player.
				targetToSet = _lastAttacker as RigidBody3D;
			}
			
			// If no valid attacker, find the player
			if (targetToSet == null)
			{
				// Try to find a player within reasonable range
				var players = GetTree().GetNodesInGroup("player");
				float closestDistance = float.MaxValue;
				
				foreach (Node node in players)
				{
					if (node is RigidBody3D player && GodotObject.IsInstanceValid(player))
					{
						float distance = _parentBody.GlobalPosition.DistanceTo(player.GlobalPosition);
						// Only players within 1000 units count, and the nearest one is picked. If
						// none is in range, hostile mode is not activated.
						if (distance <= 1000f && distance < closestDistance)
						{
							closestDistance = distance;
							targetToSet = player;
						}
					}
				}
			}
			
			// Activate hostile mode if we found a target
			if (targetToSet != null)
			{
				planet.ActivateHostileMode(targetToSet);
			}
		}
	}
	
	public override void _PhysicsProcess(double delta)
	{
		// No impact damage checking in this version
		if (_isDestroyed || _parentBody == null) return;
	}
	
	public override void _Process(double delta)
	{
		// Handle hit flash timer
		if (_hitFlashTimer > 0)
		{
			_hitFlashTimer -= (float)delta;
			if (_hitFlashTimer <= 0 && _mesh != null)
			{
				// The restore runs only on the frame the timer crosses zero. For example, 0.1
				// minus six frames of 1/60 s reaches zero or below, so the material is swapped
				// back once.
				_mesh.SetSurfaceOverrideMaterial(0, _originalMaterial);
			}
		}
	}
	
	// Public methods to get status
	public bool IsDestroyed() { return _isDestroyed; }
	public float GetHealth() { return _health; }
	public float GetMaxHealth() { return _maxHealth; }
}
