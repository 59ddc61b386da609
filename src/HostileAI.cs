/*
 * Drives its parent RigidBody3D as a chaser once SetHostile hands it a target, first swapping the
 * body's meshes and direct collision shapes for a glowing sphere. _PhysicsProcess runs the chase
 * each physics frame in a fixed order: it despawns the body if it has strayed too far from its
 * spawn point, runs a once-per-second stuck check, turns the body toward the target, resets its
 * velocity on a timer, and then pushes the target back on close contact with a cooldown.
 * UpdateVelocity calls SetPassive after three consecutive checks find the target out of range, and
 * from then on _PhysicsProcess returns at its first line.
 */
using Godot;

public partial class HostileAI : Node
{
    private RigidBody3D _parentBody;
    private RigidBody3D _targetPlayer;
    private bool _isHostile = false;

    // --- CONFIGURATION ---
    private float _updateTimer = 0f;
    /// <summary>
    /// Velocity is only re-aimed this often; between updates the body moves under its own physics.
    /// </summary>
    private const float UPDATE_INTERVAL = 1.0f;
    
    // CHASE SETTINGS
    private float _chaseSpeed = 50f; 
    private float _rotationSpeed = 15f; 
    private const float MAX_CHASE_DISTANCE = 400f;
    // -------------------
    
    // Anti-Stuck Properties
    private Vector3 _lastPosition = Vector3.Zero;
    private float _stuckTimer = 0f;
    private const float MAX_DISTANCE_FROM_HOME = 600f;
    private const float STUCK_CHECK_INTERVAL = 1.0f; // Check every second
    private const float STUCK_THRESHOLD = 2.0f; // If moved less than 2 units per second, it's stuck
    private const float JUMP_FORCE = 30f;
    
    // AI State
    private Vector3 _spawnPosition = Vector3.Zero;
    /// <summary>
    /// Counts consecutive velocity updates that found the target beyond MAX_CHASE_DISTANCE; any
    /// in-range update resets it to zero.
    /// </summary>
    private int _consecutiveGiveUps = 0;
    private const int MAX_GIVE_UPS = 3; // Once too far, passive forever
    /// <summary>
    /// Counts down every frame and may go negative; contact pushback is allowed whenever it is at
    /// or below zero.
    /// </summary>
    private float _damageCooldown = 0f;

    public override void _Ready()
    {
        // The as-cast yields null for any other parent type, and then spawn and last position stay
        // at Vector3.Zero.
        _parentBody = GetParent() as RigidBody3D;
        if (_parentBody == null) 
        {
            GD.PrintErr("[HostileAI] Parent must be a RigidBody3D!");
            return;
        }

        // A random start phase keeps several chasers from all re-aiming on the same frame.
        _updateTimer = (float)GD.RandRange(0, 1.0);
        _lastPosition = _parentBody.GlobalPosition;
        _spawnPosition = _parentBody.GlobalPosition;
    }

    public void SetHostile(RigidBody3D target)
    {
        _isHostile = true;
        _targetPlayer = target;
        GD.Print($"[HostileAI] {_parentBody.Name} is now HOSTILE!");
        TransformToSphere();
    }
    
    /// <summary>
    /// Clears the target so _PhysicsProcess stops at once; the sphere visuals and collision stay as
    /// they are.
    /// </summary>
    public void SetPassive()
    {
        _isHostile = false;
        _targetPlayer = null;
    }
    
    public bool IsHostile() => _isHostile;

    private void TransformToSphere()
    {
        if (_parentBody == null) return;
        // All meshes in the subtree are hidden before the sphere is added, so the new sphere is
        // not hidden with them.
        HideVisualsRecursive(_parentBody);

        // Disable parent collision
        foreach (Node child in _parentBody.GetChildren())
        {
            // Only direct children are disabled; collision shapes nested deeper keep working.
            if (child is CollisionShape3D cs) cs.Disabled = true;
            else if (child is CollisionPolygon3D cp) cp.Disabled = true;
        }

        MeshInstance3D sphereMesh = new MeshInstance3D();
        sphereMesh.Name = "HostileSphere";
        SphereMesh mesh = new SphereMesh();
        mesh.Radius = 1.0f;
        mesh.Height = 2.0f;
        sphereMesh.Mesh = mesh;
        
        StandardMaterial3D mat = new StandardMaterial3D();
        // The hue is random with fixed saturation and value, and emission reuses the same colour
        // so the sphere glows in its own tint.
        Color randomColor = Color.FromHsv((float)GD.RandRange(0.0, 1.0), 0.9f, 1.0f, 1.0f);
        mat.AlbedoColor = randomColor;
        mat.EmissionEnabled = true;
        mat.Emission = randomColor;
        mat.EmissionEnergyMultiplier = 2.0f;
        
        sphereMesh.SetSurfaceOverrideMaterial(0, mat);
        _parentBody.AddChild(sphereMesh);
        
        // Add Sphere Collision manually
        CollisionShape3D sColl = new CollisionShape3D();
        sColl.Name = "HostileSphereCol";
        SphereShape3D sShape = new SphereShape3D();
        sShape.Radius = 1.0f;
        sColl.Shape = sShape;
        // A radius of 1 matches the sphere mesh, so the body collides where it is drawn.
        _parentBody.AddChild(sColl);
    }

    private void HideVisualsRecursive(Node node)
    {
        if (node is MeshInstance3D mesh) mesh.Visible = false;
        foreach (Node child in node.GetChildren()) HideVisualsRecursive(child);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!_isHostile || _targetPlayer == null) return;
        
        // Safety check - if target freed, stop
        if (!GodotObject.IsInstanceValid(_targetPlayer))
        {
            return;
        }
        
        // Check if too far from spawn - DESPAWN
        float distFromHome = _parentBody.GlobalPosition.DistanceTo(_spawnPosition);
        // The distance is measured from the position stored in _Ready, so a chaser lured 600 units
        // or more away from its start removes itself.
        if (distFromHome > MAX_DISTANCE_FROM_HOME)
        {
            GD.Print($"[HostileAI] {_parentBody.Name} too far from home ({distFromHome:F1} units). Despawning...");
            DespawnWithEffect();
            return;
        }

        _updateTimer += (float)delta;
        _stuckTimer += (float)delta;
        _damageCooldown -= (float)delta;
        
        // Anti-stuck check
        if (_stuckTimer >= STUCK_CHECK_INTERVAL)
        {
            // For example, a body that moved 1.5 units since the last check is under the 2-unit
            // threshold and gets a jump.
            float distanceMoved = _parentBody.GlobalPosition.DistanceTo(_lastPosition);
            if (distanceMoved < STUCK_THRESHOLD)
            {
                GD.Print($"[HostileAI] {_parentBody.Name} is STUCK! Jumping...");
                UnstuckJump();
            }
            // The baseline is reset whether or not it jumped, so each check measures only the last
            // interval.
            _lastPosition = _parentBody.GlobalPosition;
            _stuckTimer = 0f;
        }
        
        // Rotation runs every frame, while velocity is re-aimed only once per UPDATE_INTERVAL.
        SmoothRotateToPlayer((float)delta);
        
        if (_updateTimer >= UPDATE_INTERVAL)
        {
            _updateTimer = 0f;
            UpdateVelocity();
            
            // If UpdateVelocity triggered SetPassive, skip remaining logic
            if (!_isHostile || _targetPlayer == null) return;
        }
        
        // --- COLLISION DAMAGE ---
        float dist = _parentBody.GlobalPosition.DistanceTo(_targetPlayer.GlobalPosition);
        // Contact counts within 3 units of centre to centre, which is wider than the sphere radius
        // of 1.
        float customRange = 3.0f; 
        if (dist < customRange)
        {
             // The pushback and cooldown only happen when the target is a Player; other body types
             // are never pushed.
             if (_damageCooldown <= 0)
             {
                 // Explosion Effect
                 if (_targetPlayer is Player p)
                 {
                     // Spawn Explosion
                     var exp = new KnockbackExplosion();
                     GetTree().Root.AddChild(exp);
                     // The offset follows +Z, the opposite of the -Z facing that
                     // SmoothRotateToPlayer sets.
                     exp.GlobalPosition = _parentBody.GlobalPosition + _parentBody.GlobalTransform.Basis.Z * 1.0f; // Offset along local Z
                     Vector3 dir = (p.GlobalPosition - _parentBody.GlobalPosition).Normalized();
                     exp.Setup(p, 0.1f, dir); // Low damage pulse (just pushback)

                     // Cooldown to prevent per-frame hits
                     _damageCooldown = 0.5f; 
                     
                     _damageCooldown = 0.5f; 
                     
                      // Recoil
                     _parentBody.ApplyCentralImpulse(-dir * 10.0f); 
                 }
             }
        }
    }

    private void SmoothRotateToPlayer(float delta)
    {
        if (_parentBody == null || !GodotObject.IsInstanceValid(_parentBody)) return;
        if (_targetPlayer == null || !GodotObject.IsInstanceValid(_targetPlayer)) return;
        
        float dist = _parentBody.GlobalPosition.DistanceTo(_targetPlayer.GlobalPosition);
        // Beyond chase range the body keeps its current orientation.
        if (dist > MAX_CHASE_DISTANCE) return;

        // Current forward direction (-Z is considered "forward" in Godot 3D)
        Vector3 currentForward = -_parentBody.GlobalTransform.Basis.Z;
        Vector3 targetDir = (_targetPlayer.GlobalPosition - _parentBody.GlobalPosition).Normalized();
        // The weight is _rotationSpeed times delta; at 60 physics frames per second that is about
        // 0.25, so each frame closes roughly a quarter of the remaining angle.
        Vector3 newForward = currentForward.Slerp(targetDir, _rotationSpeed * delta);

        // RESET Basis to strict orthonormal base to prevent flipping/crumbling
        Vector3 upVector = Vector3.Up;
        // When newForward points almost straight up or down, its cross with Up is near zero, so
        // Vector3.Forward is used as the helper axis instead.
        Vector3 rightVector = newForward.Cross(upVector).Normalized();
        if (rightVector.LengthSquared() < 0.001f)
            rightVector = newForward.Cross(Vector3.Forward).Normalized();
            
        upVector = rightVector.Cross(newForward).Normalized();
        
        // The basis columns are right, up and -newForward, so the body's -Z axis points along
        // newForward.
        Basis newBasis = new Basis(rightVector, upVector, -newForward);
        // Only the basis is replaced; the position is carried over unchanged.
        _parentBody.GlobalTransform = new Transform3D(newBasis, _parentBody.GlobalPosition);
    }

    private void UpdateVelocity()
    {
        if (_parentBody == null || !GodotObject.IsInstanceValid(_parentBody)) return;
        if (_targetPlayer == null || !GodotObject.IsInstanceValid(_targetPlayer)) return;
        
        float dist = _parentBody.GlobalPosition.DistanceTo(_targetPlayer.GlobalPosition);
        
        // Out of range, the velocity is left as it was, so the body keeps drifting on its last
        // heading.
        if (dist > MAX_CHASE_DISTANCE)
        {
            // Gave up
            _consecutiveGiveUps++;
            if (_consecutiveGiveUps >= MAX_GIVE_UPS)
            {
                 GD.Print($"[HostileAI] {_parentBody.Name} giving up permanently - player escaped!");
                 SetPassive();
            }
        }
        else
        {
            _consecutiveGiveUps = 0;
            // Target slightly above the player's center
            Vector3 target = _targetPlayer.GlobalPosition + Vector3.Up;
            Vector3 dir = (target - _parentBody.GlobalPosition).Normalized();
            // Speed is always _chaseSpeed whatever the distance, so the body does not slow down as
            // it closes in.
            _parentBody.LinearVelocity = dir * _chaseSpeed;
        }
    }
    
    private void UnstuckJump()
    {
        if (_parentBody == null || !GodotObject.IsInstanceValid(_parentBody)) return;
        
        // Jump force upward
        _parentBody.ApplyCentralImpulse(Vector3.Up * JUMP_FORCE);
        
        // Add random horizontal nudge to break free
        Vector3 randomNudge = new Vector3(
            (float)GD.RandRange(-1.0, 1.0), 
            0, 
            (float)GD.RandRange(-1.0, 1.0)
        ).Normalized() * JUMP_FORCE * 0.5f;
        
        // The nudge has magnitude 15 (JUMP_FORCE times 0.5) in a random horizontal direction.
        _parentBody.ApplyCentralImpulse(randomNudge);
        
        // Also give it some spin to help escape
        Vector3 spin = new Vector3(
            (float)GD.RandRange(-5.0, 5.0),
            (float)GD.RandRange(-5.0, 5.0),
            (float)GD.RandRange(-5.0, 5.0)
        );
        // The spin replaces any existing angular velocity, with each axis between -5 and 5.
        _parentBody.AngularVelocity = spin;
    }
    
    private void DespawnWithEffect()
    {
        if (_parentBody == null || !GodotObject.IsInstanceValid(_parentBody)) return;
        
        // Get position before freeing
        Vector3 pos = _parentBody.GlobalPosition;
        
        // Create poof effect
        var particles = new GpuParticles3D();
        // All 20 particles are emitted at once, a single time.
        particles.Amount = 20;
        particles.Lifetime = 1.0;
        particles.OneShot = true;
        particles.Explosiveness = 1.0f;
        
        var mat = new ParticleProcessMaterial();
        mat.Direction = Vector3.Up;
        // A spread of 180 degrees sends particles out in all directions around Up.
        mat.Spread = 180;
        mat.InitialVelocityMin = 2;
        mat.InitialVelocityMax = 5;
        mat.Gravity = new Vector3(0, -9.8f, 0);
        particles.ProcessMaterial = mat;
        
        // The effect is added to the root so that it outlives the freed body, and its position is
        // set only after it is in the tree.
        GetTree().Root.AddChild(particles);
        particles.GlobalPosition = pos;
        particles.Emitting = true;
        
        // Cleanup particle after delay
        var timer = GetTree().CreateTimer(2.0);
        // The 2-second timer outlasts the 1-second particle lifetime, and the validity check
        // covers the case where the particles have already been freed.
        timer.Timeout += () => {
            if (GodotObject.IsInstanceValid(particles))
                particles.QueueFree();
        };
        
        // Poof audio
        var audioPlayer = new AudioStreamPlayer3D();
        audioPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/poof.mp3");
        audioPlayer.VolumeDb = -5.0f;
        audioPlayer.MaxDistance = 100f;
        GetTree().Root.AddChild(audioPlayer);
        audioPlayer.GlobalPosition = pos;
        audioPlayer.Play();
        // The player frees itself once playback ends.
        audioPlayer.Finished += () => audioPlayer.QueueFree();
        
        // Despawn the block
        _parentBody.QueueFree();
    }
}
