/*
 * Runs a swarm invasion around tower nodes. StartInvasion finds nearby towers, builds two
 * MultiMesh renderers and spawns weightless rigid bodies spread over several frames. Each physics
 * tick, UpdateSwarmLogic picks target players and switches ball states. _PhysicsProcess then
 * steers each body by its state, applies impact damage and copies body transforms into the ball
 * MultiMesh by shared index. _Process animates visual-only ambient orbs that shrink to zero on
 * retreat. Once no bodies remain and every orb is tucked in, the invasion flag drops and
 * ClearBalls frees everything; _ExitTree does the same.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class PixelWars : Node3D
{
    /// <summary>
    /// Sets both the number of rigid bodies spawned and the instance count of the ball MultiMesh,
    /// so body index i and instance index i line up.
    /// </summary>
    [Export] public int BallCount = 100;
    /// <summary>
    /// Number of ambient orbs. _Process animates them only once _ambientBalls holds exactly this
    /// many.
    /// </summary>
    [Export] public int AmbientCount = 200;
    [Export] public float BallRadius = 0.5f;
    /// <summary>
    /// Target number of simultaneously attacking bodies that UpdateSwarmLogic tops up towards.
    /// </summary>
    [Export] public int MaxAttackers = 100;

    /// <summary>
    /// Entry i drives instance i of _ambientMultiMesh; entries are only added in CreateAmbientSwarm
    /// and only removed all at once in ClearBalls.
    /// </summary>
    private readonly List<AmbientBall> _ambientBalls = new();

    private MultiMeshInstance3D _multiMeshInstance;
    private MultiMesh _multiMesh;
    
    private MultiMeshInstance3D _ambientSwarmInstance;
    private MultiMesh _ambientMultiMesh;
    
    /// <summary>
    /// Entry i drives instance i of _multiMesh. Destroyed bodies keep their entry so later indices
    /// stay aligned, and _PhysicsProcess hides them instead.
    /// </summary>
    private List<BallData> _balls = new();
    private RandomNumberGenerator _rng = new();
    private bool _isInvasionActive = false;
    private bool _isRetreating = false;
    private List<Player> _targetPlayers = new();
    private Vector3 _invasionPlanetCenter;
    /// <summary>
    /// Accumulated physics time, used as the phase clock for the orbit breathing force.
    /// </summary>
    private float _time = 0f;

    /// <summary>
    /// Visual-only orb that circles a tower in the plane perpendicular to the tower's up axis, at
    /// Height along that axis and CurrentRadius out from it.
    /// </summary>
    private class AmbientBall
    {
        public Vector3 Axis;
        public float Speed;
        public float Offset;
        /// <summary>
        /// Eased towards TargetRadius every frame; 0 means tucked onto the tower axis.
        /// </summary>
        public float CurrentRadius;
        public float TargetRadius;
        public float Height;
        public Node3D Tower;
    }

    /// <summary>
    /// Per-body simulation state paired with one rigid body and one MultiMesh instance.
    /// </summary>
    private class BallData
    {
        public RigidBody3D Body;
        public Node3D HomeTower;
        public BallState State;
        public float OffsetPhase;
        public Player Target; // Specific target assigned during invasion
        /// <summary>
        /// Drained by sudden velocity changes in _PhysicsProcess; at most 20 per tick, so at least
        /// 225 capped hits are needed.
        /// </summary>
        public float Health = 4500f;
        public float MaxHealth = 4500f;
        /// <summary>
        /// Velocity seen on the previous physics tick, compared against the current one to estimate
        /// acceleration.
        /// </summary>
        public Vector3 LastVelocity = Vector3.Zero; // Track velocity to detect impacts
    }

    /// <summary>
    /// Ball behaviour modes. Each mode selects one steering branch in _PhysicsProcess.
    /// </summary>
    public enum BallState
    {
        OrbitingTower,
        Attacking,
        Retreating
    }

    /// <summary>
    /// Chooses targets and drives state transitions once per physics tick, before bodies are
    /// steered. It can end the invasion itself, which empties _balls before _PhysicsProcess loops
    /// over them.
    /// </summary>
    private void UpdateSwarmLogic()
    {
        if (!_isInvasionActive) return;

        // 1. Scan for Living Players near the invasion (within 2000m)
        _targetPlayers.Clear();
        // Players are measured only against the home tower of the first ball, so a single tower
        // position stands in for the whole swarm.
        foreach (var node in GetTree().GetNodesInGroup("player"))
        {
            if (node is Player p && GodotObject.IsInstanceValid(p))
            {
                // With no balls yet, as during the first call from StartInvasion, or with that
                // tower freed, every valid player counts as a target.
                if (_balls.Count > 0 && GodotObject.IsInstanceValid(_balls[0].HomeTower))
                {
                    if (p.GlobalPosition.DistanceTo(_balls[0].HomeTower.GlobalPosition) < 2000f)
                    {
                        _targetPlayers.Add(p);
                    }
                }
                else
                {
                    // If towers are already dying, all players are valid
                    _targetPlayers.Add(p);
                }
            }
        }

        // 2. State Management
        if (_targetPlayers.Count == 0)
        {
            // Every body is switched to Retreating and the ambient orbs are told to tuck in.
            // Nothing in this method switches a retreating body back.
            _isRetreating = true;
            foreach (var b in _balls) b.State = BallState.Retreating;
            foreach (var b in _ambientBalls) b.TargetRadius = 0f;
        }
        else
        {
            _isRetreating = false;
            foreach (var b in _ambientBalls)
            {
                // Only orbs that were sent towards zero get a fresh radius, so orbs already out
                // keep their current orbit size.
                if (b.TargetRadius < 1f) b.TargetRadius = _rng.RandfRange(15f, 40f);
            }
        }

        // 3. Check for Cleanup (empty arrays)
        if (_isRetreating)
        {
            // Freed bodies remain in _balls, so counting valid bodies is how the method detects
            // that all have reached their tower or died.
            var activeBodies = _balls.Count(b => GodotObject.IsInstanceValid(b.Body));
            // Orbs ease towards 0 at rate delta per frame, so a 40 radius falls below 1 after
            // roughly ln 40 ≈ 3.7 seconds.
            bool ambientDone = _ambientBalls.All(b => b.CurrentRadius < 1f);
            
            // Both conditions must hold, so the orb shrink animation finishes before the renderers
            // are freed.
            if (activeBodies == 0 && ambientDone)
            {
                GD.Print("[PixelWars] Invasion ended. Cleaning up.");
                _isInvasionActive = false;
                ClearBalls();
                return;
            }
        }

        // 4. Dynamic Assignment - ensure at least MaxAttackers are always attacking
        int currentAttackers = _balls.Count(b => b.State == BallState.Attacking && GodotObject.IsInstanceValid(b.Body));
        // Example: with MaxAttackers 100 and 95 attackers, needed is 5, and five random idle
        // bodies are released this tick.
        if (!_isRetreating && currentAttackers < MaxAttackers)
        {
            int needed = MaxAttackers - currentAttackers;
            // Only orbiting bodies with live bodies are candidates; retreating ones are never
            // pulled back in here.
            var idleBodies = _balls.Where(b => b.State == BallState.OrbitingTower && GodotObject.IsInstanceValid(b.Body)).ToList();
            if (idleBodies.Count > 0)
            {
                // Release up to 10 idle bodies per tick
                int toRelease = Mathf.Min(needed, 10);
                for (int i = 0; i < toRelease; i++)
                {
                    var b = idleBodies[_rng.RandiRange(0, idleBodies.Count - 1)];
                    b.State = BallState.Attacking;
                    // Each released body gets its own random target, spreading the swarm across
                    // all nearby players.
                    b.Target = _targetPlayers[_rng.RandiRange(0, _targetPlayers.Count - 1)];
                    // Removing the chosen body prevents picking it twice in the same tick.
                    idleBodies.Remove(b);
                    
                    // Wake the body up
                    b.Body.Sleeping = false;
                    // Matches the damping used while orbiting; the attack branch lowers it to 0.5
                    // on its next tick.
                    b.Body.LinearDamp = 1f; // Ensure damping is on
                }
            }
        }
    }

    /// <summary>
    /// Frame order matters: swarm logic first, so states and targets are current before steering;
    /// then per body a validity check, damage, transform copy, and finally state-based forces.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (!_isInvasionActive) return;

        // May deactivate the invasion and clear _balls, in which case the loop below has nothing
        // to iterate.
        UpdateSwarmLogic();

        _time += (float)delta;

        for (int i = 0; i < _balls.Count; i++)
        {
            var bd = _balls[i];
            
            // A freed body hides its instance with a zero-scale transform; the entry is kept so
            // indices stay matched.
            if (!GodotObject.IsInstanceValid(bd.Body))
            {
                // If the body was destroyed (e.g. by the lasso), hide it in MultiMesh
                _multiMesh.SetInstanceTransform(i, new Transform3D(Basis.Identity, Vector3.Zero).Scaled(Vector3.Zero));
                continue;
            }

            // Check for explosive impacts (cannonball explosions)
            Vector3 currentVelocity = bd.Body.LinearVelocity;
            Vector3 velocityChange = currentVelocity - bd.LastVelocity;
            // Acceleration estimated from the velocity change per tick. Example at 60 ticks per
            // second: a 1 m/s change gives 60 m/s², above the threshold.
            float accelMagnitude = velocityChange.Length() / (float)delta;
            
            // A sudden acceleration above 50 m/s² counts as an impact
            if (accelMagnitude > 50f)
            {
                // Damage is a tenth of the acceleration, capped at 20. 60 m/s² costs 6; a 25 m/s
                // change such as the bounce impulse below reads about 1500 m/s² and costs the cap
                // of 20.
                float damageMultiplier = Mathf.Min(accelMagnitude / 10f, 20f); // Cap at 20x damage
                bd.Health -= damageMultiplier;
                
                // LastVelocity is not updated on this path because the body is being freed and its
                // entry will be hidden from the next tick on.
                if (bd.Health <= 0f)
                {
                    // Ball destroyed - award coin to all players
                    foreach (var node in GetTree().GetNodesInGroup("player"))
                    {
                        // Every valid player is rewarded. The first combat_menu node gets one
                        // skill point per rewarded player, not one per kill.
                        if (node is Player p && GodotObject.IsInstanceValid(p))
                        {
                            p.AddCoin();
                            if (GetTree().GetNodesInGroup("combat_menu").FirstOrDefault() is CombatMenu combatMenu)
                            {
                                combatMenu.AddFreeSkillPoints(1);
                            }
                        }
                    }
                    
                    // Play coin sound effect at death location
                    var audioPlayer = new AudioStreamPlayer3D();
                    audioPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/coin.mp3");
                    audioPlayer.VolumeDb = 0f;
                    audioPlayer.MaxDistance = 50f;
                    // The sound is parented to the root rather than the ball, so it keeps playing
                    // after the body is freed. It frees itself when playback finishes.
                    GetTree().Root.AddChild(audioPlayer);
                    audioPlayer.GlobalPosition = bd.Body.GlobalPosition;
                    audioPlayer.Play();
                    audioPlayer.Finished += () => audioPlayer.QueueFree();
                    
                    bd.Body.QueueFree();
                    // Skips the transform copy; the instance keeps its last pose until the freed
                    // body is detected on a later tick.
                    continue;
                }
            }
            
            // Update velocity tracking for next frame
            bd.LastVelocity = currentVelocity;

            // Update visual transform
            _multiMesh.SetInstanceTransform(i, bd.Body.GlobalTransform);

            // --- FORCE APPLICATION FLOATING LOGIC ---
            if (bd.State == BallState.OrbitingTower)
            {
                // Without a valid home tower an orbiting body receives no force and only drifts
                // under damping.
                if (GodotObject.IsInstanceValid(bd.HomeTower))
                {
                    Vector3 towerPos = bd.HomeTower.GlobalPosition;
                    Vector3 vecToTower = bd.Body.GlobalPosition - towerPos;
                    
                    // --- LEVITATION / ORBIT CORRECTION ---
                    // Spring force pushing/pulling ball to a comfortable 20m orbit around the tower
                    float idealRadius = 20f; 
                    float currentRadius = vecToTower.Length();
                    Vector3 dirToCenter = (towerPos - bd.Body.GlobalPosition).Normalized();
                    // Amplify force when further away to keep them locked together
                    Vector3 springForce = dirToCenter * (currentRadius - idealRadius) * 5f;

                    // Gentle swirl
                    Vector3 towerUp = bd.HomeTower.GlobalTransform.Basis.Y;
                    // Crossing the offset with the tower's up axis gives a direction around the
                    // tower, so a constant 10 push makes bodies circle it.
                    Vector3 tangent = vecToTower.Cross(towerUp).Normalized();
                    Vector3 swirlForce = tangent * 10f;
                    
                    // Add a subtle "breathing" effect by shifting the vertical bias up and down
                    float verticalBreath = Mathf.Sin(_time * 2f + bd.OffsetPhase) * 5f;
                    Vector3 breathingForce = towerUp * verticalBreath;
                    
                    bd.Body.ApplyCentralForce(springForce + swirlForce + breathingForce);
                    
                    // Dampen velocity to keep it floaty
                    bd.Body.LinearDamp = 1f;

                    // A 1 percent chance per tick means an orbiting body joins the attack after
                    // about 100 ticks on average, roughly 1.7 seconds at 60 ticks per second.
                    if (_targetPlayers.Count > 0 && _rng.Randf() < 0.01f) // Small chance per physics tick to join the swarm
                    {
                        bd.State = BallState.Attacking;
                        bd.Target = _targetPlayers[_rng.RandiRange(0, _targetPlayers.Count - 1)];
                    }
                }
            }
            else if (bd.State == BallState.Attacking)
            {
                // Targets can be freed between ticks, so a new one is drawn from the current list,
                // or the body retreats when none remain.
                if (bd.Target == null || !GodotObject.IsInstanceValid(bd.Target))
                {
                    if (_targetPlayers.Count > 0)
                        bd.Target = _targetPlayers[_rng.RandiRange(0, _targetPlayers.Count - 1)];
                    else
                    {
                        bd.State = BallState.Retreating;
                        continue;
                    }
                }

                if (bd.Target != null)
                {
                    // Aims 1.5 above the player's origin rather than at the origin itself.
                    Vector3 targetPos = bd.Target.GlobalPosition + Vector3.Up * 1.5f;
                    Vector3 dirToTarget = targetPos - bd.Body.GlobalPosition;

                    Vector3 targetDir = dirToTarget.Normalized();
                    
                    // FLIGHT: Strong force toward target
                    bd.Body.ApplyCentralForce(targetDir * 40f);
                    
                    // IMPACT MECHANIC. If close, KNOCK BACK.
                    if (dirToTarget.Length() < 2.0f)
                    {
                        // Pop at the middle between ball and player
                        var midPoint = (bd.Body.GlobalPosition + bd.Target.GlobalPosition) * 0.5f;
                        var explosion = new KnockbackExplosion();
                        GetTree().Root.AddChild(explosion);
                        explosion.GlobalPosition = midPoint;
                        // Launch direction points from the ball to the player, so the player is
                        // pushed away from the ball.
                        var launchDir = (bd.Target.GlobalPosition - bd.Body.GlobalPosition).Normalized();
                        explosion.Setup(bd.Target, 0.05f, launchDir);
                        
                        // Violent bounce back
                        Vector3 bounceDir = (Vector3.Up + new Vector3(_rng.RandfRange(-0.5f, 0.5f), 0, _rng.RandfRange(-0.5f, 0.5f))).Normalized();
                        bd.Body.ApplyCentralImpulse(bounceDir * 25f);
                    }

                    // Lower damping while attacking to make movement "whippy"
                    bd.Body.LinearDamp = 0.5f; 
                }
            }
            else if (bd.State == BallState.Retreating)
            {
                // Retreating bodies are freed on reaching within 5 of their tower, or at once if
                // the tower is gone. UpdateSwarmLogic counts these frees towards ending the
                // invasion.
                if (GodotObject.IsInstanceValid(bd.HomeTower))
                {
                    Vector3 towerPos = bd.HomeTower.GlobalPosition;
                    Vector3 dirToTower = towerPos - bd.Body.GlobalPosition;
                    bd.Body.ApplyCentralForce(dirToTower.Normalized() * 30f);
                    
                    if (dirToTower.Length() < 5f)
                    {
                        bd.Body.QueueFree();
                    }
                }
                else
                {
                    bd.Body.QueueFree();
                }
            }
        }
    }

    /// <summary>
    /// async void: the caller is not awaited, so body spawning continues over later frames while
    /// the invasion is already active.
    /// </summary>
    public async void StartInvasion(Vector3 planetCenter)
    {
        _invasionPlanetCenter = planetCenter;
        GD.Print($"[PixelWars] 🚨 STARTING INVASION at {planetCenter}");

        // Find towers within 600m of planet center
        var towers = GetTree().GetNodesInGroup("anomalous_towers")
            .OfType<Node3D>()
            .Where(t => t.GlobalPosition.DistanceTo(planetCenter) < 600f)
            .ToList();

        // Without towers the invasion stays inactive and nothing is created.
        if (towers.Count == 0)
        {
            return;
        }

        _isInvasionActive = true;
        // Runs while _balls still holds any earlier swarm; an empty list makes every player a
        // target. ClearBalls then discards the previous swarm before new renderers are built.
        UpdateSwarmLogic(); // Run once immediately to ensure _targetPlayers is populated
        ClearBalls();

        // Setup MultiMesh for visual rendering
        CreateMultiMesh(this);
        
        // --- AMBIENT SLOTTING SWARM ---
        CreateAmbientSwarm(this, towers, planetCenter);
        
        // Create physics bodies for collision
        await CreatePhysicsBodiesFromTowersAsync(towers, planetCenter);
    }

    /// <summary>
    /// Used both at invasion end and on exit. Bodies are parented to the scene root, so leaving
    /// this node's tree would not free them without this.
    /// </summary>
    private void ClearBalls()
    {
        // Ensure all players know they are no longer attacked to stop player-side ambient spawning
        var players = GetTree().GetNodesInGroup("player");
        foreach (var node in players)
        {
            if (node is Player p && GodotObject.IsInstanceValid(p))
            {
                // Runs for every player whether or not they were targeted.
                p.ResetSwarmInfection();
            }
        }

        foreach (var bd in _balls)
            if (GodotObject.IsInstanceValid(bd.Body)) bd.Body.QueueFree();
        _balls.Clear();
        _ambientBalls.Clear();

        // Fields keep their references after the instances are freed; the next StartInvasion
        // replaces them.
        if (GodotObject.IsInstanceValid(_multiMeshInstance)) _multiMeshInstance.QueueFree();
        if (GodotObject.IsInstanceValid(_ambientSwarmInstance)) _ambientSwarmInstance.QueueFree();
    }

    /// <summary>
    /// Builds the renderer for the physics balls, one instance per BallCount, with per-instance
    /// colors.
    /// </summary>
    private void CreateMultiMesh(Node parent)
    {
        // Property order matters: the transform format and color flag are set before
        // InstanceCount, since a MultiMesh format can only change while it has no instances.
        _multiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            InstanceCount = BallCount,
        };

        var sphere = new SphereMesh
        {
            Radius = BallRadius,
            Height = BallRadius * 2,
            RadialSegments = 8,
            Rings = 4
        };
        
        // Material is now handled per-instance via color to support per-tower colors
        var shaderMat = new ShaderMaterial();
        shaderMat.Shader = new Shader();
        // Reads the per-instance color set via SetInstanceColor as COLOR, and doubles it as
        // emission so the balls glow.
        shaderMat.Shader.Code = @"
            shader_type spatial;
            void fragment() {
                ALBEDO = COLOR.rgb;
                EMISSION = COLOR.rgb * 2.0;
                ROUGHNESS = 0.2;
            }
        ";
        sphere.Material = shaderMat;
        
        _multiMesh.Mesh = sphere;

        _multiMeshInstance = new MultiMeshInstance3D
        {
            Multimesh = _multiMesh,
            TopLevel = true // Do not inherit transform from parent!
        };
        _multiMeshInstance.GlobalTransform = Transform3D.Identity;

        parent.AddChild(_multiMeshInstance);
    }

    /// <summary>
    /// Builds the ambient renderer and one AmbientBall per instance. Each orb gets a random tower,
    /// spin speed of 0.5 to 2 in either direction, phase, orbit radius 15 to 40 and height 10 to
    /// 50.
    /// </summary>
    private void CreateAmbientSwarm(Node parent, List<Node3D> towers, Vector3 planetCenter)
    {
        _ambientMultiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            InstanceCount = AmbientCount,
        };

        var sphere = new SphereMesh
        {
            Radius = BallRadius * 0.8f,
            Height = BallRadius * 1.6f,
            RadialSegments = 6,
            Rings = 3
        };
        
        var shaderMat = new ShaderMaterial();
        shaderMat.Shader = new Shader();
        shaderMat.Shader.Code = @"
            shader_type spatial;
            void fragment() {
                ALBEDO = COLOR.rgb;
                EMISSION = COLOR.rgb * 2.0;
                ROUGHNESS = 0.2;
            }
        ";
        sphere.Material = shaderMat;
        _ambientMultiMesh.Mesh = sphere;

        _ambientSwarmInstance = new MultiMeshInstance3D
        {
            Multimesh = _ambientMultiMesh,
            TopLevel = true
        };
        _ambientSwarmInstance.GlobalTransform = Transform3D.Identity;
        parent.AddChild(_ambientSwarmInstance);

        // Initialize ambient yoyos with random colors and starting states
        for (int i = 0; i < AmbientCount; i++)
        {
            // towers is never empty here because StartInvasion returns early when none were found.
            var tower = towers[_rng.RandiRange(0, towers.Count - 1)];
            var ab = new AmbientBall
            {
                Tower = tower,
                Axis = tower.GlobalTransform.Basis.Y,
                Speed = _rng.RandfRange(0.5f, 2.0f) * (_rng.Randf() > 0.5f ? 1 : -1),
                Offset = _rng.RandfRange(0, Mathf.Pi * 2f),
                CurrentRadius = 0f, // Start uninfected (tucked)
                TargetRadius = _rng.RandfRange(15f, 40f), // Pleasant orbit distance
                Height = _rng.RandfRange(10f, 50f)
            };
            
            _ambientBalls.Add(ab);

            // Matrixy random color per ball
            var randomColor = Color.FromHsv(_rng.Randf(), 0.9f, 1.0f, 1.0f);
            _ambientMultiMesh.SetInstanceColor(i, randomColor);
        }
    }

    /// <summary>
    /// Spawns BallCount weightless bodies under the scene root. It yields one frame after indices
    /// 0, 20, 40 and so on, so the first body appears alone and later ones in groups of 20 per
    /// frame.
    /// </summary>
    private async Task CreatePhysicsBodiesFromTowersAsync(List<Node3D> towers, Vector3 planetCenter)
    {
        var sphereShape = new SphereShape3D { Radius = BallRadius };
        // _PhysicsProcess runs between batches and already steers the bodies spawned so far.
        int batchSize = 20;

        for (int i = 0; i < BallCount; i++)
        {
            // Pick a random anomalous tower to spawn from
            var tower = towers[_rng.RandiRange(0, towers.Count - 1)];
            
            var body = new RigidBody3D
            {
                Mass = 1.0f,
                CanSleep = false,
                GravityScale = 0f, // UNSHACKLED FROM GRAVITY - Floating!
                LinearDamp = 2.0f,
                AngularDamp = 1.0f,
            };

            var col = new CollisionShape3D { Shape = sphereShape };
            body.AddChild(col);
            // The group makes bodies findable by other systems; the comment in _PhysicsProcess
            // describes the lasso as one way a body can be destroyed.
            body.AddToGroup("lasso_target");

            GetTree().Root.AddChild(body);

            // Initial burst from the tower
            Vector3 towerPos = tower.GlobalPosition;
            // Up is taken radially from the planet center, not from the tower's own basis.
            Vector3 upDir = (towerPos - planetCenter).Normalized();
            Vector3 spawnPos = towerPos + upDir * 5f;
            
            body.GlobalPosition = spawnPos;
            
            // Apply initial upward kick
            Vector3 randomDir = new Vector3(
                _rng.RandfRange(-1f, 1f),
                _rng.RandfRange(0.5f, 1f),
                _rng.RandfRange(-1f, 1f)
            ).Normalized();
            
            // A kick of 15 outward plus up to 5 in a random, mostly upward direction fans the
            // bodies out of the tower.
            body.ApplyCentralImpulse(upDir * 15f + randomDir * 5f);

            // Matrixy random color per ball (using MultiMesh for visuals)
            var randomColor = Color.FromHsv(_rng.Randf(), 0.9f, 1.0f, 1.0f);
            // Index i here is the same index the body's BallData gets in _balls, which keeps color
            // and transform on the same instance.
            _multiMesh.SetInstanceColor(i, randomColor);

            _balls.Add(new BallData
            {
                Body = body,
                HomeTower = tower,
                State = BallState.Attacking,
                OffsetPhase = _rng.RandfRange(0, 100f)
            });

            if (i % batchSize == 0)
            {
                // Stops spawning if this node left the tree during a yield, since GetTree would
                // then be unavailable.
                if (!IsInsideTree()) return;
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }
    }

    // Visual Sync Loop
    public override void _Process(double delta)
    {
        // The guard on _ambientBalls.Count skips animation until CreateAmbientSwarm has filled the
        // list.
        if (!_isInvasionActive) return;

        // --- ANIMATE AMBIENT SWARM ---
        if (_ambientSwarmInstance != null && _ambientBalls.Count == AmbientCount)
        {
            // Uses engine uptime rather than _time, so ambient motion follows real time instead of
            // physics ticks.
            float totalTime = (float)Time.GetTicksMsec() / 1000f;
            float dt = (float)delta;

            for (int i = 0; i < AmbientCount; i++)
            {
                var ab = _ambientBalls[i];
                // Smoothly lerp the radius (The "Infection" / injection effect), also for an orb
                // whose tower is gone, so a retreat still brings it to zero
                ab.CurrentRadius = Mathf.Lerp(ab.CurrentRadius, ab.TargetRadius, dt * 1.0f);
                // Orbs of a freed tower keep their last drawn position but still shrink their
                // radius, so the cleanup check can complete.
                if (!GodotObject.IsInstanceValid(ab.Tower)) continue;

                // Tower info
                Vector3 towerPos = ab.Tower.GlobalPosition;
                Basis towerBasis = ab.Tower.GlobalTransform.Basis;
                Vector3 up = towerBasis.Y;
                
                // Orthonormal basis relative to tower's axis (yoyo rotation)
                Vector3 side = up.Cross(Vector3.Up).Normalized();
                if (side.LengthSquared() < 0.01f) side = up.Cross(Vector3.Right).Normalized();
                Vector3 fwd = side.Cross(up).Normalized();

                float swirlAngle = totalTime * ab.Speed + ab.Offset;
                Vector3 orbitPos = (side * Mathf.Cos(swirlAngle) + fwd * Mathf.Sin(swirlAngle)) * ab.CurrentRadius;
                
                // Add a little vertical breathing
                float verticalBreath = Mathf.Sin(totalTime * 2f + ab.Offset) * 5f;
                
                // Height is measured along the tower's own up axis, so orbs on tilted towers
                // follow the tilt.
                Vector3 fullPos = towerPos + (up * (ab.Height + verticalBreath)) + orbitPos;

                // Update transform
                var xform = Transform3D.Identity;
                xform.Origin = fullPos;
                _ambientMultiMesh.SetInstanceTransform(i, xform);
            }
        }
    }

    /// <summary>
    /// Clears before lowering the flag; ClearBalls does not read the flag, so either order stops
    /// further processing.
    /// </summary>
    public override void _ExitTree()
    {
        ClearBalls();
        _isInvasionActive = false;
        base._ExitTree();
    }

}
