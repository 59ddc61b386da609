/*
 * Makes a parent RigidBody3D behave as a pickup. The body spins and bobs each physics tick until a
 * RigidBody3D in the "player" group comes within the attraction radius. The coin then flies at
 * that body and is collected on contact or when closer than 2 units. Collection credits a Player,
 * plays particles and sound, hides the body and frees it 2 seconds later; an uncollected coin
 * frees itself after its lifetime. _Ready must find a RigidBody3D parent, since every other method
 * works on that body, and _isCollected keeps the collision, proximity and timer paths from acting
 * twice.
 */
using Godot;

public partial class Coin : Node
{
    /// <summary>
    /// Set once by Collect and checked by OnBodyEntered, _PhysicsProcess, Collect itself and the
    /// lifetime timer, so a coin can be counted only once.
    /// </summary>
    private bool _isCollected = false;

    // Animation parameters
    private float _rotationSpeed = 3.0f;
    private float _bobSpeed = 2.0f;
    private float _bobAmount = 0.3f;
    /// <summary>
    /// Accumulated physics time, used as the phase of the bobbing sine wave.
    /// </summary>
    private float _time = 0.0f;

    // Attraction parameters
    private bool _isFlyingToTarget = false;
    /// <summary>
    /// Set by FindNearestCollector and not cleared in this class. If this body is freed mid-flight,
    /// neither branch in _PhysicsProcess runs and the coin only spins.
    /// </summary>
    private RigidBody3D _attractionTarget = null;
    private float _attractionRadius = 10.0f;
    private float _attractionSpeed = 15.0f;

    // Lifetime
    private float _lifetime = 30.0f;

    /// <summary>
    /// The body that is actually moved, hidden and freed; freeing it also frees this node and the
    /// feedback children added to it.
    /// </summary>
    private RigidBody3D _parentBody;
    private Vector3 _initialPosition;

    // Collection feedback nodes
    private GpuParticles3D _collectParticles;
    private AudioStreamPlayer3D _collectSound;

    public override void _Ready()
    {
        // The `as` cast gives null for any other parent type, and the early return also skips the
        // group, signal and lifetime setup.
        _parentBody = GetParent() as RigidBody3D;

        if (_parentBody == null)
        {
            GD.PrintErr("[Coin] Parent must be a RigidBody3D!");
            return;
        }

        _initialPosition = _parentBody.GlobalPosition;

        // Enable gravity and physics
        _parentBody.CanSleep = false;
        _parentBody.GravityScale = 0.5f;

        // Connect collision detection
        _parentBody.BodyEntered += OnBodyEntered;

        // Add to coin group
        _parentBody.AddToGroup("coin");

        // Create collection particles
        CreateCollectionParticles();

        // Create audio player
        CreateAudioPlayer();

        // Lifetime timer
        var lifetimeTimer = GetTree().CreateTimer(_lifetime);
        // By now the body may already have been freed by the collection timer, so validity is
        // checked before freeing.
        lifetimeTimer.Timeout += () =>
        {
            if (!_isCollected && GodotObject.IsInstanceValid(_parentBody))
            {
                GD.Print("[Coin] Expired - removing");
                _parentBody.QueueFree();
            }
        };

        GD.Print("[Coin] Ready!");
    }

    private void CreateCollectionParticles()
    {
        _collectParticles = new GpuParticles3D();
        _collectParticles.Name = "CollectParticles";
        _collectParticles.Emitting = false;
        _collectParticles.OneShot = true;
        _collectParticles.Amount = 30;
        _collectParticles.Lifetime = 0.8f;
        _collectParticles.Explosiveness = 1.0f;

        var particleMaterial = new ParticleProcessMaterial();
        particleMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere;
        particleMaterial.EmissionSphereRadius = 0.3f;
        particleMaterial.Direction = new Vector3(0, 1, 0);
        particleMaterial.Spread = 45f;
        particleMaterial.InitialVelocityMin = 2.0f;
        particleMaterial.InitialVelocityMax = 5.0f;
        particleMaterial.Gravity = new Vector3(0, 5, 0);
        particleMaterial.ScaleMin = 0.05f;
        particleMaterial.ScaleMax = 0.15f;
        particleMaterial.Color = new Color(1, 0.9f, 0.2f, 1.0f);

        _collectParticles.ProcessMaterial = particleMaterial;

        // Add a simple sphere mesh for particles
        var mesh = new SphereMesh();
        mesh.Radius = 0.1f;
        mesh.Height = 0.2f;
        _collectParticles.DrawPass1 = mesh;

        // The particles are parented to this node, not the body, and are positioned only when
        // Collect fires.
        AddChild(_collectParticles);
    }

    private void CreateAudioPlayer()
    {
        _collectSound = new AudioStreamPlayer3D();
        _collectSound.Name = "CollectSound";
        _collectSound.Bus = "SFX";
        _collectSound.MaxDistance = 50.0f;
        _collectSound.VolumeDb = 0.0f;
        // The sound player is added before any stream loads, so it still exists when loading
        // fails; Collect checks Stream before playing.
        AddChild(_collectSound);

        // Load coin sound using Godot's Load method (works with .import files)
        var audioStream = GD.Load<AudioStream>("res://assets/audio/coin.mp3");
        if (audioStream != null)
        {
            _collectSound.Stream = audioStream;
            GD.Print("[Coin] Coin audio loaded successfully!");
        }
        else
        {
            GD.PrintErr("[Coin] Failed to load coin.mp3 audio file!");
        }
    }

    private void OnBodyEntered(Node body)
    {
        if (_isCollected) return;

        if (body is RigidBody3D rigidBody && rigidBody.IsInGroup("player"))
        {
            Collect(rigidBody);
        }
    }

    /// <summary>
    /// Reached from a collision through OnBodyEntered and from the proximity check in
    /// _PhysicsProcess. With a null or freed collector, no coin is credited, but the effects still
    /// play and the body is still removed.
    /// </summary>
    private void Collect(RigidBody3D collector = null)
    {
        if (_isCollected) return;

        _isCollected = true;

        // Get collector info before it might get destroyed
        string playerName = "Unknown";

        // Add coin to collector
        if (collector != null && GodotObject.IsInstanceValid(collector))
        {
            // The name is read while the collector is known to be valid.
            playerName = collector.Name;

            if (collector is Player player)
            {
                player.AddCoin();
                GD.Print($"[Coin] Collected by {playerName}! Coins: {player.GetCoinCount()}");
            }
            else
            {
                GD.Print($"[Coin] Collected by {playerName} (non-Player entity)");
            }
        }

        // Play collection particles
        if (_collectParticles != null)
        {
            // The effects are moved to the body's position at the moment of collection, since they
            // do not follow it.
            _collectParticles.GlobalPosition = _parentBody.GlobalPosition;
            _collectParticles.Emitting = true;
        }

        // Play collection sound
        if (_collectSound != null && _collectSound.Stream != null)
        {
            _collectSound.GlobalPosition = _parentBody.GlobalPosition;
            _collectSound.Play();
            GD.Print($"[Coin] Playing coin collection sound at {_collectSound.GlobalPosition}");
        }
        else
        {
            GD.PrintErr("[Coin] Cannot play sound - audio player or stream is null!");
        }

        // Hide coin visuals
        _parentBody.Visible = false;
        // This stops the body's own processing; this node's _PhysicsProcess is stopped by the
        // _isCollected guard instead.
        _parentBody.SetPhysicsProcess(false);

        // Remove from coin group
        if (_parentBody.IsInGroup("coin"))
        {
            // Taking the body out of the group keeps anything querying "coin" from counting it
            // during the removal delay.
            _parentBody.RemoveFromGroup("coin");
        }

        // Delay removal to let particles and sound play
        var timer = GetTree().CreateTimer(2.0);
        // The 2 second delay outlasts the 0.8 second particle lifetime.
        timer.Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(_parentBody))
            {
                _parentBody.QueueFree();
            }
        };
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_isCollected || _parentBody == null) return;

        _time += (float)delta;

        // Rotate around Y axis
        _parentBody.Rotate(Vector3.Up, _rotationSpeed * (float)delta);

        // Check for nearby players to attract
        if (!_isFlyingToTarget)
        {
            FindNearestCollector();
        }

        // Handle attraction animation
        if (_isFlyingToTarget && _attractionTarget != null && GodotObject.IsInstanceValid(_attractionTarget))
        {
            Vector3 targetPos = _attractionTarget.GlobalPosition;
            // The direction is recomputed every tick, so the coin tracks a moving target at a
            // fixed 15 units per second.
            Vector3 direction = (targetPos - _parentBody.GlobalPosition).Normalized();
            float distance = _parentBody.GlobalPosition.DistanceTo(targetPos);

            // Directly set velocity toward target
            _parentBody.LinearVelocity = direction * _attractionSpeed;

            // Collect when very close
            if (distance < 2.0f)
            {
                // Collection triggers within 2 units, so it can happen without an actual
                // collision.
                Collect(_attractionTarget);
            }
        }
        else if (!_isFlyingToTarget)
        {
            // Bobbing animation
            float bobOffset = Mathf.Sin(_time * _bobSpeed) * _bobAmount;
            // Subtracting last tick's offset recovers the base height, so the bob stays on top of
            // any physics drift. Example: _time=1, delta=0.5 gives bobOffset=sin(2)*0.3≈0.273 and
            // prev=sin(1)*0.3≈0.252, so Y moves by about +0.021.
            float prevBobOffset = Mathf.Sin((_time - (float)delta) * _bobSpeed) * _bobAmount;

            // Update initial position to follow the ground
            _initialPosition = new Vector3(_parentBody.GlobalPosition.X, _parentBody.GlobalPosition.Y - prevBobOffset, _parentBody.GlobalPosition.Z);

            // Writing GlobalPosition directly places the body at the base height plus this tick's
            // offset.
            _parentBody.GlobalPosition = _initialPosition + new Vector3(0, bobOffset, 0);
        }
    }

    private void FindNearestCollector()
    {
        var players = GetTree().GetNodesInGroup("player");
        // Starting at float.MaxValue lets the first in-range body win; a body at equal distance
        // later in the list does not replace it.
        float minDistance = float.MaxValue;
        RigidBody3D nearestCollector = null;

        foreach (Node node in players)
        {
            if (node is RigidBody3D rigidBody && GodotObject.IsInstanceValid(rigidBody))
            {
                float distance = _parentBody.GlobalPosition.DistanceTo(rigidBody.GlobalPosition);
                // The range is strictly under 10 units, so a body exactly at the radius is
                // ignored.
                if (distance < _attractionRadius && distance < minDistance)
                {
                    minDistance = distance;
                    nearestCollector = rigidBody;
                }
            }
        }

        if (nearestCollector != null)
        {
            _attractionTarget = nearestCollector;
            _isFlyingToTarget = true;
            // With no gravity or damping, the velocity set each tick is not reduced before the
            // next tick.
            _parentBody.GravityScale = 0.0f;  // Disable gravity when attracted
            _parentBody.LinearDamp = 0.0f;
            GD.Print($"[Coin] Flying to {nearestCollector.Name}!");
        }
    }

    /// <summary>
    /// Reports whether Collect has already run for this coin.
    /// </summary>
    public bool IsCollected() => _isCollected;
}
