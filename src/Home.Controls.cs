using Godot;
using System;
using System.Collections.Generic;

public partial class Home : Node3D
{
	/// <summary>
	/// Builds the floating viewer controls once per viewer session. A second call returns early
	/// while the earlier container is still a valid instance, so buttons and handlers are never
	/// attached twice.
	/// </summary>
	private void SetupViewerUI()
	{
		// Skip if the viewer UI already exists
		if (_viewerUIContainer != null && GodotObject.IsInstanceValid(_viewerUIContainer))
		{
			GD.Print("[Home] ⚠️ SetupViewerUI called but viewer UI already exists! Skipping.");
			return;
		}
		
		// Find UI node and adjust main game controls for viewer mode
		Godot.Control ui = GetNode<Godot.Control>("UI");
		if (ui != null)
		{
			// Keep top bar visible for transitions
			Godot.Control topBar = ui.GetNodeOrNull<Godot.Control>("TopBar");
			if (topBar != null) topBar.Visible = true;
			
			// Keep Mobile Touch UI visible in scene viewer mode
			Control mobileTouch = ui.GetNodeOrNull<Control>("MobileTouchUI");
			// The touch overlay stays visible, but the three entry buttons are hidden. Otherwise a
			// viewer could start another scene transition from inside the viewer.
			if (mobileTouch != null)
			{
				mobileTouch.Visible = true;
				// BUT hide the specific buttons we don't want (Enter/View Scene)
				if (_viewToggleButton != null) _viewToggleButton.Visible = false;
				if (_enterSceneButton != null) _enterSceneButton.Visible = false;
				if (_onlineSceneToggle != null) _onlineSceneToggle.Visible = false;
			}
		}
		
		// Close all panels when entering viewer mode - viewer UI stays open
		CloseAllPanels();
		
		// Create viewer mode UI - no overlay, just controls that float over the scene
		_viewerUIContainer = new Godot.Control();
		_viewerUIContainer.Name = "ViewerUIContainer";
		// Full-rect anchoring lets the children anchor against the whole screen. Ignore on the
		// mouse filter lets clicks and drags pass through empty space to the scene.
		_viewerUIContainer.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
		// Ensure it can receive input even if other containers are hidden
		_viewerUIContainer.ProcessMode = ProcessModeEnum.Always; 
		// BUT don't block mouse events - just provide UI controls
		_viewerUIContainer.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
		// The container is added to the tree before its children, so each child below joins an
		// already attached parent.
		AddChild(_viewerUIContainer);
		
		// Viewer controls container - position at bottom of screen
		var viewerControls = new HBoxContainer();
		viewerControls.LayoutDirection = Control.LayoutDirectionEnum.Ltr;
		viewerControls.LayoutMode = 1;
		viewerControls.SetAnchorsPreset(Godot.Control.LayoutPreset.BottomWide);
		// The bar sits in a band from 80 to 30 pixels above the bottom edge, so it is 50 pixels
		// tall, matching the button height.
		viewerControls.OffsetBottom = -30f;
		viewerControls.OffsetTop = -80f;
		viewerControls.GrowHorizontal = Godot.Control.GrowDirection.Both;
		viewerControls.AddThemeConstantOverride("separation", 20);
		// Ensure it can receive input
		viewerControls.ProcessMode = ProcessModeEnum.Always; 
		_viewerUIContainer.AddChild(viewerControls);
		
		// Exit button - position it near top-left but below the profile pic (which is ~100px)
		var exitButton = new Godot.Button();
		exitButton.Text = "Exit Scene";
		exitButton.CustomMinimumSize = new Vector2(150, 50);
		exitButton.AddThemeFontSizeOverride("font_size", 18);
		exitButton.LayoutMode = 1;
		exitButton.SetAnchorsPreset(Godot.Control.LayoutPreset.TopLeft);
		// With a TopLeft anchor, the position is measured from the screen's top-left corner: 20
		// pixels in and 120 pixels down.
		exitButton.Position = new Vector2(20, 120); // Moved down to avoid profile pic overlap
		// Always processing keeps the exit button working after the physics toggle pauses the
		// scene tree.
		exitButton.ProcessMode = ProcessModeEnum.Always;
		exitButton.FocusMode = Godot.Control.FocusModeEnum.None; // Prevent keyboard focus
		exitButton.Pressed += ExitViewerModeDirectly;
		_viewerUIContainer.AddChild(exitButton);
		
		// Combined "Play/Pause" physics button, separate from the top bar
		_viewerPhysicsButton = new Button();
		// The initial label and colour follow the current physics state, so reopening the viewer
		// shows the right action.
		if (_isViewerPhysicsActive)
		{
			_viewerPhysicsButton.Text = "⏸ Pause Physics";
			_viewerPhysicsButton.AddThemeColorOverride("font_color", new Color(1.0f, 0.8f, 0.2f, 1.0f));
		}
		else
		{
			_viewerPhysicsButton.Text = "▶ Play Physics";
			_viewerPhysicsButton.AddThemeColorOverride("font_color", new Color(0.3f, 1.0f, 0.3f, 1.0f));
		}
		_viewerPhysicsButton.CustomMinimumSize = new Vector2(150, 50);
		_viewerPhysicsButton.AddThemeFontSizeOverride("font_size", 18);
		_viewerPhysicsButton.FocusMode = Godot.Control.FocusModeEnum.None; // Prevent keyboard focus
		_viewerPhysicsButton.Pressed += OnViewerPlayPressed;
		viewerControls.AddChild(_viewerPhysicsButton);
		
		// Camera button
		_viewerCameraButton = new Button();
		_viewerCameraButton.Text = "📷 Switch Cam";
		_viewerCameraButton.CustomMinimumSize = new Vector2(150, 50);
		_viewerCameraButton.AddThemeFontSizeOverride("font_size", 18);
		_viewerCameraButton.FocusMode = Godot.Control.FocusModeEnum.None; // Prevent keyboard focus
		_viewerCameraButton.Pressed += OnViewerCameraPressed;
		// Camera switching stays disabled when there is no scene camera. The press handler also
		// returns early in that case.
		_viewerCameraButton.Disabled = (_sceneCamera == null);
		viewerControls.AddChild(_viewerCameraButton);
		
		// Ensure mouse is free for UI interaction
		Input.MouseMode = Input.MouseModeEnum.Visible;
	}
	
	/// <summary>
	/// Toggles viewer physics. The tree pause, `_isPaused` and the AI state always follow the new
	/// flag together. The viewer buttons are set to process Always, so they still respond while the
	/// tree is paused.
	/// </summary>
	private void OnViewerPlayPressed()
	{
		_isViewerPhysicsActive = !_isViewerPhysicsActive;
		GetTree().Paused = !_isViewerPhysicsActive;
		_isPaused = !_isViewerPhysicsActive; // Update game state
		
		if (_isViewerPhysicsActive)
		{
			// The generator may be absent; AI is started regardless.
			if (_viewerSceneGenerator != null)
			{
				_viewerSceneGenerator.StartPhysics();
			}
			Global.Instance.AIManager.StartAI();
			_viewerPhysicsButton.Text = "⏸ Pause Physics";
			_viewerPhysicsButton.AddThemeColorOverride("font_color", new Color(1.0f, 0.8f, 0.2f, 1.0f));
		}
		else
		{
			Global.Instance.AIManager.StopAI();
			_viewerPhysicsButton.Text = "▶ Play Physics";
			_viewerPhysicsButton.AddThemeColorOverride("font_color", new Color(0.3f, 1.0f, 0.3f, 1.0f));
		}
	}
	
	private void OnViewerCameraPressed()
	{
		// The flag is only toggled when a scene camera exists, so it cannot drift out of step with
		// the active camera.
		if (_sceneCamera == null) return;
		
		_isViewerCameraActive = !_isViewerCameraActive;
		
		if (_isViewerCameraActive)
		{
			_sceneCamera.Current = true;
			_viewerCameraButton.Text = "👤 Player Cam";
		}
		else
		{
			// When the player camera is null, the scene camera stays current even though the label
			// changes.
			if (_camera != null)
			{
				_camera.Current = true;
			}
			_viewerCameraButton.Text = "📷 Scene Cam";
		}
	}
	
	private void UpdateViewToggleLabel()
	{
		if (_viewToggleButton == null) return;
		_viewToggleButton.Text = _cameraFocusScene ? "View Player" : "View Scene";
	}

	/// <summary>
	/// Builds one box around every VisualInstance3D under the root, searching depth-first. Each
	/// local box is only shifted by its node's global position; rotation and scale are not applied.
	/// </summary>
	private Aabb CalculateSceneBounds(Node root)
	{
		// `first` stays true until some box is taken, so the default-constructed Aabb never gets
		// merged into the result.
		Aabb bounds = new Aabb();
		bool first = true;

		foreach (Node child in root.GetChildren())
		{
			// Check for meshes
			if (child is VisualInstance3D visual)
			{
				if (first)
				{
					bounds = visual.GetAabb();
					// Transform to global space manually for children
					bounds.Position += visual.GlobalPosition;
					first = false;
				}
				else
				{
					Aabb childBounds = visual.GetAabb();
					childBounds.Position += visual.GlobalPosition;
					bounds = bounds.Merge(childBounds);
				}
			}

			// Recursive check
			Aabb childSceneBounds = CalculateSceneBounds(child);
			// A zero-size result from a subtree is treated as "nothing found" and is skipped.
			if (childSceneBounds.Size != Vector3.Zero)
			{
				if (first)
				{
					bounds = childSceneBounds;
					first = false;
				}
				else
				{
					bounds = bounds.Merge(childSceneBounds);
				}
			}
		}

		// Fallback if empty
		if (first)
		{
			return new Aabb(new Vector3(-5, 0, -5), new Vector3(10, 5, 10));
		}

		return bounds;
	}
	
	// Find the nearest dync (rigid body) to the player
	private Node3D FindNearestDyncToPlayer()
	{
		// Returns null when the player is not in the tree or the group is empty. On equal
		// distances the first node in group order wins.
		if (_player == null || !_player.IsInsideTree()) return null;
		
		// Get all dync nodes in the scene tree
		var dyncNodes = GetTree().GetNodesInGroup("dync_scene");
		Node3D nearest = null;
		float nearestDistance = float.MaxValue;
		
		foreach (var node in dyncNodes)
		{
			if (node is Node3D dync && GodotObject.IsInstanceValid(dync))
			{
				float distance = dync.GlobalPosition.DistanceTo(_player.GlobalPosition);
				if (distance < nearestDistance)
				{
					nearestDistance = distance;
					nearest = dync;
				}
			}
		}
		
		return nearest;
	}

	/// <summary>
	/// Runs only on Android and connects plugin signals at most once. `_playGamesInitialized`
	/// becomes true only after both signals are connected, so every early return leaves it false.
	/// </summary>
	private void InitializePlayGamesServices()
	{
		if (_playGamesInitialized)
		{
			return;
		}

		if (OS.GetName() != "Android")
		{
			return;
		}

		// This is set before the lookup, so a failed attempt is not repeated automatically from
		// the login handler.
		_playGamesInitAttempted = true;

		// Try to initialize using the GodotPlayGameServices autoload (when running as APK with the plugin)
		_playGamesAutoload = GetTree().Root.GetNodeOrNull<Node>("/root/GodotPlayGameServices");
		if (_playGamesAutoload != null)
		{
			// Call initialize() once on the autoload
			var initResult = _playGamesAutoload.Call("initialize");
			GD.Print($"[Home] Google Play Games initialize result (autoload): {initResult}");

			// Get the native Android plugin instance
			var pluginVariant = _playGamesAutoload.Get("android_plugin");
			// Anything that is not an object variant becomes null, which lets the singleton
			// fallback below run.
			_playGamesAndroidPlugin = pluginVariant.VariantType == Variant.Type.Object ? pluginVariant.AsGodotObject() : null;
		}

		// Fallback: Try native singleton if the autoload is missing (some setups might use it directly)
		if (_playGamesAndroidPlugin == null && Engine.HasSingleton(PlayGamesSingletonName))
		{
			GD.Print("[Home] Google Play Games autoload missing; trying singleton.");
			_playGamesAndroidPlugin = Engine.GetSingleton(PlayGamesSingletonName);
			if (_playGamesAndroidPlugin != null)
			{
				_playGamesAndroidPlugin.Call("initialize");
			}
		}

		if (_playGamesAndroidPlugin == null)
		{
			GD.Print("[Home] Google Play Games android plugin not available (probably running outside Android or plugin not bundled).");
			return;
		}

		// Connect plugin signals
		_playGamesAndroidPlugin.Connect("userAuthenticated", new Callable(this, nameof(OnPlayGamesAuthenticated)), 0);
		_playGamesAndroidPlugin.Connect("serverSideAccessRequested", new Callable(this, nameof(OnPlayGamesServerSideAccessRequested)), 0);

		_playGamesInitialized = true;

		// Check whether the user is already authenticated
		_playGamesAndroidPlugin.Call("isAuthenticated");
	}

	private void OnLoginPressed()
	{
		if (OS.GetName() != "Android")
		{
			GD.Print("[Home] Google Play Games login is only available on Android builds.");
			return;
		}

		// Initialization is only tried here if it was never attempted, for example when login is
		// pressed before startup ran it.
		if (!_playGamesInitialized && !_playGamesInitAttempted)
		{
			InitializePlayGamesServices();
		}

		if (_playGamesAndroidPlugin == null)
		{
			GD.Print("[Home] Google Play Games plugin not ready. Check that the plugin is enabled and included in the Android export.");
			return;
		}

		_playGamesAndroidPlugin.Call("signIn");
	}

	private void OnPlayGamesAuthenticated(bool isAuthenticated)
	{
		GD.Print($"[Home] Google Play Games authentication result: {isAuthenticated}");
		// A false result, or a missing plugin, clears the status label.
		if (isAuthenticated && _playGamesAndroidPlugin != null)
		{
			// Any failure while reading the name falls back to the generic logged-in text.
			try
			{
				// Try to update the UI with player name
				var nameResult = _playGamesAndroidPlugin.Call("getPlayerDisplayName");
				var playerName = nameResult.AsString();
				if (!string.IsNullOrEmpty(playerName) && _userStatusLabel != null)
				{
					_userStatusLabel.Text = $"Logged in as: {playerName}";
				}
				else if (_userStatusLabel != null)
				{
					_userStatusLabel.Text = "✓ Logged in";
				}
			}
			catch
			{
				// If getting player name fails, just show "Logged in"
				if (_userStatusLabel != null) _userStatusLabel.Text = "✓ Logged in";
			}
		}
		else if (_userStatusLabel != null)
		{
			_userStatusLabel.Text = "";
		}
	}

	private void OnPlayGamesServerSideAccessRequested(string token)
	{
		// Only the token length is logged; a null token logs 0.
		GD.Print($"[Home] Google Play Games server-side access token received (length {token?.Length ?? 0})");
	}

	/// <summary>
	/// Needs both the camera and the player; without them no lasso, rope or shatter objects are
	/// created. Each object is added to the tree before it is initialized.
	/// </summary>
	private void SetupLassoIndicator()
	{
		if (_camera == null || _player == null)
		{
			GD.PrintErr("[Home] Cannot setup lasso indicator: camera or player missing");
			return;
		}

		_lassoIndicator = new LassoTargetIndicator();
		if (_weapons != null) _weapons.SetLassoIndicator(_lassoIndicator);
		AddChild(_lassoIndicator);
		_lassoIndicator.Initialize(_camera, _player);
		
		// Create physical lasso rope
		_physicalLasso = new PhysicalLasso();
		AddChild(_physicalLasso);
		_physicalLasso.SetSegmentCount(8);
		_physicalLasso.SetSegmentLength(3.0f);
		_physicalLasso.SetRopeColor(new Color(1f, 0.8f, 0.2f, 1f));
		
		GD.Print("[Home] 🎯 Lasso target indicator and physical lasso initialized");
		
		// Initialize Shatter system
		_shatter = new Shatter();
		AddChild(_shatter);
		_shatter.Initialize(_camera, _player);

		// The player was set up before these existed, so it gets them now.
		_player.LassoIndicator = _lassoIndicator;
		_player.ShatterEffect = _shatter;
	}

	private void TogglePanel(PanelContainer panel)
	{
		panel.Visible = !panel.Visible;
	}

	private void OnApplyAICount()
	{
		// The cast truncates any fractional SpinBox value toward zero.
		int count = (int)_aiCountSpinBox.Value;
		
		// Check if we need to change anything
		if (count == Global.Instance.AIManager.ActiveAICount)
		{
			GD.Print($"[Home] AI count already at {count}");
			return;
		}
		
		GD.Print($"[Home] Changing AI count from {Global.Instance.AIManager.ActiveAICount} to {count}");
		
		// Set target count
		Global.Instance.AIManager.TargetAICount = count;
		
		// Spawn immediately based on new setting
		Global.Instance.AIManager.SpawnAI();
		
		// Reset AI learning state so old knowledge doesn't affect new AIs
		Global.Instance.AIManager.ResetInferenceStates();
	}

	private void OnTCPPortChanged(double value)
	{
		Global.TCPServerPort = (int)value;
		GD.Print($"[Home] 🔌 TCP Port updated: {Global.TCPServerPort}");
	}

	private void OnUDPPortChanged(double value)
	{
		Global.UDPServerPort = (int)value;
		GD.Print($"[Home] 🔌 UDP Port updated: {Global.UDPServerPort}");
	}

	private void OnTrainPressed()
	{
		if (Global.Instance != null && Global.Instance.AIManager != null)
		{
			GD.Print("[Home] 🎓 Starting synthetic training...");
			Global.Instance.AIManager.TrainSynthetic();
		}
		else
		{
			GD.PrintErr("[Home] ❌ Cannot train: Global AIManager not found!");
		}
	}

	private void OnClearAllAI()
	{
		// With no agents, the manager is not called and the SpinBox is left unchanged.
		if (Global.Instance.AIManager.ActiveAICount == 0)
		{
			_trainingStatsLabel.Text = "Status: No AI agents to clear";
			return;
		}
		
		GD.Print($"[Home] Clearing {Global.Instance.AIManager.ActiveAICount} AI cubes");
		Global.Instance.AIManager.ClearAI();
		_trainingStatsLabel.Text = "Status: All AI agents cleared";
		
		// Reset SpinBox value
		_aiCountSpinBox.Value = 0;
		
		GD.Print("[Home] All AI cleared");
	}

	/// <summary>
	/// Depth-first, pre-order search that returns the first match. A null or empty name matches any
	/// node of type T. Returns null when nothing matches.
	/// </summary>
	private T FindChildByType<T>(Node node, string name) where T : Node
	{
		foreach (var child in node.GetChildren())
		{
			if (child is T match && (string.IsNullOrEmpty(name) || child.Name == name))
				return match;
			var result = FindChildByType<T>(child, name);
			if (result != null) return result;
		}
		return null;
	}

	public override void _Input(InputEvent @event)
	{
		// Echo events are ignored, so holding P or H toggles only once per press.
		if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo)
		{
			if (keyEvent.Keycode == Key.P)
			{
				_isUIHidden = !_isUIHidden;
				ToggleUIVisibility(_isUIHidden);
				GD.Print($"[Home] UI {(_isUIHidden ? "hidden" : "visible")}");
			}
			else if (keyEvent.Keycode == Key.H)
			{
				_isPlayerHidden = !_isPlayerHidden;
				TogglePlayerVisibility(_isPlayerHidden);
				GD.Print($"[Home] Player visuals {(_isPlayerHidden ? "hidden" : "visible")}");
			}
		}
	}
	public override void _PhysicsProcess(double delta)
	{
		// Handle Enter Scene Camera Follow
		if (_isEnterSceneCameraActive && _camera != null && _player != null)
		{
			// Check if player or camera is invalid (e.g., game is closing)
			if (!GodotObject.IsInstanceValid(_camera) || !_camera.IsInsideTree() ||
				!GodotObject.IsInstanceValid(_player) || !_player.IsInsideTree())
			{
				_isEnterSceneCameraActive = false;
				return;
			}
			
			// The cinematic timeline is driven by accumulated physics delta. Shatter fires once at
			// 1 s, and the scene reloads at 4 s.
			_enterSceneCameraTimer += (float)delta;
			
			// Trigger Shatter at 1s
			if (_enterSceneCameraTimer >= 1.0f && !_hasShatteredForEnterScene)
			{
				_player.Shatter();
				_hasShatteredForEnterScene = true;
			}
			
			Vector3 targetPos = _player.GlobalPosition;
			// In Godot, -Z is forward, so `-backward` is +Z, which points behind the player. With
			// a scale of 5 and a lift of 3, the goal sits 5 units behind and 3 above.
			Vector3 backward = -_player.Basis.Z; // Player's facing direction; the camera goes opposite to it
			Vector3 up = _player.Basis.Y;
			
			// Standard third person camera offset
			Vector3 offset = (-backward * 5.0f) + (up * 3.0f);
			Vector3 goalCameraPos = targetPos + offset;
			
			// Smoothly move camera
			_camera.GlobalPosition = _camera.GlobalPosition.Lerp(goalCameraPos, (float)delta * 5.0f);
			
			// Keep looking at player
			if (_camera.GlobalPosition.DistanceTo(targetPos) > 0.1f) 
				_camera.LookAt(targetPos, up);
			
			// End condition: 4 seconds — transition into the scene viewer (no fade; instant reload)
			if (_enterSceneCameraTimer >= 4.0f)
			{
				_isEnterSceneCameraActive = false;
				// Trigger the transition
				Global.TargetSceneJson = _pendingSceneJson;
				_pendingSceneJson = "";
				
				GetTree().ReloadCurrentScene();
			}
			
			// While the cinematic plays, planet LOD, spawning, camera and AI physics are all
			// skipped.
			return; // Skip camera control logic
		}


		// Update planet LOD (only visible planets are updated)
		if (_proceduralGeneration?.PlanetManager != null)
		{
			// Collect player and AI positions
			_playerPositions.Clear();
			// This list is reused every frame and holds the player first, then every valid AI cube
			// in the tree.
			if (_player != null && GodotObject.IsInstanceValid(_player) && _player.IsInsideTree())
			{
				_playerPositions.Add(_player.GlobalPosition);
			}
			
			if (Global.Instance.AIManager != null)
			{
				foreach (var cube in Global.Instance.AIManager.AICubes)
				{
					if (cube != null && GodotObject.IsInstanceValid(cube) && cube.IsInsideTree())
					{
						_playerPositions.Add(cube.GlobalPosition);
					}
				}
			}
			
			// Update planets based on all entity positions
			if (_playerPositions.Count > 0)
			{
				_proceduralGeneration.PlanetManager.UpdatePlanets(_playerPositions);
			}
			
			// Update LOD based on player position and forward direction
			if (_player != null && GodotObject.IsInstanceValid(_player) && _player.IsInsideTree())
			{
				_proceduralGeneration.PlanetManager.UpdateLOD(_player.GlobalPosition, _player.Basis.Z);
			}
			
			// Manage Ship Spawning (check all entities)
			if (_player != null && GodotObject.IsInstanceValid(_player))
				ManageShipSpawning(_player.GlobalPosition);
			
			// Find closest planet to player (always update for physics, even when paused)
			if (Global.PlanetsGrid != null && _player != null && GodotObject.IsInstanceValid(_player))
			{
				Vector3 closestPlanetPosition = Vector3.Zero;
				float closestDistance = float.MaxValue;
				
				// Search through all planets, keeping the current center if none is close
				closestDistance = float.MaxValue;
				// Only planets closer than 1000 units can replace the current center. With none in
				// range, the lerp below targets the current value and the center stays put.
				closestPlanetPosition = _currentPlanetCenter;
				
				foreach (var cellData in Global.PlanetsGrid)
				{
					foreach (var planetData in cellData.Value)
					{
						float dist = _player.GlobalPosition.DistanceTo(planetData.Position);
						if (dist < closestDistance && dist < 1000f) // Only consider planets within 1000 units
						{
							closestDistance = dist;
							closestPlanetPosition = planetData.Position;
						}
					}
				}
				
				// Smoothly interpolate planet center for stability
				_currentPlanetCenter = _currentPlanetCenter.Lerp(closestPlanetPosition, (float)delta * 2.0f);
				
				// Update Teleport Menu with current location
				UpdateTeleportMenuLocation();
			}
		}
		
		// If paused, skip camera and AI updates
		if (_isPaused) return;
		
		// Update camera
		if (_isPossessionMode)
		{
			UpdatePossessionCamera(delta);
		}
		else
		{
			UpdateCamera(delta);
		}

		// Update AI physics
		Global.Instance.AIManager.UpdatePhysics(delta, _currentPlanetCenter);
	}

	private void UpdatePossessionCamera(double delta)
	{
		// An index outside the cube list leaves the camera where it is. A zero planet center is
		// read as "no planet", which gives world up.
		if (_possessionTargetIndex >= 0 && _possessionTargetIndex < Global.Instance.AIManager.AICubes.Count)
		{
			var cube = Global.Instance.AIManager.AICubes[_possessionTargetIndex];
			if (cube != null && GodotObject.IsInstanceValid(cube))
			{
				Vector3 targetPos = cube.GlobalPosition;
				Vector3 up = Vector3.Up;
				
				if (_currentPlanetCenter != Vector3.Zero)
					up = (targetPos - _currentPlanetCenter).Normalized();
				
				Vector3 backward = -cube.Basis.Z * 5.0f;
				Vector3 offset = backward + up * 3.0f;
				Vector3 cameraTarget = targetPos + offset;
				
				_camera.GlobalPosition = _camera.GlobalPosition.Lerp(cameraTarget, (float)delta * 5.0f);
				_camera.LookAt(targetPos, up);
			}
		}
	}

	/// <summary>
	/// Returns early while shatter or the enter-scene cinematic is animating. In scene focus mode,
	/// it falls back to player view when no dync can be found.
	/// </summary>
	private void UpdateCamera(double delta)
	{
		if (_camera == null || _player == null || !GodotObject.IsInstanceValid(_player)) return;
		
		// Don't update camera during shatter animation
		if (_shatter != null && _shatter.IsAnimating) return;
		// Don't update camera while Enter Scene cinematic is playing (avoids Vector3 NaN from LookAt with zero direction)
		if (_isEnterSceneCameraActive) return;
		
		if (_cameraFocusScene)
		{
			// Scene viewing mode - focus on nearest dync with smooth orbital camera
			// Update focused Dync (find nearest if current is invalid)
			if (_focusedDync == null || !GodotObject.IsInstanceValid(_focusedDync))
			{
				_focusedDync = FindNearestDyncToPlayer();
				if (_focusedDync == null)
				{
					// No dync found, fall back to player view
					_cameraFocusScene = false;
					UpdateViewToggleLabel();
				}
			}
			
			if (_focusedDync != null && GodotObject.IsInstanceValid(_focusedDync) && _focusedDync.IsInsideTree())
			{
				Vector3 dyncPosition = _focusedDync.GlobalPosition;
				
				// Calculate orbital position around the dync
				// Orbit around the dync in a circle, elevated above the planet
				float orbitSpeed = 2.0f;
				// The angle advances 0.2 rad per second, so a full orbit takes about 31 seconds.
				_cameraOrbitAngle += orbitSpeed * (float)delta * 0.1f;
				
				// Calculate up direction (away from planet center)
				Vector3 up = (_currentPlanetCenter != Vector3.Zero) 
					? (dyncPosition - _currentPlanetCenter).Normalized() 
					: Vector3.Up;
				
				// Calculate orbit plane perpendicular to up
				Vector3 orbitRight = up.Cross(Vector3.Forward).Normalized();
				// When up is nearly parallel to Forward, the cross product collapses, so Right is
				// used as the second axis instead.
				if (orbitRight.LengthSquared() < 0.001f)
					orbitRight = up.Cross(Vector3.Right).Normalized();
				Vector3 orbitForward = orbitRight.Cross(up).Normalized();
				
				// Calculate orbital offset
				float orbitX = Mathf.Sin(_cameraOrbitAngle) * _cameraOrbitDistance;
				float orbitZ = Mathf.Cos(_cameraOrbitAngle) * _cameraOrbitDistance;
				
				// Camera position: orbit around dync, elevated above planet
				Vector3 cameraOffset = (orbitRight * orbitX) + (orbitForward * orbitZ) + (up * _cameraOrbitHeight);
				Vector3 cameraTargetPosition = dyncPosition + cameraOffset;
				
				// Smooth camera movement
				_camera.Position = _camera.Position.Lerp(cameraTargetPosition, (float)delta * 5.0f);
				
				// Always look at the dync (center of orbit)
				if (_camera.Position.DistanceTo(dyncPosition) > 0.1f && _camera.IsInsideTree())
				{
					_camera.LookAt(dyncPosition, up);
				}
			}
		}
		else
		{
			// Player viewing mode - third person behind player
			float distance = 10f;
			float height = 5f;
			
			// Direction from player to camera (behind the player)
			Vector3 backward = -_player.Basis.Z * distance;
			Vector3 up = _player.Basis.Y * height;
			
			// Camera target position
			Vector3 cameraTargetPosition = _player.GlobalPosition + backward + up;
			
			// Smoothly move camera to target position
			_camera.Position = _camera.Position.Lerp(cameraTargetPosition, (float)delta * 5.0f);
			
			// Calculate distance between camera and player
			float distanceToPlayer = _camera.Position.DistanceTo(_player.GlobalPosition);
			
			// Use a valid up vector for LookAt
			Vector3 lookUp = _player.Basis.Y;
			// A degenerate player basis falls back to world up, so LookAt always receives a usable
			// up vector.
			if (lookUp.LengthSquared() < 0.001f)
			{
				lookUp = Vector3.Up;
			}
			
			// Always look at the player (only if positions are significantly different to avoid Vector3 NaN error)
			if (distanceToPlayer > 0.5f && !_camera.Position.IsEqualApprox(_player.GlobalPosition))
			{
				_camera.LookAt(_player.GlobalPosition, lookUp);
			}
		}
	}

	/// <summary>
	/// Spawning uses hysteresis. Content spawns when any tracked entity is within 1200 units and
	/// despawns only once all of them are beyond 1500, so between 1200 and 1500 the current state
	/// is kept. Planets without a live node are skipped.
	/// </summary>
	private void ManageShipSpawning(Vector3 playerPosition)
	{
		if (_proceduralGeneration?.PlanetManager == null || Global.PlanetsGrid == null) return;

		float closestPlanetDist = float.MaxValue;
		Planet closestPlanetNode = null;

		// Iterate through all planets in the universe to manage dynamic objects (ships)
		foreach (var kvp in Global.PlanetsGrid)
		{
			foreach (var planetData in kvp.Value)
			{
				Planet planetNode = FindPlanetNodeByPosition(planetData.Position);
				
				if (planetNode == null || !GodotObject.IsInstanceValid(planetNode))
				{
					continue;
				}

				// Track closest planet to player
				float dist = playerPosition.DistanceTo(planetData.Position);
				if (dist < closestPlanetDist)
				{
					closestPlanetDist = dist;
					closestPlanetNode = planetNode;
				}

				bool shouldSpawn = false;
				
				// Use _playerPositions list, which contains player and all AIs
				if (_playerPositions != null)
				{
					foreach (var entityPos in _playerPositions)
					{
						if (entityPos.DistanceTo(planetData.Position) < 1200f)
						{
							shouldSpawn = true;
							break;
						}
					}
				}
				else
				{
					// Fallback to player distance if list not populated (unlikely)
					if (dist < 1200f) shouldSpawn = true;
				}

				// Biome 1 gets fire effects instead of trees. For every other biome, an already
				// spawned planet re-applies the vegetation setting on each call, so a toggle takes
				// effect on its next pass.
				if (shouldSpawn)
				{
					if (!planetNode.HasSpawnedObjects)
					{
						planetNode.SpawnShip();
						// Fire effects for biome type 1, otherwise vegetation if enabled
						if (planetNode.BiomeType == 1) planetNode.EnableFireEffects();
						else if (Global.IsVegetationEnabled) planetNode.EnableTrees();
						planetNode.EnableCheckpointBubbles();
					}
					else
					{
						// Toggle vegetation if already spawned
						if (planetNode.BiomeType != 1)
						{
							if (Global.IsVegetationEnabled) planetNode.EnableTrees();
							else planetNode.DisableTrees();
						}

					}
				}
				else
				{
					bool shouldKeepSpawned = false;
					if (_playerPositions != null)
					{
						foreach (var sourcePos in _playerPositions)
						{
							if (sourcePos.DistanceTo(planetData.Position) < 1500f)
							{
								shouldKeepSpawned = true;
								break;
							}
						}
					}
					else
					{
						if (dist < 1500f) shouldKeepSpawned = true;
					}

					if (!shouldKeepSpawned && planetNode.HasSpawnedObjects)
					{
						planetNode.DespawnShip();
						if (planetNode.BiomeType == 1) planetNode.DisableFireEffects();
						planetNode.DisableTrees();
						planetNode.DisableCheckpointBubbles();
					}
				}
			}
		}
	}

	private void OnSettingsMenuButtonPressed()
	{
		ShowPanel(_settingsPanel);
	}

	private void OnExitButtonPressed()
	{
		GD.Print("[Home] Exit button pressed. Quitting game...");
		GetTree().Quit();
	}

	private void OnSettingsCloseButtonPressed()
	{
		ShowPanel(_mainMenuPanel);
	}

	private void OnVegetationToggled(bool enabled)
	{
		// The spawn pass runs immediately so visible planets pick up the new vegetation setting
		// without waiting for movement.
		Global.IsVegetationEnabled = enabled;
		GD.Print($"[Home] 🌿 Vegetation Enabled: {Global.IsVegetationEnabled}");

		// Trigger immediate update of visible planets
		if (_player != null)
		{
			ManageShipSpawning(_player.GlobalPosition);
		}
	}

	private void OnMaxPlanetsChanged(double value)
	{
		int maxPlanets = (int)value;
		
		// Update label immediately
		_maxPlanetsValueLabel.Text = maxPlanets.ToString();
		
		if (_proceduralGeneration?.PlanetManager != null)
		{
			_proceduralGeneration.PlanetManager.MaxVisiblePlanets = maxPlanets;
			
			_maxPlanetsValueLabel.Text = maxPlanets.ToString();
			
			if (_player != null)
			{
				// Planets are re-evaluated right away using only the player's position, so the new
				// limit shows at once.
				_proceduralGeneration.PlanetManager.UpdatePlanets(new List<Vector3> { _player.GlobalPosition });
			}
		}
	}

	// ============================================
	// PLAY/PAUSE METHODS
	// ============================================

	private void OnPlayPressed()
	{
		_isPaused = false;
		_playButton.Disabled = true;
		_pauseButton.Disabled = false;
		
		// Resume game - restore AI movement
		Global.Instance.AIManager.StartAI();
		
		// Restore normal time scale
		Engine.TimeScale = 1.0;
		
		UpdateUI();
	}

	private void OnPausePressed()
	{
		// Pausing sets the tree pause, stops the AI, drops the time scale to 5%, and saves the
		// player position when a valid player exists.
		_isPaused = true;
		_playButton.Disabled = false;
		_pauseButton.Disabled = true;
		
		// Use SceneTree.Paused to immediately freeze all physics processing
		GetTree().Paused = true;
		
		// Pause game - stop AI movement and freeze everything
		Global.Instance.AIManager.StopAI();
		
		// Slow down time scale to minimize any remaining physics calculations
		Engine.TimeScale = 0.05; // 5% of normal speed
		
		// Save player position when pausing
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			Global.SavePlayerPosition(_player.GlobalPosition);
			GD.Print("[Home] 💾 Player position saved on pause");
		}
		
		UpdateUI();
	}
}
