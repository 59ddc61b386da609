/*
 * Builds Godot 3D nodes under one parent from a JSON array of scene entries, dispatching each
 * entry on its "type" to code that creates meshes with optional physics bodies, lights, cameras,
 * helpers, empty groups or engine-wide settings. LoadFromJson drives the whole pass: it resets
 * per-load state, parses each entry on its own so a failing entry is logged and skipped, then
 * makes the most recently spawned camera current and plays a pop sound. During that pass the mesh
 * code fills two pieces of shared state: a list of dynamic rigid bodies, which start frozen, and a
 * running AABB of all meshes. The expected order is the constructor, then optional
 * SetComponentFlags and TargetGroup, then LoadFromJson, then StartPhysics to unfreeze the bodies.
 * GetSceneBounds and GetMainCamera are read after loading.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

public class SceneGenerator
{
    /// <summary>
    /// Every spawned node, the pop sound player included, is added as a direct child of this node,
    /// so positions read from JSON are local to it.
    /// </summary>
    private Node3D _parent;
    /// <summary>
    /// Used only to reach the root viewport's World3D when a scene entry sets gravity.
    /// </summary>
    private SceneTree _tree;
    /// <summary>
    /// Set by SpawnCamera to the most recently created camera. A load does not clear it unless the
    /// node was freed, so a camera from an earlier load stays selected when the new JSON has none.
    /// </summary>
    private Camera3D _mainCamera;
    /// <summary>
    /// Rigid bodies created frozen by SpawnMesh during the current load. StartPhysics unfreezes
    /// exactly these, and LoadFromJson empties the list first so bodies from earlier loads are not
    /// touched again.
    /// </summary>
    private List<RigidBody3D> _dynamicBodies = new();
    /// <summary>
    /// When non-empty, each spawned mesh node is added to this Godot group after it is attached.
    /// Lights, cameras, helpers and groups never join it.
    /// </summary>
    public string TargetGroup { get; set; } = "";
    
    // Component flags for selective loading
    private bool _allowCameras = true;
    private bool _allowLights = true;
    /// <summary>
    /// When false, "physics" blocks on meshes are ignored and every mesh becomes a bare
    /// MeshInstance3D with no collision shape.
    /// </summary>
    private bool _allowPhysics = true;
    
    // Debug logging flag
    private bool _debug = false;
    
    // Scene bounds tracking
    private Aabb _sceneBounds = new Aabb();
    /// <summary>
    /// Tells SpawnMesh whether _sceneBounds already holds a real box. Without it, the first mesh
    /// would be merged into the default zero-size box at the origin, and the bounds would always
    /// stretch to include the origin.
    /// </summary>
    private bool _hasBounds = false;

    /// <summary>
    /// Only stores references; nothing is created until LoadFromJson runs.
    /// </summary>
    public SceneGenerator(SceneTree tree, Node3D parent)
    {
        _tree = tree;
        _parent = parent;
        if (_debug) GD.Print("[SceneGenerator] Initialized");
    }
    
    /// <summary>
    /// Get the calculated scene bounds (AABB enclosing all objects)
    /// </summary>
    public Aabb GetSceneBounds()
    {
        // Returns the box built from the meshes of the last load, in _parent's local space,
        // because SpawnMesh uses each node's local Position, Rotation and Scale. With no meshes it
        // is still the default zero-size box at the origin.
        return _sceneBounds;
    }

    /// <summary>
    /// Set component flags for selective scene loading
    /// </summary>
    public void SetComponentFlags(bool allowCameras = true, bool allowLights = true, bool allowPhysics = true)
    {
        // These flags are read while entries are dispatched, so they must be set before
        // LoadFromJson to take effect. Light and camera entries are skipped entirely when
        // disabled, while the physics flag only changes how meshes are built.
        _allowCameras = allowCameras;
        _allowLights = allowLights;
        _allowPhysics = allowPhysics;
    }

    // MAIN LOADER: JSON → Godot
    public void LoadFromJson(string json)
    {
        try
        {
            // JsonNode.Parse throws on malformed text. That exception lands in the outer catch,
            // and nothing is built.
            JsonNode? root = JsonNode.Parse(json);
            // Only a top-level array is accepted. A single object, or a document that is just JSON
            // null, is rejected here before any state is reset.
            if (root is not JsonArray nodes)
            {
                GD.PrintErr("[SceneGenerator] Invalid scene JSON: expected top-level array");
                return;
            }

            if (_debug) GD.Print($"[SceneGenerator] Loading {nodes.Count} objects from JSON");
            
            // Clear dynamic bodies list for new scene
            _dynamicBodies.Clear();
            
            // A camera freed since the last load is no longer usable
            if (_mainCamera != null && !GodotObject.IsInstanceValid(_mainCamera))
                _mainCamera = null;
            
            // Reset scene bounds
            _sceneBounds = new Aabb();
            _hasBounds = false;

            // Each entry gets its own try, so one bad entry is logged and the remaining entries
            // still load; an example is a non-object element that makes AsObject throw.
            foreach (JsonNode? node in nodes)
            {
                try
                {
                    // A JSON null element passes null here, which ParseNode reports and skips.
                    ParseNode(node?.AsObject());
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"[SceneGenerator] Error parsing node: {ex.Message}");
                }
            }

            if (_debug) GD.Print("[SceneGenerator] Scene loading complete");
            
            // Normalize camera activation - only if camera allowed and present
            if (_mainCamera != null)
            {
                // This runs after every entry is parsed because each camera makes itself current
                // when it enters the tree. The pass leaves only _mainCamera current among all
                // nodes in the "cameras" group, and it searches the whole tree, not just this
                // parent.
                foreach (Node n in ((Node)_parent).GetTree().GetNodesInGroup("cameras"))
                    if (n is Camera3D c && c != _mainCamera)
                        c.Current = false;

                // A _mainCamera outside the tree is left unchanged here; ActivateCamera also
                // covers that case by waiting for TreeEntered.
                if (((Node)_mainCamera).IsInsideTree())
                    _mainCamera.Current = true;

                if (_debug) GD.Print($"[SceneGenerator] Using camera '{((Node)_mainCamera).Name}' @ {((Node3D)_mainCamera).GlobalPosition}");
            }
            else
            {
                if (_debug) GD.Print("[SceneGenerator] No camera in JSON (blocks-only mode)");
            }
            
            // Note: Physics simulation will be started by the game after blocks are fitted
            if (_debug) GD.Print("[SceneGenerator] Physics ready. Call StartPhysics() to begin simulation.");

            // Play pop sound effect using AudioStreamPlayer3D
            PlayPopSound();
        }
        catch (Exception ex)
        {
            // Catches parse failures and anything else outside the per-entry handler. Entries
            // created before the failure stay attached under the parent.
            GD.PrintErr($"[SceneGenerator] Fatal error: {ex.Message}");
        }
    }

    // Play pop sound effect using AudioStreamPlayer3D
    private void PlayPopSound()
    {
        try
        {
            // A fresh player is created on each call and frees itself through the Finished
            // handler, so repeated loads do not pile up players once their sound has ended.
            var player = new AudioStreamPlayer3D();
            player.Stream = GD.Load<AudioStream>("res://assets/audio/pop.mp3");
            player.UnitSize = 15.0f;  // Lower value = louder/wider audible range
            player.MaxDistance = 100.0f;  // Maximum audible distance
            player.Bus = "SFX";
            
            // Add to parent and position at origin
            _parent.AddChild(player);
            // Set after AddChild so the global position is resolved through the parent chain. The
            // sound plays at the parent's origin, not at any spawned object.
            player.GlobalPosition = _parent.GlobalPosition;  // Place at parent's position
            player.Play();
            
            // Auto-cleanup when playback finishes
            player.Finished += () => player.QueueFree();
            
            if (_debug) GD.Print("[SceneGenerator] Playing pop sound");
        }
        catch (Exception ex)
        {
            // Any exception while creating or starting the sound is swallowed so that it cannot
            // interrupt loading; it is printed only when _debug is on.
            if (_debug) GD.PrintErr($"[SceneGenerator] Failed to play pop sound: {ex.Message}");
        }
    }

    // Public camera activation method
    public void ActivateCamera()
    {
        // Can be called at any time after a load. It repeats the camera switch-over from
        // LoadFromJson and also handles a camera that is not yet in the tree.
        if (_mainCamera == null)
        {
            GD.PrintErr("[SceneGenerator] No camera to activate.");
            return;
        }

        foreach (Node n in _parent.GetTree().GetNodesInGroup("cameras"))
            if (n is Camera3D c && c != _mainCamera)
                c.Current = false;

        // When the camera is outside the tree, setting Current is deferred to a TreeEntered
        // handler, which runs once the camera is attached.
        if (_mainCamera.IsInsideTree())
            _mainCamera.Current = true;
        else
            _mainCamera.TreeEntered += () => _mainCamera.Current = true;

        if (_debug) GD.Print("[SceneGenerator] Camera activated.");
    }
    
    // Method to start physics simulation after lasso alignment
    private void StartPhysicsSimulation()
    {
        // Only bodies created by the latest LoadFromJson are in the list. Calling this again just
        // writes the same Freeze and Sleeping values.
        if (_dynamicBodies.Count > 0)
        {
            if (_debug) GD.Print($"[SceneGenerator] Starting physics simulation for {_dynamicBodies.Count} dynamic bodies");
            
            // Unfreeze all dynamic RigidBodies to let them respond to gravity as a system
            foreach (RigidBody3D body in _dynamicBodies)
            {
                // Freeze was set to true in SpawnMesh, which holds each body in place until now.
                // Clearing Sleeping as well wakes the body, so it reacts to gravity right away
                // instead of waiting for a contact.
                body.Freeze = false;
                body.Sleeping = false;  // Wake them up
            }
            
            if (_debug) GD.Print($"[SceneGenerator] Physics simulation started - bodies unfrozen");
        }
        else
        {
            if (_debug) GD.Print("[SceneGenerator] No dynamic bodies to simulate");
        }
    }
    
    /// <summary>
    /// Public method to trigger physics simulation
    /// </summary>
    public void StartPhysics()
    {
        // Public entry point for unfreezing. Until it is called, dynamic mesh bodies stay frozen
        // wherever LoadFromJson placed them.
        StartPhysicsSimulation();
    }

    /// <summary>
    /// Reads "type" and "name", lower-cases the type so matching ignores case, then dispatches the
    /// entry. A missing "type" logs the entry and skips it.
    /// </summary>
    void ParseNode(JsonObject? obj)
    {
        if (obj == null)
        {
            GD.PrintErr("[SceneGenerator] Null object passed to ParseNode");
            return;
        }

        if (!obj.TryGetPropertyValue("type", out JsonNode? typeNode))
        {
            GD.PrintErr("[SceneGenerator] Object missing 'type' property");
            return;
        }

        // Trim('"') removes surrounding quotes if ToString includes them. A "type" of JSON null
        // leaves typeNode null, which throws here outside the local try, so the per-entry catch in
        // LoadFromJson reports it.
        string type = typeNode.ToString().Trim('"').ToLowerInvariant();
        // This name feeds only the log messages; ApplyCommonProps sets the actual node name.
        string name = obj.TryGetPropertyValue("name", out var n) ? n.ToString().Trim('"') : "Unnamed";

        if (_debug) GD.Print($"[SceneGenerator] Processing {type}: {name}");

        try
        {
            // Lights and cameras are skipped silently when SetComponentFlags disabled them.
            // Unknown types are ignored and logged only in debug mode.
            switch (type)
            {
                // A "scene" entry changes engine-wide settings instead of adding nodes; its only
                // node is an optional embedded camera.
                case "scene": ApplySceneSettings(obj); break;
                case "mesh": SpawnMesh(obj); break;
                case "light": if (_allowLights) SpawnLight(obj); break;
                case "camera": if (_allowCameras) SpawnCamera(obj); break;
                case "helper": SpawnHelper(obj); break;
                case "group": SpawnGroup(obj); break;
                default:
                    if (_debug) GD.Print($"[SceneGenerator] Unknown type: {type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error creating {type} '{name}': {ex.Message}");
        }
    }

    // ---------------- SCENE ----------------
    void ApplySceneSettings(JsonObject obj)
    {
        try
        {
            // Each setting has its own try, so a bad background value does not stop gravity or the
            // camera from being applied.
            if (obj.TryGetPropertyValue("background", out JsonNode? bg))
            {
                try
                {
                    Color color = ColorFromRGBInt(bg);
                    // SetDefaultClearColor changes the project-wide default clear color. It
                    // persists after this scene's nodes are removed and affects every viewport
                    // that uses the default.
                    RenderingServer.SetDefaultClearColor(color);
                    if (_debug) GD.Print($"[SceneGenerator] Set background color to {color}");
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"[SceneGenerator] Failed to set background: {ex.Message}");
                }
            }
            
            if (obj.TryGetPropertyValue("gravity", out JsonNode? g) && g is JsonObject gobj)
            {
                try
                {
                    if (gobj.TryGetPropertyValue("vector", out JsonNode? vec) && 
                        vec is JsonArray va && va.Count >= 3)
                    {
                        // Each component must be a JSON number. A string throws and is caught
                        // below, which leaves gravity unchanged. Elements beyond the third are
                        // ignored.
                        var gv = new Vector3(
                            (float)(double)va[0].AsValue(),
                            (float)(double)va[1].AsValue(),
                            (float)(double)va[2].AsValue()
                        );
                        // Godot stores area gravity as a magnitude plus a direction, so the vector
                        // is split: [0, -9.8, 0] gives Gravity 9.8 and GravityVector (0, -1, 0).
                        // Both values are written to the root viewport's physics space.
                        PhysicsServer3D.AreaSetParam(_tree.Root.GetWorld3D().Space, PhysicsServer3D.AreaParameter.Gravity, gv.Length());
                        PhysicsServer3D.AreaSetParam(_tree.Root.GetWorld3D().Space, PhysicsServer3D.AreaParameter.GravityVector, gv.Normalized());
                        if (_debug) GD.Print($"[SceneGenerator] Set gravity to: {gv}");
                    }
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"[SceneGenerator] Failed to set gravity: {ex.Message}");
                }
            }
            
            if (obj.TryGetPropertyValue("fog", out JsonNode? fog) && fog is JsonObject fobj)
            {
                try
                {
                    // Godot 4: World3D Environment has fog settings
                    if (_debug) GD.Print("[SceneGenerator] Fog settings detected (not implemented yet)");
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"[SceneGenerator] Failed to set fog: {ex.Message}");
                }
            }

            // The embedded camera follows the same _allowCameras switch as a top-level "camera"
            // entry and is built by the same SpawnCamera, so it also becomes _mainCamera.
            if (_allowCameras && obj.TryGetPropertyValue("camera", out JsonNode? cam) && cam is JsonObject camObj)
            {
                try
                {
                    SpawnCamera(camObj);
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"[SceneGenerator] Failed to create camera from scene config: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error in ApplySceneSettings: {ex.Message}");
        }
    }

    // ---------------- MESH / SHAPE ----------------
    void SpawnMesh(JsonObject obj)
    {
        // Builds one of three node layouts: a frozen RigidBody3D, a StaticBody3D, or a bare
        // MeshInstance3D; in the first two the mesh is a child of the body. It then adds geometry,
        // collision, material and transform, attaches the result to _parent and grows the scene
        // bounds.
        try
        {
            // Determine if node is static or dynamic based on physics.motionType
            bool hasPhysics = obj.TryGetPropertyValue("physics", out var physicsNode);
            // Physics needs both the flag and a "physics" value that is a JSON object. A "physics"
            // of true or null counts as absent.
            bool isPhysicsAllowed = _allowPhysics && physicsNode is JsonObject;
            // An entry with a physics object but no motionType becomes a StaticBody3D.
            string motionType = "static"; // Default fallback
            
            if (isPhysicsAllowed)
            {
                var physicsObj = physicsNode.AsObject();
                if (physicsObj.TryGetPropertyValue("motionType", out var motionTypeNode))
                {
                    motionType = motionTypeNode.ToString().Trim('"').ToLowerInvariant();
                }
            }
            
            // Create appropriate parent node based on motion type
            Node3D parentNode;
            MeshInstance3D meshInstance;
            
            // A motionType other than "dynamic" or "static", such as "kinematic", falls through to
            // the bare-mesh branch below.
            if (isPhysicsAllowed && motionType == "dynamic")
            {
                // Create RigidBody3D for dynamic physics
                var rigidBody = new RigidBody3D();
                rigidBody.GravityScale = 1.0f;
                rigidBody.LinearDamp = 0.05f;  // Small air resistance
                rigidBody.AngularDamp = 0.05f; // Small rotational damping
                
                // Create MeshInstance3D as child for visual geometry
                meshInstance = new MeshInstance3D();
                // The visual mesh is a child of the body, so the body carries it. The transform
                // from JSON is later applied to the body, not to the mesh.
                rigidBody.AddChild(meshInstance);
                parentNode = rigidBody;
                
                // Set physics properties from JSON
                rigidBody.Freeze = true; // Start frozen until force phase is complete
                
                // Add to lasso target group for collision detection
                rigidBody.AddToGroup("lasso_target");
                
                // Each property is optional. A non-numeric value throws into the outer catch,
                // which drops the whole mesh before it is registered or attached.
                var physics = physicsNode.AsObject();
                if (physics.TryGetPropertyValue("mass", out var mass))
                    rigidBody.Mass = (float)(double)mass.AsValue();
                // Friction creates the material override, and restitution reuses it if it exists.
                // So {friction: 0.4, restitution: 0.6} yields one PhysicsMaterial with Friction
                // 0.4 and Bounce 0.6, while restitution alone gets a new material with default
                // friction.
                if (physics.TryGetPropertyValue("friction", out var friction))
                    rigidBody.PhysicsMaterialOverride = new PhysicsMaterial { Friction = (float)(double)friction.AsValue() };
                if (physics.TryGetPropertyValue("restitution", out var restitution))
                {
                    if (rigidBody.PhysicsMaterialOverride == null)
                        rigidBody.PhysicsMaterialOverride = new PhysicsMaterial();
                    rigidBody.PhysicsMaterialOverride.Bounce = (float)(double)restitution.AsValue();
                }
                
                // Registered so that StartPhysics can unfreeze it later.
                _dynamicBodies.Add(rigidBody);
            }
            else if (isPhysicsAllowed && motionType == "static")
            {
                // Create StaticBody3D for collision-only
                var staticBody = new StaticBody3D();
                meshInstance = new MeshInstance3D();
                staticBody.AddChild(meshInstance);
                parentNode = staticBody;
                
                // Add to lasso target group for collision detection
                staticBody.AddToGroup("lasso_target");
                
                // Static bodies take friction and restitution the same way dynamic ones do; mass
                // is not read for them.
                var physics = physicsNode.AsObject();
                if (physics.TryGetPropertyValue("friction", out var friction))
                    staticBody.PhysicsMaterialOverride = new PhysicsMaterial { Friction = (float)(double)friction.AsValue() };
                if (physics.TryGetPropertyValue("restitution", out var restitution))
                {
                    if (staticBody.PhysicsMaterialOverride == null)
                        staticBody.PhysicsMaterialOverride = new PhysicsMaterial();
                    staticBody.PhysicsMaterialOverride.Bounce = (float)(double)restitution.AsValue();
                }
            }
            else
            {
                // No physics or physics not allowed - pure visual mesh
                meshInstance = new MeshInstance3D();
                // Without a body, the MeshInstance3D itself receives the transform and is the node
                // that gets attached.
                parentNode = meshInstance;
            }

            // Get shape data for geometry
            if (!obj.TryGetPropertyValue("shape", out var shapeNode) || shapeNode is not JsonObject shape)
            {
                // A missing or malformed shape drops the entry, and none of the nodes built above
                // are attached to _parent.
                GD.PrintErr("[SceneGenerator] Mesh object missing shape configuration");
                return;
            }

            if (!shape.TryGetPropertyValue("type", out var shapeTypeNode))
            {
                GD.PrintErr("[SceneGenerator] Shape missing type");
                return;
            }

            // Lower-cased so that "Box" and "box" select the same geometry.
            string shapeType = shapeTypeNode.ToString().Trim('"').ToLowerInvariant();

            // Create mesh geometry
            Mesh? godotMesh = CreateGeometry(shape, shapeType);
            // CreateGeometry returns null for unsupported types or for values of the wrong JSON
            // type. The entry is then dropped just like one with a missing shape.
            if (godotMesh == null)
            {
                GD.PrintErr($"[SceneGenerator] Failed to create geometry for shape type: {shapeType}");
                return;
            }
            
            meshInstance.Mesh = godotMesh;
            
            // Create collision shape for physics bodies
            if (isPhysicsAllowed)
            {
                var collisionShape = new CollisionShape3D();
                // Planes and tori on static bodies get a concave trimesh built from the visual
                // mesh, so collisions follow the real surface. Dynamic bodies always get a
                // primitive from CreateCollisionShape, because concave trimesh shapes are meant
                // for static bodies.
                var colShape = (shapeType == "plane" || shapeType == "torus") && motionType == "static"
                    ? godotMesh.CreateTrimeshShape()
                    : CreateCollisionShape(shape, shapeType);
                // CreateCollisionShape never returns null, so this check matters only on the
                // trimesh path.
                if (colShape != null)
                {
                    collisionShape.Shape = colShape;
                    // For body nodes this makes the collision shape a sibling of the visual mesh,
                    // so both follow the body's transform and scale.
                    parentNode.AddChild(collisionShape);
                }
            }

            // Apply material if specified
            try
            {
                // A top-level "color" takes priority over a "material" object. With neither, a
                // plain white material is applied. Only surface 0 is overridden.
                if (obj.TryGetPropertyValue("color", out var colorNode))
                {
                    var col = ColorFromRGBInt(colorNode);
                    var mat = new StandardMaterial3D { AlbedoColor = col };
                    meshInstance.SetSurfaceOverrideMaterial(0, mat);
                }
                else if (obj.TryGetPropertyValue("material", out var matDef) && matDef is JsonObject mdef)
                {
                    var material = CreateMaterial(mdef);
                    if (material != null)
                    {
                        meshInstance.SetSurfaceOverrideMaterial(0, material);
                    }
                }
                else
                {
                    // Default material so we can see the mesh
                    var defaultMat = new StandardMaterial3D { AlbedoColor = new Color(1f, 1f, 1f, 1f) };
                    meshInstance.SetSurfaceOverrideMaterial(0, defaultMat);
                }
            }
            catch (Exception ex)
            {
                // A material failure is logged but does not drop the mesh. Whatever material was
                // set before the exception stays in place.
                GD.PrintErr($"[SceneGenerator] Failed to apply material: {ex.Message}");
            }

            // Name, position, rotation, scale, visibility and layer are applied to the outer node,
            // which is the body for physics meshes.
            ApplyCommonProps(parentNode, obj);

            if (obj.TryGetPropertyValue("scale", out var scaleNode) && scaleNode is JsonArray scaleArray && scaleArray.Count >= 3)
                parentNode.Scale = new Vector3((float)(double)scaleArray[0].AsValue(), (float)(double)scaleArray[1].AsValue(), (float)(double)scaleArray[2].AsValue());
            
            // Add to scene FIRST so global transforms are available
            _parent.AddChild(parentNode);
            
            // Set target group without re-parenting
            if (!string.IsNullOrEmpty(TargetGroup))
            {
                // Meshes join this group in addition to "lasso_target" when they have a body; the
                // node itself stays a direct child of _parent.
                parentNode.AddToGroup(TargetGroup);
            }
            
            string objName = obj.TryGetPropertyValue("name", out var n) ? n.ToString().Trim('"') : "Mesh";
            
            if (_debug) GD.Print($"[SceneGenerator] Created mesh: {objName} ({shapeType}) - Motion: {motionType}");
            
            // Calculate AABB for this mesh and update scene bounds
            if (meshInstance.Mesh != null)
            {
                // Mesh AABBs are in mesh-local space, and primitive meshes are centred, so a 2x1x1
                // box gives Position (-1, -0.5, -0.5) and End (1, 0.5, 0.5).
                Aabb meshAABB = meshInstance.Mesh.GetAabb();
                Transform3D transform = Transform3D.Identity;
                // Uses the node's local Position, Rotation and Scale and ignores any transform of
                // _parent, so the bounds are in _parent's space. For physics meshes these are the
                // body's values; the child MeshInstance3D keeps an identity transform.
                transform.Origin = parentNode.Position;
                // Basis.FromEuler uses Godot's default YXZ order, which matches how
                // Node3D.Rotation is applied.
                transform.Basis = Basis.FromEuler(parentNode.Rotation);
                // ScaledLocal() applies the scale before the rotation and translation, so the
                // origin stays at the node's position.
                transform = transform.ScaledLocal(parentNode.Scale);
                
                // Transform AABB corners to world space
                Vector3 pos = meshAABB.Position;
                Vector3 end = meshAABB.End;
                // All eight corners are transformed because the extent of a rotated box cannot be
                // found from two corners alone. For example, the box above at Position (3, 0, 0)
                // with no rotation spans (2, -0.5, -0.5) to (4, 0.5, 0.5).
                Vector3[] corners = new Vector3[8]
                {
                    transform * new Vector3(pos.X, pos.Y, pos.Z),
                    transform * new Vector3(pos.X, pos.Y, end.Z),
                    transform * new Vector3(pos.X, end.Y, pos.Z),
                    transform * new Vector3(pos.X, end.Y, end.Z),
                    transform * new Vector3(end.X, pos.Y, pos.Z),
                    transform * new Vector3(end.X, pos.Y, end.Z),
                    transform * new Vector3(end.X, end.Y, pos.Z),
                    transform * new Vector3(end.X, end.Y, end.Z)
                };
                
                // Merge corners into scene bounds
                Aabb transformedAABB = new Aabb(corners[0], Vector3.Zero);
                // Merging a zero-size box at each corner grows the result into the smallest
                // axis-aligned box that contains all eight corners.
                for (int i = 1; i < 8; i++)
                {
                    transformedAABB = transformedAABB.Merge(new Aabb(corners[i], Vector3.Zero));
                }
                
                // The first mesh replaces the placeholder box; every later mesh can only enlarge
                // it.
                if (!_hasBounds)
                {
                    _sceneBounds = transformedAABB;
                    _hasBounds = true;
                }
                else
                {
                    _sceneBounds = _sceneBounds.Merge(transformedAABB);
                }
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error in SpawnMesh: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Builds a primitive collision shape from the same shape keys CreateGeometry reads, but with
    /// its own defaults. It never returns null: unknown types and errors both fall back to a sphere
    /// of radius 1.
    /// </summary>
    Shape3D? CreateCollisionShape(JsonObject shapeObj, string shapeType)
    {
        try
        {
            switch (shapeType)
            {
                case "box":
                    var boxShape = new BoxShape3D();
                    // Each missing dimension stays 1, so {width: 2} gives a 2x1x1 box, which
                    // matches the box mesh defaults in CreateGeometry.
                    Vector3 size = new Vector3(1.0f, 1.0f, 1.0f);
                    if (shapeObj.TryGetPropertyValue("width", out var width)) size.X = (float)(double)width.AsValue();
                    if (shapeObj.TryGetPropertyValue("height", out var height)) size.Y = (float)(double)height.AsValue();
                    if (shapeObj.TryGetPropertyValue("depth", out var depth)) size.Z = (float)(double)depth.AsValue();
                    boxShape.Size = size;
                    return boxShape;
                    
                case "sphere":
                    var sphereShape = new SphereShape3D();
                    sphereShape.Radius = 1.0f;
                    if (shapeObj.TryGetPropertyValue("radius", out var radius))
                        sphereShape.Radius = (float)(double)radius.AsValue();
                    return sphereShape;
                    
                case "capsule":
                    var capsuleShape = new CapsuleShape3D();
                    // These defaults match the capsule mesh: radius 0.5 and total height 1, which
                    // is the smallest height Godot's capsule allows for that radius.
                    capsuleShape.Radius = 0.5f;
                    capsuleShape.Height = 1.0f;
                    if (shapeObj.TryGetPropertyValue("radius", out var capRadius))
                        capsuleShape.Radius = (float)(double)capRadius.AsValue();
                    if (shapeObj.TryGetPropertyValue("height", out var capHeight))
                        capsuleShape.Height = (float)(double)capHeight.AsValue();
                    return capsuleShape;
                    
                case "cylinder":
                case "cone":
                    var cylinderShape = new CylinderShape3D();
                    cylinderShape.Radius = 1.0f;
                    cylinderShape.Height = 1.0f;
                    // Handle cone specially: CylinderShape3D takes larger radius for collision approximation
                    if (shapeObj.TryGetPropertyValue("radius", out var cylRadius))
                    {
                        // A single "radius" key wins. Otherwise radiusBottom is used and radiusTop
                        // is never read, so a cylinder with radiusTop 2 and radiusBottom 1
                        // collides as radius 1. Cones read "radius" for their base, so they
                        // normally take this first branch.
                        cylinderShape.Radius = (float)(double)cylRadius.AsValue();
                    }else if (shapeObj.TryGetPropertyValue("radiusBottom", out var rb))
                    {
                        cylinderShape.Radius = (float)(double)rb.AsValue();
                    }
                    if (shapeObj.TryGetPropertyValue("height", out var cylHeight))
                        cylinderShape.Height = (float)(double)cylHeight.AsValue();
                    return cylinderShape;
                    
                default:
                    // Unrecognised shapes, including torus and plane on dynamic bodies, collide as a
                    // unit sphere regardless of their visual size.
                    return new SphereShape3D { Radius = 1.0f }; // Safe fallback
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error creating collision shape '{shapeType}': {ex.Message}");
            return new SphereShape3D { Radius = 1.0f };
        }
    }
    
    /// <summary>
    /// Maps a lower-case shape type to a Godot primitive mesh and applies each optional key on top
    /// of fixed defaults. It returns null for unsupported types, or when a value has the wrong JSON
    /// type.
    /// </summary>
    Mesh? CreateGeometry(JsonObject shapeObj, string shapeType)
    {
        try
        {
            switch (shapeType)
            {
                case "box":
                    var boxMesh = new BoxMesh();
                    boxMesh.Size = new Vector3(1.0f, 1.0f, 1.0f);
                    // Size is a struct property, so each dimension is set by assigning a whole new
                    // Vector3 built from the current values of the other two.
                    if (shapeObj.TryGetPropertyValue("width", out var width)) 
                        boxMesh.Size = new Vector3((float)(double)width.AsValue(), boxMesh.Size.Y, boxMesh.Size.Z);
                    if (shapeObj.TryGetPropertyValue("height", out var height)) 
                        boxMesh.Size = new Vector3(boxMesh.Size.X, (float)(double)height.AsValue(), boxMesh.Size.Z);
                    if (shapeObj.TryGetPropertyValue("depth", out var depth)) 
                        boxMesh.Size = new Vector3(boxMesh.Size.X, boxMesh.Size.Y, (float)(double)depth.AsValue());
                    return boxMesh;
                    
                case "sphere":
                    var sphereMesh = new SphereMesh();
                    sphereMesh.Radius = 1.0f;
                    // SphereMesh has separate Radius and Height. Keeping Height at twice the
                    // radius keeps the sphere round instead of squashed; radius 0.5, for example,
                    // gives height 1.
                    sphereMesh.Height = 2.0f;
                    if (shapeObj.TryGetPropertyValue("radius", out var radius)) {
                        sphereMesh.Radius = (float)(double)radius.AsValue();
                        sphereMesh.Height = sphereMesh.Radius * 2f;
                    }
                    if (shapeObj.TryGetPropertyValue("widthSegments", out var wsegments)) 
                        sphereMesh.RadialSegments = (int)(long)wsegments.AsValue();
                    if (shapeObj.TryGetPropertyValue("heightSegments", out var hsegments)) 
                        sphereMesh.Rings = (int)(long)hsegments.AsValue();
                    return sphereMesh;
                    
                case "plane":
                    // QuadMesh faces the Z axis by default, so a "plane" stands upright unless it
                    // is rotated. This differs from the flat PlaneMesh used for "circle".
                    var planeMesh = new QuadMesh();
                    planeMesh.Size = new Vector2(1.0f, 1.0f);
                    if (shapeObj.TryGetPropertyValue("width", out var pwidth)) 
                        planeMesh.Size = new Vector2((float)(double)pwidth.AsValue(), planeMesh.Size.Y);
                    if (shapeObj.TryGetPropertyValue("height", out var pheight)) 
                        planeMesh.Size = new Vector2(planeMesh.Size.X, (float)(double)pheight.AsValue());
                    return planeMesh;

                case "cylinder":
                    var cylinderMesh = new CylinderMesh();
                    cylinderMesh.TopRadius = 1.0f;
                    cylinderMesh.BottomRadius = 1.0f;
                    cylinderMesh.Height = 1.0f;
                    // Top and bottom radii are separate keys, so a cylinder can taper. A single
                    // "radius" key is not read here, although CreateCollisionShape reads it.
                    if (shapeObj.TryGetPropertyValue("radiusTop", out var radiusTop))
                        cylinderMesh.TopRadius = (float)(double)radiusTop.AsValue();
                    if (shapeObj.TryGetPropertyValue("radiusBottom", out var radiusBottom))
                        cylinderMesh.BottomRadius = (float)(double)radiusBottom.AsValue();
                    if (shapeObj.TryGetPropertyValue("height", out var cylHeight))
                        cylinderMesh.Height = (float)(double)cylHeight.AsValue();
                    if (shapeObj.TryGetPropertyValue("radialSegments", out var cylSegments))
                        cylinderMesh.RadialSegments = (int)(long)cylSegments.AsValue();
                    return cylinderMesh;

                case "cone":
                    var coneMesh = new CylinderMesh();
                    // A cone is a CylinderMesh with a zero top radius, and "radius" sets its base.
                    coneMesh.TopRadius = 0.0f; // Cone has 0 top radius
                    coneMesh.BottomRadius = 1.0f;
                    coneMesh.Height = 2.0f;
                    if (shapeObj.TryGetPropertyValue("radius", out var coneRadius))
                        coneMesh.BottomRadius = (float)(double)coneRadius.AsValue();
                    if (shapeObj.TryGetPropertyValue("height", out var coneHeight))
                        coneMesh.Height = (float)(double)coneHeight.AsValue();
                    if (shapeObj.TryGetPropertyValue("radialSegments", out var coneSegments))
                        coneMesh.RadialSegments = (int)(long)coneSegments.AsValue();
                    return coneMesh;

                case "capsule":
                    var capsuleMesh = new CapsuleMesh();
                    capsuleMesh.Radius = 0.5f;
                    capsuleMesh.Height = 1.0f;
                    if (shapeObj.TryGetPropertyValue("radius", out var capRadius))
                        capsuleMesh.Radius = (float)(double)capRadius.AsValue();
                    if (shapeObj.TryGetPropertyValue("height", out var capHeight))
                        capsuleMesh.Height = (float)(double)capHeight.AsValue();
                    if (shapeObj.TryGetPropertyValue("radialSegments", out var capSegments))
                        capsuleMesh.RadialSegments = (int)(long)capSegments.AsValue();
                    return capsuleMesh;

                case "torus":
                    var torusMesh = new TorusMesh();
                    torusMesh.InnerRadius = 1.0f;
                    // These defaults correspond to radius 1 and tube 0.4.
                    torusMesh.OuterRadius = 1.4f;
                    if (shapeObj.TryGetPropertyValue("radius", out var torusRadius))
                        torusMesh.InnerRadius = (float)(double)torusRadius.AsValue();
                    if (shapeObj.TryGetPropertyValue("tube", out var torusTube))
                        torusMesh.OuterRadius = torusMesh.InnerRadius + (float)(double)torusTube.AsValue();
                    if (shapeObj.TryGetPropertyValue("radialSegments", out var torusSegments))
                        torusMesh.RingSegments = (int)(long)torusSegments.AsValue();
                    return torusMesh;

                case "circle":
                    // Circle approximated with PlaneMesh
                    var circleMesh = new PlaneMesh();
                    if (shapeObj.TryGetPropertyValue("radius", out var circleRadius))
                    {
                        float r = (float)(double)circleRadius.AsValue();
                        // A square PlaneMesh as wide as the circle: radius 0.5 gives a 1 by 1
                        // square.
                        circleMesh.Size = new Vector2(r * 2, r * 2);  // Diameter
                    }
                    return circleMesh;

                case "ring":
                    var ringMesh = new TorusMesh();
                    ringMesh.InnerRadius = 0.5f;
                    ringMesh.OuterRadius = 1.0f;
                    if (shapeObj.TryGetPropertyValue("innerRadius", out var innerR))
                        ringMesh.InnerRadius = (float)(double)innerR.AsValue();
                    if (shapeObj.TryGetPropertyValue("outerRadius", out var outerR))
                        ringMesh.OuterRadius = (float)(double)outerR.AsValue();
                    else
                        ringMesh.OuterRadius = ringMesh.InnerRadius + 0.1f; // Thin ring fallback
                    return ringMesh;

                case "dodecahedron":
                case "icosahedron":
                case "octahedron":
                case "tetrahedron":
                    // Approximate polyhedrons with low-poly spheres
                    var polyMesh = new SphereMesh();
                    polyMesh.Radius = 1.0f;
                    polyMesh.Height = 2.0f;
                    if (shapeObj.TryGetPropertyValue("radius", out var polyRadius))
                    {
                        polyMesh.Radius = (float)(double)polyRadius.AsValue();
                        polyMesh.Height = polyMesh.Radius * 2f;
                    }
                    // Fixed low segment counts give a faceted look no matter which polyhedron was
                    // named, so all four types share the same geometry.
                    polyMesh.RadialSegments = 8;
                    polyMesh.Rings = 4;
                    if (_debug) GD.Print($"[SceneGenerator] Approximating {shapeType} with low-poly sphere");
                    return polyMesh;

                case "torusknot":
                    // Complex shape, approximate with torus
                    var knotMesh = new TorusMesh();
                    knotMesh.InnerRadius = 1.0f;
                    knotMesh.OuterRadius = 1.4f;
                    if (shapeObj.TryGetPropertyValue("radius", out var knotRadius))
                        knotMesh.InnerRadius = (float)(double)knotRadius.AsValue();
                    if (shapeObj.TryGetPropertyValue("tube", out var knotTube))
                        knotMesh.OuterRadius = knotMesh.InnerRadius + (float)(double)knotTube.AsValue();
                    if (_debug) GD.Print($"[SceneGenerator] Approximating torusknot with torus");
                    return knotMesh;

                default:
                    GD.PrintErr($"[SceneGenerator] Unsupported shape type: {shapeType}");
                    // SpawnMesh logs again and drops the entry.
                    return null;
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error creating geometry '{shapeType}': {ex.Message}");
            return null;
        }
    }
    
    /// <summary>
    /// Builds a StandardMaterial3D from optional color, roughness, metalness, transparent and
    /// opacity keys. On any error it returns a default material instead, which discards any values
    /// already set.
    /// </summary>
    StandardMaterial3D? CreateMaterial(JsonObject matObj)
    {
        try
        {
            var material = new StandardMaterial3D();
            
            if (matObj.TryGetPropertyValue("color", out var colorNode))
            {
                // Accept either hex (0xRRGGBB) or RGB array/object
                material.AlbedoColor = ColorFromRGBInt(colorNode);
            }
            
            if (matObj.TryGetPropertyValue("roughness", out var roughness))
            {
                material.Roughness = (float)(double)roughness.AsValue();
            }
            
            if (matObj.TryGetPropertyValue("metalness", out var metalness))
            {
                material.Metallic = (float)(double)metalness.AsValue();
            }
            
            // A "transparent" value that is not a JSON boolean throws, which sends the whole
            // material to the fallback.
            if (matObj.TryGetPropertyValue("transparent", out var transparent) && (bool)transparent.AsValue())
            {
                material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            }
            
            // Applied after color so that opacity replaces the color's alpha: color [255, 0, 0]
            // with opacity 0.5 gives (1, 0, 0, 0.5). Opacity turns on alpha blending even when
            // "transparent" is absent or false.
            if (matObj.TryGetPropertyValue("opacity", out var opacity))
            {
                Color color = material.AlbedoColor;
                color.A = (float)(double)opacity.AsValue();
                material.AlbedoColor = color;
                material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            }
            
            return material;
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error creating material: {ex.Message}");
            return new StandardMaterial3D(); // Safe fallback
        }
    }

    // ---------------- LIGHT ----------------
    void SpawnLight(JsonObject obj)
    {
        try
        {
            Light3D light;
            // Defaults to "directional" when lightType is absent; the value is lower-cased before
            // matching.
            string lightType = obj.TryGetPropertyValue("lightType", out var tinode) ? 
                tinode.ToString().Trim('"').ToLowerInvariant() : "directional";

            switch (lightType)
            {
                case "point": 
                    light = new OmniLight3D(); 
                    break;
                case "spot": 
                    light = new SpotLight3D(); 
                    break;
                // Ambient has no matching node type here, so a directional light at half the given
                // intensity stands in for it: intensity 0.8 gives LightEnergy 0.4.
                case "ambient":
                    light = new DirectionalLight3D();
                    if (obj.TryGetPropertyValue("intensity", out var ambientIntensity))
                        light.LightEnergy = (float)(double)ambientIntensity.AsValue() * 0.5f;
                    break;
                case "hemisphere":
                    light = new DirectionalLight3D(); // Simplified as directional
                    break;
                default: 
                    light = new DirectionalLight3D(); 
                    break;
            }

            // The ambient check keeps the full intensity from overwriting the halved energy set
            // above.
            if (obj.TryGetPropertyValue("intensity", out var intensity) && lightType != "ambient")
                light.LightEnergy = (float)(double)intensity.AsValue();
            if (obj.TryGetPropertyValue("color", out var cnode))
                light.LightColor = ColorFromRGBInt(cnode);

            // Position and rotation come from pos and euler or rot. For directional lights, only
            // the rotation affects the lighting.
            ApplyCommonProps(light, obj);
            _parent.AddChild(light);

            string name = obj.TryGetPropertyValue("name", out var n) ? n.ToString().Trim('"') : "Light";
            if (_debug) GD.Print($"[SceneGenerator] Created light: {name} ({lightType})");
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error in SpawnLight: {ex.Message}");
        }
    }

    // ---------------- HELPER ----------------
    void SpawnHelper(JsonObject obj)
    {
        try
        {
            // Only "grid" and "axes" build nodes; any other or missing helperType is logged and
            // skipped.
            string helperType = obj.TryGetPropertyValue("helperType", out var tnode) ? 
                tnode.ToString().Trim('"').ToLowerInvariant() : "unknown";
            
            switch (helperType)
            {
                case "grid":
                    // Create a simple grid using a translucent plane mesh
                    var gridMesh = new MeshInstance3D();
                    var gridPlane = new PlaneMesh();
                    // The grid is a single plane mesh of this side length, centred on its
                    // position; no line geometry is generated.
                    float gridSize = 10.0f;
                    
                    if (obj.TryGetPropertyValue("size", out var gsize))
                        gridSize = (float)(double)gsize.AsValue();
                    
                    gridPlane.Size = new Vector2(gridSize, gridSize);
                    gridMesh.Mesh = gridPlane;
                    
                    // Create a simple grid material
                    var gridMaterial = new StandardMaterial3D();
                    gridMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                    // Alpha 0.3 takes effect only because transparency is set to Alpha on the next
                    // line. Unshaded keeps the grey the same under any lighting.
                    gridMaterial.AlbedoColor = new Color(0.5f, 0.5f, 0.5f, 0.3f);
                    gridMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                    gridMesh.SetSurfaceOverrideMaterial(0, gridMaterial);
                    
                    ApplyCommonProps(gridMesh, obj);
                    _parent.AddChild(gridMesh);
                    
                    GD.Print("[SceneGenerator] Created grid helper (simplified)");
                    break;
                    
                case "axes":
                    // Create coordinate axes using thin boxes
                    var axesNode = new Node3D();
                    float axesSize = 5.0f;
                    
                    if (obj.TryGetPropertyValue("size", out var asize))
                        axesSize = (float)(double)asize.AsValue();
                    
                    // X axis (red)
                    var xAxis = new MeshInstance3D();
                    var xCylinder = new BoxMesh();
                    xCylinder.Size = new Vector3(axesSize, 0.1f, 0.1f);
                    xAxis.Mesh = xCylinder;
                    var xMaterial = new StandardMaterial3D();
                    xMaterial.AlbedoColor = new Color(1.0f, 0.0f, 0.0f, 1.0f);
                    xMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                    xAxis.SetSurfaceOverrideMaterial(0, xMaterial);
                    // Each bar is centred at half its length along its axis, so it runs from the
                    // origin out to axesSize: size 5 spans 0 to 5.
                    xAxis.Position = new Vector3(axesSize / 2, 0, 0);
                    axesNode.AddChild(xAxis);
                    
                    // Y axis (green)
                    var yAxis = new MeshInstance3D();
                    var yCylinder = new BoxMesh();
                    yCylinder.Size = new Vector3(0.1f, axesSize, 0.1f);
                    yAxis.Mesh = yCylinder;
                    var yMaterial = new StandardMaterial3D();
                    yMaterial.AlbedoColor = new Color(0.0f, 1.0f, 0.0f, 1.0f);
                    yMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                    yAxis.SetSurfaceOverrideMaterial(0, yMaterial);
                    yAxis.Position = new Vector3(0, axesSize / 2, 0);
                    axesNode.AddChild(yAxis);
                    
                    // Z axis (blue)
                    var zAxis = new MeshInstance3D();
                    var zCylinder = new BoxMesh();
                    zCylinder.Size = new Vector3(0.1f, 0.1f, axesSize);
                    zAxis.Mesh = zCylinder;
                    var zMaterial = new StandardMaterial3D();
                    zMaterial.AlbedoColor = new Color(0.0f, 0.0f, 1.0f, 1.0f);
                    zMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                    zAxis.SetSurfaceOverrideMaterial(0, zMaterial);
                    zAxis.Position = new Vector3(0, 0, axesSize / 2);
                    axesNode.AddChild(zAxis);
                    
                    // Common properties go on the container, so moving or rotating the helper
                    // moves all three bars together.
                    ApplyCommonProps(axesNode, obj);
                    _parent.AddChild(axesNode);
                    
                    GD.Print("[SceneGenerator] Created axes helper (simplified)");
                    break;
                    
                default:
                    GD.Print($"[SceneGenerator] Helper type '{helperType}' not implemented, skipping");
                    break;
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error in SpawnHelper: {ex.Message}");
        }
    }

    // ---------------- GROUP ----------------
    void SpawnGroup(JsonObject obj)
    {
        try
        {
            // Creates an empty Node3D with only the common properties. Every other entry is
            // attached directly to _parent, so the loader never places anything inside this group.
            var group = new Node3D();
            ApplyCommonProps(group, obj);
            _parent.AddChild(group);
            string name = obj.TryGetPropertyValue("name", out var n) ? n.ToString().Trim('"') : "Group";
            GD.Print("[SceneGenerator] Created group: " + name);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error in SpawnGroup: {ex.Message}");
        }
    }

    // ---------- CAMERA ----------
    void SpawnCamera(JsonObject obj)
    {
        // There is no try block here. A malformed number throws to the caller, ParseNode or
        // ApplySceneSettings, which logs it; the camera is then neither attached nor made
        // _mainCamera.
        var cam = new Camera3D();
        
        if (obj.TryGetPropertyValue("fov", out var f)) 
            cam.Fov = (float)(double)f.AsValue();
        
        // Handle camera positioning properly
        Vector3? position = null;
        Vector3? lookAtTarget = null;
        
        // Parse position if provided
        if (obj.TryGetPropertyValue("position", out var posNode) && posNode is JsonArray pa && pa.Count >= 3)
            position = new Vector3((float)(double)pa[0].AsValue(), (float)(double)pa[1].AsValue(), (float)(double)pa[2].AsValue());
        else if (obj.TryGetPropertyValue("pos", out var posNode2) && posNode2 is JsonArray pa2 && pa2.Count >= 3)
            position = new Vector3((float)(double)pa2[0].AsValue(), (float)(double)pa2[1].AsValue(), (float)(double)pa2[2].AsValue());
        
        // Parse lookAt if provided
        if (obj.TryGetPropertyValue("lookAt", out var laNode) && laNode is JsonArray la && la.Count >= 3)
            lookAtTarget = new Vector3((float)(double)la[0].AsValue(), (float)(double)la[1].AsValue(), (float)(double)la[2].AsValue());
        
        // Use LookAtFromPosition for proper orientation
        if (position.HasValue && lookAtTarget.HasValue)
        {
            // Position comes from "position" first, then "pos". When a target is also given, the
            // camera is placed and turned to face it, with world up as the roll reference; for
            // example, position [0, 5, 10] with lookAt [0, 0, 0] tilts the camera down toward the
            // origin.
            cam.LookAtFromPosition(position.Value, lookAtTarget.Value, Vector3.Up);
        }
        else
        {
            if (position.HasValue)
                cam.Position = position.Value;
            // With only a target, LookAt turns the camera from its current position, which is the
            // origin when no position was given.
            if (lookAtTarget.HasValue)
                cam.LookAt(lookAtTarget.Value, Vector3.Up);
        }
        
        // Apply remaining camera properties
        if (obj.TryGetPropertyValue("near", out var neard)) 
            cam.Near = (float)(double)neard.AsValue();
        if (obj.TryGetPropertyValue("far", out var fard)) 
            cam.Far = (float)(double)fard.AsValue();

        // LoadFromJson and ActivateCamera search this group when they switch the other cameras
        // off.
        cam.AddToGroup("cameras");
        // Subscribed before AddChild so the handler fires on this insertion. While the parent is
        // in the tree, each new camera therefore becomes current as it is added, and the last one
        // spawned ends up current.
        cam.TreeEntered += () => cam.Current = true;

        _parent.AddChild(cam);
        // Overwrites any earlier camera, so when there are several camera entries the last one
        // becomes the main camera.
        _mainCamera = cam;

        // Cameras do not go through ApplyCommonProps, so name, euler, rot, scale and enabled are
        // never applied to them; this name feeds only the log.
        string name = obj.TryGetPropertyValue("name", out var nd) ? 
            nd.ToString().Trim('"') : "Camera";
        GD.Print($"[SceneGenerator] Created camera: {name} at {cam.Position}");
    }

    // ---------- COMMON PROPERTIES ----------
    void ApplyCommonProps(Node3D node, JsonObject obj)
    {
        // One try covers every property, so the first bad value stops the remaining ones from
        // being applied, while the ones already set stay in place.
        try
        {
            if (obj.TryGetPropertyValue("name", out var name)) 
                node.Name = name.ToString().Trim('"');

            // Positions are local to the node's parent, which for spawned entries is _parent.
            if (obj.TryGetPropertyValue("pos", out var posNode) && posNode is JsonArray posArray && posArray.Count >= 3)
                node.Position = new Vector3((float)(double)posArray[0].AsValue(), (float)(double)posArray[1].AsValue(), (float)(double)posArray[2].AsValue());
            
            // Euler angles are in degrees and take priority over "rot". A "rot" with four numbers
            // is a quaternion in x, y, z, w order; with three numbers it is Euler angles in
            // radians; any other length is ignored.
            if (obj.TryGetPropertyValue("euler", out var eulerNode) && eulerNode is JsonArray eulerArray && eulerArray.Count >= 3)
                node.RotationDegrees = new Vector3((float)(double)eulerArray[0].AsValue(), (float)(double)eulerArray[1].AsValue(), (float)(double)eulerArray[2].AsValue());
            else if (obj.TryGetPropertyValue("rot", out var rotNode) && rotNode is JsonArray rotArray)
            {
                if (rotArray.Count == 4)
                    node.Quaternion = new Quaternion((float)(double)rotArray[0].AsValue(), (float)(double)rotArray[1].AsValue(), (float)(double)rotArray[2].AsValue(), (float)(double)rotArray[3].AsValue());
                else if (rotArray.Count == 3)
                    node.Rotation = new Vector3((float)(double)rotArray[0].AsValue(), (float)(double)rotArray[1].AsValue(), (float)(double)rotArray[2].AsValue());
            }
            
            if (obj.TryGetPropertyValue("scale", out var scaleNode) && scaleNode is JsonArray scaleArray && scaleArray.Count >= 3)
                node.Scale = new Vector3((float)(double)scaleArray[0].AsValue(), (float)(double)scaleArray[1].AsValue(), (float)(double)scaleArray[2].AsValue());

            // Handle visibility/enabled
            if (obj.TryGetPropertyValue("enabled", out var visNode))
            {
                // Must be a JSON boolean. Setting it to false hides the node; on a physics body
                // this hides the mesh but leaves collision active.
                node.Visible = (bool)visNode.AsValue();
            }

            // Store layer as metadata
            if (obj.TryGetPropertyValue("layer", out var layerNode))
            {
                // Stored as a string in node metadata. It does not change Godot's render or
                // physics layers.
                node.SetMeta("layer", layerNode.ToString().Trim('"'));
            }

            // Shadow properties
            if (node is Light3D light)
            {
                // castShadow can only turn shadows on; false or absent leaves the light's default.
                if (obj.TryGetPropertyValue("castShadow", out var castShadow) && (bool)castShadow.AsValue())
                {
                    light.ShadowEnabled = true;
                }
            }
            else if (node is MeshInstance3D mesh)
            {
                // This branch runs only when the node passed in is itself a MeshInstance3D. For
                // SpawnMesh that means a mesh without a physics body, so body meshes keep their
                // default shadow setting.
                if (obj.TryGetPropertyValue("castShadow", out var meshCastShadow) && (bool)meshCastShadow.AsValue())
                {
                    mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
                }
                if (obj.TryGetPropertyValue("receiveShadow", out var receiveShadow) && (bool)receiveShadow.AsValue())
                {
                }
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SceneGenerator] Error in ApplyCommonProps: {ex.Message}");
        }
    }

    // Get the loaded camera (for external use)
    public Camera3D? GetMainCamera()
    {
        // May return a camera from an earlier load when the latest JSON had none, or null when no
        // camera was ever created.
        return _mainCamera;
    }

    // ---------- COLOR HELPER ----------
    private static float NormalizeColorComponent(double value)
    {
        // Values above 1.0001 in magnitude are treated as 0-255 bytes and scaled down; smaller
        // ones are taken as already normalized. So 128 becomes about 0.502, 0.5 stays 0.5, and 1
        // stays full intensity rather than 1/255. The small margin keeps values like 1.00001 from
        // being scaled down.
        return (float)(Math.Abs(value) > 1.0001 ? value / 255.0 : value);
    }

    private static bool TryParseHexColor(string raw, out Color color, float alphaOverride)
    {
        color = default;
        // Accepts a "#" prefix or a "0x" prefix in either case. The prefix is removed because
        // uint.TryParse with HexNumber rejects it.
        string trimmed = raw.Trim();
        if (trimmed.StartsWith("#")) trimmed = trimmed.Substring(1);
        else if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed.Substring(2);

        bool valid = true, withAlpha;
        // Only six digits (RRGGBB) or eight digits (AARRGGBB, with alpha in the top byte) are
        // accepted; three-digit short forms fail.
        switch (trimmed.Length)
        {
            case 6: withAlpha = false; break;
            case 8: withAlpha = true; break;
            default: valid = false; withAlpha = false; break;
        }
        if (valid && uint.TryParse(trimmed, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            // For "#FF8000" the shifts give r 1.0, g 128/255 (about 0.502) and b 0.
            float r = ((value >> 16) & 0xFF) / 255.0f;
            float g = ((value >> 8) & 0xFF) / 255.0f;
            float b = (value & 0xFF) / 255.0f;
            // Eight digits read alpha from the top byte, so "80FF0000" is red with alpha of about
            // 0.502. Six digits use the caller's alpha.
            float a = trimmed.Length == 8 ? ((value >> 24) & 0xFF) / 255.0f : alphaOverride;
            color = new Color(r, g, b, a);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts an array of three or four components, an object with r, g, b and an optional a, a
    /// hex or decimal string, or a number holding packed 0xRRGGBB. Anything else, including a
    /// shorter array or an object missing a channel, yields white with the given alpha.
    /// </summary>
    private static Color ColorFromRGBInt(JsonNode node, float a = 1.0f)
    {
        try
        {
            switch (node)
            {
                case JsonArray arr when arr.Count >= 3:
                    float r = NormalizeColorComponent((double)arr[0].AsValue());
                    float g = NormalizeColorComponent((double)arr[1].AsValue());
                    float bl = NormalizeColorComponent((double)arr[2].AsValue());
                    // A fourth element is normalized like the others, so both 0.5 and 128 give
                    // about half alpha.
                    float aa = arr.Count >= 4 ? NormalizeColorComponent((double)arr[3].AsValue()) : a;
                    return new Color(r, g, bl, aa);
                case JsonObject objColor:
                    if (objColor.TryGetPropertyValue("r", out var rn) && objColor.TryGetPropertyValue("g", out var gn) && objColor.TryGetPropertyValue("b", out var bn))
                    {
                        float rc = NormalizeColorComponent((double)rn.AsValue());
                        float gc = NormalizeColorComponent((double)gn.AsValue());
                        float bc = NormalizeColorComponent((double)bn.AsValue());
                        float ac = objColor.TryGetPropertyValue("a", out var an) ? NormalizeColorComponent((double)an.AsValue()) : a;
                        return new Color(rc, gc, bc, ac);
                    }
                    break;
                case JsonValue value:
                    if (value.TryGetValue<string>(out var text))
                    {
                        // A string of digits alone is a packed decimal RGB integer, not hex. For
                        // example, "16711680" is 0xFF0000, which is red.
                        if (!text.Trim().All(char.IsAsciiDigit) && TryParseHexColor(text, out var colorFromHex, a))
                            return colorFromHex;
                        // An all-digit string is read as a decimal packed value: "123456" is
                        // 0x01E240, giving r 1/255, g 226/255 and b 64/255, not the hex color 12
                        // 34 56.
                        if (long.TryParse(text, out var parsedNumber))
                        {
                            // The uint cast keeps the low 32 bits and the masks keep only the RGB
                            // bytes, so any top byte is ignored and alpha always comes from the
                            // parameter.
                            uint num = (uint)parsedNumber;
                            return new Color(((num >> 16) & 0xFF) / 255f, ((num >> 8) & 0xFF) / 255f, (num & 0xFF) / 255f, a);
                        }
                    }
                    // A JSON integer such as 65280, which is 0x00FF00, gives pure green.
                    if (value.TryGetValue<long>(out var intValue))
                    {
                        uint num = (uint)intValue;
                        return new Color(((num >> 16) & 0xFF) / 255f, ((num >> 8) & 0xFF) / 255f, (num & 0xFF) / 255f, a);
                    }
                    if (value.TryGetValue<double>(out var doubleValue))
                    {
                        // Fractional numbers are truncated by the uint cast before they are
                        // unpacked.
                        uint num = (uint)doubleValue;
                        return new Color(((num >> 16) & 0xFF) / 255f, ((num >> 8) & 0xFF) / 255f, (num & 0xFF) / 255f, a);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors such as a non-numeric array element are logged here and fall through to the
            // white fallback below.
            GD.PrintErr($"[SceneGenerator] Failed to parse color '{node}': {ex.Message}");
        }
        // Reached by unmatched inputs and by failures. Alpha stays as passed in, which is 1 by
        // default.
        return new Color(1f, 1f, 1f, a);
    }
}
