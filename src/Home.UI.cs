using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class Home : Node3D
{

	/// <summary>
	/// Builds every UI reference and connects its handlers. Paths fetched with GetNode must exist
	/// or the call fails; those fetched with GetNodeOrNull are optional and are checked before use.
	/// </summary>
	private void SetupUI()
	{
		// Get Navigation Buttons (Top Bar)
		_musicMenuButton = GetNode<Button>("UI/TopBar/MarginContainer/HBox/MusicButton");
		_statsMenuButton = GetNode<Button>("UI/TopBar/MarginContainer/HBox/StatsButton");
		_teleportMenuButton = GetNode<Button>("UI/TopBar/MarginContainer/HBox/TeleportButton");
		_aiScenesMenuButton = GetNodeOrNull<Button>("UI/TopBar/MarginContainer/HBox/AIScenesButton");
		_combatMenuButton = GetNode<Button>("UI/TopBar/MarginContainer/HBox/CombatButton");
		_controlsMenuButton = GetNode<Button>("UI/TopBar/MarginContainer/HBox/MenuButton");
		_storeMenuButton = GetNodeOrNull<Button>("UI/TopBar/MarginContainer/HBox/StoreButton");
		_trainingMenuButton = GetNode<Button>("UI/TopBar/MarginContainer/HBox/TrainingButton");

		// Get Panels
		_musicPlayer = GetNode<MusicPlayer>("UI/ContentArea/MusicPlayer");
		_statsPanel = GetNode<PanelContainer>("UI/ContentArea/StatsPanel");
		_teleportMenu = GetNode<TeleportMenu>("UI/ContentArea/TeleportMenu");
		_teleportMenu.OnClose += CloseAllPanels; // Subscribe to the redesigned close event
		
		_aiScenesPanel = GetNodeOrNull<PanelContainer>("UI/ContentArea/AIScenesPanel");
		_combatMenuPanel = GetNode<CombatMenu>("UI/ContentArea/CombatMenu");
		_mainMenuPanel = GetNode<PanelContainer>("UI/ContentArea/MainMenuPanel");
		_settingsPanel = GetNode<PanelContainer>("UI/ContentArea/SettingsPanel");
		
		_storePanel = GetNodeOrNull<PanelContainer>("UI/ContentArea/StorePanel");
		_shopPanel = GetNode<PanelContainer>("UI/ContentArea/ShopPanel");
		_trainingPanel = GetNode<PanelContainer>("UI/ContentArea/TrainingPanel");
		_menuBackgroundOverlay = GetNode<ColorRect>("UI/ContentArea/MenuBackgroundOverlay");
		
		// --- MAIN MENU LOGIC ---
		var embodiedMenu = "UI/ContentArea/MainMenuPanel/MarginContainer/VBox/MenuGrid/EmbodiedAIPanel/MarginContainer/VBox/";
		_playButton = GetNode<Button>(embodiedMenu + "PlayButton");
		_pauseButton = GetNode<Button>(embodiedMenu + "PauseButton");
		_userStatusLabel = GetNode<Label>("%UserStatusLabel");
		
		_aiCountSpinBox = GetNode<SpinBox>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/AgentConfigPanel/MarginContainer/VBox/AgentBox/AICountSpinBox");
		_applyCountButton = GetNode<Button>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/AgentConfigPanel/MarginContainer/VBox/AgentBox/ApplyCountButton");

		// Populate the list of panels for the helper method
		_allPanels.Clear();
		if (_mainMenuPanel != null) _allPanels.Add(_mainMenuPanel);
		if (_settingsPanel != null) _allPanels.Add(_settingsPanel);
		if (_statsPanel != null) _allPanels.Add(_statsPanel);
		if (_teleportMenu != null) _allPanels.Add(_teleportMenu);
		if (_aiScenesPanel != null) _allPanels.Add(_aiScenesPanel);
		if (_combatMenuPanel != null) _allPanels.Add(_combatMenuPanel);
		if (_storePanel != null) _allPanels.Add(_storePanel);
		if (_trainingPanel != null) _allPanels.Add(_trainingPanel);
		if (_shopPanel != null) _allPanels.Add(_shopPanel);
		if (_musicPlayer != null) _allPanels.Add(_musicPlayer);

		// Connect Navigation Buttons
		_musicMenuButton.Pressed += () => ShowPanel(_musicPlayer);
		_statsMenuButton.Pressed += () => ShowPanel(_statsPanel);
		_teleportMenuButton.Pressed += () => ShowPanel(_teleportMenu);
		if (_aiScenesMenuButton != null) _aiScenesMenuButton.Pressed += () => ShowPanel(_aiScenesPanel);
		_combatMenuButton.Pressed += () => ShowPanel(_combatMenuPanel);
		_controlsMenuButton.Pressed += () => ShowPanel(_mainMenuPanel); // Controls is now the main hub
		if (_storeMenuButton != null) _storeMenuButton.Pressed += () => ShowPanel(_storePanel);
		_trainingMenuButton.Pressed += () => ShowPanel(_trainingPanel);
		
		// Main Menu Grid Buttons
		var mainMenu = "UI/ContentArea/MainMenuPanel/MarginContainer/VBox/MenuGrid/";
		_classificationBtn = GetNode<Button>(mainMenu + "ClassificationBtn");
		_generativeBtn = GetNode<Button>(mainMenu + "GenerativeBtn");

		_classificationBtn.Pressed += OnClassificationPressed;
		_generativeBtn.Pressed += OnAIChatPressed; // Using "Generative" for AI Chat

		_playButton.Pressed += () => {
			CloseAllPanels();
			_isPaused = false;
			GetTree().Paused = false;
		};
		
		_pauseButton.Pressed += () => {
			_isPaused = true;
			GetTree().Paused = true;
		};

		// Menu & Settings Buttons
		_settingsMenuButton = GetNode<Button>(embodiedMenu + "SettingsButton");
		_settingsMenuButton.Pressed += OnSettingsMenuButtonPressed;
		
		_exitButton = GetNode<Button>(embodiedMenu + "ExitButton");
		_exitButton.Pressed += OnExitButtonPressed;
		
		// Settings panel close
		GetNode<Button>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/Header/CloseButton").Pressed += () => ShowPanel(_mainMenuPanel);
		
		// Close Buttons for specific panels
		var aiCloseButton = GetNodeOrNull<Button>("UI/ContentArea/AIScenesPanel/MarginContainer/VBox/Header/CloseButton");
		if (aiCloseButton != null) aiCloseButton.Pressed += CloseAllPanels;
		
		if (_combatMenuPanel != null)
			_combatMenuPanel.OnClose += CloseAllPanels;
			
		var storeCloseButton = GetNodeOrNull<Button>("UI/ContentArea/StorePanel/MarginContainer/VBox/Header/CloseButton");
		if (storeCloseButton != null) storeCloseButton.Pressed += CloseAllPanels;
		GetNode<Button>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/Header/CloseButton").Pressed += CloseAllPanels;
		GetNode<Button>("UI/ContentArea/StatsPanel/MarginContainer/VBox/Header/CloseButton").Pressed += CloseAllPanels;
		if (_musicPlayer != null) {
			var musicClose = _musicPlayer.GetNodeOrNull<Button>("MarginContainer/VBox/Header/CloseButton");
			if (musicClose != null) musicClose.Pressed += CloseAllPanels;
		}

		// --- TRAINING PANEL ---
		_trainModelButton = GetNode<Button>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/ButtonGrid/TrainModelButton");
		_clearAIButton = GetNode<Button>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/ButtonGrid/ClearAIButton");
		_enableTCPPossessionButton = GetNode<Button>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/ButtonGrid/EnableTCPPossessionButton");
		_enableTCPPossessionButton.Pressed += OnEnableTCPPossessionPressed;
		var findPossession = GetNode<Button>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/ButtonGrid/FindPossessionButton");
		findPossession.Pressed += OnFindPossessionPressed;
		var splitScreenBtn = GetNode<Button>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/ButtonGrid/SplitScreenButton");
		splitScreenBtn.Pressed += OnSplitScreenPressed;

		_toggleAIButton = GetNode<Button>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/ButtonGrid/ToggleAIButton");
		_toggleAIButton.Pressed += OnToggleAIPressed;
		UpdateToggleAIButtonState();

		_trainingStatsLabel = GetNode<Label>("UI/ContentArea/TrainingPanel/MarginContainer/VBox/StatusPanel/MarginContainer/TrainingStatsLabel");

		// --- SETTINGS PANEL ---
		_tcpInput = GetNode<SpinBox>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/NetworkSection/PortConfigBox/TCPInput");
		_udpInput = GetNode<SpinBox>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/NetworkSection/PortConfigBox/UDPInput");
		_tcpInput.Value = Global.TCPServerPort;
		_tcpInput.ValueChanged += OnTCPPortChanged;
		_udpInput.Value = Global.UDPServerPort;
		_udpInput.ValueChanged += OnUDPPortChanged;

		_aiChatButton = GetNodeOrNull<Button>("UI/ContentArea/AIScenesPanel/MarginContainer/VBox/ScenesGrid/ChatButton");
		_aiBackButton = GetNodeOrNull<Button>("UI/ContentArea/AIScenesPanel/MarginContainer/VBox/ScenesGrid/BackButton");

		// --- SETTINGS PANEL ---
		_settingsPanel = GetNode<PanelContainer>("UI/ContentArea/SettingsPanel");
		_settingsCloseButton = _settingsPanel.GetNode<Button>("MarginContainer/VBox/Header/CloseButton");
		_settingsCloseButton.Pressed += OnSettingsCloseButtonPressed;

		// Graphic Settings
		_maxPlanetsSlider = GetNode<HSlider>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/GraphicsSection/MaxPlanetsContainer/MaxPlanetsSlider");
		_maxPlanetsValueLabel = GetNode<Label>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/GraphicsSection/MaxPlanetsContainer/Header/ValueLabel");
		_lodDistanceSlider = GetNode<HSlider>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/GraphicsSection/LODDistanceContainer/LODDistanceSlider");
		_lodDistanceValueLabel = GetNode<Label>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/GraphicsSection/LODDistanceContainer/Header/ValueLabel");
		_lodDistanceValueLabel = GetNode<Label>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/GraphicsSection/LODDistanceContainer/Header/ValueLabel");
		_vegetationCheckButton = GetNode<CheckButton>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/GraphicsSection/VegetationContainer/VegetationCheckButton");
		_lodTowerCheckButton = GetNode<CheckButton>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/GraphicsSection/LODTowerContainer/LODTowerCheckButton");
		_lodGridCheckButton = GetNode<CheckButton>("UI/ContentArea/SettingsPanel/MarginContainer/VBox/GraphicsSection/LODGridContainer/LODGridCheckButton");



		// Set process mode so UI works while paused
		var uiLayer = GetNode<Godot.Control>("UI");
		uiLayer.ProcessMode = Godot.Node.ProcessModeEnum.Always;

		// --- MAIN MENU LOGIC ---
		_playButton.Pressed += OnPlayPressed;
		// Play and Pause each now have two handlers: the lambdas set up earlier and these methods,
		// and both sets run on every press.
		_pauseButton.Pressed += OnPausePressed;
		
		// Initial button states
		_playButton.Disabled = false;
		_pauseButton.Disabled = true;

		// AI Count Setup
		_aiCountSpinBox.Value = Global.Instance.AIManager.TargetAICount;
		Global.Instance.AIManager.OnStatusUpdated += OnAIStatusUpdated;
		
		_applyCountButton.Pressed += OnApplyAICount;

		// Training
		_trainModelButton.Pressed += OnTrainPressed;
		_clearAIButton.Pressed += OnClearAllAI;

		_aiSplitScreenManager = new AISplitScreenManager(Global.Instance.AIManager, _trainingPanel, ToggleUIVisibility);
		AddChild(_aiSplitScreenManager);

		// AI Chat
		if (_aiChatButton != null) _aiChatButton.Pressed += OnAIChatPressed;
		if (_aiBackButton != null) _aiBackButton.Pressed += () => {
			_aiScenesPanel.Visible = false;
			_mainMenuPanel.Visible = true;
		};

		// --- SETTINGS PANEL LOGIC ---
		
		// Settings Listeners
		_maxPlanetsSlider.ValueChanged += OnMaxPlanetsChanged;
		_lodDistanceSlider.ValueChanged += OnLODDistanceChanged;
		_vegetationCheckButton.Toggled += OnVegetationToggled;
		_lodTowerCheckButton.Toggled += OnLODTowerToggled;
		_lodGridCheckButton.Toggled += OnLODGridToggled;
		
		// Initialize UI from components if possible
		if (_proceduralGeneration?.PlanetManager != null)
		{
			_maxPlanetsSlider.Value = _proceduralGeneration.PlanetManager.MaxVisiblePlanets;
			_maxPlanetsValueLabel.Text = _proceduralGeneration.PlanetManager.MaxVisiblePlanets.ToString();
			_lodDistanceSlider.Value = _proceduralGeneration.PlanetManager.LODDistance;
			_lodDistanceValueLabel.Text = _proceduralGeneration.PlanetManager.LODDistance.ToString("F0");
			
			// SetPressedNoSignal syncs the toggles without firing their handlers, so setup does
			// not write the global settings back.
			_vegetationCheckButton.SetPressedNoSignal(Global.IsVegetationEnabled);
			_lodTowerCheckButton.SetPressedNoSignal(Global.LODTowerEnabled);
			_lodGridCheckButton.SetPressedNoSignal(Global.LODGridEnabled);
		}

		// --- MOBILE TOUCH UI ---
		var mobileUINode = GetNode("UI/MobileTouchUI");
		_mobileTouchUI = mobileUINode as MobileTouchUI;
		
		if (_weapons != null) _weapons.SetMobileTouchUI(_mobileTouchUI);
		
		_onlineSceneToggle = GetNodeOrNull<CheckButton>("UI/MobileTouchUI/SceneSourceToggle");
		if (_onlineSceneToggle != null)
		{
			// The initial state is set before the handler is connected, so the handler does not
			// fire during setup.
			_onlineSceneToggle.SetPressedNoSignal(Global.UseOnlineScenes);
			_onlineSceneToggle.Toggled += OnOnlineSceneToggleToggled;
			_onlineSceneToggle.Text = Global.UseOnlineScenes ? "Online random scenes" : "Local AI scenes";
		}

		// New UI Elements for Viewer
		_viewToggleButton = GetNodeOrNull<Button>("UI/MobileTouchUI/ViewToggleButton");
		if (_viewToggleButton != null)
		{
			_viewToggleButton.Pressed += OnViewTogglePressed;
		}

		_enterSceneButton = GetNodeOrNull<Button>("UI/MobileTouchUI/EnterSceneButton");
		if (_enterSceneButton != null)
		{
			_enterSceneButton.Pressed += OnEnterScenePressed;
			_enterSceneButton.Visible = false; // Hidden by default
		}

		UpdateViewToggleLabel();

		if (_mobileTouchUI != null)
		{
			GD.Print("[Home] Mobile touch UI connected!");
		} else {
			GD.Print("[Home] Warning: Mobile touch UI node found but script not attached or wrong type");
		}
		
		// If Player already exists (e.g. spawned early), assign UI
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			_player.MobileTouchUI = _mobileTouchUI;
			GD.Print("[Home] Assigned MobileTouchUI to existing Player instance");
		}

		ShowPanel(_mainMenuPanel);
		UpdateUI();
		
		// Connect shop visibility to touch UI visibility
		if (_shopPanel != null)
		{
			// The touch UI is hidden whenever the shop is showing, so touch controls never draw
			// over it.
			_shopPanel.VisibilityChanged += () => {
				if (_mobileTouchUI != null)
				{
					_mobileTouchUI.Visible = !_shopPanel.Visible;
				}
			};
		}
		
		GD.Print("[Home] UI initialized with redesigned layout");

		// Initialize Play Games Services if on Android
		if (OS.GetName() == "Android")
		{
			InitializePlayGamesServices();
		}

		// Initialize Lasso Indicator
		SetupLassoIndicator();

		// A pending target scene JSON means the game launched straight into viewing, so the viewer
		// UI is built right away.
		if (!string.IsNullOrEmpty(Global.TargetSceneJson))
		{
			SetupViewerUI();
		}
		
		// Ensure Teleport Menu has the player and correct location
		UpdateTeleportMenuLocation();
	}
	private void OnAIChatPressed()
	{
		GD.Print("[Home] Loading AI Chat scene...");
		
		// Save player position before scene change
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			// The position is saved before the scene change because the player node is freed along
			// with the current scene.
			Global.SavePlayerPosition(_player.GlobalPosition);
		}
		
		// Load AI Chat scene
		GetTree().ChangeSceneToFile("res://ai_chat.tscn");
	}

	// Classification scene load handler
	private void OnClassificationPressed()
	{
		GetTree().ChangeSceneToFile("res://scenes/ui/Classification.tscn");
	}

	// Placeholder for unimplemented panels
	private void OnUnderConstructionPressed()
	{
		GetTree().ChangeSceneToFile("res://scenes/ui/UnderConstruction.tscn");
	}

	private void OnOnlineSceneToggleToggled(bool pressed)
	{
		Global.UseOnlineScenes = pressed;
		if (_onlineSceneToggle != null)
		{
			_onlineSceneToggle.Text = pressed ? "Online random scenes" : "Local AI scenes";
		}
		GD.Print($"[Home] Scene source set to {(pressed ? "online random" : "local AI")} scenes");
	}

	private void OnViewTogglePressed()
	{
		GD.Print("[Home] Toggled camera focus scene");
		// Turning focus on only holds if a nearby scene exists; otherwise the flag is flipped back
		// so the label and the Enter button stay in player view.
		_cameraFocusScene = !_cameraFocusScene;
		if (_cameraFocusScene)
		{
			_focusedDync = FindNearestDyncToPlayer();
			if (_focusedDync == null)
			{
				GD.Print("[Home] No nearby scene to focus on; reverting to player view");
				_cameraFocusScene = false;
			}
		}
		else
		{
			_focusedDync = null;
		}
		UpdateViewToggleLabel();
		UpdateViewToggleLabel();
		UpdateEnterButtonVisibility();
	}
	
	private void UpdateTeleportMenuLocation()
	{
		if (_teleportMenu != null && _player != null && GodotObject.IsInstanceValid(_player))
		{
			_teleportMenu.SetPlayer(_player);
			_teleportMenu.UpdateLocation(_player.GlobalPosition);
		}
	}
	
	private void UpdateEnterButtonVisibility()
	{
		// Show Enter button only when watching a scene
		if (_enterSceneButton != null)
		{
			// Enter is shown only when focus mode is on and a target scene exists, which means
			// OnEnterScenePressed normally has a Dync to work with.
			_enterSceneButton.Visible = _cameraFocusScene && _focusedDync != null;
		}
	}

	private void OnEnterScenePressed()
	{
		// A focused node that is not a Dync, or that has no scene JSON, does nothing and leaves
		// saving turned on.
		if (_focusedDync != null && _focusedDync is Dync dync)
		{
			string sceneJson = dync.GetSceneJson();
			if (!string.IsNullOrEmpty(sceneJson))
			{
				GD.Print("[Home] 🚪 Starting seamless entry sequence...");
				
				// Disable autosaving so we don't save the viewer position on exit
				Global.IsPlayerSavingEnabled = false; 
				
				EnterViewerModeDirectly(sceneJson);
			}
			else
			{
				GD.PrintErr("[Home] ❌ Cannot enter scene: JSON data is empty");
			}
		}
	}

	public void EnterViewerModeDirectly(string sceneJson)
	{
		GD.Print("[Home] 🚀 Switching to Viewer Mode...");
		
		// Checkpoint AI position before transition (preserves 'open world' spot)
		if (Global.Instance.AIManager != null)
		{
			// The AI checkpoint has to be taken before the planets are destroyed, because it
			// records the open-world spot that PlayerTeleportToCheckpoint uses on return.
			Global.Instance.AIManager.PlayerPlanetCheckpoint();
		}
		
		// 1. Clean up open world resources first
		DestroyAllPlanets(); // Immediate cleanup
		
		_isViewerMode = true; 

		_isViewerPhysicsActive = true; // Default to physics on
		
		// Unpause if paused
		GetTree().Paused = false;
		_isPaused = false;
		
		// Configure AI for Viewer Mode (Locks out outside world updates)
		Global.Instance.AIManager.SetViewerMode(true); 
		
		// 2. Generate scene directly in main world
		// Create "ViewerSceneRoot"
		
		if (_viewerSceneGenerator != null) _viewerSceneGenerator = null; // Allow GC
		
		// QueueFree only frees the old root at the end of the frame, so for one frame the old root
		// and the new root, both named "ViewerSceneRoot", live side by side under this node.
		if (_viewerSceneRoot != null && GodotObject.IsInstanceValid(_viewerSceneRoot))
		{
			_viewerSceneRoot.QueueFree();
		}
		
		_viewerSceneRoot = new Node3D();
		_viewerSceneRoot.Name = "ViewerSceneRoot";
		
		// Adding to root directly
		AddChild(_viewerSceneRoot);
		
		// Reset position to Origin (0,0,0)
		// The scene JSON is relative to (0,0,0), so it will spawn exactly in front of us
		_viewerSceneRoot.GlobalPosition = Vector3.Zero;
		_viewerSceneRoot.GlobalRotation = Vector3.Zero;
		
		// Initialize generator
		_viewerSceneGenerator = new SceneGenerator(GetTree(), _viewerSceneRoot);
		_viewerSceneGenerator.SetComponentFlags(true, true, true);
		
		GD.Print($"[Home] 🎬 Loading JSON content...");
		
		// Generate the scene
		_viewerSceneGenerator.LoadFromJson(sceneJson);
		
		// Start physics manually since _Ready() won't be called in this context
		_viewerSceneGenerator.StartPhysics();
		
		// Find Cameras
		_sceneCamera = FindSceneCamera();
		
		// Calculate Bounds to position Player
		var bounds = CalculateSceneBounds(_viewerSceneRoot);
		Vector3 center = bounds.Position + bounds.Size / 2;
		// Spawn distance scales with the largest side of the scene's bounding box, clamped to at
		// least 10 so a tiny or empty scene still puts the player a sensible distance away.
		float maxDim = Math.Max(bounds.Size.X, Math.Max(bounds.Size.Y, bounds.Size.Z));
		if (maxDim < 10.0f) maxDim = 10.0f;
		
		// Player Spawn Position: Offset relative to Center
		// We want the player to see the scene FROM OUTSIDE (relative to the structure).
		Vector3 playerSpawnPos = center + new Vector3(0, maxDim * 0.5f, -maxDim * 1.5f);
		
		_isViewerCameraActive = false; // Start in Player mode
		
		if (_sceneCamera != null)
		{
			GD.Print($"[Home] 📷 Found scene camera: {_sceneCamera.Name} (available via switch)");
		}
		
		// ALWAYS Position Player in Viewer Mode for Third-Person visibility
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			// Inform player of Viewer Mode FIRST so it doesn't reset position in _Ready()
			_player.SetViewerMode(true);
			
			Vector3 finalPos = playerSpawnPos; 
			// Half a turn about Y, so the reset camera faces back toward the scene center rather
			// than away from it.
			Vector3 finalRot = new Vector3(0, Mathf.Pi, 0); // 180 Deg
			
			_player.TeleportTo(finalPos);
			// Velocities are cleared after the teleport so leftover motion from the open world
			// does not carry the player off the spawn point.
			_player.LinearVelocity = Vector3.Zero;
			_player.AngularVelocity = Vector3.Zero;
			
			if (_camera != null) // Force Player Camera reset
			{
				_camera.Current = true;
				_camera.GlobalPosition = finalPos;
				_camera.GlobalRotation = finalRot;
			}
		}
				
		// Position AI agents in viewer scene (simple, independent of AIManager)
		if (Global.Instance.AIManager != null)
		{
			// AI agents are moved to the player spawn point, not to the scene center, so they
			// appear next to the player.
			Global.Instance.AIManager.TeleportAI_Simple(playerSpawnPos);
		}
		
		CloseAllPanels();
		if (_teleportMenuButton != null) _teleportMenuButton.Visible = false;
		SetupViewerUI(); 


		// --- ADD RETURN BUBBLE ---
		// Spawn a bubble 10m below player to take them back
		GD.Print("[Home] 🔴 Spawning Return Bubble below player...");
		var bubble = new ReturnBubble();
		bubble.Name = "ReturnBubble";
		// Position it 10m below the player spawn position
		bubble.Position = playerSpawnPos + new Vector3(0, -10.0f, 0);
		AddChild(bubble);
	}

	// Exit viewer mode directly (no scene reload)
	public void ExitViewerModeDirectly()
	{
		GD.Print("[Home] 🔙 Exiting Viewer Mode (Restoring Positions)...");
		
		// Clean up viewer scene
		if (_viewerSceneRoot != null && GodotObject.IsInstanceValid(_viewerSceneRoot))
		{
			_viewerSceneRoot.QueueFree();
			// The field is set to null straight away because QueueFree defers the actual free;
			// later checks then see no viewer root even during this frame.
			_viewerSceneRoot = null;
		}
		
		if (_viewerUIContainer != null && GodotObject.IsInstanceValid(_viewerUIContainer))
		{
			_viewerUIContainer.QueueFree();
			_viewerUIContainer = null;
		}
		
		// Cleanup generator
		_viewerSceneGenerator = null;
		
		// Cleanup Return Bubble
		var bubble = GetNodeOrNull("ReturnBubble");
		if (bubble != null && GodotObject.IsInstanceValid(bubble))
		{
			bubble.QueueFree();
		}
		
		// Restore Game State
		_isViewerMode = false;
		_isViewerPhysicsActive = false; 
		
		// Re-enable autosaving
		Global.IsPlayerSavingEnabled = true;

		// Reset Player Viewer State (Restore Physics Body & Saved Position)
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			_player.SetViewerMode(false);
		}
		
		// Restore AI State
		Global.Instance.AIManager.SetViewerMode(false);
		
		// IMPORTANT: Restore Planets FIRST before teleporting AI
		// This ensures the planet exists so we can spawn AI on it
		SetupPlanetManager(); // Re-create planet manager
		// Planets are generated only around the saved open-world position, which means the
		// nearest-planet lookup below depends on that value having been set.
		_proceduralGeneration.PlanetManager.UpdatePlanets(new List<Vector3> { _savedOpenWorldPosition });
		
		// 2. Restore AI State
		if (Global.Instance.AIManager != null)
		{
			var p = _proceduralGeneration.PlanetManager.GetNearestActivePlanet(_savedOpenWorldPosition);
			// If no active planet is near the saved position, the AI planet data is simply left as
			// it was.
			if (p != null)
			{
				 Global.Instance.AIManager.SetPlanetData(p, p.GetPlanetCenter());
			}
		}

		CloseAllPanels();
		if (_teleportMenuButton != null) _teleportMenuButton.Visible = true;
		if (_onlineSceneToggle != null) _onlineSceneToggle.Visible = true; // Restore settings visibility
		if (_viewToggleButton != null) _viewToggleButton.Visible = true;
		
		_cameraFocusScene = false; // Reset selection state so "Select Scene" shows
		UpdateViewToggleLabel();
		
		// Ensure valid state
		_isPaused = false;
		GetTree().Paused = false;
		// Time scale is reset together with pause state, so a slowed or sped-up viewer session
		// does not leak into the open world.
		Engine.TimeScale = 1.0;
		// Play is disabled and Pause enabled here because the game is running again once this
		// method returns.
		if (_playButton != null) _playButton.Disabled = true;
		if (_pauseButton != null) _pauseButton.Disabled = false;
		
		// Restart AI Simulation
		Global.Instance.AIManager.StartAI();
		
		UpdateUI();
		// Teleporting the player to the checkpoint comes last, after planets and AI state have
		// been restored, so the player lands in a rebuilt world.
		Global.Instance.AIManager.PlayerTeleportToCheckpoint(); // Teleport player to saved Planet/Position

		GD.Print("[Home] ✨ Welcome back to the Open World!");
	}
}
