using Godot;
using System;
using System.Collections.Generic;

public partial class Home : Node3D
{
	private void OnReloadPressed()
	{
		if (_reloadInProgress)
		{
			GD.Print("[Home] ⚠️ Reload already in progress, ignoring...");
			return;
		}

		_reloadInProgress = true;
		GD.Print("[Home] 🔥 NUKING EVERYTHING...");

		// STEP 1: Clear the brain! This stops rewards from firing at dead cubes
		Global.Instance.AIManager.ClearAI();

		// STEP 2: Nuke the player FIRST (it resets immediately, but just in case)
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			_player.QueueFree();
		}
		_player = null;

		// STEP 3: Nuke EVERYTHING except UI and procedural generation
		var childrenToNuke = new List<Node>();
		// GetChildren returns a snapshot, and every freeing is queued, so nodes leave the tree
		// only at the end of the frame; collecting into a list first keeps the freeing pass apart
		// from the filtering pass.
		foreach (var child in GetChildren())
		{
			// Skip UI
			if (child.Name == "UI") continue;
			// Skip the PlanetParent (procedural generation handles its own Terraform tree)
			if (child == _proceduralGeneration) continue;

			if (GodotObject.IsInstanceValid(child))
			{
				childrenToNuke.Add(child);
			}
		}

		foreach (var child in childrenToNuke)
		{
			if (GodotObject.IsInstanceValid(child))
			{
				child.QueueFree();
			}
		}

		// STEP 4: Clear references
		_currentPlanet = null;

		// STEP 5: Reset the trainer so it starts FRESH next time
		Global.Instance.AIManager.ResetTrainerState();

		// STEP 6: Set paused state
		_isPaused = true;
		_playButton.Disabled = false;
		_pauseButton.Disabled = true;

		// STEP 7: Regenerate player and generators
		GD.Print("[Home] 💥 Regenerating player and generators...");
		CreatePlayerAndGenerators();

		// STEP 8: WAIT, then spawn and wake up AI cubes
		CallDeferred(nameof(FinishReloadAndWakeAI));

		// STEP 9: Update UI
		UpdateUI();

		GD.Print("[Home] ✨ Scene completely nuked and rebuilt!");
	}

	private void FinishReloadAndWakeAI()
	{
		// The flag clears only here, so a second reload press in the same frame as the first is
		// ignored rather than freeing the newly built player.
		_reloadInProgress = false;
		// NOW start the AI - after player and world are set up
		Global.Instance.AIManager.StartAI();

		int aiCount = Global.Instance.AIManager.ActiveAICount;
		if (aiCount > 0)
		{
			GD.Print($"[Home] 🤖 {aiCount} AI cubes awakened and ready!");
		}
		else
		{
			GD.PrintErr("[Home] ⚠️ No AI cubes found after reload!");
		}

		GD.Print("[Home] 🎉 Reload complete!");
	}


	private void UpdateUI()
	{
		// UI visibility is now controlled by ShowPanel()
		// This method is kept for compatibility but does nothing
	}

	private void OnAutoSaveTimerTimeout()
	{
		// Auto-save player position when timer times out
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			Global.SavePlayerPosition(_player.GlobalPosition);
		}
	}

	/// <summary>
	/// Spawn a colored portal effect at the given position (for AI cube summoning).
	/// </summary>
	public void SpawnPortalEffect(Vector3 position, Color color)
	{
		var portal = new PortalEffect();
		portal.SetColor(color);
		portal.SetLifetime(2.0f); // Long lasting for AI visibility
		AddChild(portal);
		// Position is set after AddChild because GlobalPosition needs the node to be in the tree.
		portal.GlobalPosition = position;

		GD.Print($"[Home] ✨ Spawned portal at {position}");
	}

	/// <summary>
	/// Play a sound effect from audio file name at a 3D position.
	/// </summary>
	private void PlayLassoSound(string soundName, Vector3 position)
	{
		var audioPlayer = new AudioStreamPlayer3D();
		audioPlayer.Stream = GD.Load<AudioStream>($"res://assets/audio/{soundName}.mp3");
		audioPlayer.MaxDistance = 50.0f;
		audioPlayer.Autoplay = true;

		AddChild(audioPlayer);
		audioPlayer.GlobalPosition = position;

		// Auto-cleanup when sound finishes
		audioPlayer.Finished += () => audioPlayer.QueueFree();

		GD.Print($"[Home] 🔊 Playing lasso sound: {soundName}");
	}

	private void SetupDebugToggleAction()
	{
		// Create "toggle_debug_logs" input action if it doesn't exist
		if (!InputMap.HasAction("toggle_debug_logs"))
		{
			// 0.2 is the action's deadzone; the event is bound by both keycode and physical
			// keycode so it matches whatever the keyboard layout is.
			InputMap.AddAction("toggle_debug_logs", 0.2f);
			var keyEvent = new InputEventKey();
			keyEvent.Keycode = Key.F10;
			keyEvent.PhysicalKeycode = Key.F10; // Use physical keycode for layout independence
			InputMap.ActionAddEvent("toggle_debug_logs", keyEvent);
		}
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		// Handle F10 key press directly (more reliable than input actions)
		// Check both keycode and physical_keycode for platform compatibility
		if (@event is InputEventKey keyEvent && (keyEvent.Keycode == Key.F10 || keyEvent.PhysicalKeycode == Key.F10) && keyEvent.Pressed && !keyEvent.Echo)
		{
			ToggleDebugLogs();
			return;
		}
		else if (@event is InputEventAction action && action.Action == "toggle_debug_logs" && action.Pressed)
		{
			// Fallback: also handle the input action
			ToggleDebugLogs();
			return;
		}
		// Check Shatter (Enter key)
		else if (@event is InputEventKey spaceEvent)
		{
			if (spaceEvent.Keycode == Key.Enter && spaceEvent.Pressed && !spaceEvent.Echo)
			{
				if (_isPossessionMode)
				{
					PossessTarget();
				}
				else
				{
					_shatter?.Trigger();
				}
				return;
			}
		}

		// Cube Cycling (Tab key)
		if (@event is InputEventKey pKeyEvent)
		{
			if (pKeyEvent.Keycode == Key.Tab && pKeyEvent.Pressed && !pKeyEvent.Echo)
			{
				// Check Split Screen First
				if (_aiSplitScreenManager != null && _aiSplitScreenManager.IsActive)
				{
					// Cycle split screen: select the next cube, wrapping around
					if (_possessionTargetIndex == -1) _possessionTargetIndex = 0;
					else
					{
						_possessionTargetIndex++;
						// Wraps to 0 past the last cube; with an empty list the index becomes 0
						// and PossessTarget returns early because of its range check.
						if (_possessionTargetIndex >= Global.Instance.AIManager.AICubes.Count) _possessionTargetIndex = 0;
					}

					PossessTarget();
					_aiSplitScreenManager.HighlightScreen(_possessionTargetIndex);
				}
				else
				{
					TogglePossessionMode();
				}
				return;
			}
		}

		// Cycle targets in possession mode (Left / Right Arrows)
		if (_isPossessionMode && @event is InputEventKey keyEvent2 && keyEvent2.Pressed && !keyEvent2.Echo)
		{
			if (keyEvent2.Keycode == Key.Right) CyclePossessionTarget(1);
			if (keyEvent2.Keycode == Key.Left) CyclePossessionTarget(-1);
		}
	}

	private void TogglePossessionMode()
	{
		_isPossessionMode = !_isPossessionMode;
		GD.Print($"[Home] Possession Mode: {_isPossessionMode}");
		if (_isPossessionMode)
		{
			if (Global.Instance.AIManager.AICubes.Count == 0)
				_possessionTargetIndex = -1; // Select Main
			else
				_possessionTargetIndex = 0;
		}
		else
		{
			_possessionTargetIndex = -1;
		}
	}

	private void CyclePossessionTarget(int direction)
	{
		var cubes = Global.Instance.AIManager.AICubes;
		if (cubes.Count == 0) return;

		_possessionTargetIndex += direction;
		// Wraps in both directions; for example, with 3 cubes, Left from 0 goes to 2 and Right
		// from 2 goes to 0.
		if (_possessionTargetIndex >= cubes.Count) _possessionTargetIndex = 0;
		if (_possessionTargetIndex < 0) _possessionTargetIndex = cubes.Count - 1;

		GD.Print($"[Home] Possession Target: {_possessionTargetIndex} ({cubes[_possessionTargetIndex].Name})");
	}

	private void PossessTarget()
	{
		// -1 (the main player) or an index left stale by a shrinking list is ignored here, so
		// Enter or Tab does nothing in those cases.
		if (_possessionTargetIndex < 0 || _possessionTargetIndex >= Global.Instance.AIManager.AICubes.Count) return;

		// A list entry that is not a Player cannot be possessed and is skipped quietly.
		var target = Global.Instance.AIManager.AICubes[_possessionTargetIndex] as Player;
		if (target == null) return;

		GD.Print($"[Home] 👻 Possessing {target.Name}!");

		// 1. Current player becomes AI
		if (_player != null)
		{
			_player.IsUserControlled = false;
			// In split screen the AI list is left unchanged, so each index keeps matching the
			// screen and camera that HighlightScreen and GetCameraForAgent use.
			if (_aiSplitScreenManager == null || !_aiSplitScreenManager.IsActive)
			{
				Global.Instance.AIManager.AICubes.Add(_player);
			}
		}

		// Remove target from AI list ONLY if NOT in split screen (so AI leaves it alone)
		if (_aiSplitScreenManager == null || !_aiSplitScreenManager.IsActive)
		{
			// This runs after _player was appended, which goes to the end of the list, so
			// _possessionTargetIndex still points at the target when it is removed.
			Global.Instance.AIManager.AICubes.RemoveAt(_possessionTargetIndex);
		}

		// 2. Set new player
		_player = target;
		_player.IsUserControlled = true;

		// 3. Re-initialize player with current components
		Camera3D setupCam = _camera;

		// Check for split screen camera
		if (_aiSplitScreenManager != null && _aiSplitScreenManager.IsActive)
		{
			// If we are in split screen, use the camera already assigned to this agent
			var cam = _aiSplitScreenManager.GetCameraForAgent(_possessionTargetIndex);
			if (cam != null) setupCam = cam;
		}

		// Setup is called again because the possessed cube did not receive the UI, weapons or
		// camera while it was AI controlled.
		_player.Setup(_proceduralGeneration?.PlanetManager, _mobileTouchUI, _weapons, setupCam);
		_player.LassoIndicator = _lassoIndicator;
		_player.ShatterEffect = _shatter;

		// Update weapons and lasso indicator to target new cube
		if (_weapons != null) _weapons.Setup(this, _player);
		if (_lassoIndicator != null) _lassoIndicator.Initialize(setupCam, _player);

		// Reset possession mode logic
		// If in split screen, stay in possession mode context so we can cycle back to main
		if (_aiSplitScreenManager == null || !_aiSplitScreenManager.IsActive)
		{
			_isPossessionMode = false;
			_possessionTargetIndex = -1;
		}
	}

	private void ToggleDebugLogs()
	{
		bool isEnabled = !Global.DebugLogsEnabled;
		Global.SetDebugLogs(isEnabled);
		GD.PrintErr($"[DebugLogs] {(isEnabled ? "ENABLED" : "DISABLED")} (toggle with {Key.F10})");
	}

	private void OnEnableTCPPossessionPressed()
	{
		if (Global.Instance.IsPossessionServerRunning)
		{
			Global.Instance.StopPossessionServer();
			_enableTCPPossessionButton.Text = "Enable Possession";
		}
		else
		{
			Global.Instance.StartPossessionServer();
			// Find IP
			string ip = "Unknown";
			foreach (var address in IP.GetLocalAddresses())
			{
				// Simple filter for non-loopback IPv4 addresses
				if (address.Contains(".") && !address.Contains(":") && address != "127.0.0.1")
				{
					ip = address;
					break;
				}
			}
			_enableTCPPossessionButton.Text = $"Stop Possession ({ip})";
		}
	}

	private void OnFindPossessionPressed()
	{
		// The client is created once and then reused; if it was freed, it is loaded again on the
		// next press.
		if (_possessionClient == null || !GodotObject.IsInstanceValid(_possessionClient))
		{
			var clientScene = GD.Load<PackedScene>("res://scenes/possession_client.tscn");
			if (clientScene != null)
			{
				_possessionClient = clientScene.Instantiate<PossessionClient>();
				GetNode("UI").AddChild(_possessionClient);

				// Set reference for history button
				if (_teleportMenu != null)
				{
					_teleportMenu.SetPossessionClient(_possessionClient);
				}

				// Closing the client brings back the training panel that was hidden below.
				_possessionClient.OnClose += () =>
				{
					if (_trainingPanel != null) _trainingPanel.Visible = true;
				};
			}
			else
			{
				GD.PrintErr("[Home] ❌ Failed to load PossessionClient scene!");
				// Returns before the visibility lines because _possessionClient is still null at
				// this point.
				return;
			}
		}

		_possessionClient.Visible = true;
		if (_trainingPanel != null) _trainingPanel.Visible = false;
	}

	private void OnSplitScreenPressed()
	{
		if (_aiSplitScreenManager != null)
		{
			_aiSplitScreenManager.ToggleSplitScreen(!_aiSplitScreenManager.IsActive);
		}
	}

	private void OnToggleAIPressed()
	{
		Global.IsAIEnabled = !Global.IsAIEnabled;
		UpdateToggleAIButtonState();
		GD.Print($"[Home] AI Enabled: {Global.IsAIEnabled}");
	}

	private void UpdateToggleAIButtonState()
	{
		if (_toggleAIButton != null)
		{
			_toggleAIButton.Text = Global.IsAIEnabled ? "🤖 Disable AI" : "🤖 Enable AI";
			// Style it to look distinguishable
			_toggleAIButton.Modulate = Global.IsAIEnabled ? new Color(1, 0.6f, 0.6f) : new Color(0.6f, 1, 0.6f); // Red if enabled (Action to disable), Green if disabled (Action to enable)
		}
	}

	public override void _Process(double delta)
	{
		base._Process(delta);

		// Update split screen cameras if active
		if (_aiSplitScreenManager != null && _aiSplitScreenManager.IsActive)
		{
			_aiSplitScreenManager.UpdateCameras();

			// Allow exiting with ESC
			if (Input.IsActionJustPressed("ui_cancel"))
			{
				_aiSplitScreenManager.ToggleSplitScreen(false);
			}
		}
	}

	private void OnLODDistanceChanged(double value)
	{
		// Update LOD distance in real-time
		if (_proceduralGeneration?.PlanetManager != null)
		{
			_proceduralGeneration.PlanetManager.UpdateLODDistance((float)value);
		}

		// Update label
		if (_lodDistanceValueLabel != null)
		{
			// Shown as a whole number, so 123.6 appears as "124".
			_lodDistanceValueLabel.Text = value.ToString("F0");
		}
	}

	private void OnAIStatusUpdated(string status)
	{
		// Update training stats label without rebuilding entire buffer
		if (_trainingStatsLabel != null && GodotObject.IsInstanceValid(_trainingStatsLabel))
		{
			_trainingStatsLabel.Text = status;
		}
	}

	public override void _ExitTree()
	{
		// Unsubscribe from AI status updates
		if (Global.Instance != null && Global.Instance.AIManager != null)
		{
			// Unsubscribing stops the AI manager, which outlives this scene, from calling into a
			// freed Home.
			Global.Instance.AIManager.OnStatusUpdated -= OnAIStatusUpdated;
		}

		// During teardown the player may already have left the tree, and reading GlobalPosition
		// would then fail, so the save is skipped in that case.
		if (_player != null && GodotObject.IsInstanceValid(_player) && _player.IsInsideTree())
		{
			Global.SavePlayerPosition(_player.GlobalPosition);
			GD.Print("[Home] 💾 Player position saved on exit");
		}
		// Save AI Neural Network
		Global.Instance.AIManager.SaveModel();
	}

	private void ShowPanel(Control panelToShow)
	{
		bool anyPanelVisible = false;
		foreach (var panel in _allPanels)
		{
			if (panel != null)
			{
				// A null argument hides every panel, which is how CloseAllPanels works; the touch
				// controls show only while no panel is visible.
				bool shouldShow = (panel == panelToShow);
				panel.Visible = shouldShow;
				if (shouldShow) anyPanelVisible = true;
			}
		}
		if (_menuBackgroundOverlay != null) _menuBackgroundOverlay.Visible = anyPanelVisible;
		if (_mobileTouchUI != null) _mobileTouchUI.Visible = !anyPanelVisible;
	}

	private void CloseAllPanels()
	{
		ShowPanel(null);
	}

	private void OnLODTowerToggled(bool pressed)
	{
		Global.LODTowerEnabled = pressed;
		// Saved before PlanetManager is refreshed, so the setting persists even when no planet
		// exists yet.
		Global.SaveSettings();
		GD.Print($"[Home] LOD Tower set to {pressed}");
		if (_proceduralGeneration?.PlanetManager != null)
		{
			_proceduralGeneration.PlanetManager.UpdateLODSettings();
		}
	}

	private void OnLODGridToggled(bool pressed)
	{
		Global.LODGridEnabled = pressed;
		Global.SaveSettings();
		GD.Print($"[Home] LOD Grid set to {pressed}");
		if (_proceduralGeneration?.PlanetManager != null)
		{
			_proceduralGeneration.PlanetManager.UpdateLODSettings();
		}
	}
}
