/*
 * Loads or builds a small scene for one planet bubble and lets the player enter it by holding a
 * lasso on it. A 2-second timer started in _Ready runs GenerateAndSpawnSceneAsync, which takes the
 * scene JSON from the bubble's history file, or else from an online fetch, or else from local AI
 * blocks. It then builds a glass display case, loads the JSON through SceneGenerator, aligns the
 * node to the planet surface, scales it down and appends a history record. Once _staticSceneJson
 * is non-empty, _Process creates a floating target. SetLassoed drives a 5-second charge that ends
 * in EnterScene, which hands the JSON to Home. SetBubbleContext must be called before the timer
 * fires, or the cache lookup and history write are both skipped.
 */
using Godot;
using System;
using System.Collections.Generic;
using Godot.Collections;

public partial class Dync : Node3D
{
    /// <summary>
    /// Shared generator obtained in _Ready and reused by both the bubble path and the test-spawn
    /// path; SpawnSceneAt dereferences it, so it needs _Ready to have run first.
    /// </summary>
    private SceneGeneratorAI _sceneGeneratorAI;
    /// <summary>
    /// Used as the display-case size (the glass cube edge is 1.2 × 0.1 = 0.12 local units) and
    /// passed along as the target size for block conversion.
    /// </summary>
    private const float BUBBLE_SIZE = 0.1f; // Scene bounding box size
    /// <summary>
    /// -1 means no bubble context: GenerateAndSpawnSceneAsync only reads the history file when the
    /// index is 0 or more.
    /// </summary>
    private int _bubbleIndex = -1;
    private Vector3 _bubblePosition = Vector3.Zero;
    /// <summary>
    /// Set by SetBubbleContext; every use re-checks GodotObject.IsInstanceValid, because the planet
    /// node can be freed while this node still holds the reference.
    /// </summary>
    private Planet _planetContext;
    
    private class BubblePopRecord
    {
        public long TimestampMs { get; set; }
        public string PlanetName { get; set; }
        /// <summary>
        /// Stored as plain float arrays because System.Text.Json writes Vector3 fields awkwardly;
        /// ToArray builds them.
        /// </summary>
        public float[] PlanetPosition { get; set; } // [x, y, z]
        public int BubbleIndex { get; set; }
        public float[] BubblePosition { get; set; } // [x, y, z]
        /// <summary>
        /// "offline_ai" marks a locally generated scene; only such records carry SceneJson, and
        /// remote ones are found again through the slug folder instead.
        /// </summary>
        public string MetaSlug { get; set; }
        public string MetaUrl { get; set; }
        public string MetaUsername { get; set; }
        public string MetaData { get; set; }
        public string SceneJson { get; set; }
    }
    /// <summary>
    /// Empty until a scene has been obtained; _Process waits for it to be non-empty before creating
    /// the lasso target, and EnterScene refuses to enter with an empty value.
    /// </summary>
    private string _staticSceneJson = "";
    
    // Lasso entry properties
    private RigidBody3D _lassoTargetBody;
    private MeshInstance3D _lassoTargetMesh;
    private StandardMaterial3D _lassoTargetMaterial;
    private AudioStreamPlayer3D _chargeSoundPlayer;
    /// <summary>
    /// True only between a SetLassoed(true) transition and either release or EnterScene.
    /// </summary>
    private bool _isLassoed = false;
    /// <summary>
    /// Seconds of continuous lasso; compared with LASSO_ENTER_TIME each frame and reset to 0 only
    /// on release.
    /// </summary>
    private float _lassoTimer = 0f;
    private const float LASSO_ENTER_TIME = 5.0f;
    
    /// <summary>
    /// Only stores the values; they are read when the delayed generation runs, so calling this
    /// later than about 2 seconds after _Ready has no effect on the load.
    /// </summary>
    public void SetBubbleContext(Planet planet, int bubbleIndex, Vector3 bubblePosition)
    {
        _planetContext = planet;
        _bubbleIndex = bubbleIndex;
        _bubblePosition = bubblePosition;
    }
    
    public override void _Ready()
    {
        // Generation is deferred by a 2-second tree timer rather than run here. That leaves time
        // for SetBubbleContext and for the node to be placed under its planet parent before its
        // position and parent are read.
        try
        {
            // Get or create SceneGeneratorAI
            _sceneGeneratorAI = Global.GetOrCreateSceneGeneratorAI(GetTree().Root);

            // Add to group for easy finding
            AddToGroup("dync_scene");

            // Generate and spawn scene after a short delay
            GetTree().CreateTimer(2.0).Timeout += async () => await GenerateAndSpawnSceneAsync();
        }
        catch (Exception e)
        {
            GD.PrintErr($"[Dync] Error in _Ready: {e.Message}\n{e.StackTrace}");
        }
    }
    
    /// <summary>
    /// Returns an empty string until generation has finished, and also when every source failed.
    /// </summary>
    public string GetSceneJson()
    {
        return _staticSceneJson;
    }

    /// <summary>
    /// Tries three sources in order (bubble history, online fetch, local AI) and stops at the first
    /// non-empty JSON. It then builds the case, loads the scene, positions and scales the node, and
    /// records the result. An early return leaves _staticSceneJson empty, so no case, no scene and
    /// no lasso target appear.
    /// </summary>
    private async System.Threading.Tasks.Task GenerateAndSpawnSceneAsync()
    {
        try
        {
            GD.Print($"[Dync] Loading scene at location {GlobalPosition}...");

            // Reset state
            _staticSceneJson = "";
            // Decides two things later: the display scale (0.001 when true) and whether a new
            // history record is written (only when false, so cache hits do not add duplicates).
            bool loadedFromCache = false;

            // Try to load from bubble pop history first (persisted cache)
            if (_planetContext != null && GodotObject.IsInstanceValid(_planetContext) && _bubbleIndex >= 0)
            {
                Vector3I grid = _planetContext.GetGridPosition();
                string gridKey = $"{grid.X}_{grid.Y}_{grid.Z}";
                string filePath = $"user://planet/{gridKey}/bubble_{_bubbleIndex}.json";
                if (FileAccess.FileExists(filePath))
                {
                    GD.Print($"[Dync] 📥 Found cached bubble file: {filePath}");
                    try
                    {
                        using var file = FileAccess.Open(filePath, FileAccess.ModeFlags.Read);
                        string jsonStr = file.GetAsText();
                        var records = System.Text.Json.JsonSerializer.Deserialize<List<BubblePopRecord>>(jsonStr);
                        if (records != null && records.Count > 0)
                        {
                            // CacheBubblePop appends, so the last element is the most recent pop
                            // of this bubble.
                            BubblePopRecord lastRecord = records[records.Count - 1];
                            
                            // Prefer slug cache over inline SceneJson
                            if (!string.IsNullOrEmpty(lastRecord.MetaSlug) && lastRecord.MetaSlug != "offline_ai")
                            {
                                // Mirrors the username folder layout; an empty username maps to
                                // the "unknown_user" folder.
                                string username = !string.IsNullOrEmpty(lastRecord.MetaUsername) ? lastRecord.MetaUsername : "unknown_user";
                                string sceneCachePath = $"user://lab/{username}/{lastRecord.MetaSlug}/scene.json";
                                
                                if (FileAccess.FileExists(sceneCachePath))
                                {
                                    using var sceneFile = FileAccess.Open(sceneCachePath, FileAccess.ModeFlags.Read);
                                    _staticSceneJson = sceneFile.GetAsText();
                                    loadedFromCache = true;
                                    GD.Print($"[Dync] ✅ Loaded scene from slug cache: {lastRecord.MetaSlug}");
                                }
                                else
                                {
                                    GD.Print($"[Dync] ⚠️ Bubble cache has slug '{lastRecord.MetaSlug}' but scene file not found at {sceneCachePath}");
                                }
                            }
                            
                            // Fallback to inline SceneJson
                            if (!loadedFromCache && !string.IsNullOrEmpty(lastRecord.SceneJson))
                            {
                                _staticSceneJson = lastRecord.SceneJson;
                                loadedFromCache = true;
                                GD.Print($"[Dync] ✅ Loaded scene from bubble cache JSON (fallback)!");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A malformed history file or read error only logs; loadedFromCache stays
                        // false, so generation runs as if no cache existed.
                        GD.PrintErr($"[Dync] Failed to load from cache: {e.Message}");
                    }
                }
            }

            if (!loadedFromCache)
            {
                // Without the generator there is no way to produce JSON, so the method returns
                // before building the case or loading anything.
                if (_sceneGeneratorAI == null || !GodotObject.IsInstanceValid(_sceneGeneratorAI))
                {
                    GD.PrintErr("[Dync] ❌ SceneGeneratorAI is null or invalid!");
                    return;
                }

                // Cleared first so that the meta read at the end of this method belongs to this
                // run and not to an earlier fetch.
                _sceneGeneratorAI.ClearLastFetchedMeta();

                if (!_sceneGeneratorAI.IsModelLoaded())
                {
                    GD.PrintErr("[Dync] ❌ Model not loaded!");
                    return;
                }

                // Get available scene names
                var availableScenes = _sceneGeneratorAI.GetAvailableSceneNames();

                // Pick a random scene
                GD.Seed((ulong)DateTime.Now.Ticks);
                // Reseeds from the clock, then takes a random index modulo the list size; with
                // names A, B, C and Randi() = 7, 7 % 3 = 1 picks B. The name is only used if the
                // AI path runs. An empty list makes the modulo divide by zero, which the outer
                // catch logs.
                string sceneToGenerate = availableScenes[(int)(GD.Randi() % availableScenes.Count)];

                // Try to fetch online version first (if enabled)
                if (Global.UseOnlineScenes)
                {
                    GD.Print($"[Dync] Online scenes enabled. Attempting to download random scene...");
                    _sceneGeneratorAI.ClearLastFetchedMeta();
                    // Awaited, so the rest of the method resumes after the fetch completes; a null
                    // result is turned into "" and treated as failure.
                    var result = await _sceneGeneratorAI.TryFetchOnlineSceneJsonAsync();

                    _staticSceneJson = result ?? "";
                    if (string.IsNullOrEmpty(_staticSceneJson))
                    {
                        GD.Print($"[Dync] Online fetch failed, falling back to local AI generation");
                    }
                    else
                    {
                        GD.Print($"[Dync] ✅ Using online scene data");
                    }
                }

                // Fall back to AI generation if online fetch failed or disabled
                if (string.IsNullOrEmpty(_staticSceneJson))
                {
                    GD.Print($"[Dync] Generating scene '{sceneToGenerate}' with AI...");

                    // Generate scene using AI (local)
                    var blocks = _sceneGeneratorAI.GenerateScene(sceneToGenerate, 8); // 8 blocks per scene

                    // Null and empty block lists are treated alike: the method logs and returns
                    // without spawning.
                    if (blocks != null && blocks.Count > 0)
                    {
                        // Convert blocks to JSON for SceneGenerator
                        string blocksJson = ConvertBlocksToJSON(blocks, BUBBLE_SIZE).json;
                        // Only the JSON half of the returned tuple is kept.
                        _staticSceneJson = blocksJson;
                    }
                    else
                    {
                        GD.PrintErr("[Dync] ❌ AI generation returned no blocks");
                        return;
                    }
                }
            }

            // Create display case inside the glass cube
            CreateDisplayCase(BUBBLE_SIZE);
            
            // Use SceneGenerator to load the scene (same as Home.cs)
            SceneGenerator sceneGenerator = new SceneGenerator(GetTree(), this);
            
            // Configure group name for culling visibility
            if (_planetContext != null && GodotObject.IsInstanceValid(_planetContext))
            {
                // The group name ties the loaded nodes to this planet and bubble, e.g. grid (2,
                // -1, 0), bubble 3 gives "Planet_2_-1_0_Bubble_3".
                Vector3I grid = _planetContext.GetGridPosition();
                string groupName = $"Planet_{grid.X}_{grid.Y}_{grid.Z}_Bubble_{_bubbleIndex}";
                sceneGenerator.TargetGroup = groupName;
            }
            
            sceneGenerator.SetComponentFlags(false, false, false);
            // The scene is loaded before the node is moved and scaled, so the loaded content takes
            // on the transform and scale set below.
            sceneGenerator.LoadFromJson(_staticSceneJson);
            
            // Position and orient the Dync node so the scene appears ON the planet surface
            // Get planet center (works for both flat and sphere planets)
            Node parent = GetParent();
            // The parent's origin is taken as the planet center; if the parent is not a Node3D,
            // the world origin is used instead.
            Node3D parentNode = parent as Node3D;
            Vector3 planetCenter = parentNode != null ? parentNode.GlobalPosition : Vector3.Zero;
            Vector3 bubblePos = GlobalPosition;
            
            // Get surface normal (points from planet center to bubble position)
            Vector3 surfaceNormal = (bubblePos - planetCenter).Normalized();
            
            // Move the node outward along the surface normal
            float offset = 3f; // Distance from bubble center to cube center
            // Example: center (0,0,0) and bubble (0,10,0) give the normal (0,1,0) and the spawn
            // position (0,13,0).
            Godot.Vector3 spawnPos = bubblePos + surfaceNormal * offset;

            // Rotate so the cube faces along the surface normal
            Vector3 target = spawnPos + surfaceNormal; // Point we want -Z to aim at
            Vector3 up = surfaceNormal;
            
            // Handle edge case where normal is parallel to up vector
            if (Mathf.Abs(surfaceNormal.Dot(Vector3.Up)) > 0.99f)
            {
                // LookingAt cannot build a basis when the up vector is parallel to the look
                // direction. For a normal within about 8° of straight up or down (|dot| > 0.99),
                // Right is used instead; for example, the normal (0,1,0) has a dot of 1 and takes
                // Right.
                up = Vector3.Right;
            }
            else
            {
                up = Vector3.Up;
            }
            
            // Create transform that looks at target with proper up vector
            Transform3D transform = new Transform3D(Basis.Identity, spawnPos).LookingAt(target, up);
            
            // Override position to ensure cube center is on surface
            transform.Origin = spawnPos;
            
            // Replaces position and rotation together; Scale is set afterwards, so it is applied
            // on top of this orientation.
            GlobalTransform = transform;
            
            // Scale down the entire node (glass cube + contents) for viewing
            // Use 0.001 scale for online or cached scenes, 0.01 for local AI scenes
            float targetScale = Global.UseOnlineScenes || loadedFromCache ? 0.001f : 0.01f; // Cache or online: tiny floating mode
            // Example: with a cache hit or the online setting on, the factor is 0.001, so the 0.12
            // glass cube becomes 0.00012 world units wide; otherwise it is 0.01, ten times larger.
            Scale = new Vector3(targetScale, targetScale, targetScale);
            GD.Print($"[Dync] 🔍 Oriented Dync node to planet surface and scaled to {targetScale:F3} (glass cube + contents)");
            
            GD.Print($"[Dync] ✨ Static bridge scene spawned at {GlobalPosition} (scaled to fit {BUBBLE_SIZE} units)");
            
            // Cache the bubble pop information (if not loaded from local cache already)
            if (!loadedFromCache && _planetContext != null && GodotObject.IsInstanceValid(_planetContext))
            {
                // After a local AI generation the meta may hold nothing, in which case
                // CacheBubblePop records the slug as "offline_ai" and stores the full JSON.
                RemoteSceneMeta meta = _sceneGeneratorAI.GetLastFetchedMeta();
                CacheBubblePop(meta, _staticSceneJson);
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"[Dync] Error in GenerateAndSpawnScene: {e.Message}\n{e.StackTrace}");
        }
    }
    
    /// <summary>
    /// Built once, from _Process, after scene JSON exists. It is frozen so physics never moves it,
    /// and it sits on collision layer and mask bit 0 in the "lasso_target" group. Its collision
    /// sphere (radius 0.5) is larger than the visible ball (radius 0.15).
    /// </summary>
    private void CreateLassoTarget()
    {
        // Create lasso target body (visible blue-ish ball floating in space)
        _lassoTargetBody = new RigidBody3D();
        _lassoTargetBody.Name = "LassoTarget";
        _lassoTargetBody.AddToGroup("lasso_target");
        _lassoTargetBody.CollisionLayer = 1 << 0;
        _lassoTargetBody.CollisionMask = 1 << 0;
        _lassoTargetBody.Freeze = true;

        // Add collision shape
        var collisionShape = new CollisionShape3D();
        var sphereShape = new SphereShape3D();
        sphereShape.Radius = 0.5f;
        collisionShape.Shape = sphereShape;
        _lassoTargetBody.AddChild(collisionShape);

        // Create visible blue-ish ball
        _lassoTargetMesh = new MeshInstance3D();
        _lassoTargetMesh.Name = "TargetDot";
        var sphereMesh = new SphereMesh();
        sphereMesh.Radius = 0.15f;
        sphereMesh.Height = 0.3f;
        _lassoTargetMesh.Mesh = sphereMesh;

        // Create blue-ish material
        _lassoTargetMaterial = new StandardMaterial3D();
        // Albedo stays white; the blue look comes from the emission colour, which
        // UpdateLassoVisuals shifts toward gold and ResetVisuals restores.
        _lassoTargetMaterial.AlbedoColor = new Color(1, 1, 1, 1); // More visible bright white
        _lassoTargetMaterial.EmissionEnabled = true;
        _lassoTargetMaterial.Emission = new Color(0.2f, 0.8f, 1.0f, 1.0f);
        _lassoTargetMaterial.EmissionEnergyMultiplier = 1.0f;
        _lassoTargetMesh.MaterialOverride = _lassoTargetMaterial;
        _lassoTargetBody.AddChild(_lassoTargetMesh);

        // Sound player
        _chargeSoundPlayer = new AudioStreamPlayer3D();
        _chargeSoundPlayer.Name = "ChargeSound";
        // The charge sound is a child of the target body, so it plays from the target's position
        // in 3D; SetLassoed starts and stops it.
        _chargeSoundPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/charge_bubble.mp3");
        _chargeSoundPlayer.UnitSize = 10.0f;
        _chargeSoundPlayer.MaxDb = 0.0f;
        _chargeSoundPlayer.PitchScale = 1.0f;
        _chargeSoundPlayer.Autoplay = false;
        _lassoTargetBody.AddChild(_chargeSoundPlayer);

        AddChild(_lassoTargetBody);

        // Position above bubble (local Y + 10)
        _lassoTargetBody.Position = new Vector3(0, 10f, 0);
    }
    
    /// <summary>
    /// Acts only on transitions. Repeated true calls do not restart the sound, and repeated false
    /// calls do nothing. Releasing zeroes the timer and resets the emission, while the scale
    /// returns to normal on the next _Process because the counter-scale is reapplied whenever the
    /// target is not lassoed.
    /// </summary>
    public void SetLassoed(bool lassoed)
    {
        bool wasLassoed = _isLassoed;
        _isLassoed = lassoed;

        if (lassoed && !wasLassoed)
        {
            // Start charging
            if (_chargeSoundPlayer != null)
            {
                _chargeSoundPlayer.PitchScale = 0.8f;
                _chargeSoundPlayer.Play();
            }
        }
        else if (!lassoed && wasLassoed)
        {
            // Stop charging
            _lassoTimer = 0f;
            ResetVisuals();
            if (_chargeSoundPlayer != null)
            {
                _chargeSoundPlayer.Stop();
            }
        }
    }
    
    /// <summary>
    /// Order matters each frame: the counter-scale is set first, then UpdateLassoVisuals multiplies
    /// it by the growth factor while lassoed, and finally the timer may trigger entry.
    /// </summary>
    public override void _Process(double delta)
    {
        // Ensure lasso target is created (with delay for scene generation to complete)
        if (_lassoTargetBody == null && !string.IsNullOrEmpty(_staticSceneJson))
        {
            CreateLassoTarget();
        }

        // Handle lasso target visibility when bubble grows/shrinks
        if (_lassoTargetBody != null)
        {
            Vector3 globalScale = GlobalTransform.Basis.Scale;
            // Skips the counter-scale when the node's scale is at or below 0.0001, which avoids
            // dividing by zero or a near-zero value.
            if (globalScale.X > 0.0001f)
            {
                // Counter-scale to keep local size at 1.0
                float scaleFactor = 1.0f / globalScale.X;
                // Example: a node scale of 0.001 gives a counter-scale of 1000, so the target
                // keeps a world size of about 1.
                _lassoTargetBody.Scale = new Vector3(scaleFactor, scaleFactor, scaleFactor);

                // Keep original 4.0 wrld height (compensated for local bubble scale)
                float desiredWorldOffsetY = 4.0f;
                // Example: 4.0 / 0.001 = 4000 local units, which places the target 4 world units
                // above the bubble along the node's local Y.
                float localDistance = desiredWorldOffsetY / globalScale.Y;
                _lassoTargetBody.Position = new Vector3(0, localDistance, 0);
            }
        }

        if (_isLassoed)
        {
            _lassoTimer += (float)delta;
            UpdateLassoVisuals();

            // EnterScene clears _isLassoed at once, so entry fires once per charge rather than
            // every frame.
            if (_lassoTimer >= LASSO_ENTER_TIME)
            {
                EnterScene();
            }
        }
    }
    
    /// <summary>
    /// Maps the timer onto progress from 0 to 1 and drives colour, emission energy, size and pitch
    /// from it. Example at 2.5 s (progress 0.5): energy before the pulse is 1 + 0.25 × 50 = 13.5,
    /// growth is 1 + 1 + 0.0625 × 20 = 3.25, and pitch is 0.8 + 0.6 = 1.4.
    /// </summary>
    private void UpdateLassoVisuals()
    {
        if (_lassoTargetMaterial == null) return;
        
        // Calculate progress (0 to 1)
        float progress = _lassoTimer / LASSO_ENTER_TIME;
        
        // Color transition from Blue (0.2, 0.8, 1.0) to Gold (1.0, 0.9, 0.5)
        Color startColor = new Color(0.2f, 0.8f, 1.0f, 1.0f);
        Color endColor = new Color(1.0f, 0.9f, 0.5f, 1.0f);
        // Lerp is not clamped, but progress stays at or below about 1 because entry fires as soon
        // as the timer reaches 5 s.
        Color currentColor = startColor.Lerp(endColor, progress);
        
        _lassoTargetMaterial.Emission = currentColor;
        
        // Intensity increases quadratically
        // 1 + t^2 * 50
        
        // Add a "heartbeat" pulse to the energy
        float pulse = 1.0f + Mathf.Sin(_lassoTimer * 50.0f) * 0.2f * progress;
        
        // The pulse swings energy by ±20% × progress at 50 rad/s (about 8 Hz), so it is absent at
        // the start and strongest near entry; at progress 1 the base energy is 51.
        _lassoTargetMaterial.EmissionEnergyMultiplier = (1.0f + progress * progress * 50.0f) * pulse;
        
        // Also grow the ball slightly (additional to the base growth)
        if (_lassoTargetBody != null)
        {
             Vector3 globalScale = GlobalTransform.Basis.Scale;
             float baseScale = 1.0f;
             // Recomputes the same counter-scale as _Process, so the growth multiplies a world
             // size of about 1 instead of the bubble's tiny scale.
             if (globalScale.X > 0.0001f) baseScale = 1.0f / globalScale.X;
             
             // Growth: 
             // 1.0 + linearComponent + steepComponent
             // Grows more rapidly as it approaches end (t^4)
             float growth = 1.0f + progress * 2.0f + Mathf.Pow(progress, 4) * 20.0f;
             // At progress 1 the growth is 1 + 2 + 20 = 23, so the ball reaches about 23 times its
             // resting size just before entry.
             _lassoTargetBody.Scale = Vector3.One * baseScale * growth;
        }
        
        // Increase sound pitch
        if (_chargeSoundPlayer != null && _chargeSoundPlayer.Playing)
        {
            // Rises linearly from the 0.8 set when the lasso starts to 2.0 at progress 1.
            _chargeSoundPlayer.PitchScale = 0.8f + progress * 1.2f;
        }
    }
    
    /// <summary>
    /// Restores only the material; the scale is restored by _Process, and the pitch is set again to
    /// 0.8 on the next lasso start.
    /// </summary>
    private void ResetVisuals()
    {
        if (_lassoTargetMaterial != null)
        {
            _lassoTargetMaterial.EmissionEnergyMultiplier = 1.0f;
            _lassoTargetMaterial.Emission = new Color(0.2f, 0.8f, 1.0f, 1.0f);
        }
    }
    
    /// <summary>
    /// Runs once the charge completes: it stops the charge sound, plays the entry sound, waits 0.1
    /// s, then finds a Home node and passes it the current scene JSON. The lookup tries the root
    /// child path "Home", then a scan of the root's children by name, then the tree's CurrentScene.
    /// </summary>
    private async void EnterScene()
    {
        GD.Print($"[Dync] 🚪 Lasso entry triggered!");
        // Cleared before the await so _Process does not call EnterScene again during the 0.1 s
        // delay.
        _isLassoed = false;
        if (_chargeSoundPlayer != null) _chargeSoundPlayer.Stop();
        
        // Play entry sound
        PlayEntrySound();
        
        // Delay slightly to allow sound to play
        await ToSignal(GetTree().CreateTimer(0.1), "timeout");
        
        // Find Home node more robustly
        Node home = GetTree().Root.GetNodeOrNull("Home");
        if (home == null)
        {
             // Manual iteration if direct path fails (robustness check)
             foreach (Node child in GetTree().Root.GetChildren())
             {
                 if (child.Name == "Home")
                 {
                     home = child;
                     break;
                 }
             }
        }
        
        // Fallback: use CurrentScene if Home not found
        if (home == null)
            home = GetTree().CurrentScene;

        if (home != null)
        {
            GD.Print($"[Dync] Found Home node: {home.Name} ({home.GetType().Name})");
            // The typed call checks for empty JSON first; the reflection branch below passes
            // GetSceneJson() without that check.
            if (home is Home homeScript)
            {
                GD.Print("[Dync] Calling EnterViewerModeDirectly directly...");
                string json = GetSceneJson();
                if (string.IsNullOrEmpty(json))
                {
                    GD.PrintErr("[Dync] ❌ Scene JSON is empty! Cannot enter.");
                }
                else
                {
                    homeScript.EnterViewerModeDirectly(json);
                    GD.Print("[Dync] ✅ Called successfully.");
                }
            }
            else
            {
                GD.PrintErr($"[Dync] ❌ Node '{home.Name}' is not of type 'Home'! It is '{home.GetType().FullName}'.");
                // Fall back to reflection if the cast fails but the method exists
                var method = home.GetType().GetMethod("EnterViewerModeDirectly");
                if (method != null)
                {
                    GD.Print("[Dync] Invoking via reflection...");
                    method.Invoke(home, new object[] { GetSceneJson() });
                }
                else
                {
                    GD.PrintErr("[Dync] ❌ Could not find EnterViewerModeDirectly method via reflection either!");
                }
            }
        }
        else
        {
            GD.PrintErr("[Dync] ❌ Could not find Home node!");
        }
    }
    
    /// <summary>
    /// Uses a non-positional AudioStreamPlayer attached to the tree root rather than to this node,
    /// so the sound keeps playing if this node is removed during the scene change; it frees itself
    /// when it finishes.
    /// </summary>
    private void PlayEntrySound()
    {
        try
        {
            var audioPlayer = new AudioStreamPlayer();
            audioPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/explode_bubble.mp3");
            audioPlayer.VolumeDb = 0.0f; 
            audioPlayer.PitchScale = 1.0f;
            
            GetTree().Root.AddChild(audioPlayer);
            
            // Auto-remove when done
            audioPlayer.Finished += () => audioPlayer.QueueFree();
            
            audioPlayer.Play();
            GD.Print($"[Dync] 🔊 Playing entry sound (Global/2D).");
        }
        catch (Exception e)
        {
            GD.PrintErr($"[Dync] Failed to play sound: {e.Message}");
        }
    }

    /// <summary>
    /// Appends one record to the bubble's history file by reading the whole file, adding the record
    /// and rewriting it. A history file that fails to parse is replaced by a list holding only the
    /// new record. Any I/O failure is logged and ignored.
    /// </summary>
    private void CacheBubblePop(RemoteSceneMeta meta, string sceneJson)
    {
        try
        {
            // Without a valid planet the key becomes "-1_-1_-1", so such pops share one folder.
            Vector3I grid = _planetContext != null && GodotObject.IsInstanceValid(_planetContext) 
                ? _planetContext.GetGridPosition() 
                : new Vector3I(-1, -1, -1);
                
            string gridKey = $"{grid.X}_{grid.Y}_{grid.Z}";
            string cacheDir = $"user://planet/{gridKey}/";
            string filePath = cacheDir + $"bubble_{_bubbleIndex}.json";
            
            string globalDir = ProjectSettings.GlobalizePath(cacheDir);
            System.IO.Directory.CreateDirectory(globalDir);
            
            var records = new List<BubblePopRecord>();
            
            // Read existing file if it exists (to preserve history)
            if (FileAccess.FileExists(filePath))
            {
                using var file = FileAccess.Open(filePath, FileAccess.ModeFlags.Read);
                string jsonStr = file.GetAsText();
                try
                {
                    records = System.Text.Json.JsonSerializer.Deserialize<List<BubblePopRecord>>(jsonStr) ?? new List<BubblePopRecord>();
                }
                catch
                {
                    records = new List<BubblePopRecord>();
                }
            }
            
            // Prepare the new record
            string slug = meta?.Slug ?? "offline_ai";
            string sceneToStore = null;
            
            // Only store full JSON if it's a local AI generated scene (offline_ai slug)
            // This prevents bloating the file size with remote screenshots and scripts
            if (slug == "offline_ai" || string.IsNullOrEmpty(slug))
            {
                sceneToStore = sceneJson;
            }
            
            var record = new BubblePopRecord
            {
                TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                PlanetName = _planetContext?.planetData?.Name ?? "UnknownPlanet",
                PlanetPosition = ToArray(_planetContext?.GetPlanetCenter() ?? Vector3.Zero),
                BubbleIndex = _bubbleIndex,
                BubblePosition = ToArray(_bubblePosition),
                MetaSlug = slug,
                MetaUrl = meta?.Url ?? "",
                MetaUsername = meta?.Username ?? "",
                MetaData = meta?.Data ?? "",
                SceneJson = sceneToStore
            };
            
            records.Add(record);
            
            // Write back to file
            using var writeFile = FileAccess.Open(filePath, FileAccess.ModeFlags.Write);
            writeFile.StoreString(System.Text.Json.JsonSerializer.Serialize(records, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            
            GD.Print($"[Dync] 📥 Cached bubble pop to {filePath}");
        }
        catch (Exception e)
        {
            GD.PrintErr($"[Dync] Failed to cache bubble pop info: {e.Message}");
        }
    }

    /// <summary>
    /// Produces the [x, y, z] layout used by the record's position fields.
    /// </summary>
    private float[] ToArray(Vector3 v) => new float[] { v.X, v.Y, v.Z };
    
    /// <summary>
    /// Returns a fixed scene in the same entity format that ConvertBlocksToJSON produces: a ground
    /// slab, two platforms, a bridge deck with supports, rails and posts, and a sphere. Colours are
    /// given as integer RGB values.
    /// </summary>
    private string LoadStaticBridgeScene()
    {
        // Static bridge scene JSON - no external file needed
        return @"[
  {
	""type"": ""mesh"",
	""name"": ""Ground"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 60,
	  ""height"": 1,
	  ""depth"": 60
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 2703946,
	  ""metalness"": 0.1,
	  ""roughness"": 0.9
    },
	""pos"": [0, -0.5, 0],
	""euler"": [0, 0, 0],
	""castShadow"": false,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Platform_Left"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 3,
	  ""height"": 3,
	  ""depth"": 3
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 6710886,
	  ""metalness"": 0.1,
	  ""roughness"": 0.8
    },
	""pos"": [-6, 1.5, 0],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Platform_Right"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 3,
	  ""height"": 3,
	  ""depth"": 3
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 6710886,
	  ""metalness"": 0.1,
	  ""roughness"": 0.8
    },
	""pos"": [6, 1.5, 0],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Bridge_Deck"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 12,
	  ""height"": 0.3,
	  ""depth"": 2
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 8874117,
	  ""metalness"": 0.05,
	  ""roughness"": 0.7
    },
	""pos"": [0, 3.15, 0],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Support_Left"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 0.3,
	  ""height"": 2,
	  ""depth"": 0.3
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 5592405,
	  ""metalness"": 0.3,
	  ""roughness"": 0.6
    },
	""pos"": [-3, 2.15, 0],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Support_Right"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 0.3,
	  ""height"": 2,
	  ""depth"": 0.3
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 5592405,
	  ""metalness"": 0.3,
	  ""roughness"": 0.6
    },
	""pos"": [3, 2.15, 0],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Rail_Left"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 12,
	  ""height"": 0.2,
	  ""depth"": 0.2
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 8874117,
	  ""metalness"": 0.05,
	  ""roughness"": 0.7
    },
	""pos"": [0, 3.8, 1],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Rail_Right"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 12,
	  ""height"": 0.2,
	  ""depth"": 0.2
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 8874117,
	  ""metalness"": 0.05,
	  ""roughness"": 0.7
    },
	""pos"": [0, 3.8, -1],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Post_1"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 0.15,
	  ""height"": 0.8,
	  ""depth"": 0.15
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 8874117,
	  ""metalness"": 0.05,
	  ""roughness"": 0.7
    },
	""pos"": [-5, 3.4, 1],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Post_2"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 0.15,
	  ""height"": 0.8,
	  ""depth"": 0.15
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 8874117,
	  ""metalness"": 0.05,
	  ""roughness"": 0.7
    },
	""pos"": [-5, 3.4, -1],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Post_3"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 0.15,
	  ""height"": 0.8,
	  ""depth"": 0.15
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 8874117,
	  ""metalness"": 0.05,
	  ""roughness"": 0.7
    },
	""pos"": [5, 3.4, 1],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""Post_4"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""box"",
	  ""width"": 0.15,
	  ""height"": 0.8,
	  ""depth"": 0.15
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 8874117,
	  ""metalness"": 0.05,
	  ""roughness"": 0.7
    },
	""pos"": [5, 3.4, -1],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  },
  {
	""type"": ""mesh"",
	""name"": ""ball"",
	""layer"": ""main"",
	""shape"": {
	  ""type"": ""sphere"",
	  ""radius"": 0.4,
	  ""widthSegments"": 32,
	  ""heightSegments"": 16
    },
	""material"": {
	  ""type"": ""standard"",
	  ""color"": 16711680,
	  ""metalness"": 0.3,
	  ""roughness"": 0.5
    },
	""pos"": [-5, 5, 0],
	""euler"": [0, 0, 0],
	""castShadow"": true,
	""receiveShadow"": true
  }
]";
    }
    
    /// <summary>
    /// Draws each character independently from 62 letters and digits; a length of 0 returns an
    /// empty string.
    /// </summary>
    private string GenerateRandomText(int length)
    {
        char[] chars = new char[length];
        const string validChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        for (int i = 0; i < length; i++)
        {
            chars[i] = validChars[(int)(GD.Randi() % validChars.Length)];
        }
        return new string(chars);
    }
    
    // Procedurally generate a test scene with the AI model
    public void TmpSpawn()
    {
        // Test path that bypasses JSON, caching and SceneGenerator and adds raw box meshes
        // directly under this node.
        GD.Print("[Dync] TmpSpawn() called - generating scene...");
        GenerateTestScene();
    }
    
    /// <summary>
    /// Places the test scene 5 units along the first "player" node's -Z (its forward) and orients
    /// the blocks with that player's basis.
    /// </summary>
    private void GenerateTestScene()
    {
        GD.Print("[Dync] Testing scene generator...");
        
        // Spawn a scene right in front of the player
        var players = GetTree().GetNodesInGroup("player");
        // With no player, the blocks are placed around the world origin with no rotation.
        if (players.Count == 0)
        {
            GD.PrintErr("[Dync] No player found, spawning at origin");
            SpawnSceneAt(Vector3.Zero, Basis.Identity); // Default rotation
            return;
        }
        
        var player = players[0] as Node3D;
        // Also covers a first group member that is not a Node3D, in which case nothing spawns.
        if (player == null || !GodotObject.IsInstanceValid(player))
        {
            GD.PrintErr("[Dync] Invalid player reference");
            return;
        }
        
        Vector3 playerPos = player.GlobalPosition;
        Vector3 forward = -player.GlobalTransform.Basis.Z; // Forward is -Z
        Vector3 spawnPos = playerPos + forward * 5; // 5 units in front
        GD.Print($"[Dync] Spawning scene at {spawnPos} (5 units in front of player)");
        SpawnSceneAt(spawnPos, player.GlobalBasis); // Pass player's rotation
    }
    
    private void SpawnSceneAt(Vector3 position, Basis rotation)
    {
        // Generate a random scene with AI
        string[] scenes = { "tower", "simple_house", "pyramid", "stair_case", "bridge" };
        // GD.Randi() % 5 selects one of the five fixed names; each is sent to the generator
        // unchecked.
        string randomScene = scenes[GD.Randi() % scenes.Length];
        
        GD.Print($"[Dync] Generating {randomScene} with AI...");
        
        // Use SceneGeneratorAI
        var blocks = _sceneGeneratorAI.GenerateScene(randomScene, 10); // 10 blocks for variety
        
        if (blocks != null && blocks.Count > 0)
        {
            GD.Print($"[Dync] ✅ Generated {blocks.Count} blocks for '{randomScene}'");
            
            // Spawn each generated block
            foreach (var block in blocks)
            {
                SpawnBlock(block, position, rotation);
            }
        }
        else
        {
            GD.PrintErr($"[Dync] ❌ Failed to generate scene '{randomScene}'");
        }
    }
    
    /// <summary>
    /// Builds one box mesh as a child of this node with a random pastel colour. Its local offset is
    /// rotated by baseRotation and added to basePosition; for example, an identity basis, base
    /// (0,0,-5) and block (1,2,0) give (1,2,-5). Errors are logged per block, so one bad block does
    /// not stop the others.
    /// </summary>
    private void SpawnBlock(BlockData block, Vector3 basePosition, Basis baseRotation)
    {
        try
        {
            var node = new MeshInstance3D();
            
            // Create box mesh
            var mesh = new BoxMesh();
            node.Mesh = mesh;
            
            // Create material with color
            var material = new StandardMaterial3D();
            // Each channel lies between 0.3 and 1.0, which avoids very dark blocks.
            material.AlbedoColor = new Color(
                (float)GD.RandRange(0.3, 1.0),
                (float)GD.RandRange(0.3, 1.0),
                (float)GD.RandRange(0.3, 1.0)
            );
            node.MaterialOverride = material;
            
            // Set size
            mesh.Size = new Vector3(block.Width, block.Height, block.Depth);
            
            // Set name
            node.Name = block.Name;
            
            // Make sure node is visible
            node.Visible = true;
            node.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
            
            // Add to scene FIRST
            AddChild(node);
            
            // Calculate position: base position + (rotation * block position)
            Vector3 blockLocalPos = new Vector3(
                block.Position[0],
                block.Position[1],
                block.Position[2]
            );
            Vector3 rotatedPos = baseRotation * blockLocalPos;
            Vector3 worldPos = basePosition + rotatedPos;
            
            // Set global position and rotation
            Vector3 localRotation = new Vector3(
                block.Rotation[0],
                block.Rotation[1],
                block.Rotation[2]
            );
            
            node.GlobalPosition = worldPos;
            // Rotation is local to this node in radians and ignores baseRotation, so block
            // orientation does not follow the player's facing even though the block positions do.
            node.Rotation = localRotation;
            
            GD.Print($"[Dync] ✅ Spawned block '{block.Name}' at {worldPos} with size ({block.Width}, {block.Height}, {block.Depth})");
            GD.Print($"[Dync]    InTree: {node.IsInsideTree()}, Visible: {node.Visible}, Parent: {GetParent()?.Name}");
        }
        catch (Exception e)
        {
            GD.PrintErr($"[Dync] Error spawning block: {e.Message}");
        }
    }

    // Helper to convert BlockData to JSON manually
    private (string json, float worldHeight) ConvertBlocksToJSON(List<BlockData> blocks, float targetSize)
    {
        // Turns generator blocks into the mesh-entity JSON that SceneGenerator loads. Each block
        // becomes one box entity in the "generated" layer, raised 0.5 on Y, with a colour cycled
        // from eight values. The second tuple value is the scale factor, 1.0.
        var entities = new List<object>();

        // Vertical offset applied to every block
        float halfDepthIntensity = 0.5f; 
        // Set to 1.0, so positions and sizes pass through unchanged apart from the Y offset.
        float worldSpaceScaling = 1.0f;

        // Material colors for blocks - made brighter and more saturated
        int[] materialColors = { 
            0xFF6B6B,  // Red/Orange
            0x4ECDC4,  // Teal
            0x45B7D1,  // Sky Blue
            0xFFA07A,  // Light Salmon (brighter)
            0x98D8C8,  // Mint (brighter)
            0xF7DC6F,  // Yellow
            0xBB8FCE,  // Light Purple
            0x85C1E2   // Light Blue
        };
        
        for (int index = 0; index < blocks.Count; index++)
        {
            var block = blocks[index];
            
            // Colour example: the block at index 9 gets materialColors[9 % 8] = the second colour,
            // so colours repeat every eight blocks.
            entities.Add(new
            {
                type = "mesh",
                name = block.Name,
                layer = "generated", // TargetGroup handles visibility
                pos = new double[] { 
                    block.Position[0] * worldSpaceScaling, 
                    block.Position[1] * worldSpaceScaling + halfDepthIntensity, 
                    block.Position[2] * worldSpaceScaling 
                },
                euler = new double[] { block.Rotation[0], block.Rotation[1], block.Rotation[2] },
                shape = new
                {
                    type = "box",
                    width = block.Width * worldSpaceScaling,
                    height = block.Height * worldSpaceScaling,
                    depth = block.Depth * worldSpaceScaling
                },
                material = new
                {
                    type = "standard",
                    color = materialColors[index % materialColors.Length],
                    metalness = 0.1,
                    roughness = 0.7
                },
                castShadow = true,
                receiveShadow = true
            });
        }
        
        // Anonymous-type property names are written exactly as spelled (lowercase), which is the
        // key format the entity JSON uses; JsonIgnoreCondition.Never keeps every property even
        // when it is null.
        var options = new System.Text.Json.JsonSerializerOptions 
        { 
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
        };
        return (System.Text.Json.JsonSerializer.Serialize(entities, options), worldSpaceScaling);
    }
    
    // Helper to convert BlockData to JSON using anonymous objects (more reliable for SceneGenerator)
    private string ConvertToSceneJSON(string sceneName, List<BlockData> blocks)
    {
        var entities = new List<object>();
        
        // Scene settings: background, fog and camera
        entities.Add(new 
        {
            type = "scene",
            background = 0x1A1F26,
            fog = new
            {
                color = 0x1A1F26,
                near = 0.5,
                far = 150.0
            },
            camera = new
            {
                pos = new double[] { 6, 6, 8 },
                target = new double[] { 0, 1, 0 },
                orbitControls = true,
                orbitTarget = new double[] { 0, 1, 0 },
                fov = 60.0,
                near = 0.1,
                far = 1000.0
            }
        });
        
        // Add lighting - directional light for TransparentGround visibility
        entities.Add(new 
        {
            type = "light",
            @subtype = "ambient",
            color = 0xFFFFFF,
            intensity = 0.6,
            name = "Ambient Light",
            layer = "lights"
        });
        
        entities.Add(new 
        {
            type = "light",
            @subtype = "directional",
            color = 0xFFFFFF,
            intensity = 0.8,
            pos = new double[] { 5, 10, 7 },
            target = new double[] { 0, 0, 0 },
            castShadow = true,
            name = "Main Light",
            layer = "lights"
        });
        
        // Material colors for blocks - varied colors to create EXCITING tower!
        int[] materialColors = { 
            0xFF6B6B,  // Red/Orange
            0x4ECDC4,  // Teal
            0x45B7D1,  // Sky Blue
            0xFFA07A,  // Light Salmon
            0x98D8C8,  // Mint
            0xF7DC6F,  // Yellow
            0xBB8FCE,  // Light Purple
            0x85C1E2   // Light Blue
        };
        
        for (int index = 0; index < blocks.Count; index++)
        {
            var block = blocks[index];
            
            entities.Add(new 
            {
                type = "mesh",
                name = block.Name,
                layer = "generated",
                pos = new double[] { block.Position[0], block.Position[1], block.Position[2] },
                euler = new double[] { block.Rotation[0], block.Rotation[1], block.Rotation[2] },
                shape = new
                {
                    type = "box",
                    width = block.Width,
                    height = block.Height,
                    depth = block.Depth
                },
                material = new
                {
                    type = "standard",
                    color = materialColors[index % materialColors.Length],  // Cycle through colors
                    metalness = 0.1,
                    roughness = 0.7
                },
                castShadow = true,
                receiveShadow = true
            });
        }
        
        var options = new System.Text.Json.JsonSerializerOptions 
        { 
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
        };
        
        return System.Text.Json.JsonSerializer.Serialize(entities, options);
    }
    
    /// <summary>
    /// Builds the pillar and glass cube in local units before the node is scaled, so both shrink
    /// with the node's Scale; exceptions are only logged, and the scene load continues.
    /// </summary>
    private void CreateDisplayCase(float cubeSize)
    {
        try
        {
            // Create visible pillar
            var pillar = new MeshInstance3D();
            // A cylinder 0.04 wide and 3 units tall; centred at y = -1.5, its top meets the node
            // origin and it extends downward.
            var pillarMesh = new CylinderMesh();
            pillarMesh.TopRadius = 0.02f;
            pillarMesh.BottomRadius = 0.02f;
            pillarMesh.Height = 3.0f;
            pillar.Mesh = pillarMesh;
            
            var pillarMaterial = new StandardMaterial3D();
            pillarMaterial.AlbedoColor = new Color(0.7f, 0.7f, 0.7f, 1.0f);
            pillarMaterial.Metallic = 0.8f;
            pillar.MaterialOverride = pillarMaterial;
            
            pillar.Position = new Vector3(0, -1.5f, 0);
            AddChild(pillar);
            
            // Create visible cube
            var cube = new MeshInstance3D();
            var cubeMesh = new BoxMesh();
            // With a cubeSize of 0.1, the edge is 0.12 local units, centred on the node origin
            // where the scene content is loaded.
            cubeMesh.Size = new Vector3(cubeSize * 1.2f, cubeSize * 1.2f, cubeSize * 1.2f);
            cube.Mesh = cubeMesh;
            
            var cubeMaterial = new StandardMaterial3D();
            // Alpha transparency is needed for the 0.3 albedo alpha to show the contents through
            // the cube.
            cubeMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            cubeMaterial.AlbedoColor = new Color(0.8f, 0.9f, 1.0f, 0.3f);
            cubeMaterial.Metallic = 0.2f;
            cubeMaterial.Roughness = 0.1f;
            cubeMaterial.Rim = 0.5f;
            cubeMaterial.RimTint = 0.5f;
            cube.MaterialOverride = cubeMaterial;
            
            cube.Position = Vector3.Zero;
            AddChild(cube);
            
            GD.Print($"[Dync] 📦 Display case created: {cubeSize * 1.2f} unit cube on {pillarMesh.Height} unit pillar");
        }
        catch (Exception e)
        {
            GD.PrintErr($"[Dync] Error creating display case: {e.Message}");
        }
    }
}
