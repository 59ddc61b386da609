/*
 * Builds a teleport panel entirely in code and moves the player either to typed world coordinates
 * or to the spawn point of a typed planet grid cell. _Ready removes any existing children, loads
 * saved slots from a JSON file, then builds three columns and wires the button handlers.
 * Initialize or SetPlayer must supply the player before any teleport or save does anything, and
 * Initialize and ToggleVisibility also refill the inputs from the player's current position. Every
 * teleport path goes through TeleportTo, which uses the possession client while the player is
 * possessing. Saved slots live in _saveData and are written back to disk after each Save press.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

public partial class TeleportMenu : PanelContainer
{
	private Player _player;
	private Label _currentPlanetLabel;
	
	// World Coordinate Inputs
	private LineEdit _planetXInput;
	private LineEdit _planetYInput;
	private LineEdit _planetZInput;
	private Button _teleportButton;

	// Planet Grid Inputs
	private LineEdit _gridXInput;
	private LineEdit _gridYInput;
	private LineEdit _gridZInput;
	private Button _teleportPlanetButton;

	private Button _closeButton;

	// Save Slot UI
	private Label[] _worldSlotLabels = new Label[3];
	private Label[] _planetSlotLabels = new Label[3];
	
	/// <summary>
	/// Serialized with System.Text.Json default settings, so the JSON keys are these property names
	/// as written. Each list entry is either null for an empty slot or a three-element array
	/// holding x, y and z.
	/// </summary>
	private class TeleportSaveData
	{
		public List<float[]> WorldPositions { get; set; } = new();
		public List<int[]> PlanetGrids { get; set; } = new();
	}
	private TeleportSaveData _saveData = new();
	private const string SaveFilePath = "user://teleport_saves.json";

	/// <summary>
	/// Optional; while it is null, TeleportTo always moves the player directly.
	/// </summary>
	private PossessionClient _possessionClient;

	public override void _Ready()
	{
		// Clean up existing UI
		foreach (var child in GetChildren()) child.QueueFree();
		
		// Must run before the slot rows are built, because CreateSavedSlotUI reads _saveData for
		// each label's text.
		LoadData();

		SetAnchorsPreset(LayoutPreset.Center);
		CustomMinimumSize = new Vector2(800, 500); // Taller RECT

		var mainVBox = new VBoxContainer();
		mainVBox.Name = "MainVBox";
		mainVBox.SetAnchorsPreset(LayoutPreset.FullRect);
		mainVBox.AddThemeConstantOverride("separation", 20);
		AddChild(mainVBox);

		// --- Header (Title + Close Button) ---
		var header = new HBoxContainer();
		mainVBox.AddChild(header);

		var title = new Label();
		title.Text = "Teleport Menu";
		title.AddThemeFontSizeOverride("font_size", 24);
		title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		title.HorizontalAlignment = HorizontalAlignment.Center;
		header.AddChild(title);

		_closeButton = new Button();
		_closeButton.Text = " X ";
		_closeButton.Pressed += OnClosePressed;
		header.AddChild(_closeButton);

		// --- Content Columns ---
		var contentHBox = new HBoxContainer();
		contentHBox.SizeFlagsVertical = SizeFlags.ExpandFill;
		contentHBox.AddThemeConstantOverride("separation", 20);
		mainVBox.AddChild(contentHBox);

		// [COL 1] World Coordinates
		var colWorld = new VBoxContainer();
		colWorld.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		colWorld.SizeFlagsVertical = SizeFlags.ExpandFill;
		contentHBox.AddChild(colWorld);
		
		var lblWorld = new Label();
		lblWorld.Text = "World Coordinates";
		lblWorld.HorizontalAlignment = HorizontalAlignment.Center;
		lblWorld.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 1f)); // Light Blue
		colWorld.AddChild(lblWorld);

		var worldGrid = new GridContainer();
		worldGrid.Columns = 2;
		worldGrid.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
		colWorld.AddChild(worldGrid);

		_planetXInput = CreateInputRow(worldGrid, "X:");
		_planetYInput = CreateInputRow(worldGrid, "Y:");
		_planetZInput = CreateInputRow(worldGrid, "Z:");

		_teleportButton = new Button();
		_teleportButton.Text = "Teleport to World Coords";
		_teleportButton.CustomMinimumSize = new Vector2(200, 40);
		_teleportButton.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
		_teleportButton.Pressed += OnTeleportPressed;
		colWorld.AddChild(_teleportButton);

		// [COL 2] Saved Locations
		var colSaved = new VBoxContainer();
		colSaved.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		colSaved.SizeFlagsVertical = SizeFlags.ExpandFill;
		contentHBox.AddChild(colSaved);
		
		var lblSaved = new Label();
		lblSaved.Text = "Saved Locations";
		lblSaved.HorizontalAlignment = HorizontalAlignment.Center;
		lblSaved.AddThemeColorOverride("font_color", new Color(0.7f, 1f, 0.7f)); // Light Green
		colSaved.AddChild(lblSaved);
		
		colSaved.AddChild(new HSeparator());

		var lblSavedWorld = new Label();
		lblSavedWorld.Text = "World Positions";
		lblSavedWorld.HorizontalAlignment = HorizontalAlignment.Center;
		colSaved.AddChild(lblSavedWorld);

		// The loop value is passed into CreateSavedSlotUI as a parameter, so each row's button
		// lambdas capture their own index rather than the shared loop variable.
		for(int i=0; i<3; i++) CreateSavedSlotUI(colSaved, i, true);

		colSaved.AddChild(new HSeparator());
		
		var lblSavedGrid = new Label();
		lblSavedGrid.Text = "Planet Grids";
		lblSavedGrid.HorizontalAlignment = HorizontalAlignment.Center;
		colSaved.AddChild(lblSavedGrid);

		for(int i=0; i<3; i++) CreateSavedSlotUI(colSaved, i, false);

		// [COL 3] Planets
		var colPlanets = new VBoxContainer();
		colPlanets.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		colPlanets.SizeFlagsVertical = SizeFlags.ExpandFill;
		contentHBox.AddChild(colPlanets);

		var lblGrid = new Label();
		lblGrid.Text = "Planet Grid Coordinates";
		lblGrid.HorizontalAlignment = HorizontalAlignment.Center;
		lblGrid.AddThemeColorOverride("font_color", new Color(1f, 0.7f, 0.7f)); // Light Red
		colPlanets.AddChild(lblGrid);

		var gridGrid = new GridContainer();
		gridGrid.Columns = 2;
		gridGrid.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
		colPlanets.AddChild(gridGrid);

		_gridXInput = CreateInputRow(gridGrid, "Grid X:");
		_gridYInput = CreateInputRow(gridGrid, "Grid Y:");
		_gridZInput = CreateInputRow(gridGrid, "Grid Z:");

		_teleportPlanetButton = new Button();
		_teleportPlanetButton.Text = "Teleport to Planet Grid";
		_teleportPlanetButton.CustomMinimumSize = new Vector2(200, 40);
		_teleportPlanetButton.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
		_teleportPlanetButton.Pressed += OnTeleportPlanetPressed;
		colPlanets.AddChild(_teleportPlanetButton);

		// Info Footer
		var limitListInfo = new Label();
		limitListInfo.Text = "Grid Limits (Planets Count):\nSafe Zone (+/- 1000): ~8 Billion Planets\nJitter Zone (+/- 1250): ~15 Billion Planets\nBroken Zone (> +/- 12500): Physics Breakdown";
		limitListInfo.HorizontalAlignment = HorizontalAlignment.Center;
		limitListInfo.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 0.7f));
		limitListInfo.AddThemeFontSizeOverride("font_size", 12);
		mainVBox.AddChild(limitListInfo);

		// Current Raw Info
		var infoPanel = new PanelContainer();
		mainVBox.AddChild(infoPanel);

		_currentPlanetLabel = new Label();
		_currentPlanetLabel.Text = "Current Location: ...";
		_currentPlanetLabel.HorizontalAlignment = HorizontalAlignment.Center;
		_currentPlanetLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		infoPanel.AddChild(_currentPlanetLabel);
		
		GD.Print("[TeleportMenu] 🚀 Initialized with new UI");
	}

	/// <summary>
	/// Adds a label and then an input as two cells, so in a two-column GridContainer each call
	/// forms exactly one row. Inputs start at "0".
	/// </summary>
	private LineEdit CreateInputRow(Container parent, string labelText)
	{
		var lbl = new Label();
		lbl.Text = labelText;
		parent.AddChild(lbl);

		var input = new LineEdit();
		input.CustomMinimumSize = new Vector2(100, 0);
		input.Text = "0";
		parent.AddChild(input);
		return input;
	}

	/// <summary>
	/// UpdateCurrentLocation writes to the input fields, so this should be called after _Ready has
	/// created them.
	/// </summary>
	public void Initialize(Player player)
	{
		_player = player;
		UpdateCurrentLocation();
	}

	/// <summary>
	/// Opening the menu overwrites anything typed in the inputs with the player's current position
	/// and grid cell.
	/// </summary>
	public void ToggleVisibility()
	{
		Visible = !Visible;
		if (Visible) UpdateCurrentLocation();
	}

	public event Action OnClose;
	/// <summary>
	/// Hides the panel before raising OnClose, so listeners already see it as hidden.
	/// </summary>
	private void OnClosePressed()
	{
		Visible = false;
		OnClose?.Invoke();
	}

	/// <summary>
	/// Unlike Initialize, this does not refresh the location label or the inputs.
	/// </summary>
	public void SetPlayer(Player player)
	{
		_player = player;
	}

	public void UpdateLocation(Vector3 pos)
	{
		// Skips the update if called before _Ready has built the label. Coordinates are rounded by
		// F0, so a position of (1234.6, 10.2, 50) shows as "World: [1235, 10, 50]".
		if (_currentPlanetLabel != null)
		{
			var gridCoords = Global.Map.GetGridCoordinates(pos);
			int gx = gridCoords.X;
			int gy = gridCoords.Y;
			int gz = gridCoords.Z;
			_currentPlanetLabel.Text = $"World: [{pos.X:F0}, {pos.Y:F0}, {pos.Z:F0}]\n" + $"Grid: [{gx}, {gy}, {gz}]";
		}
	}

	public void UpdateCurrentLocation()
	{
		// IsInstanceValid also rejects a player node that has been freed while this reference
		// still points to it.
		if (_player != null && GodotObject.IsInstanceValid(_player))
		{
			UpdateLocation(_player.GlobalPosition);
			// Auto-fill World Inputs with current location
			var pos = _player.GlobalPosition;
			_planetXInput.Text = pos.X.ToString("F0");
			_planetYInput.Text = pos.Y.ToString("F0");
			_planetZInput.Text = pos.Z.ToString("F0");
			
			// Auto-fill Grid Inputs with current Grid
			var gridCoords = Global.Map.GetGridCoordinates(pos);
			int gx = gridCoords.X;
			int gy = gridCoords.Y;
			int gz = gridCoords.Z;
			_gridXInput.Text = gx.ToString();
			_gridYInput.Text = gy.ToString();
			_gridZInput.Text = gz.ToString();
		}
	}

	private void OnTeleportPressed()
	{
		// float.Parse follows the current culture; empty or non-numeric text throws and is logged
		// by the catch below, leaving the player where it is.
		if (_player == null) return;
		
		try
		{
			float x = float.Parse(_planetXInput.Text);
			float y = float.Parse(_planetYInput.Text);
			float z = float.Parse(_planetZInput.Text);

			TeleportTo(new Vector3(x, y, z));
		}
		catch (Exception e)
		{
			GD.PrintErr("[TeleportMenu] Invalid world coordinates: " + e.Message);
		}
	}

	private void OnTeleportPlanetPressed()
	{
		if (_player == null) 
		{
			GD.PrintErr("[TeleportMenu] ❌ Player reference is null!");
			return;
		}
		if (!GodotObject.IsInstanceValid(_player))
		{
			GD.PrintErr("[TeleportMenu] ❌ Player instance is invalid (freed)!");
			return;
		}
		
		try
		{
			string sX = _gridXInput.Text;
			string sY = _gridYInput.Text;
			string sZ = _gridZInput.Text;
			
			GD.Print($"[TeleportMenu] 🔢 Inputs: X='{sX}', Y='{sY}', Z='{sZ}'");

			// int.Parse rejects decimals such as "1.5" and values outside the int range; either
			// exception is logged below and no teleport happens.
			int gridX = int.Parse(sX);
			int gridY = int.Parse(sY);
			int gridZ = int.Parse(sZ);

			// Convert Grid coords to World Pos
			Vector3 targetPos = Global.Map.GetPlanetSpawnPosition(new Vector3I(gridX, gridY, gridZ));
			
			// The grid cell is converted to a world position first, so both buttons end up in the
			// same TeleportTo path.
			TeleportTo(targetPos);
		}
		catch (Exception e)
		{
			GD.PrintErr("[TeleportMenu] Invalid grid coordinates: " + e.Message);
		}
	}

	public void SetPossessionClient(PossessionClient client)
	{
		_possessionClient = client;
	}

	/// <summary>
	/// Does nothing without a player. In possession mode the target is sent through the client
	/// instead of moving the local player.
	/// </summary>
	private void TeleportTo(Vector3 targetPos)
	{
		if (_player != null)
		{
			if (_player.IsPossessing && _possessionClient != null)
			{
				// Possession mode - send the teleport through the client
				_possessionClient.SendTeleportCommand(targetPos);
			}
			else
			{
				// Normal mode
				_player.TeleportTo(targetPos);
			}
		}
	}

	/// <summary>
	/// isWorld selects which label array receives this row's label and which data list the Save and
	/// Go buttons operate on.
	/// </summary>
	private void CreateSavedSlotUI(Container parent, int index, bool isWorld)
	{
		var row = new HBoxContainer();
		parent.AddChild(row);

		var label = new Label();
		label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		label.Text = GetSlotText(index, isWorld);
		label.ClipText = true;
		row.AddChild(label);
		
		if (isWorld) _worldSlotLabels[index] = label;
		else _planetSlotLabels[index] = label;

		var saveBtn = new Button();
		saveBtn.Text = "Save";
		saveBtn.Pressed += () => OnSaveSlotPressed(index, isWorld);
		row.AddChild(saveBtn);

		var loadBtn = new Button();
		loadBtn.Text = "Go";
		loadBtn.Pressed += () => OnLoadSlotPressed(index, isWorld);
		row.AddChild(loadBtn);
	}

	/// <summary>
	/// The bounds and null checks let short lists or empty slots display "Empty". A grid entry of
	/// [3, -1, 0] displays as "Grid: [3, -1, 0]".
	/// </summary>
	private string GetSlotText(int index, bool isWorld)
	{
		if (isWorld)
		{
			if (index < _saveData.WorldPositions.Count && _saveData.WorldPositions[index] != null)
			{
				var pos = _saveData.WorldPositions[index];
				return $"[{pos[0]:F0}, {pos[1]:F0}, {pos[2]:F0}]";
			}
		}
		else
		{
			if (index < _saveData.PlanetGrids.Count && _saveData.PlanetGrids[index] != null)
			{
				var grid = _saveData.PlanetGrids[index];
				return $"Grid: [{grid[0]}, {grid[1]}, {grid[2]}]";
			}
		}
		return "Empty";
	}

	/// <summary>
	/// Stores the player's actual current position, not the values in the input fields. A grid slot
	/// stores only the cell containing that position, so Go later returns to that cell's spawn
	/// point rather than the exact spot.
	/// </summary>
	private void OnSaveSlotPressed(int index, bool isWorld)
	{
		if (_player == null) return;

		if (isWorld)
		{
			// The padding loop that follows keeps the index in range even if the list is shorter
			// than the slot count, so the assignment cannot go out of bounds.
			var pos = _player.GlobalPosition;
			while (_saveData.WorldPositions.Count <= index) _saveData.WorldPositions.Add(null); // Ensure size
			_saveData.WorldPositions[index] = new float[] { pos.X, pos.Y, pos.Z };
			_worldSlotLabels[index].Text = GetSlotText(index, true);
		}
		else
		{
			var gridCoords = Global.Map.GetGridCoordinates(_player.GlobalPosition);
			while (_saveData.PlanetGrids.Count <= index) _saveData.PlanetGrids.Add(null);
			_saveData.PlanetGrids[index] = new int[] { gridCoords.X, gridCoords.Y, gridCoords.Z };
			_planetSlotLabels[index].Text = GetSlotText(index, false);
		}
		// Rewrites the whole save file after every Save press; a write failure is only logged and
		// the in-memory slot keeps its new value.
		SaveData();
	}

	/// <summary>
	/// An empty or out-of-range slot does nothing. A world slot teleports to its exact stored
	/// position, while a grid slot is converted to that cell's spawn position first.
	/// </summary>
	private void OnLoadSlotPressed(int index, bool isWorld)
	{
		if (isWorld)
		{
			if (index < _saveData.WorldPositions.Count && _saveData.WorldPositions[index] != null)
			{
				var pos = _saveData.WorldPositions[index];
				TeleportTo(new Vector3(pos[0], pos[1], pos[2]));
			}
		}
		else
		{
			if (index < _saveData.PlanetGrids.Count && _saveData.PlanetGrids[index] != null)
			{
				var grid = _saveData.PlanetGrids[index];
				Vector3 targetPos = Global.Map.GetPlanetSpawnPosition(new Vector3I(grid[0], grid[1], grid[2]));
				TeleportTo(targetPos);
			}
		}
	}

	/// <summary>
	/// If parsing fails, the in-memory data is reset to empty slots, while the file on disk stays
	/// unchanged until the next save overwrites it. Afterwards both lists are padded with nulls to
	/// at least three entries, so every slot index has an entry.
	/// </summary>
	private void LoadData()
	{
		if (FileAccess.FileExists(SaveFilePath))
		{
			using var file = FileAccess.Open(SaveFilePath, FileAccess.ModeFlags.Read);
			string content = file.GetAsText();
			try
			{
				_saveData = JsonSerializer.Deserialize<TeleportSaveData>(content);
			}
			catch (Exception e)
			{
				GD.PrintErr("[TeleportMenu] Failed to load saves: " + e.Message);
				_saveData = new TeleportSaveData();
			}
		}
		// Ensure lists have at least 3 items
		while (_saveData.WorldPositions.Count < 3) _saveData.WorldPositions.Add(null);
		while (_saveData.PlanetGrids.Count < 3) _saveData.PlanetGrids.Add(null);
	}

	/// <summary>
	/// Opening in Write mode truncates the existing file, so the new JSON replaces the previous
	/// contents entirely.
	/// </summary>
	private void SaveData()
	{
		try
		{
			string json = JsonSerializer.Serialize(_saveData);
			using var file = FileAccess.Open(SaveFilePath, FileAccess.ModeFlags.Write);
			file.StoreString(json);
		}
		catch (Exception e)
		{
			GD.PrintErr("[TeleportMenu] Failed to save data: " + e.Message);
		}
	}
}
