using Godot;
using System;
using System.Linq;
using System.Collections.Generic;

public partial class Home : Node3D
{
	private ProceduralGeneration _proceduralGeneration;
	private Player _player;
	private Camera3D _camera;
	private Weapons _weapons;
	
	private MobileTouchUI _mobileTouchUI;

	private CheckButton _onlineSceneToggle;
	private CheckButton _vegetationCheckButton;
	private Button _viewToggleButton;
	
	// Viewer Mode fields
	private Button _enterSceneButton;
	private Button _viewerPhysicsButton;
	private Button _viewerCameraButton;
	private SceneGenerator _viewerSceneGenerator;
	private const float ENTER_SCENE_CAMERA_DURATION = 4.0f; // Static camera duration in seconds
	private LassoTargetIndicator _lassoIndicator;
	private PhysicalLasso _physicalLasso; 
	
	private Shatter _shatter;
	private Button _playButton;
	private Button _pauseButton;
	
	// Google Play Games
	private Node _playGamesAutoload;
	private GodotObject _playGamesAndroidPlugin;
	private const string PlayGamesSingletonName = "GodotPlayGameServices";
	
	// Teleport Menu
	private TeleportMenu _teleportMenu;
	
	// Music Player
	private MusicPlayer _musicPlayer;
	private Button _musicMenuButton;
	private Button _statsMenuButton;
	private Button _teleportMenuButton;
	private Button _controlsMenuButton;
	private Button _storeMenuButton;
	private Button _trainingMenuButton;
	private PanelContainer _statsPanel;
	private PanelContainer _mainMenuPanel;
	private PanelContainer _storePanel;
	private PanelContainer _shopPanel;
	private PanelContainer _trainingPanel;
	private Button _aiScenesMenuButton;
	private PanelContainer _aiScenesPanel;
	private Button _combatMenuButton;
	private CombatMenu _combatMenuPanel;
	
	private Button _aiChatButton;
	private Button _aiBackButton;
	private ColorRect _menuBackgroundOverlay;
	private Label _userStatusLabel;
	
	private PanelContainer _settingsPanel;
	private Button _settingsMenuButton;
	private Button _exitButton;
	private Button _settingsCloseButton;
	
	// AI Training UI
	private Button _classificationBtn;
	private Button _regressionBtn;
	private Button _generativeBtn;
	private Button _clusteringBtn;
	private Button _rlBtn;
	private Button _anomalyBtn;
	private Button _recommendationBtn;
	
	
	// Planet Management UI
	private HSlider _maxPlanetsSlider;
	private Label _maxPlanetsValueLabel;
	private HSlider _lodDistanceSlider;
	private Label _lodDistanceValueLabel;
	private CheckButton _lodTowerCheckButton;
	private CheckButton _lodGridCheckButton;
	
	// AI Controls UI
	private SpinBox _aiCountSpinBox;
	private Button _applyCountButton;
	private Button _trainModelButton;
	private Button _clearAIButton;
	private Button _enableTCPPossessionButton;
	private Label _trainingStatsLabel;
	private SpinBox _tcpInput;
	private SpinBox _udpInput;
	private Button _toggleAIButton;
	
	// AI Split Screen Manager
	private AISplitScreenManager _aiSplitScreenManager;
	private const Key DEBUG_LOG_TOGGLE_KEY = Key.F10;
	
	// Possession
	private Camera3D _possessionCamera;
	private Timer _autoSaveTimer;
	private const float AUTO_SAVE_INTERVAL = 5.0f;
	
	// Viewer mode specific
	private Node3D _viewerSceneRoot;
	private Control _viewerUIContainer;
	
	// Store open-world player position
	private Vector3 _savedOpenWorldPosition;
	
	// Possession
	private PossessionClient _possessionClient;

	public override void _Ready()
	{
		// 1. Reset our own transform to the origin.
		this.Position = Vector3.Zero;
		this.Rotation = Vector3.Zero;
		this.Scale = Vector3.One;

		// 2. ALWAYS Ensure AIManager is a CHILD of Global Autoload
		// If no Global AIManager exists, create one. If it exists, reuse it.
		if (Global.Instance.AIManager == null)
		{
			GD.Print("[Home] 🤖 Creating new Global AIManager instance...");
			Global.Instance.AIManager = new AIManager();
			Global.Instance.AIManager.Name = "AIManager";
			Global.Instance.AddChild(Global.Instance.AIManager);
		}
		
		Global.Instance.AIManager.SetHome(this);
		
		// This check is always true after the block above, so the reuse message also prints when
		// the instance was just created.
		if (Global.Instance.AIManager != null)
		{
			GD.Print("[Home] 🤖 Reusing existing Global AIManager instance.");
			// A reused manager can exist without a parent; it is reattached so it is part of the
			// tree again.
			if (Global.Instance.AIManager.GetParent() == null)
			{
				Global.Instance.AddChild(Global.Instance.AIManager);
			}
		}

		// Setup debug log toggle (F10) - works for both modes
		SetupDebugToggleAction();
		
		// Check for viewer mode
		if (!string.IsNullOrEmpty(Global.TargetSceneJson))
		{
			SetupViewerMode();
			return;
		}
		
		// Normal game mode
		SetupNormalGame();
	}
	
	private void SetupViewerMode()
	{
		GD.Print("[Home] 🎬 Starting in VIEWER MODE");
		
		// CRITICAL: Pause the tree BEFORE anything else to prevent Player._PhysicsProcess
		// from moving the player until viewer mode decides to start physics
		GetTree().Paused = true;
		
		// Viewer mode: simplified setup - no planets, no normal player
		_isViewerPhysicsActive = false; // Start with physics inactive
		_isViewerMode = true; // Mark as viewer mode
		_isPaused = true; // Track pause state - START PAUSED
		
		// Setup environment
		SetupEnvironment();
		
		// Setup UI - full UI with touch controls like other scenes
		CallDeferred(nameof(SetupUI));
		CallDeferred(nameof(SetupViewerUI));
		
		// Tell the global AIManager it is running in viewer mode
		Global.Instance.AIManager.SetViewerMode(true);
		
		// Create and load scene with COMPONENT FLAGS ON to see models, lights, and scripts
		_viewerSceneGenerator = new SceneGenerator(GetTree(), this);
		_viewerSceneGenerator.SetComponentFlags(allowCameras: true, allowLights: true, allowPhysics: true);
		GD.Print("[Home] 🎬 Loading target scene JSON...");
		// Loaded objects are added under this node, which is why FindSceneCamera only has to
		// search its children and grandchildren.
		_viewerSceneGenerator.LoadFromJson(Global.TargetSceneJson);
		
		// Find camera in scene
		_sceneCamera = FindSceneCamera();
		if (_sceneCamera != null)
		{
			GD.Print($"[Home] 📷 Found scene camera: {_sceneCamera.Name}");
		}
		
		// Spawn proper player with physics (not just for touch controls)
		SpawnViewerPlayer();
	}
	
	private Camera3D FindSceneCamera()
	{
		// Only two levels are searched and the first camera found wins; a camera nested deeper in
		// the loaded scene is not found and null is returned.
		foreach (var child in GetChildren())
		{
			// _camera is excluded so the player's own camera is never returned as the scene
			// camera.
			if (child is Camera3D cam && cam != _camera)
			{
				return cam;
			}
			// Check one level deeper (root usually)
			foreach (var grandchild in child.GetChildren())
			{
				if (grandchild is Camera3D cam2 && cam2 != _camera)
				{
					return cam2;
				}
			}
		}
		return null;
	}
	
	private void SpawnViewerPlayer()
	{
		GD.Print("[Home] 👤 Spawning player for viewer mode...");
		
		// DEFAULT safety spawn position 
		// (In case the scene has no usable bounds)
		Vector3 spawnPosition = new Vector3(0, 5, 0);
		Vector3 cameraTarget = Vector3.Zero;
		
		// Use the scene generator's aggregated bounding box
		if (_viewerSceneGenerator != null)
		{
			Aabb bounds = _viewerSceneGenerator.GetSceneBounds();
			
			// A zero-size box means the generator reported no usable geometry; the default spawn
			// at (0, 5, 0) looking at the origin is kept.
			if (bounds.Size != Vector3.Zero)
			{
				// The true center of the generated scene objects in world space
				Vector3 sceneCenter = bounds.Position + (bounds.Size * 0.5f);
				
				float maxDim = Mathf.Max(bounds.Size.X, Mathf.Max(bounds.Size.Y, bounds.Size.Z));
				
				// Place the player slightly above the center of the scene, and offset it slightly on the Z plane.
				spawnPosition = sceneCenter + new Vector3(0, (maxDim / 2.0f) + 2.0f, maxDim + 8.0f);
				cameraTarget = sceneCenter;
				
				GD.Print($"[Home] 📏 Scene bounds: {bounds}, Center: {sceneCenter}, MaxDim: {maxDim}");
				GD.Print($"[Home] 📍 Calculated safe spawn pos: {spawnPosition}");
			}
		}
		
		// Create player instance
		_player = new Player();
		_player.Name = "Player";
		_player.Position = spawnPosition;
		AddChild(_player);
		
		// Create camera if needed
		if (_camera == null)
		{
			_camera = new Camera3D();
			_camera.Name = "MainCamera";
			AddChild(_camera);
		}
		
		// The camera is made current even when it already existed, so the viewer always starts
		// from this camera and not from one loaded with the scene.
		_camera.Current = true;
		
		// IMMEDIATELY position camera at spawn
		_camera.Position = spawnPosition + new Vector3(0, 3, 5); // Initial position behind player
		// LookAt needs the camera position to differ from the target; with the default spawn the
		// camera sits at (0, 8, 5) and looks at the origin.
		_camera.LookAt(cameraTarget, Vector3.Up);
		
		// Setup player
		_player.PlayerIndex = 0;
		
		// CRITICAL: Use Global.AIManager for viewer mode
		Global.Instance.AIManager.SetPlayer(_player);
		
		// Spawn AI cubes for viewer mode
		Global.Instance.AIManager.SpawnAI();
		_player.IsUserControlled = true;
		// MUST setup before starting physics
		_player.Setup(null, _mobileTouchUI, null, _camera);
	}
	
	private void SetupNormalGame()
	{
		// Setup environment
		SetupEnvironment();
		
		// Setup planet manager
		SetupPlanetManager();
		
		// Create player and generators
		CreatePlayerAndGenerators();
		
		// Setup UI
		CallDeferred(nameof(SetupUI));
		
		_autoSaveTimer = new Timer();
		_autoSaveTimer.WaitTime = AUTO_SAVE_INTERVAL;
		_autoSaveTimer.Autostart = true;
		_autoSaveTimer.Timeout += OnAutoSaveTimerTimeout;
		AddChild(_autoSaveTimer);
	}
	
	private void SetupEnvironment()
	{
		// Create WorldEnvironment for better lighting
		var worldEnv = new WorldEnvironment();
		var env = new Godot.Environment();
		env.BackgroundMode = Godot.Environment.BGMode.Color;
		env.BackgroundColor = new Color(0.05f, 0.05f, 0.1f, 1.0f);
		env.AmbientLightSource = Godot.Environment.AmbientSource.Color;
		env.AmbientLightColor = new Color(0.2f, 0.2f, 0.3f, 1.0f);
		env.AmbientLightEnergy = 0.5f;
		worldEnv.Environment = env;
		AddChild(worldEnv);
		
		// ===== INTENSE LIGHTING - The "God Lamp" =====
		// 1. TOP Light (Key Light) - Shadow Caster
		var sunTop = new DirectionalLight3D();
		sunTop.Name = "SunTop";
		sunTop.LightEnergy = 1.0f;
		sunTop.LightColor = new Color(1f, 1f, 1f, 1f);
		sunTop.ShadowEnabled = true;
		sunTop.Position = new Vector3(0, 500, 0);
		AddChild(sunTop);
		sunTop.LookAt(Vector3.Zero, Vector3.Up);
		
		// 2. SIDE 1 (Right)
		var sunSide1 = new DirectionalLight3D();
		sunSide1.Name = "SunSide1";
		sunSide1.LightEnergy = 0.6f;
		sunSide1.LightColor = new Color(1f, 0.95f, 0.9f, 1f);
		sunSide1.ShadowEnabled = false;
		sunSide1.Position = new Vector3(500, 0, 0);
		AddChild(sunSide1);
		sunSide1.LookAt(Vector3.Zero, Vector3.Up);
		
		// 3. SIDE 2 (Left)
		var sunSide2 = new DirectionalLight3D();
		sunSide2.Name = "SunSide2";
		sunSide2.LightEnergy = 0.6f;
		sunSide2.LightColor = new Color(0.9f, 0.95f, 1f, 1f);
		sunSide2.ShadowEnabled = false;
		sunSide2.Position = new Vector3(-500, 0, 0);
		AddChild(sunSide2);
		sunSide2.LookAt(Vector3.Zero, Vector3.Up);
		
		// 4. BACK (Z+)
		var sunBack = new DirectionalLight3D();
		sunBack.Name = "SunBack";
		sunBack.LightEnergy = 0.5f;
		sunBack.LightColor = new Color(0.95f, 0.95f, 1f, 1f);
		sunBack.ShadowEnabled = false;
		sunBack.Position = new Vector3(0, 0, 500);
		AddChild(sunBack);
		sunBack.LookAt(Vector3.Zero, Vector3.Up);
		
		// 5. FRONT (Z-)
		var sunFront = new DirectionalLight3D();
		sunFront.Name = "SunFront";
		sunFront.LightEnergy = 0.5f;
		sunFront.LightColor = new Color(1f, 0.95f, 0.95f, 1f);
		sunFront.ShadowEnabled = false;
		sunFront.Position = new Vector3(0, 0, -500);
		AddChild(sunFront);
		sunFront.LookAt(Vector3.Zero, Vector3.Up);
		
		GD.Print("[Home] 🌍 Environment and multi-directional lighting setup complete");
	}
	
	private void CreatePlayerAndGenerators()
	{
		// Check for saved spawn position
		Vector3 spawnWorldPosition = Global.SpawnWorldPosition;
		
		GD.Print($"[Home] 🔍 Finding closest planet to world position {spawnWorldPosition}...");
		
		// Force manager to immediately recenter around player and resolve planets in grid
		List<Vector3> playerPoints = new List<Vector3> { spawnWorldPosition };
		// The grid is refreshed around the spawn point before it is searched; without this it
		// could still hold cells from an earlier position.
		_proceduralGeneration.PlanetManager.UpdatePlanets(playerPoints);
		var grid = Global.PlanetsGrid;
		
		GD.Print($"[Home]    Grid has {grid.Count} cells after update");
		
		// Find closest planet
		Planet closestPlanet = null;
		float closestDistance = float.MaxValue;
		
		foreach (var cell in grid)
		{
			foreach (var planetData in cell.Value)
			{
				float distance = planetData.Position.DistanceTo(spawnWorldPosition);
				if (distance < closestDistance)
				{
					closestDistance = distance;
					// The node is looked up only when the distance improves. If that lookup
					// returns null, closestPlanet becomes null even though a planet is nearer than
					// all earlier ones.
					closestPlanet = FindPlanetNodeByPosition(planetData.Position);
				}
			}
		}
		
		if (closestPlanet != null)
		{
			GD.Print($"[Home]    Found closest planet at distance {closestDistance}");
			
			// Spawn at checkpoint 0 of the closest planet
			_player = closestPlanet.SpawnPlayerAtCheckpoint(0, this) as Player;
			
			Global.Instance.AIManager.SetPlayer(_player);
			// CRITICAL: Pass the PlanetManager so AI cubes can spawn at the SAME planet as the player
			Global.Instance.AIManager.SetPlanetManager(_proceduralGeneration.PlanetManager);
			// Set planet data BEFORE SpawnAI so AI models get correct positions
			Global.Instance.AIManager.SetPlanetData(closestPlanet, closestPlanet.GetPlanetCenter());
			Global.Instance.AIManager.SpawnAI();
			
			// Placement only continues when the player was spawned; it does not depend on how many
			// AI were spawned.
			if (_player != null)
			{
				// Store planet data using the GLOBAL coordinates to ensure movement logic 
				// starts from the same "unshifted" world state as the AI
				_currentPlanetCenter = closestPlanet.GetPlanetCenter();
				_currentPlanet = closestPlanet;
				
				Vector3 spawnPos = spawnWorldPosition;
				
				Vector3 toTarget = spawnPos - _currentPlanetCenter;
				float toTargetLength = toTarget.Length();
				Vector3 surfaceNormal;
				
				// A spawn within 0.1 of the center has no usable direction outward, so world up is
				// used instead of normalizing a near-zero vector.
				if (toTargetLength < 0.1f)
				{
					surfaceNormal = Vector3.Up;
					GD.PrintErr("[Home] ⚠️ Target position at planet center! Using default orientation.");
				}
				else
				{
					surfaceNormal = toTarget.Normalized();
				}
				
				// Place the player and move the AI to the same spot
				_player.GlobalPosition = spawnWorldPosition;
				// The AI gets the player's basis before it is re-oriented below, so AI orientation
				// follows the old basis.
				Global.Instance.AIManager.TeleportAI(spawnWorldPosition, surfaceNormal, _player.Basis);
				
				// Calculate proper tangent and bitangent from surface normal
				Vector3 tangent = surfaceNormal;
				
				// Use cross product to find a vector perpendicular to surface normal
				// Try world right first, then world forward
				Vector3 tangentBase = tangent.Cross(Vector3.Right);
				if (tangentBase.LengthSquared() < 0.001f)
					tangentBase = tangent.Cross(Vector3.Forward);
				
				// Fallback if still not valid
				if (tangentBase.LengthSquared() < 0.001f)
				{
					tangentBase = Vector3.Forward;
				}
				else
				{
					tangentBase = tangentBase.Normalized();
				}
				
				// Calculate bitangent from tangent base and surface normal
				// (ensures all three are perpendicular)
				Vector3 bitangent = tangentBase.Cross(tangent);
				if (bitangent.LengthSquared() < 0.001f)
				{
					bitangent = Vector3.Right;
				}
				else
				{
					bitangent = bitangent.Normalized();
				}
				
				tangent = tangent.Normalized();
				tangentBase = tangentBase.Normalized();
				bitangent = bitangent.Normalized();
				
				// Basis columns: X=Bitangent, Y=SurfaceNormal, Z=-TangentBase
				_player.Basis = new Basis(bitangent, tangent, -tangentBase);
				
				GD.Print($"[Home] ✅ Player and {Global.Instance.AIManager.ActiveAICount} AI cubes spawned at world position {spawnWorldPosition}");
				GD.Print($"[Home]    Planet center: {_currentPlanetCenter}");
				GD.Print($"[Home]    Player position: {_player.GlobalPosition}");
				GD.Print($"[Home]    Distance from planet center: {_player.GlobalPosition.DistanceTo(_currentPlanetCenter)}");
				
				// Create weapons system
				if (_weapons == null)
				{
					_weapons = new Weapons();
					AddChild(_weapons);
				}
				_weapons.Setup(this, _player);
				
				// Setup camera
				SetupCameraForPlanet();
				// Deferred because the teleport menu is only created by the deferred SetupUI.
				CallDeferred(nameof(UpdateTeleportMenuLocation));
				
				// Setup player
				_player.IsUserControlled = true;
				_player.LassoIndicator = _lassoIndicator;
				// MUST setup before starting physics
				_player.Setup(_proceduralGeneration.PlanetManager, _mobileTouchUI, _weapons, _camera);
				// ShatterEffect is set after Setup, so Setup itself never sees it.
				_player.ShatterEffect = _shatter;
			}
			else
			{
				GD.PrintErr($"[Home] ❌ Spawn failed! Player: {_player != null}, AI count: {Global.Instance.AIManager.ActiveAICount}");
			}
		}
		else
		{
			GD.PrintErr("[Home] ❌ No planets found! Using default spawn.");
			
			// Create player in void
			_player = new Player();
			_player.Name = "Player";
			_player.Position = spawnWorldPosition;
			AddChild(_player);
			
			// Create camera
			if (_camera == null)
			{
				_camera = new Camera3D();
				_camera.Name = "MainCamera";
				AddChild(_camera);
				// Current is only set when a new camera is created here; an existing _camera keeps
				// whatever current state it had.
				_camera.Current = true;
			}
			_camera.Position = spawnWorldPosition + new Vector3(0, 5, 10);
			_camera.LookAt(spawnWorldPosition, Vector3.Up);
			
			// Create weapons system
			if (_weapons == null)
			{
				_weapons = new Weapons();
				AddChild(_weapons);
			}
			_weapons.Setup(this, _player);
			_player.IsUserControlled = true;
			_player.LassoIndicator = _lassoIndicator;
			// MUST setup before starting physics
			_player.Setup(_proceduralGeneration.PlanetManager, _mobileTouchUI, _weapons, _camera);
			
			_player.ShatterEffect = _shatter;
			GD.Print($"[Home] ⚠️ Player spawned in void at {spawnWorldPosition}");
		}
	}
	
	private void DestroyAllPlanets()
	{
		GD.Print("[Home] 💥 Thanos Snap! Destroying the Procedural Generation node...");
		
		// Destroying the parent node removes all planet children with it
		if (_proceduralGeneration != null && GodotObject.IsInstanceValid(_proceduralGeneration))
		{
			// QueueFree frees the node at the end of the frame, so the reference is cleared now to
			// keep later code from using a node that is about to be freed.
			_proceduralGeneration.QueueFree();
			_proceduralGeneration = null;
		}
		
		// Clear arrays
		if (Global.PlanetsGrid != null) Global.PlanetsGrid.Clear();
		_currentPlanet = null;
		_currentPlanetCenter = Vector3.Zero;
		
		GD.Print("[Home] 🌌 The universe is now empty.");
	}
	
	// ==================== PLANET NODE FINDING ====================
	
	private Planet FindPlanetNodeByPosition(Vector3 position)
	{
		if (_proceduralGeneration != null)
		{
			return _proceduralGeneration.FindPlanetNodeByPosition(position);
		}
		return null;
	}
	
	// ==================== CAMERA MANAGEMENT ====================
	
	private void SetupCameraForPlanet()
	{
		// The viewport's active camera replaces _camera, so any camera made current earlier is
		// reused rather than duplicated.
		_camera = GetViewport().GetCamera3D();
		if (_camera == null)
		{
			_camera = new Camera3D();
			_camera.Name = "MainCamera";
			AddChild(_camera);
			_camera.Current = true;
			GD.Print("[Home] 📷 Created new camera");
		}
		
		if (_player != null && _currentPlanet != null)
		{
			// Get planet center and surface normal at player position
			Vector3 planetCenter = _currentPlanet.GetPlanetCenter();
			Vector3 playerPos = _player.GlobalPosition;
			// If the player is at the planet center, normalizing gives a zero vector, and the
			// camera ends up at the center too.
			Vector3 surfaceNormal = (playerPos - planetCenter).Normalized();
			
			// Position camera OUTSIDE the planet (much further away)
			Vector3 cameraPosition = planetCenter + surfaceNormal * 1000f; // Place camera 1000m from planet center (outside)
			_camera.Position = cameraPosition;
			
			// Camera should look at player, with "up" aligned to surface normal
			// This keeps the camera's up direction aligned with planet surface
			var distance = cameraPosition.DistanceTo(playerPos);
			// LookAt cannot handle the camera sitting on its own target, so it is skipped when the
			// two are closer than 0.1.
			if (distance > 0.1f)
			{
				_camera.LookAt(playerPos, surfaceNormal);
			}
			
			GD.Print($"[Home] 📷 Camera positioned outside planet at {cameraPosition}");
			GD.Print($"[Home]    Distance from planet center: {cameraPosition.DistanceTo(planetCenter)}");
			GD.Print($"[Home]    Looking at player: {playerPos}");
		}
	}
	
	private void CreatePlayerManually(Vector3 position, Vector3 planetCenter, Vector3 surfaceNormal)
	{
		// Create player node
		_player = new Player();
		_player.Name = "Player";
		
		// CRITICAL: The player node Y=0 corresponds to AI cube CENTER (after Y(0.5) offset in movement)
		// This matches how AI cubes are positioned - both at sphere surface (checkpoint position)
		// and then Y(0.5) creates their visual bottoms
		_player.Position = position + surfaceNormal * 0.5f; // Add 0.5m so player Y=0 matches AI cube center
		
		// Store planet center for later use
		_currentPlanetCenter = planetCenter;
		
		GD.Print($"[Home] 🎯 Player spawn calculation:");
		GD.Print($"  Checkpoint position: {position}");
		GD.Print($"  Surface normal: {surfaceNormal}");
		GD.Print($"  Final player position: {_player.Position}");
		GD.Print($"  Expected AI position: {position} + Y(0.5) in local = {position + surfaceNormal * 0.5f}");
		
		// Orient player along surface normal
		Vector3 up = surfaceNormal;
		// Normalizing before the length test means a degenerate cross product is not caught by the
		// check that follows.
		Vector3 right = up.Cross(Vector3.Right).Normalized();
		if (right.LengthSquared() < 0.001f)
			right = up.Cross(Vector3.Forward).Normalized();
		Vector3 forward = right.Cross(up).Normalized();
		_player.Basis = new Basis(forward, up, -right);
		
		// Set collision layers
		_player.CollisionLayer = 1;
		_player.CollisionMask = 1;
		
		// Visual mesh (green box)
		var meshInstance = new MeshInstance3D();
		var boxMesh = new BoxMesh();
		boxMesh.Size = new Vector3(1f, 2f, 1f);
		meshInstance.Mesh = boxMesh;
		
		// Create green material for visibility
		var material = new StandardMaterial3D();
		material.AlbedoColor = new Color(0, 1, 0, 1); // GREEN
		meshInstance.SetSurfaceOverrideMaterial(0, material);
		meshInstance.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
		
		// Collision shape
		var collisionShape = new CollisionShape3D();
		var boxShape = new BoxShape3D();
		boxShape.Size = new Vector3(1f, 2f, 1f);
		collisionShape.Shape = boxShape;
		
		_player.AddChild(meshInstance);
		_player.AddChild(collisionShape);
		AddChild(_player);
		
		GD.Print($"[Home] Player created at checkpoint bubble: {_player.Position}");
	}
	
	private void SetupPlanetManager()
	{
		// Load procedural generation scene
		var proceduralScene = GD.Load<PackedScene>("res://scenes/procedural_generation.tscn");
		_proceduralGeneration = proceduralScene.Instantiate<ProceduralGeneration>();
		AddChild(_proceduralGeneration);
		
		// Initialize it (which handles planet creation and discovery)
		Vector3 spawnWorldPosition = Global.SpawnWorldPosition;
		// The generator is initialized around the same saved position that is used later to choose
		// the closest planet, so both steps see the same region.
		_proceduralGeneration.Initialize(spawnWorldPosition);
		GD.Print("[Home] 🌍 Procedural Generation initialized");
	}
	
	// ==================== SCENE RELOADING ====================
	
	public void ReloadSceneAtPlanet(Vector3 worldPosition)
	{
		GD.Print($"[Home] 🔄 Reloading scene at world position {worldPosition}");
		// The position goes into Global because ReloadCurrentScene throws away this node; the new
		// Home reads it back in SetupPlanetManager and CreatePlayerAndGenerators.
		Global.SpawnWorldPosition = worldPosition;
		
		GetTree().ReloadCurrentScene();
	}
	
	private void ToggleUIVisibility(bool hide)
	{
		var uiNode = GetNodeOrNull<Control>("UI");
		if (uiNode != null)
		{
			uiNode.Visible = !hide;
		}
	}
	
	private void TogglePlayerVisibility(bool hide)
	{
		// Find and hide the actual player visuals
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			var playerVisuals = _player.GetNodeOrNull<PlayerVisuals>("PlayerVisuals");
			if (playerVisuals != null)
			{
				playerVisuals.Visible = !hide;
			}
		}
		
		// Also handle AI cubes
		Global.Instance.AIManager.SetAIVisibility(!hide);
	}
}
