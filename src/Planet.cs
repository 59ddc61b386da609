using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class Planet : Node3D
{
    private string seed;
    public bool IsInitialized { get; private set; } = false;
    private bool isActive = false;
    private bool _isInitializing = false;
    private const int MOVING_OBJECT_COUNT = 5; // Configurable count
    private const int ResourceCount = 20; // Increased 4x from 5 to 20
    private const int TreeCount = 10;

    private const int ShrubCount = 20; // Added shrubs
    private const int GlowSphereCount = 50;
    private List<CloudData> _clouds = new List<CloudData>();

    private PackedScene treeScene = GD.Load<PackedScene>("res://objs/TreeGenerator.tscn");
    private PackedScene fireScene = GD.Load<PackedScene>("res://objs/FireEffect.tscn");
    private PackedScene rockScene = GD.Load<PackedScene>("res://scenes/rocks.tscn");
    private PackedScene bubbleScene = GD.Load<PackedScene>("res://scenes/bubble.tscn");

    private MeshInstance3D planetMeshInstance;
    private int biomeType = 0;

    // Public property to access biome type
    public int BiomeType => biomeType;

    public PlanetData planetData;

    // Liquid sphere system
    private Vector3I _gridCell; // Store the grid position
    private Area3D liquidArea;
    private List<Node3D> bodiesInLiquid = new List<Node3D>();
    private List<RigidBody3D> spawnedObjects = new List<RigidBody3D>(); // Track spawned objects
    public bool HasSpawnedObjects => spawnedObjects.Count > 0 && spawnedObjects.Any(obj => GodotObject.IsInstanceValid(obj));
    private bool _isHostile = false;
    public bool IsHostile => _isHostile;
    private bool _isPlayerInside = false;
    private List<FireEffect> fireEffects = new List<FireEffect>();
    private List<MeshInstance3D> _checkpointBubbles = new List<MeshInstance3D>();
    private List<Vector3> _checkpointPositions = new List<Vector3>();
    private List<RigidBody3D> _checkpointBubbleBodies = new List<RigidBody3D>();
    private List<Node3D> _trees = new List<Node3D>();

    // Inside-planet detection
    private float _insideCheckTimer = 0f;
    private const float INSIDE_CHECK_INTERVAL = 0.5f;
    private const float DYNC_SPAWN_INTERVAL = 0.5f;

    // Props spawn queue
    private struct DyncSpawnRequest
    {
        public Vector3 Position;
        public Vector3 Rotation;
        public int BubbleIndex;
    }

    private List<DyncSpawnRequest> _dyncSpawnQueue = new List<DyncSpawnRequest>();
    private float _dyncSpawnTimer = 0f;

    // Planet physics
    private const float PLANET_SURFACE_RADIUS = 400f; // Surface radius for 800-unit diameter planet
    private const float GRAVITY_RANGE_FACTOR = 0.5f; // Half of grid spacing
    private const float GRAVITY_AFFECT_RADIUS = 200f; // How far gravity affects objects
    private const float GRAVITY_STRENGTH_MAX = 9.8f; // Max gravity at surface
    private const float GRAVITY_MAX_DISTANCE = 400f; // Distance where gravity reaches max
    private float _gravityAffectRadius = 1000f;
    private const string GRAVITY_TARGET_GROUP = "gravity_target";

    // Hostile mode (Pixel Wars)
    private PixelWars _pixelWars; // Store reference to disable or clean up

    private float GlowSphereSize = 1.2f;
    private float MinDistance = 10f;
    private float MaxDistance = 50f;

    public async void Initialize(string seed, bool isActive, Vector3I gridCell, float gridSpacing)
    {
        // Initialize is async void and yields frames inside the generators, so this guard stops a
        // second call from generating content twice while the first is still awaiting.
        if (IsInitialized || _isInitializing) return;

        _isInitializing = true;

        this.seed = seed;
        this.isActive = isActive;
        _gridCell = gridCell;

        // Generate deterministic seed from grid position only
        // This ensures the same planet appears across multiple runs
        int deterministicSeed = GenerateSeed(gridCell);

        // Use the deterministic seed instead of the passed seed
        this.seed = deterministicSeed.ToString();

        planetMeshInstance = GetNode<MeshInstance3D>("MeshInstance3D");

        // Initialize/Reset PlanetData with deterministic seed
        planetData = new PlanetData(Position, deterministicSeed, gridCell.ToString());

        GD.Print($"[Planet] Initializing planet at {gridCell} with deterministic seed: {this.seed}");

        // Deterministic Biome
        int stableSeed = deterministicSeed;
        var rng = new Random(stableSeed);

        // Use BiomeRegistry for dynamic biome generation
        biomeType = rng.Next(0, BiomeRegistry.BiomeConfigs.Count);
        // planetData keeps the raw pick even when the fallback below resets biomeType to 0.
        planetData.BiomeType = biomeType;

        // Fallback if biome doesn't exist
        if (!BiomeRegistry.BiomeConfigs.ContainsKey(biomeType))
        {
            biomeType = 0;
        }

        var config = BiomeRegistry.BiomeConfigs[biomeType];
        Color biomeColor = config.GroundColor;
        string biomeName = config.Name;

        GD.Print($"[Planet] Initialized at {gridCell} with biome: {biomeName} (type {biomeType}, seed: {deterministicSeed})");

        if (planetMeshInstance != null)
        {
            var material = new StandardMaterial3D();
            material.AlbedoColor = biomeColor;
            planetMeshInstance.MaterialOverride = material;
        }
        else
        {
            GD.PrintErr("Planet mesh not found!");
        }

        // Order matters: each generator awaits frames, and IsInitialized stays false until all
        // three finish, so _PhysicsProcess applies no gravity or liquid logic to a half-built
        // planet.
        await GenerateTrees();

        await GenerateResourcesLowPoly();

        await GenerateAnomalousTowers();
        // Store gravity range based on grid spacing and minimum size
        _gravityAffectRadius = gridSpacing * GRAVITY_RANGE_FACTOR;
        // The radius never drops below 450 (400 * 1.125), which keeps it above
        // PLANET_SURFACE_RADIUS so ApplyPlanetGravity does not bail out and the falloff range is
        // positive. With gridSpacing 2000 the radius is 1000.
        _gravityAffectRadius = Mathf.Max(_gravityAffectRadius, PLANET_SURFACE_RADIUS * 1.125f);

        IsInitialized = true;
        _isInitializing = false;

        // Generate liquid sphere if biome has liquid
        GenerateLiquidSphere();

        // Register with Global for easier access by Ship, in place of the entry PlanetManager made
        // for this position (a planet stands once in the grid)
        Global.PlanetsGrid.GetValueOrDefault(gridCell)?.RemoveAll(p => p.Position == planetData.Position);
        Global.AddPlanet(gridCell, planetData);
    }

    public void SpawnShip()
    {
        // Spawn 5 special objects around this planet
        if (HasSpawnedObjects) return; // Already spawned

        if (!BiomeRegistry.BiomeConfigs.ContainsKey(biomeType))
        {
            return;
        }

        BiomeConfig config = BiomeRegistry.BiomeConfigs[biomeType];
        string scenePath = config.SpawnScenePath;

        if (string.IsNullOrEmpty(scenePath)) return;

        var spawnObjectScene = GD.Load<PackedScene>(scenePath);
        if (spawnObjectScene == null)
        {
            GD.PrintErr($"[Planet] Failed to load spawnable scene: {scenePath}");
            return;
        }

        try
        {
            // Use deterministic random based on planet seed
            int stableSeed = StableHash(seed + "_special_objects");
            var rng = new Random(stableSeed);

            Vector3 planetCenter = Position;

            // Spawn 5 objects
            for (int i = 0; i < MOVING_OBJECT_COUNT; i++)
            {
                // Always use RigidBody3D
                RigidBody3D spawnedObject = spawnObjectScene.Instantiate<RigidBody3D>();

                // TopLevel allows: physics simulation AND independent tilt from parent
                spawnedObject.TopLevel = true;

                // Distance from planet center
                float planetSurfaceRadius = 100f; // Physics radius
                Vector3 scale = config.SpawnScale;
                float objectCloseEnough = scale.Y * 0.5f + 2f; // Offset off surface, scaled by y
                float distanceFromCenter = planetSurfaceRadius + objectCloseEnough;

                // Position around the planet (spherical distribution)
                float theta = (float)(rng.NextDouble() * Math.PI); // 0 to 180 degrees
                float phi = (float)(rng.NextDouble() * 2.0 * Math.PI); // 0 to 360 degrees

                float x = distanceFromCenter * Mathf.Sin(theta) * Mathf.Cos(phi);
                float y = distanceFromCenter * Mathf.Cos(theta);
                float z = distanceFromCenter * Mathf.Sin(theta) * Mathf.Sin(phi);

                Vector3 spawnPosition = planetCenter + new Vector3(x, y, z);

                // Orient object to face away from planet (aligned with surface normal)
                Vector3 normalDirection = (spawnPosition - planetCenter).Normalized();

                // Random rotation around the normal for variety
                Vector3 upVector = normalDirection;
                float randomRotation = (float)(rng.NextDouble() * 2.0 * Math.PI);

                // Create rotation basis
                Vector3 tangent = upVector.Cross(Vector3.Right).Normalized();
                // If the up vector is almost parallel to Right, the cross product vanishes, so
                // Forward is used instead.
                if (tangent.LengthSquared() < 0.001f) tangent = upVector.Cross(Vector3.Forward).Normalized();

                Vector3 bitangent = upVector.Cross(tangent).Normalized();

                // Apply random rotation around normal
                Vector3 randomTangent = (tangent * Mathf.Cos(randomRotation) + bitangent * Mathf.Sin(randomRotation)).Normalized();
                Vector3 randomBitangent = randomTangent.Cross(upVector).Normalized();

                // Create basis using the constructor with axes
                Basis objectBasis = new Basis(randomBitangent, upVector, -randomTangent);

                // Assign RigidBody3D properties
                spawnedObject.GlobalTransform = new Transform3D(objectBasis, spawnPosition);

                foreach (var child in spawnedObject.GetChildren())
                {
                    if (child is Node3D node2)
                    {
                        // Child scale and offset are both multiplied so the scaled pieces stay
                        // assembled around the body.
                        node2.Scale = node2.Scale * scale;
                        node2.Position = node2.Position * scale;
                    }
                }

                spawnedObject.GravityScale = config.SpawnGravityScale;
                spawnedObject.LinearDamp = config.SpawnLinearDamp;
                spawnedObject.AngularDamp = config.SpawnAngularDamp;
                spawnedObject.Mass = config.SpawnMass;

                // Zero means no override, so the engine's automatic center of mass is kept.
                if (config.SpawnCenterOfMass != Vector3.Zero)
                {
                    spawnedObject.CenterOfMassMode = RigidBody3D.CenterOfMassModeEnum.Custom;
                    spawnedObject.CenterOfMass = config.SpawnCenterOfMass;
                }

                if (config.SpawnBounciness > 0f)
                {
                    var physicsMat = new PhysicsMaterial();
                    physicsMat.Bounce = config.SpawnBounciness;
                    spawnedObject.PhysicsMaterialOverride = physicsMat;
                }

                // Store metadata for custom physics and lasso targeting
                spawnedObject.SetMeta("floating_object", true);
                spawnedObject.SetMeta("planet_center", planetCenter); // Store reference
                spawnedObject.AddToGroup("lasso_target"); // Allow lassoing

                // Transform and physics settings are applied before the body enters the tree.
                AddChild(spawnedObject);
                spawnedObjects.Add(spawnedObject);
            }

            string biomeName = config.Name;
            GD.Print($"[Planet] ✨ Spawned {MOVING_OBJECT_COUNT} objects around {biomeName} planet!");

        }
        catch (Exception e)
        {
            GD.PrintErr("[Planet] Failed to spawn objects: " + e.Message);
        }
    }

    public void DespawnShip()
    {
        // Remove PixelWars
        if (_pixelWars != null)
        {
            // Clearing the reference lets a later activation create a new PixelWars.
            _pixelWars.QueueFree();
            _pixelWars = null;
        }

        // Reset Hostile State
        _isHostile = false;
    }

    // New method to activate hostile mode on all spawned objects
    public void ActivateHostileMode(RigidBody3D targetPlayer)
    {
        _isHostile = true;

        // Play Hostile Music (only if player is currently inside to avoid spoiling interior music for those exploring from outside)
        if (_isPlayerInside && Global.MusicPlayerInstance != null)
        {
            Global.MusicPlayerInstance.PlayTrack("res://assets/audio/BioFoundry_Title_Screen.mp3");
        }

        string biomeName = BiomeRegistry.BiomeConfigs.ContainsKey(biomeType)
            ? BiomeRegistry.BiomeConfigs[biomeType].Name
            : "Unknown";

        GD.Print($"[Planet] 🔴 HOSTILE MODE ACTIVATED on {biomeName} planet!");

        // Activate hostile AI on all spawned objects
        var validObjects = spawnedObjects.Where(obj => GodotObject.IsInstanceValid(obj)).ToList();
        foreach (var obj in validObjects)
        {
            var hostileAI = obj.GetNodeOrNull<HostileAI>("HostileAI");
            if (hostileAI != null)
            {
                hostileAI.SetHostile(targetPlayer);
            }
        }

        // Both numbers use the count of valid objects, not how many actually had a HostileAI node.
        GD.Print($"[Planet] Made {validObjects.Count}/{validObjects.Count} objects hostile!");

        // Pixel Wars logic: Trigger relative to the Player that activated us (if on earth)
        // If we are already hostile or have spawned objects, we might be re-triggering.
        if (targetPlayer is Player p)
        {
            // VALIDATION: Only trigger if player is physically inside this planet's radius
            // (vs being just in the bubble)
            if (p.GlobalPosition.DistanceTo(GlobalPosition) > 3000f)
            {
                return;
            }

            // One PixelWars node is reused; repeated triggers restart the invasion on it.
            if (_pixelWars == null)
            {
                _pixelWars = new PixelWars();
                _pixelWars.Name = "PixelWars";
                AddChild(_pixelWars);
            }

            // Start the invasion!
            _pixelWars.StartInvasion(GlobalPosition);
            GD.Print($"[Planet] 🌩️ Triggered Swarm Invasion against {p.Name}!");
        }
    }

    public void EnableFireEffects()
    {
        // Enable fire effects only if biome has fire
        if (!BiomeRegistry.BiomeConfigs.ContainsKey(biomeType) || !BiomeRegistry.BiomeConfigs[biomeType].HasFire || fireEffects.Count == 0)
            return;

        GD.Print($"[Planet] 🔥 Creating fire effect components for {fireEffects.Count} fire plumes");
        foreach (var fireEffect in fireEffects)
        {
            if (fireEffect != null && GodotObject.IsInstanceValid(fireEffect))
            {
                fireEffect.CreateFireEffect();
            }
        }
    }

    public void DisableFireEffects()
    {
        // Disable fire effects only if biome has fire
        if (!BiomeRegistry.BiomeConfigs.ContainsKey(biomeType) || !BiomeRegistry.BiomeConfigs[biomeType].HasFire || fireEffects.Count == 0)
            return;

        GD.Print($"[Planet] 💤 Destroying fire effect components for {fireEffects.Count} fire plumes");
        foreach (var fireEffect in fireEffects)
        {
            if (fireEffect != null && GodotObject.IsInstanceValid(fireEffect))
            {
                fireEffect.DestroyFireEffect();
            }
        }
    }

    public void EnableCheckpointBubbles()
    {
        if (_checkpointBubbleBodies.Count == 0) return;
        foreach (var body in _checkpointBubbleBodies)
        {
            if (body != null && GodotObject.IsInstanceValid(body))
            {
                body.ProcessMode = ProcessModeEnum.Inherit;
            }
        }
    }

    public void DisableCheckpointBubbles()
    {
        if (_checkpointBubbleBodies.Count == 0) return;
        foreach (var body in _checkpointBubbleBodies)
        {
            if (body != null && GodotObject.IsInstanceValid(body))
            {
                body.ProcessMode = ProcessModeEnum.Disabled;
            }
        }
    }

    public void EnableTrees()
    {
        if (_trees.Count == 0) return;
        foreach (var tree in _trees)
        {
            if (tree != null && GodotObject.IsInstanceValid(tree))
            {
                tree.ProcessMode = Node.ProcessModeEnum.Inherit;
                tree.Visible = true;

                if (tree is Vegetation veg)
                {
                    // Grow is only called on Vegetation; rocks just become visible.
                    veg.Grow();
                }
            }
        }
    }

    // Queue a Props spawn at checkpoint location
    public void SpawnDyncAtLocation(Vector3 position, Vector3 rotation, int bubbleIndex)
    {
        _dyncSpawnQueue.Add(new DyncSpawnRequest
        {
            Position = position,
            Rotation = rotation,
            BubbleIndex = bubbleIndex
        });
    }

    // Process pending Props spawns
    private void ProcessDyncSpawnQueue()
    {
        if (_dyncSpawnQueue.Count == 0) return;

        try
        {
            // Requests are queued and built here inside physics processing rather than
            // immediately, so calls made during generation are deferred to a later frame.
            var bapeScene = GD.Load<PackedScene>("res://scenes/dync.tscn");
            if (bapeScene == null)
            {
                GD.PrintErr("[Planet] Failed to load dync.tscn!");
                // On a load failure the whole queue is dropped, so those requests are lost rather
                // than retried.
                _dyncSpawnQueue.Clear();
                return;
            }

            foreach (var request in _dyncSpawnQueue)
            {
                var scene = bapeScene.Instantiate<Dync>();
                if (scene == null)
                {
                    GD.PrintErr("[Planet] Failed to instantiate Dync scene!");
                    continue;
                }

                // Context is set before AddChild so it is available when the node enters the tree.
                scene.SetBubbleContext(this, request.BubbleIndex, request.Position);
                AddChild(scene);

                // Placed at the bubble: Dync moves itself 3 units outward from there.
                scene.GlobalPosition = request.Position;
                scene.GlobalRotation = request.Rotation;

                GD.Print($"[Planet] ✨ Dync AI scene generator spawned at bubble {request.Position}");
            }

            _dyncSpawnQueue.Clear();
        }
        catch (Exception e)
        {
            GD.PrintErr("[Planet] Error processing Dync spawn queue: " + e.Message);
            _dyncSpawnQueue.Clear();
        }
    }

    public void DisableTrees()
    {
        if (_trees.Count == 0) return;
        foreach (var tree in _trees)
        {
            if (tree != null && GodotObject.IsInstanceValid(tree))
            {
                if (tree is Vegetation veg)
                {
                    // Vegetation is left to Shrink itself, while other entries such as rocks are
                    // hidden at once.
                    veg.Shrink();
                }
                else
                {
                    tree.ProcessMode = Node.ProcessModeEnum.Disabled;
                    tree.Visible = false;
                }
            }
        }
    }

    // =============== LIQUID SPHERE SYSTEM ===============
    private void GenerateLiquidSphere()
    {
        if (!BiomeRegistry.BiomeConfigs.ContainsKey(biomeType)) return;

        var config = BiomeRegistry.BiomeConfigs[biomeType];

        // Allow generation if it's a liquid OR if it's a surface planet (to show launch zone)
        bool hasLiquid = config.LiquidType != "none";
        bool isSurface = !hasLiquid;

        if (hasLiquid)
        {
            // Create visual liquid sphere
            var liquidMeshInstance = new MeshInstance3D();
            liquidMeshInstance.Name = "LiquidSphere";

            // Liquid sphere matches the liquid collision radius
            float liquidRadius = 0.75f;

            var sphereMesh = new SphereMesh
            {
                Radius = liquidRadius,
                Height = liquidRadius * 2,
                RadialSegments = 64,
                Rings = 32
            };
            liquidMeshInstance.Mesh = sphereMesh;

            var material = new StandardMaterial3D();
            material.AlbedoColor = config.LiquidColor;

            if (config.LiquidEmissionEnergy > 0)
            {
                material.Emission = config.LiquidColor;
                material.EmissionEnabled = true;
                material.EmissionEnergyMultiplier = config.LiquidEmissionEnergy;
            }

            material.Metallic = 0.2f;
            material.Roughness = 0.1f;

            if (config.LiquidIsTransparent)
            {
                material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Always;  // Draw interior faces too
            }

            // CRITICAL: Render both sides so we see liquid from inside!
            material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;

            liquidMeshInstance.MaterialOverride = material;

            liquidMeshInstance.Position = Vector3.Zero;
            AddChild(liquidMeshInstance);
        }

        // Create Area3D for liquid physics
        liquidArea = new Area3D();
        liquidArea.Name = hasLiquid ? "LiquidArea" : "SurfaceArea";
        liquidArea.CollisionLayer = 2;
        liquidArea.CollisionMask = 1;
        liquidArea.Monitoring = true;
        liquidArea.GravitySpaceOverride = Area3D.SpaceOverride.Combine;
        liquidArea.Gravity = 0;  // No gravity for bodies in liquid

        var collisionShape = new CollisionShape3D();
        var sphereShape = new SphereShape3D();

        if (isSurface)
        {
            // Surface planet: Make collision just above ground to detect objects walking on it
            sphereShape.Radius = 0.7f; // Planet radius is 0.5, so 0.7 is ~20% above
        }
        else
        {
            // Liquid planet: Match liquid visual radius
            sphereShape.Radius = 0.75f; // Planet radius is 0.5, so 0.75 is 50% above surface
        }

        collisionShape.Shape = sphereShape;

        liquidArea.AddChild(collisionShape);
        AddChild(liquidArea);

        // Connect area detection signals
        liquidArea.BodyEntered += (Node3D body) => OnBodyEnteredLiquid(body);
        liquidArea.BodyExited += (Node3D body) => OnBodyExitedLiquid(body);
    }

    private void OnBodyEnteredLiquid(Node3D body)
    {
        if (!BiomeRegistry.BiomeConfigs.ContainsKey(biomeType)) return;

        BiomeConfig config = BiomeRegistry.BiomeConfigs[biomeType];

        // ---------------------------------------------------------
        // Handle RIGID BODY (Player/Objects)
        // ---------------------------------------------------------
        if (body is RigidBody3D rigidBody)
        {
            // The list check prevents duplicates if the same body re-enters before its exit was
            // processed.
            if (!bodiesInLiquid.Contains(body))
                bodiesInLiquid.Add(body);

            if (config.LiquidType == "none")
            {
                // Surface Mode: Mark as on surface, and grounded (Relaxed Friendlines)
                rigidBody.SetMeta("on_surface", true);
                rigidBody.SetMeta("surface_type", config.Name);
                rigidBody.SetMeta("planet_center", Position);
            }
            else
            {
                // Liquid Mode: Mark as in liquid, apply linear damping (Liquid Viscosity)
                rigidBody.SetMeta("in_liquid", true);
                rigidBody.SetMeta("liquid_type", config.LiquidType);
                rigidBody.SetMeta("planet_center", Position);

                // Temporarily boost linear damping for liquid-like deceleration
                rigidBody.LinearDamp = config.LiquidLinearDamp;
                rigidBody.AngularDamp = config.LiquidAngularDamp;
            }

            ApplyLiquidScreenEffect(body, true);
            return;
        }
    }

    private void OnBodyExitedLiquid(Node3D body)
    {
        if (body is RigidBody3D rigidBody)
        {
            bodiesInLiquid.Remove(body);

            rigidBody.RemoveMeta("in_liquid");
            rigidBody.RemoveMeta("liquid_type");
            rigidBody.RemoveMeta("on_surface");
            rigidBody.RemoveMeta("surface_type");
            // All markers are removed regardless of which mode set them; removing an absent key is
            // harmless here.
            rigidBody.RemoveMeta("planet_center");

            rigidBody.LinearDamp = 0f;
            rigidBody.AngularDamp = 0f;

            ApplyLiquidScreenEffect(body, false);
        }
    }

    private void ApplyLiquidScreenEffect(Node3D body, bool enable)
    {
        // Find the first camera (usually player)
        var camera = body.FindChild("Camera3D", true, false) as Camera3D;
        if (camera == null) return;

        if (enable)
        {
            // Create the liquid overlay
            var liquidOverlay = new ColorRect();
            liquidOverlay.Name = "LiquidOverlay";
            liquidOverlay.MouseFilter = Control.MouseFilterEnum.Ignore;
            liquidOverlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            liquidOverlay.Color = new Color(0, 0, 0, 0);

            // Color with transparency for effect
            if (BiomeRegistry.BiomeConfigs.ContainsKey(biomeType))
            {
                var config = BiomeRegistry.BiomeConfigs[biomeType];
                if (config.LiquidType != "none")
                {
                    // On surface planets the overlay stays fully transparent.
                    liquidOverlay.Color = config.LiquidColor;
                }
            }

            // Add to viewport
            var viewport = GetTree().Root;
            liquidOverlay.ZIndex = 100;
            viewport.AddChild(liquidOverlay);

            // Store reference in body metadata for cleanup
            body.SetMeta("liquid_overlay", liquidOverlay);
        }
        else
        {
            // Remove liquid overlay
            if (body.HasMeta("liquid_overlay"))
            {
                var overlay = body.GetMeta("liquid_overlay");
                if (overlay.As<ColorRect>() is ColorRect colorRect && GodotObject.IsInstanceValid(colorRect))
                {
                    colorRect.QueueFree();
                }
                body.RemoveMeta("liquid_overlay");
            }
        }
    }

    // Emergency safeguard: prevent objects from getting stuck inside the planet
    private void CheckAndTeleportInsideBodies()
    {
        // If an object somehow gets stuck inside the planet (closer than physical radius),
        // teleport it to the surface

        var PHYSICAL_SIZE = PLANET_SURFACE_RADIUS * 0.25f;  // 100 units
        var safetyDistance = PHYSICAL_SIZE * 1.05f;          // 105 (slightly outside)

        var planetCenter = GlobalPosition;

        // Check all players
        var players = GetTree().GetNodesInGroup("player");
        foreach (Node playerNode in players)
        {
            if (playerNode is RigidBody3D player && GodotObject.IsInstanceValid(player))
            {
                float distToCenter = player.GlobalPosition.DistanceTo(planetCenter);
                if (distToCenter < PHYSICAL_SIZE)
                {
                    // Player got stuck inside - teleport to safety distance
                    Vector3 directionFromCenter = (player.GlobalPosition - planetCenter).Normalized();
                    // A body at the exact center has no direction, so Up is used.
                    if (directionFromCenter.LengthSquared() < 0.001f)
                    {
                        directionFromCenter = Vector3.Up;
                    }

                    var safePos = planetCenter + directionFromCenter * safetyDistance;
                    player.GlobalPosition = safePos;
                    player.LinearVelocity = Vector3.Zero;
                    player.AngularVelocity = Vector3.Zero;

                    GD.Print($"[Planet] ⚠️ Teleported {player.Name} out of planet interior to surface!");
                }
            }
        }
    }

    // =============== PLANET GRAVITY SYSTEM ===============
    public override void _PhysicsProcess(double delta)
    {
        if (!IsInitialized) return;

        // Apply gravity to nearby objects
        ApplyPlanetGravity(delta);

        base._PhysicsProcess(delta);

        // Periodic check timer
        _insideCheckTimer += (float)delta;
        if (_insideCheckTimer >= INSIDE_CHECK_INTERVAL)
        {
            _insideCheckTimer = 0f;
        }

        // Spawn Props generators from queue
        ProcessDyncSpawnQueue();

        // Apply liquid viscosity/damp and Surface adhesion custom physics
        // Iterate on a copy or use careful removal since objects can be freed during _PhysicsProcess
        foreach (var body in bodiesInLiquid.ToList())
        {
            if (body is RigidBody3D rb && GodotObject.IsInstanceValid(rb))
            {
                // If it is no longer marked as in liquid or on surface, just remove it
                bool inLiquid = rb.HasMeta("in_liquid");
                bool onSurface = rb.HasMeta("on_surface");

                if (!inLiquid && !onSurface)
                {
                    bodiesInLiquid.Remove(body);
                    continue;
                }

                // planet_center is set on entry together with in_liquid or on_surface, so any body
                // passing the check above has it.
                Vector3 liquidPlanetCenter = body.GetMeta("planet_center").AsVector3();
                // The vector points from the body toward the center despite its name, so a
                // positive LiquidPushForce pulls bodies inward, and inward passes the opposite
                // direction to ApplyEnvironmentPhysics.
                Vector3 outward = (liquidPlanetCenter - rb.GlobalPosition).Normalized();
                if (BiomeRegistry.BiomeConfigs.ContainsKey(biomeType))
                {
                    var lconfig = BiomeRegistry.BiomeConfigs[biomeType];

                    if (inLiquid)
                    {
                        // Liquid buoyancy / push-toward-center force
                        float pushForce = lconfig.LiquidPushForce;
                        rb.ApplyCentralForce(outward * pushForce);
                    }

                    if (lconfig.ApplyEnvironmentPhysics != null)
                    {
                        Vector3 inward = -outward;
                        lconfig.ApplyEnvironmentPhysics(rb, rb.Mass, inward);
                    }
                }
            }
            else
            {
                bodiesInLiquid.Remove(body);
            }
        }

        // ---------------------------------------------------------
        // Apply custom float/adhesion torque to spawned bounding objects (e.g. globie AI cubes or props)
        // ---------------------------------------------------------
        foreach (var child in GetChildren())
        {
            if (child is RigidBody3D spawnedObj && GodotObject.IsInstanceValid(spawnedObj) && spawnedObj.HasMeta("floating_object"))
            {
                bool inLiquid = spawnedObj.HasMeta("in_liquid");
                bool onSurface = spawnedObj.HasMeta("on_surface");

                if (!inLiquid && !onSurface)
                {
                    continue;
                }

                // Fallback for objects flagged in liquid or on surface by another source without a
                // stored center.
                if (!spawnedObj.HasMeta("planet_center"))
                {
                    spawnedObj.SetMeta("planet_center", Position);
                }

                Vector3 objPlanetCenter = spawnedObj.GetMeta("planet_center").AsVector3();
                Vector3 objOutward = (spawnedObj.GlobalPosition - objPlanetCenter).Normalized();
                float mass = spawnedObj.Mass;

                if (BiomeRegistry.BiomeConfigs.ContainsKey(biomeType))
                {
                    var objConfig = BiomeRegistry.BiomeConfigs[biomeType];

                    if (objConfig.ApplyCustomPhysics != null)
                    {
                        objConfig.ApplyCustomPhysics(spawnedObj, mass, objOutward);
                    }

                    // Align the object's up axis with the outward direction
                    if (inLiquid)
                    {
                        Vector3 currentUp = spawnedObj.GlobalTransform.Basis.Y;
                        Vector3 targetUp = objOutward;
                        Vector3 torqueAxis = currentUp.Cross(targetUp);
                        // The dot product is clamped because rounding can push it just past ±1,
                        // where Acos returns NaN.
                        float alignAngle = Mathf.Acos(Mathf.Clamp(currentUp.Dot(targetUp), -1f, 1f));
                        float torqueStrength = mass * 30f;
                        // Near-parallel axes give a tiny cross product; skipping it avoids
                        // normalizing a zero vector.
                        if (torqueAxis.LengthSquared() > 0.001f)
                        {
                            spawnedObj.ApplyTorque(torqueAxis.Normalized() * alignAngle * torqueStrength);
                        }
                    }
                    else if (onSurface)
                    {
                        Vector3 currentUp = spawnedObj.GlobalTransform.Basis.Y;
                        Vector3 targetUp = objOutward;
                        Vector3 torqueAxis = currentUp.Cross(targetUp);
                        float alignAngle = Mathf.Acos(Mathf.Clamp(currentUp.Dot(targetUp), -1f, 1f));
                        // Surface objects are righted with a stronger factor (50 per unit mass)
                        // than objects in liquid (30).
                        float torqueStrength = mass * 50f;
                        if (torqueAxis.LengthSquared() > 0.001f)
                        {
                            spawnedObj.ApplyTorque(torqueAxis.Normalized() * alignAngle * torqueStrength);
                        }
                    }
                }
            }
        }

        // Check for player
        var playersInPhysics = GetTree().GetNodesInGroup("player");
        bool playerInside = false;

        foreach (Node playerNode in playersInPhysics)
        {
            if (playerNode is Player player && player.IsUserControlled)
            {
                float distToCenter = player.GlobalPosition.DistanceTo(GlobalPosition);

                // Player is "Inside" if they are within the touch zone (slight margin)
                // Using a slightly larger margin than touch distance to ensure stable detection
                if (distToCenter < PLANET_SURFACE_RADIUS * 1.2f)
                {
                    playerInside = true;
                    player.IsInsidePlanet = true; // Sync player state
                    // Only the first user-controlled player in range is marked inside before the
                    // loop stops.
                    break;
                }
            }
        }

        if (playerInside)
        {
            // The hostile track is started only on the transition into the zone, not every frame.
            if (!_isPlayerInside)
            {
                _isPlayerInside = true;

                // Play Hostile Music if hostile
                if (IsHostile && Global.MusicPlayerInstance != null)
                {
                    Global.MusicPlayerInstance.PlayTrack("res://assets/audio/BioFoundry_Title_Screen.mp3");
                }
            }
        }
        else
        {
            // On leaving, every user-controlled player is cleared, since this planet cannot tell
            // which one set the flag.
            if (_isPlayerInside)
            {
                _isPlayerInside = false;

                // Ensure all players are marked as outside
                foreach (Node playerNode in playersInPhysics)
                {
                    if (playerNode is Player p && p.IsUserControlled)
                    {
                        p.IsInsidePlanet = false;
                    }
                }

                // Revert Music if hostile
                if (IsHostile && Global.MusicPlayerInstance != null)
                {
                    Global.MusicPlayerInstance.PlayDefault();
                }
            }
        }
    }

    private void ApplyPlanetGravity(double delta)
    {
        // The second test also prevents a divide by zero in the falloff below, since falloffRange
        // is _gravityAffectRadius minus the surface radius.
        if (!IsInitialized || _gravityAffectRadius <= PLANET_SURFACE_RADIUS) return;

        Vector3 planetCenter = GlobalPosition;

        // Find nearby objects that should be affected
        var gravityTargets = GetTree().GetNodesInGroup(GRAVITY_TARGET_GROUP);
        var nearbyBodies = gravityTargets
            .Where(n => GodotObject.IsInstanceValid(n) && n is RigidBody3D)
            .Cast<RigidBody3D>()
            .ToList();

        foreach (var body in nearbyBodies)
        {
            // Frozen bodies ignore forces, so they are skipped.
            if (body.Freeze) continue;

            Vector3 bodyPosition = body.GlobalPosition;
            Vector3 toPlanet = planetCenter - bodyPosition;
            float distance = toPlanet.Length();

            // Skip if too far or too close (give players room to move)
            if (distance > _gravityAffectRadius || distance < 0.1f) continue;

            // Normalize direction to planet center
            Vector3 gravityDirection = toPlanet.Normalized();

            // Calculate gravity strength based on distance
            // Max gravity at surface (400), reduced to near-zero at max range
            float gravityFactor;
            if (distance > PLANET_SURFACE_RADIUS)
            {
                // Linear falloff from surface (400) to max range
                float falloffRange = _gravityAffectRadius - PLANET_SURFACE_RADIUS;
                float distanceInFalloff = distance - PLANET_SURFACE_RADIUS;
                // Linear falloff: with radius 1000, a body at 700 gets 1 - 300/600 = 0.5, so 4.9
                // units of acceleration.
                gravityFactor = 1.0f - (distanceInFalloff / falloffRange);
                gravityFactor = Math.Max(0f, gravityFactor);
            }
            else
            {
                // At or inside surface - maximum gravity
                gravityFactor = 1.0f;
            }

            // At the surface, apply full gravity (9.8 m/s²)
            // Gradually reduces to zero at max range
            float gravityStrength = GRAVITY_STRENGTH_MAX * gravityFactor;
            // Multiplying by mass turns the strength into a constant acceleration regardless of
            // body mass.
            Vector3 gravityForce = gravityDirection * gravityStrength * body.Mass;

            // Apply gravity as a central force so AngularMotionLock doesn't block it
            body.ApplyCentralForce(gravityForce);
        }
    }

    // Remove generated content and reset the planet
    public void DeInitialize()
    {
        if (!IsInitialized) return;

        // REVERT MUSIC if hostile
        // If this planet was the source of hostile music, and player is NOT here, revert.
        GD.Print($"[Planet] DeInitialize: IsHostile={IsHostile}, MusicPlayer={Global.MusicPlayerInstance != null}");
        if (Global.MusicPlayerInstance != null)
        {
            // Logic: If we were playing the hostile track, switch back to default.
            // We don't check _isPlayerInside because if we are Deinitializing, we are far away (unloading).
            // If the planet IS unloading, the player is definitely gone or far away.
            if (Global.MusicPlayerInstance.IsPlaying("res://assets/audio/BioFoundry_Title_Screen.mp3"))
            {
                GD.Print("[Planet] DeInitialize: Reverting hostile music to default.");
                Global.MusicPlayerInstance.PlayDefault();
            }
        }



        GD.Print("Planet: DeInitialize. Removing resources/trees/clouds...");

        // Remove resources and trees
        var childrenToFree = new List<Node>();
        foreach (Node child in GetChildren())
        {
            // Every child except the planet mesh is freed, including the liquid area, towers
            // and spawned objects; some lists still hold references and later code filters them
            // with IsInstanceValid.
            if (child.Name != "PlanetMesh" && child != planetMeshInstance) // Keep mesh
                childrenToFree.Add(child);
        }

        foreach (var child in childrenToFree)
        {
            child.QueueFree();
        }

        _pixelWars = null;
        _checkpointBubbles.Clear();
        _checkpointPositions.Clear();
        _checkpointBubbleBodies.Clear();
        _trees.Clear();
        fireEffects.Clear();
        _dyncSpawnQueue.Clear();

        // IsInitialized resets, but _isInitializing is only cleared at the end of Initialize.
        IsInitialized = false;
    }

    // Static helper to generate consistent hash for strings (matching GDScript's implementation)
    public static int StableHash(string text)
    {
        int hash = 5381;
        foreach (char byte_char in text)
        {
            // This is the djb2 form hash*33 + c, wrapping on overflow; the result can be negative,
            // which System.Random accepts because it takes the absolute value of the seed.
            hash = ((hash << 5) + hash) + byte_char;
        }
        return hash;
    }

    // Low-poly trans spheres (resources)
    public async Task GenerateResourcesLowPoly()
    {
        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate resources: Seed is not set.");
            return;
        }

        // Spawn radius slightly above planet surface (0.35 radius for 0.5 scale planet)
        float planetRadius = 0.35f;
        float resourceSpawnRadius = planetRadius + 0.15f; // 15% above surface

        // Use deterministic random based on planet seed
        int stableSeed = StableHash(seed + "_trans_spheres");
        var rng = new Random(stableSeed);

        for (int i = 0; i < ResourceCount; i++)
        {
            // Generate random spherical coordinates deterministically
            float theta = (float)(rng.NextDouble() * Math.PI);
            float phi = (float)(rng.NextDouble() * 2.0 * Math.PI);

            // Calculate local offset (relative to planet center at origin)
            // Distance from center is resourceSpawnRadius
            float x = resourceSpawnRadius * Mathf.Sin(theta) * Mathf.Cos(phi);
            float y = resourceSpawnRadius * Mathf.Cos(theta);
            float z = resourceSpawnRadius * Mathf.Sin(theta) * Mathf.Sin(phi);

            Vector3 localOffset = new Vector3(x, y, z);

            // Local coordinates: object stays with planet as it rotates
            Vector3 spherePosition = localOffset;

            // Global coordinates for data storage: add planet's world position
            Vector3 spherePositionGlobal = Position + localOffset;

            // Load and instantiate transparent sphere scene
            var bubbleBody = bubbleScene.Instantiate<RigidBody3D>();
            bubbleBody.Position = spherePosition;

            // Calculate orientation to point away from planet center
            Vector3 upDir = spherePosition.Normalized();
            Vector3 forwardDir = upDir.Cross(Vector3.Right).Normalized();
            if (forwardDir.LengthSquared() < 0.001f) forwardDir = upDir.Cross(Vector3.Forward).Normalized();
            Vector3 rightDir = forwardDir.Cross(upDir).Normalized();

            Basis bubbleBasis = new Basis(rightDir, upDir, -forwardDir);
            bubbleBody.Basis = bubbleBasis;

            // Scale up by 3x again to make it larger
            bubbleBody.Scale = new Vector3(0.04f, 0.04f, 0.04f); // Made 3x larger (from 0.02f)

            var transSphere = bubbleBody.GetNode<MeshInstance3D>("BubbleMesh");

            AddChild(bubbleBody);

            // Store bubble GLOBAL position as a checkpoint (centered above planet)
            planetData.AddResource(spherePositionGlobal);

            // Check if this bubble has been popped before (e.g. by Dync AI)
            // If so, spawn a Props scene generator at its location instead of making it clickable
            Vector3I grid = GetGridPosition();
            string gridKey = $"{grid.X}_{grid.Y}_{grid.Z}";
            string path = $"user://planet/{gridKey}/bubble_{i}.json";

            // A saved file for this bubble index marks it as already popped; the bubble is hidden
            // and a Dync is queued in its place instead of making it interactive again.
            if (FileAccess.FileExists(path))
            {
                // Queue Props spawn at bubble location with its rotation
                SpawnDyncAtLocation(bubbleBody.GlobalPosition, bubbleBody.GlobalRotation, i);
                bubbleBody.Visible = false;
                bubbleBody.ProcessMode = ProcessModeEnum.Disabled;
            }
            else
            {
                // Store metadata for lasso lifecycle tracking
                bubbleBody.SetMeta("bubble_index", i);
                bubbleBody.SetMeta("planet_node", this);
                // Both branches start bubbles disabled; EnableCheckpointBubbles switches them on
                // later.
                bubbleBody.ProcessMode = ProcessModeEnum.Disabled;
            }

            // Add to instance lists for easy access
            _checkpointBubbles.Add(transSphere);
            _checkpointPositions.Add(spherePositionGlobal);
            _checkpointBubbleBodies.Add(bubbleBody);

            if (i % 5 == 0)
            {
                if (!IsInsideTree()) return;
                // Yielding one frame every five bubbles spreads instantiation over frames; the
                // tree check before and after stops the loop when the planet is freed or removed
                // while waiting.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (!IsInsideTree()) return;
            }
        }
    }

    private async Task GenerateTrees()
    {
        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate trees: Seed is not set.");
            return;
        }

        // Trees spawn on surface (0.5 radius)
        float planetRadius = 0.5f;

        // Use deterministic random based on planet seed for tree generation
        int stableSeedTrees = StableHash(seed + "_trees");
        var rng = new Random(stableSeedTrees);

        // Get biome color for trees
        Color biomeColor = new Color(1, 1, 1, 1);
        if (BiomeRegistry.BiomeConfigs.ContainsKey(biomeType))
        {
            biomeColor = BiomeRegistry.BiomeConfigs[biomeType].GroundColor;
        }

        List<Vector3> spawnedPositions = new List<Vector3>();
        float minDistance = 0.2f;

        for (int i = 0; i < TreeCount; i++)
        {
            Vector3 candidatePos = Vector3.Zero;
            bool foundPos = false;

            // Up to TreeCount tries are made to find a spot at least minDistance away from earlier
            // trees; if all fail, this tree is skipped, so fewer than TreeCount may appear.
            for (int attempt = 0; attempt < TreeCount; attempt++)
            {
                // Generate random spherical coordinates deterministically
                float theta = (float)(rng.NextDouble() * Math.PI);
                float phi = (float)(rng.NextDouble() * 2.0 * Math.PI);

                // Calculate position on sphere surface
                float x = planetRadius * Mathf.Sin(theta) * Mathf.Cos(phi);
                float y = planetRadius * Mathf.Cos(theta);
                float z = planetRadius * Mathf.Sin(theta) * Mathf.Sin(phi);
                candidatePos = new Vector3(x, y, z);

                bool tooClose = false;
                foreach (var pos in spawnedPositions)
                {
                    if (candidatePos.DistanceTo(pos) < minDistance)
                    {
                        tooClose = true;
                        break;
                    }
                }

                if (!tooClose) { foundPos = true; break; }
            }

            if (foundPos)
            {
                spawnedPositions.Add(candidatePos);
                // Pass candidatePos as fixed position
                SpawnVegetation(rng, planetRadius, i, Vegetation.VegetationType.Tree, biomeColor, candidatePos);
            }

            if (i % 5 == 0)
            {
                if (!IsInsideTree()) return;
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (!IsInsideTree()) return;
            }
        }

        // Then shrubs
        for (int i = 0; i < ShrubCount; i++)
        {
            // Shrub indices start after the trees so the per-item seed strings built from the
            // index do not collide.
            SpawnVegetation(rng, planetRadius, i + TreeCount, Vegetation.VegetationType.Shrub, biomeColor);
            if (i % 10 == 0)
            {
                if (!IsInsideTree()) return;
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (!IsInsideTree()) return;
            }
        }
    }

    private void SpawnVegetation(Random rng, float planetRadius, int index, Vegetation.VegetationType type, Color biomeColor, Vector3? fixedPos = null)
    {
        float x, y, z;
        if (fixedPos.HasValue)
        {
            x = fixedPos.Value.X;
            y = fixedPos.Value.Y;
            z = fixedPos.Value.Z;
        }
        else
        {
            // Generate random spherical coordinates deterministically
            float theta = (float)(rng.NextDouble() * Math.PI);
            float phi = (float)(rng.NextDouble() * 2.0 * Math.PI);

            x = planetRadius * Mathf.Sin(theta) * Mathf.Cos(phi);
            y = planetRadius * Mathf.Cos(theta);
            z = planetRadius * Mathf.Sin(theta) * Mathf.Sin(phi);
        }

        // Align to SURFACE normal (outward direction from planet center)
        Vector3 planetPos = Position;
        Vector3 worldPos = planetPos + new Vector3(x, y, z);

        // Surface normal is the direction from planet center to the spawn position
        Vector3 normal = (worldPos - planetPos).Normalized();

        Vector3 spawnPos = new Vector3(x, y, z);

        // Align with surface normal (Up vector of the tree = Normal)
        Vector3 axis = Vector3.Up.Cross(normal);
        Vector3 rotAxis = axis.Normalized();
        float angle = Mathf.Acos(Vector3.Up.Dot(normal));
        Basis alignmentBasis;

        // When the normal is parallel to Up the cross product vanishes; straight up needs no
        // rotation and straight down is a half turn about X.
        if (rotAxis.LengthSquared() < 0.001f)
        {
            // Shrubs never get fire or rocks; they only appear when the biome has trees.
            if (Vector3.Up.Dot(normal) > 0.9f) alignmentBasis = Basis.Identity;
            else alignmentBasis = new Basis(Vector3.Right, Mathf.Pi);
        }
        else
        {
            alignmentBasis = new Basis(new Quaternion(rotAxis, angle));
        }

        // Check for dynamic generation
        if (BiomeRegistry.BiomeConfigs.ContainsKey(biomeType))
        {
            var config = BiomeRegistry.BiomeConfigs[biomeType];

            // Check for Fire override on Trees
            if (config.HasFire && type == Vegetation.VegetationType.Tree)
            {
                // SPAWN FLAME PLUME
                var fireInstance = (FireEffect)fireScene.Instantiate();
                fireInstance.Initialize(seed + "_fire_" + index.ToString());

                fireInstance.Position = spawnPos;
                fireInstance.Basis = alignmentBasis;

                // Scale matches vegetation scale (matches Biome layout scale)
                fireInstance.Scale = new Vector3(0.02f, 0.02f, 0.02f);

                AddChild(fireInstance);
                fireEffects.Add(fireInstance);
            }
            else if (config.HasRocks && type == Vegetation.VegetationType.Tree)
            {
                // SPAWN ROCK instead of tree
                var rockInstance = (Node3D)rockScene.Instantiate();

                rockInstance.Position = spawnPos;
                rockInstance.Basis = alignmentBasis;

                rockInstance.Scale = new Vector3(0.01f, 0.01f, 0.01f);

                AddChild(rockInstance);
                _trees.Add(rockInstance);
                // Rocks and trees start hidden and disabled until EnableTrees runs.
                rockInstance.ProcessMode = Node.ProcessModeEnum.Disabled;
                rockInstance.Visible = false;
            }
            else if (config.HasTrees)
            {
                // SPAWN TREE
                var vegInstance = (Vegetation)treeScene.Instantiate();

                vegInstance.Position = spawnPos;
                vegInstance.Basis = alignmentBasis;

                AddChild(vegInstance);

                // Initialize is called after AddChild, so the vegetation is already in the tree
                // when it builds itself.
                vegInstance.Initialize(seed + "_veg_" + index.ToString(), type, biomeColor, new Vector3(0.0125f, 0.0125f, 0.0125f), biomeType);

                // Track tree in PlanetData for map preview
                if (type == Vegetation.VegetationType.Tree)
                {
                    // ToGlobal converts the local spawn position using the planet's current
                    // transform.
                    planetData.AddTree(ToGlobal(spawnPos));
                }

                _trees.Add(vegInstance);
                vegInstance.ProcessMode = Node.ProcessModeEnum.Disabled;
                vegInstance.Visible = false;
            }
        }
    }

    private void GenerateClouds(string seed)
    {
        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate clouds: Seed is not set.");
            return;
        }

        // Use deterministic random based on planet seed for cloud generation
        int stableSeedClouds = StableHash(seed + "_clouds");
        var rng = new Random(stableSeedClouds);

        // Returns TreeCount to GlowSphereCount - 1 clouds, here 10 to 49.
        int cloudCount = rng.Next(TreeCount, GlowSphereCount);
        float cloudSphereRadius = 109.55f;
        Vector3 planetCenter = this.Position;

        for (int i = 0; i < cloudCount; i++)
        {
            // Generate random spherical coordinates
            float theta = (float)(rng.NextDouble() * Mathf.Pi);
            float phi = (float)(rng.NextDouble() * Mathf.Tau);

            // Calculate position on a slightly larger sphere surface (clouds floating above)
            float x = cloudSphereRadius * Mathf.Sin(theta) * Mathf.Cos(phi);
            float y = cloudSphereRadius * Mathf.Cos(theta);
            float z = cloudSphereRadius * Mathf.Sin(theta) * Mathf.Sin(phi);

            Vector3 spawnPos = new Vector3(x, y, z);

            // Create individual cloud (Node3D)
            var cloud = new Cloud();
            cloud.Initialize(rng);

            // Move cloud to global position relative to planet
            var globalTransform = cloud.GlobalTransform;
            globalTransform.Origin = planetCenter + spawnPos;
            cloud.GlobalTransform = globalTransform;

            AddChild(cloud);

            // Generate random rotation axis and speed for the cloud
            float rotationSpeed = 0.01f + (float)rng.NextDouble() * 0.04f;
            float initialAngle = (float)rng.NextDouble() * Mathf.Tau;

            // Random orientation of the rotation plane
            Vector3 randomAxis = new Vector3((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1)).Normalized();

            // Distance of cloud from planet center - fixed for all clouds
            float fixedDistance = 10.0f + (float)rng.NextDouble() * 2.0f;
            Vector3 baseScale = new Vector3(fixedDistance, fixedDistance, fixedDistance);

            // Store cloud data for animation
            var cloudData = new CloudData(
                cloud,
                spawnPos,
                randomAxis,
                initialAngle,
                rotationSpeed,
                baseScale
            );
            _clouds.Add(cloudData);
        }
    }

    public override void _Process(double delta)
    {
        base._Process(delta);

        // No manual rotation needed for clouds as billboard spheres
        return;
    }




    public override void _Ready()
    {

    }

    public static Color GetBiomeColor(string seed)
    {
        // Convert string seed to the integer used internally
        if (!int.TryParse(seed, out int seedInt))
        {
            // If seed is not a standard integer string, use a hash function
            seedInt = StableHash(seed);
        }

        var rng = new Random(seedInt);

        // Select a random biome from registry
        int selectedBiomeType = rng.Next(0, BiomeRegistry.BiomeConfigs.Count);

        if (BiomeRegistry.BiomeConfigs.ContainsKey(selectedBiomeType))
        {
            return BiomeRegistry.BiomeConfigs[selectedBiomeType].GroundColor;
        }

        return new Color("#ffffff");  // Default fallback color
    }

    // Spawn the player at a specific checkpoint bubble
    public RigidBody3D SpawnPlayerAtCheckpoint(int checkpointIndex, Node parentNode)
    {
        // Spawn at NORTH POLE (top of planet) for clear dual observation
        Vector3 planetCenter = this.Position;
        float spawnDistanceFromCenter = 951.5f;  // Just above the surface

        // North pole is straight UP from planet center
        Vector3 top = Vector3.Up;
        Vector3 spawnPos = planetCenter + (top * spawnDistanceFromCenter);

        // Orient player to face away from planet center (aligned with north pole)
        Vector3 upDir = top;
        Vector3 rightDir = upDir.Cross(Vector3.Right).Normalized();
        if (rightDir.LengthSquared() < 0.001f) rightDir = upDir.Cross(Vector3.Forward).Normalized();
        Vector3 forwardDir = rightDir.Cross(upDir).Normalized();
        // From the north pole this gives an upright basis with the up axis along world Up.
        Basis playerBasis = new Basis(forwardDir, upDir, -rightDir);

        var player = new Player();
        player.Position = spawnPos;
        player.Basis = playerBasis;
        parentNode.AddChild(player);
        GD.Print($"[Planet] Player with sphere head and antenna spawned at north pole: {spawnPos}");
        GD.Print($"[Planet]   Planet center: {planetCenter}");
        GD.Print($"[Planet]   Distance from planet center: {spawnPos.DistanceTo(planetCenter)}");
        return player;
    }

    // Spawn AI character (cube) at a specific checkpoint bubble
    public RigidBody3D SpawnAICubeAtCheckpoint(int checkpointIndex, Node parentNode)
    {
        // Spawn at NORTH POLE too, offset horizontally from player
        Vector3 planetCenter = this.Position;
        float spawnDistanceFromCenter = 955f;  // Further out than player

        // North pole is straight UP from planet center
        Vector3 radialDir = Vector3.Up;
        Vector3 spawnPos = planetCenter + (radialDir * spawnDistanceFromCenter);

        // Orient to face away from planet center
        Vector3 upDir = radialDir;
        Vector3 rightDir = upDir.Cross(Vector3.Right).Normalized();
        if (rightDir.LengthSquared() < 0.001f) rightDir = upDir.Cross(Vector3.Forward).Normalized();
        Vector3 forwardDir = rightDir.Cross(upDir).Normalized();
        Basis aiCubeBasis = new Basis(forwardDir, upDir, -rightDir);

        // Offset 2 units to the right on the surface
        Vector3 rightOffset = forwardDir * 2.0f;
        spawnPos += rightOffset;

        var aiCharacter = new Player();
        aiCharacter.Name = "AICube";
        aiCharacter.Position = spawnPos;
        aiCharacter.Basis = aiCubeBasis;
        aiCharacter.SetBodyColor(new Color(1.0f, 0.0f, 0.0f, 1)); // Red for Base 0 player
        parentNode.AddChild(aiCharacter);
        GD.Print($"[Planet] AI character spawned at north pole (right next to player): {spawnPos}");
        GD.Print($"[Planet]   Offset 2 units to the right of player");
        GD.Print($"[Planet]   Distance from planet center: {spawnPos.DistanceTo(planetCenter)}");
        return aiCharacter;
    }

    // Get checkpoint bubbles for external access
    public List<MeshInstance3D> GetCheckpointBubbles()
    {
        return _checkpointBubbles;
    }

    // Get checkpoint positions for external access
    public List<Vector3> GetCheckpointPositions()
    {
        return _checkpointPositions;
    }

    // Access individual checkpoint
    public MeshInstance3D GetCheckpointBubble(int index)
    {
        // Out-of-range indices return null rather than throwing.
        if (index >= 0 && index < _checkpointBubbles.Count)
        {
            return _checkpointBubbles[index];
        }
        return null;
    }

    public Vector3 GetCheckpointPosition(int index)
    {
        if (index >= 0 && index < _checkpointPositions.Count)
        {
            return _checkpointPositions[index];
        }
        // Vector3.Zero is returned for bad indices, which cannot be told apart from a stored
        // origin.
        return Vector3.Zero;
    }

    // Find closest checkpoint to a given position
    public (MeshInstance3D bubble, Vector3 position, int index) FindClosestCheckpoint(Vector3 position)
    {
        // Returns index -1 with a null bubble when no checkpoints exist.
        if (_checkpointBubbles.Count == 0) return (null, Vector3.Zero, -1);

        int closestIndex = -1;
        float closestDistance = float.MaxValue;

        for (int i = 0; i < _checkpointPositions.Count; i++)
        {
            float distance = position.DistanceTo(_checkpointPositions[i]);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestIndex = i;
            }
        }

        if (closestIndex >= 0)
        {
            return (_checkpointBubbles[closestIndex], _checkpointPositions[closestIndex], closestIndex);
        }

        return (null, Vector3.Zero, -1);
    }

    public Vector3 GetPlanetCenter()
    {
        return Position;
    }

    public Vector3I GetGridPosition()
    {
        return _gridCell;
    }

    public static int GenerateSeed(Vector3I cell)
    {
        // Improved XOR-shift style hash
        int hash = 123456789;
        // Multiplications wrap silently in the default unchecked context, so the result depends
        // only on the three cell coordinates and is identical on every run and machine.
        hash = (hash * 73856093) ^ cell.X;
        hash = (hash * 19349663) ^ cell.Y;
        hash = (hash * 83492791) ^ cell.Z;
        // Math.Abs throws OverflowException if the hash lands exactly on int.MinValue; every other
        // input yields a non-negative seed.
        return Math.Abs(hash);
    }

    /// <summary>
    /// Spawn 6 anomalous towers around the planet at cardinal directions
    /// These guide players across the universe and serve as sanctuaries
    /// </summary>
    private async Task GenerateAnomalousTowers()
    {
        try
        {
            if (!IsInsideTree()) return;

            // Load the tower scene
            var towerScene = GD.Load<PackedScene>("res://scenes/AnomalousTower.tscn");
            if (towerScene == null)
            {
                GD.PrintErr("[Planet] Failed to load AnomalousTower.tscn");
                return;
            }

            // Spawn towers closer to the planet surface 
            Vector3[] directions = new Vector3[]
            {
                Vector3.Up,        // Top
                Vector3.Down,      // Bottom
                Vector3.Left,      // Left
                Vector3.Right,     // Right
                Vector3.Forward,   // Front
                Vector3.Back       // Back
            };

            // Offset slightly inward from surface (100 units instead of 400)
            float spawnRadius = 100f;

            if (!IsInsideTree()) return;
            Vector3 planetGlobalPos = GlobalPosition;

            for (int i = 0; i < directions.Length; i++)
            {
                Vector3 dir = directions[i];

                // Instantiate tower
                var towerInstance = towerScene.Instantiate<Node3D>();
                // TopLevel keeps the tower at its world transform instead of following the planet.
                towerInstance.TopLevel = true; // MUST be set BEFORE adding to tree
                towerInstance.AddToGroup("anomalous_towers");

                // Calculate spawn position at the surface
                Vector3 spawnPos = planetGlobalPos + dir * spawnRadius;

                // Orient the tower to point away from the center
                Vector3 upDir = dir;
                // For the Up and Down directions the cross with Up vanishes, so Right is used
                // instead.
                Vector3 rightDir = upDir.Cross(Vector3.Up).Normalized();
                if (rightDir.LengthSquared() < 0.001f)
                    rightDir = upDir.Cross(Vector3.Right).Normalized();
                Vector3 forwardDir = rightDir.Cross(upDir).Normalized();
                Basis spawnBasis = new Basis(rightDir, upDir, -forwardDir);

                // Set transform BEFORE adding to tree
                towerInstance.GlobalTransform = new Transform3D(spawnBasis, spawnPos);

                // Add to tree (it will NOT follow planet because TopLevel was set)
                AddChild(towerInstance);

                // Stagger spawning to avoid frame hitches
                if (i % 2 == 0)
                {
                    if (!IsInsideTree()) return;
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    if (!IsInsideTree()) return;
                }
            }

            GD.Print($"[Planet] 🗼 Spawned 6 Anomalous Towers");
        }
        catch (Exception e)
        {
            GD.PrintErr("[Planet] Error spawning towers: " + e.Message);
        }
    }
    public override void _ExitTree()
    {
        // Leaving the tree frees the PixelWars child and clears hostility so they do not outlive
        // the planet.
        DespawnShip();
        base._ExitTree();
    }
}
