using System.Globalization;
using System.Text.Json;
using Godot;

public partial class Global : Node
{
	/// <summary>
	/// Assigned in _EnterTree, so it is set when this node enters the tree and before its own
	/// _Ready runs.
	/// </summary>
	public static new Global Instance { get; private set; }
	/// <summary>
	/// Input application, teleports and slot listing all read this; when it is null, UDP input and
	/// teleports are dropped and GET_SLOTS replies with an empty array.
	/// </summary>
	public AIManager AIManager;
	public static MusicPlayer MusicPlayerInstance;

	// Toggle global logs on/off
	public static bool DebugLogsEnabled => DebugLog.Enabled;

	private const string SAVE_FILE_PATH = "user://player_position.cfg"; // ✅ Consistent `user://` save path

	// Possession Server
	public bool IsPossessionServerRunning { get; private set; } = false;
	private TcpServer _tcpServer;
	private UdpServer _udpServer;
	/// <summary>
	/// TCP peers accepted in _Process; each one gets a "host:port" key in _clientKeys at the moment
	/// it is accepted.
	/// </summary>
	private System.Collections.Generic.List<StreamPeerTcp> _connectedClients = new();
	/// <summary>
	/// UDP peers taken from the UDP server; _Process drains each of them, up to ten packets per
	/// frame.
	/// </summary>
	private System.Collections.Generic.List<PacketPeerUdp> _udpClients = new();
	// SlotID -> ClientKey (IP:Port)
	private System.Collections.Generic.Dictionary<int, string> _possessedSlots = new();
	// UUID -> ClientKey (IP:Port)
	private System.Collections.Generic.Dictionary<string, string> _possessedUUIDs = new();
	// Client -> ClientKey (IP:Port), recorded when the connection is accepted
	private System.Collections.Generic.Dictionary<StreamPeerTcp, string> _clientKeys = new();

	public static bool UseOnlineScenes { get; set; } = false;
	public static string TargetSceneJson { get; set; } = "";
	public static bool IsAIEnabled { get; set; } = true;
	public static bool IsVegetationEnabled { get; set; } = false;
	public static float SpawnRadius { get; set; } = 10000.0f;
	public static float DespawnRadius { get; set; } = 15000.0f;
	public static float InitRadius { get; set; } = 2000.0f;
	public static float DeinitRadius { get; set; } = 2500.0f;
	public static int MaxInitPlanets { get; set; } = 50;
	public static float GridSpacing { get; set; } = 800.0f;
	public static float VerticalSpacing { get; set; } = 800.0f;
	public static bool LimitPlanetsToCell { get; set; } = false;
	public static Vector3I DesiredGridCell { get; set; } = new Vector3I(0, 0, 0);
	/// <summary>
	/// LoadPlayerPosition, called from _Ready, overwrites this on both of its paths, so the
	/// initializer only holds until then.
	/// </summary>
	public static Vector3 SpawnWorldPosition { get; set; } = new Vector3(-23, 680, 14);
	/// <summary>
	/// Maps a grid cell to the planets in it; AddPlanet fills it, and GetPlanet and
	/// GetPlanetsAsJson read it.
	/// </summary>
	public static System.Collections.Generic.Dictionary<Vector3I, System.Collections.Generic.List<PlanetData>> PlanetsGrid = new();
	
	public static bool MonitorMode { get; set; } = false;
	public static int TCPServerPort { get; set; } = 14000;
	public static int UDPServerPort { get; set; } = 15000;
	public static int TCPActionServerPort { get; set; } = 16000;

	// Biome type names for debug output
	public static readonly System.Collections.Generic.Dictionary<int, string> BiomeTypeNames = new()
	{
		{ 0, "Water" },
		{ 1, "Lava" },
		{ 2, "Grass" }
	};

	// 🌌 Global Data Objects
	public static UniverseMap Map { get; } = new UniverseMap();

	/// <summary>
	/// When false, SavePlayerPosition returns before creating or touching the file.
	/// </summary>
	public static bool IsPlayerSavingEnabled { get; set; } = true;

	public override void _Ready()
	{
		GD.Print("✅ Global Script Initialized.");

		// 🚀 Try loading player position at startup (for debugging)
		LoadPlayerPosition();
		// Runs after the position load; a missing file or a failed parse leaves the property
		// defaults in place.
		LoadSettings();
	}
	// ✅ Save player position to `user://player_position.cfg` (Now using Godot Vector3)
	public static void SavePlayerPosition(Vector3 position)
	{
		if (!IsPlayerSavingEnabled)
		{
			GD.Print("[Global] 🚫 Player saving disabled, skipping save.");
			return;
		}

		// A NaN component is rejected before writing, so a bad position never replaces the last
		// good save.
		if (float.IsNaN(position.X) || float.IsNaN(position.Y) || float.IsNaN(position.Z))
		{
			GD.PrintErr($"[Global] ❌ Attempted to save invalid player position: {position}. Skipping save.");
			return;
		}

		ConfigFile config = new ConfigFile();
		config.SetValue("player", "x", position.X);
		config.SetValue("player", "y", position.Y);
		config.SetValue("player", "z", position.Z);

		// Each call writes a fresh ConfigFile, so the file holds only the most recent position.
		Godot.Error result = config.Save(SAVE_FILE_PATH);
		if (result == Godot.Error.Ok)
		{
			GD.Print($"💾 Player position saved: {position}");
		}
		else
		{
			GD.PrintErr($"❌ Failed to save player position: {result}");
		}
	}

	// ✅ Load player position from `user://player_position.cfg` (Now using Godot Vector3)
	public static void LoadPlayerPosition()
	{
		ConfigFile config = new ConfigFile();
		Godot.Error result = config.Load(SAVE_FILE_PATH);

		if (result == Godot.Error.Ok)
		{
			// These per-key defaults apply when the file loads but a key is absent; together they
			// equal the no-file fallback of (10, 720, 0).
			float x = (float)config.GetValue("player", "x", 10.0f);
			float y = (float)config.GetValue("player", "y", 720.0f);
			float z = (float)config.GetValue("player", "z", 0.0f);

			// Val terug op default als er NaN in de save data blijkt te zitten
			if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z))
			{
				GD.PrintErr($"[Global] ⚠️ Loaded invalid player position (NaN). Resetting to default.");
				SpawnWorldPosition = new Vector3(10.0f, 720.0f, 0.0f);
			}
			else
			{
				SpawnWorldPosition = new Vector3(x, y, z);
			}

			GD.Print($"📂 Player position loaded: {SpawnWorldPosition}");
		}
		else
		{
			// Fallback to default position if no save file exists
			SpawnWorldPosition = new Vector3(10.0f, 720.0f, 0.0f);
			GD.Print($"🆕 No saved position found. Using default: {SpawnWorldPosition}");
		}
	}

	// ✅ Functions to manage planet data (still using Vector3I for grid)
	public static void AddPlanet(Vector3I gridPos, PlanetData planet)
	{
		if (!PlanetsGrid.ContainsKey(gridPos))
		{
			PlanetsGrid[gridPos] = new System.Collections.Generic.List<PlanetData>();
		}
		// No duplicate check, so a planet added twice for the same cell appears twice in that
		// cell's list.
		PlanetsGrid[gridPos].Add(planet);
		// Print biome type with name
		string biomeName = BiomeTypeNames.ContainsKey(planet.BiomeType) ? BiomeTypeNames[planet.BiomeType] : "Unknown";
		GD.Print($"➕ Planet added at {gridPos} with position {planet.Position}. biome type: {planet.BiomeType} ({biomeName}), seed: {planet.Seed}");
	}

	public static PlanetData GetPlanet(Vector3I gridPos, Vector3 planetPosition)
	{
		if (PlanetsGrid.ContainsKey(gridPos))
		{
			foreach (var planet in PlanetsGrid[gridPos])
			{
				// Exact Vector3 equality, so a position that differs by any rounding finds
				// nothing; the first match is returned, and null means a missing cell or no match.
				if (planet.Position == planetPosition)
					return planet;
			}
		}
		return null;
	}

	public static void ClearPlanets()
	{
		PlanetsGrid.Clear();
		GD.Print("🗑️ All planet data cleared.");
	}
	public static string GetPlanetsAsJson()
	{
		// Dictionary met string-sleutels maken
		var finalPlanetsGrid = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PlanetData>>();
		foreach (var kvp in PlanetsGrid)
		{
			// JSON object keys must be strings, so each Vector3I cell becomes its ToString form,
			// e.g. cell (1, 2, 3) becomes the key "(1, 2, 3)".
			finalPlanetsGrid[kvp.Key.ToString()] = kvp.Value;
		}
		// IncludeFields lets public fields of PlanetData be written, and the converter handles the
		// Vector3 values such as planet positions.
		var options = new JsonSerializerOptions { WriteIndented = false, IncludeFields = true };
		options.Converters.Add(new Vector3JsonConverter());		
		string json = JsonSerializer.Serialize(finalPlanetsGrid, options);
		return json;
	}
	public static void SetDebugLogs(bool enabled)
	{
		DebugLog.SetEnabled(enabled);
	}

	// --- ANDROID DEEP LINK HANDLING ---
	public override void _EnterTree()
	{
		Instance = this; // Set singleton instance
		// Controleer cmdline argumenten op deep links bij Android start (URI in args).
		if (OS.GetName() == "Android")
		{
			// Any exception from the argument scan is logged, so entering the tree still completes
			// on Android.
			try
			{
				CheckPendingDeepLink();
			}
			catch (System.Exception ex)
			{
				GD.PrintErr("[Global] Failed to check intent: " + ex.Message);
			}
		}
	}

	private void CheckPendingDeepLink()
	{
		string[] args = OS.GetCmdlineArgs();
		foreach (string arg in args)
		{
			// Only the first argument with this scheme prefix is kept; the break ignores any later
			// ones.
			if (arg.StartsWith("obvarex://"))
			{
				GD.Print("[Global] Deep link found in cmdline: " + arg);
				// Store it in metadata so it can be picked up later
				SetMeta("pending_deep_link", arg);
				break;
			}
		}
	}
	/// <summary>
	/// Cached across calls so every caller shares one generator node.
	/// </summary>
	private static SceneGeneratorAI _sceneGeneratorAI = null;
	
	/// Hergebruik bestaande AI-instantie of maak een nieuwe in fallback-modus.
	public static SceneGeneratorAI GetOrCreateSceneGeneratorAI(Node parentNode)
	{
		// A new node is built only when none exists or the old one was freed; parentNode matters
		// only then, so later callers get the node under its first parent.
		if (_sceneGeneratorAI == null || !GodotObject.IsInstanceValid(_sceneGeneratorAI))
		{
			_sceneGeneratorAI = new SceneGeneratorAI();
			_sceneGeneratorAI.Name = "SceneGeneratorAI";
			// These flags are set before AddChild, so they are already in place when the node
			// enters the tree.
			_sceneGeneratorAI.SetSkipAutoInit(true);
			// Force set parameters for online sync
			_sceneGeneratorAI.SetModelLoaded(true);
			_sceneGeneratorAI.SetFallbackMode(true);
			parentNode.AddChild(_sceneGeneratorAI);
			GD.Print("[Global] 🧠 Scene Generator AI initialized (fallback mode - random generation)");
		}
		return _sceneGeneratorAI;
	}

	// --- Premium / Equipped Items ---
	public static string EquippedSkin { get; private set; } = "Standard";
	public static string EquippedAttachment { get; private set; } = "None";
	public static event System.Action OnEquippedItemsChanged;
	public static string EquippedTrail { get; set; } = "None";

	public static bool LODTowerEnabled { get; set; } = false;
	public static bool LODGridEnabled { get; set; } = true;

	/// <summary>
	/// An unknown category changes nothing, but the settings are still saved and the event still
	/// fires.
	/// </summary>
	public static void SetEquippedItem(string category, string itemId)
	{
		switch (category)
		{
			case "Skin":
				EquippedSkin = itemId;
				break;
			case "Attachment":
				EquippedAttachment = itemId;
				break;
			case "Trail":
				EquippedTrail = itemId;
				break;
		}
		SaveSettings();
		// Raised after SaveSettings, so listeners run once the new value is already written.
		OnEquippedItemsChanged?.Invoke();
	}

	public static void SaveSettings()
	{
		var data = new Godot.Collections.Dictionary
		{
			{ "skin", EquippedSkin },
			{ "attachment", EquippedAttachment },
			{ "trail", EquippedTrail },
			{ "lod_tower", LODTowerEnabled },
			{ "lod_grid", LODGridEnabled }
		};
		var json = Godot.Json.Stringify(data);
		// If Open returns null the settings are not written and nothing is logged.
		var file = FileAccess.Open("user://settings.json", FileAccess.ModeFlags.Write);
		if (file != null)
		{
			file.StoreString(json);
			file.Close();
			GD.Print("[Global] Settings saved.");
		}
	}

	private static void LoadSettings()
	{
		if (!FileAccess.FileExists("user://settings.json")) return;
		var file = FileAccess.Open("user://settings.json", FileAccess.ModeFlags.Read);
		if (file != null)
		{
			var jsonString = file.GetAsText();
			file.Close();
			var json = Godot.Json.ParseString(jsonString);
			// Keys absent from the file keep their current values, so an older settings file with
			// fewer keys still loads.
			var dict = json.AsGodotDictionary();
			if (dict != null)
			{
				if (dict.ContainsKey("skin")) EquippedSkin = dict["skin"].AsString();
				if (dict.ContainsKey("attachment")) EquippedAttachment = dict["attachment"].AsString();
				if (dict.ContainsKey("trail")) EquippedTrail = dict["trail"].AsString();
				if (dict.ContainsKey("lod_tower")) LODTowerEnabled = dict["lod_tower"].AsBool();
				if (dict.ContainsKey("lod_grid")) LODGridEnabled = dict["lod_grid"].AsBool();
				GD.Print($"[Global] Settings loaded. Skin: {EquippedSkin}, Attach: {EquippedAttachment}, LODTower: {LODTowerEnabled}, LODGrid: {LODGridEnabled}");
			}
		}
	}

	// --- POSSESSION SERVER ---

	public void StartPossessionServer()
	{
		if (IsPossessionServerRunning)
		{
			GD.Print("[Global] ⚠️ Possession Server is already running.");
			return;
		}

		GD.Print($"[Global] 🚀 Starting Possession Server on TCP: {TCPServerPort}, UDP: {UDPServerPort}...");
		_tcpServer = new TcpServer();
		// Listen on all interfaces ("*") or specific
		Godot.Error tcpErr = _tcpServer.Listen((ushort)TCPServerPort, "*");
		if (tcpErr != Godot.Error.Ok)
		{
			GD.PrintErr($"[Global] ❌ Failed to start TCP Server: {tcpErr}");
			_tcpServer = null;
			return;
		}

		_udpServer = new UdpServer();
		Godot.Error udpErr = _udpServer.Listen((ushort)UDPServerPort, "*");
		if (udpErr != Godot.Error.Ok)
		{
			GD.PrintErr($"[Global] ❌ Failed to start UDP Server: {udpErr}");
			// When UDP fails the already-listening TCP server is stopped too, so
			// IsPossessionServerRunning is true only when both listen.
			_tcpServer.Stop();
			_tcpServer = null;
			_udpServer = null;
			return;
		}

		IsPossessionServerRunning = true;
		GD.Print("[Global] ✅ Possession Server started successfully!");
	}

	public void StopPossessionServer()
	{
		if (!IsPossessionServerRunning) return;

		GD.Print("[Global] 🛑 Stopping Possession Server...");
		if (_tcpServer != null)
		{
			_tcpServer.Stop();
			_tcpServer = null;
		}
		if (_udpServer != null)
		{
			_udpServer.Stop();
			_udpServer = null;
		}
		// Each TCP client is disconnected and all possession maps are cleared, so after a restart
		// every controller starts with no possession.
		foreach (var client in _connectedClients)
		{
			client.DisconnectFromHost();
		}
		_connectedClients.Clear();
		_clientKeys.Clear();
		_possessedSlots.Clear();
		_possessedUUIDs.Clear();
		IsPossessionServerRunning = false;
		GD.Print("[Global] 🛑 Possession Server stopped.");
	}

	public override void _Process(double delta)
	{
		if (IsPossessionServerRunning && _tcpServer != null)
		{
			// Accept new connections
			if (_tcpServer.IsConnectionAvailable())
			{
				// At most one new TCP connection is taken per frame.
				StreamPeerTcp peer = _tcpServer.TakeConnection();
				_connectedClients.Add(peer);
				_clientKeys[peer] = $"{peer.GetConnectedHost()}:{peer.GetConnectedPort()}";
				GD.Print($"[Global] 🔗 New Client Connected: {peer.GetConnectedHost()}:{peer.GetConnectedPort()}");
			}

			// Iterate backwards to allow removal
			for (int i = _connectedClients.Count - 1; i >= 0; i--)
			{
				var client = _connectedClients[i];
				// Release the possession of a disconnected client and remove it from the list
				if (client.GetStatus() != StreamPeerTcp.Status.Connected)
				{
					GD.Print("[Global] 🔌 Client Disconnected");
					// UnpossessSlot builds a key from the peer as it reports itself now and sends
					// UNPOSSESS_OK; the next line releases again with the key recorded at accept
					// time, so the release still matches if the two keys differ.
					UnpossessSlot(client);
					if (_clientKeys.Remove(client, out string storedKey)) UnpossessClient(storedKey);
					_connectedClients.RemoveAt(i);
					continue;
				}
			}
		}

		// UDP Handling
		if (IsPossessionServerRunning && _udpServer != null)
		{
			// Poll must come before IsConnectionAvailable for new UDP peers to show up; at most
			// one is taken per frame.
			_udpServer.Poll();
			if (_udpServer.IsConnectionAvailable())
			{
				var peer = _udpServer.TakeConnection();
				_udpClients.Add(peer);
				GD.Print($"[Global] 🔗 New UDP Peer Connected: {peer.GetPacketIP()}:{peer.GetPacketPort()}");
			}
		}

		// Process UDP Packets
		if (IsPossessionServerRunning)
		{
			for (int i = _udpClients.Count - 1; i >= 0; i--)
			{
				var peer = _udpClients[i];
				if (peer.GetAvailablePacketCount() > 0)
				{
					// Limit packets processed per client per frame to avoid choking the server on input spam
					int packetLimit = 10;
					// With 25 packets queued, 10 are handled this frame and the other 15 in later
					// frames; packets that fail the owner check still use up the cap.
					while (peer.GetAvailablePacketCount() > 0 && packetLimit > 0)
					{
						var packetRaw = peer.GetPacket();
						var packetStr = System.Text.Encoding.UTF8.GetString(packetRaw);
						// Input is only applied when it comes from the host that possessed the UUID over TCP
						if (IsSenderOwnerOfUUID(packetStr, peer.GetPacketIP()))
						{
							HandleUDPCommand(packetStr);
						}
						packetLimit--;
					}
				}
			}
		}

		if (IsPossessionServerRunning)
		{
			foreach (var client in _connectedClients)
			{
				// Poll is needed to update status and send/receive data
				client.Poll();

				if (client.GetStatus() == StreamPeerTcp.Status.Connected)
				{
					int bytesAvailable = client.GetAvailableBytes();
					if (bytesAvailable > 0)
					{
						// Controller commands are plain text, read explicitly as UTF-8
						string message = client.GetUtf8String(bytesAvailable);
						if (!string.IsNullOrEmpty(message))
						{
							// SERVER AUTHORITY: Process the logic
							// We pass the client to allow replying or knowing who sent it
							HandleClientCommand(client, message);
						}
					}
				}
			}
		}
	}

	private void HandleUDPCommand(string command)
	{
		if (string.IsNullOrEmpty(command)) return;

		try
		{
			// I;UUID;x;y;z;j;s;d;u[;p1;p2[;p3]]
			// Example: I;550e8400-e29b-41d4-a716-446655440000;-1;0;1;0;0;0;0;0;0;0
			string[] parts = command.Split(';');

			// Fewer than nine fields, or a first field other than "I", drops the packet without
			// any reply.
			if (parts.Length < 9 || parts[0] != "I")
			{
				return; // Invalid format
			}

			string uuid = parts[1];
			// The invariant culture makes "0.5" parse the same on any locale; text that is not a
			// number throws, and the catch below ignores it.
			float x = float.Parse(parts[2], CultureInfo.InvariantCulture);
			float y = float.Parse(parts[3], CultureInfo.InvariantCulture);
			float z = float.Parse(parts[4], CultureInfo.InvariantCulture);
			bool j = parts[5] == "1";
			bool s = parts[6] == "1";
			bool d = parts[7] == "1";
			bool u = parts[8] == "1";
			
			// Verify UUID is currently possessed (Global protocol)
			if (_possessedUUIDs.ContainsKey(uuid))
			{
				if (AIManager != null)
				{
					// Optional extra buttons
					bool p1 = false;
					bool p2 = false;
					bool p3 = false;
					
					// With 11 fields p1 and p2 are set, and with 12 p3 as well; with exactly 10
					// all three stay false, because parts[9] is read only together with parts[10].
					if (parts.Length >= 11)
					{
						p1 = parts[9] == "1";
						p2 = parts[10] == "1";
					}
					if (parts.Length >= 12)
					{
						p3 = parts[11] == "1";
					}

					AIManager.ApplyPossessionInput(uuid, x, y, z, j, s, d, u, p1, p2, p3);
				}
			}
			// UUID not possessed, silently ignore
		}
		catch (System.Exception)
		{
			// Ignore malformed packets
		}
	}
	/// <summary>
	/// The owner key is cut at its last colon and only the host part is compared, so a packet from
	/// any UDP port on the owning host passes. Cutting at the last colon keeps a host that contains
	/// colons intact, and sep &gt; 0 rejects an empty host.
	/// </summary>
	private bool IsSenderOwnerOfUUID(string command, string senderIP)
	{
		if (string.IsNullOrEmpty(command) || string.IsNullOrEmpty(senderIP)) return false;
		string[] parts = command.Split(';');
		if (parts.Length < 2 || !_possessedUUIDs.TryGetValue(parts[1], out string owner)) return false;
		int sep = owner.LastIndexOf(':');
		return sep > 0 && owner.Substring(0, sep) == senderIP;
	}

	public bool IsSlotPossessed(int slotId) => _possessedSlots.ContainsKey(slotId);
	public bool IsUUIDPossessed(string uuid) => _possessedUUIDs.ContainsKey(uuid);

	private void HandleClientCommand(StreamPeerTcp client, string command)
	{
		GD.Print($"[Global] 📩 Raw command length: {command.Length}");
		// Logs every command as hex bytes, so characters that are not printable show up in the
		// output.
		string hexBytes = System.BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(command));
		GD.Print($"[Global] 📩 Raw command bytes: {hexBytes}");

		// Remove null terminators or junk
		command = command.Trim();
		GD.Print($"[Global] 📩 Trimmed command: '{command}'");

		if (string.IsNullOrEmpty(command)) return;

		// Matching is exact and case-sensitive after trimming; text that matches nothing is
		// ignored with no reply.
		if (command == "GET_SLOTS")
		{
			SendSlotsData(client);
		}
		else if (command.StartsWith("POSSESS "))
		{
			// Parse "POSSESS <id_or_uuid>"
			string[] parts = command.Split(' ');
			if (parts.Length == 2)
			{
				// Try parsing as integer first (backward compatibility)
				if (int.TryParse(parts[1], out int slotId))
				{
					TryPossessSlot(client, slotId);
				}
				else
				{
					// Treat as UUID
					TryPossessUUID(client, parts[1]);
				}
			}
		}
		else if (command == "UNPOSSESS")
		{
			UnpossessSlot(client);
		}
		else if (command.StartsWith("TELEPORT "))
		{
			string[] parts = command.Split(' ');
			// "TELEPORT 1.5 20 -3" gives (1.5, 20, -3); a doubled space leaves an empty part, so
			// the count is not 4 and the command is ignored.
			if (parts.Length == 4)
			{
				if (float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float tx) && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float ty) && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float tz))
				{
					HandleTeleportCommand(client, new Vector3(tx, ty, tz));
				}
			}
		}
	}

	private void HandleTeleportCommand(StreamPeerTcp client, Vector3 targetPos)
	{
		// Find which UUID belongs to this client
		string clientKey = client.GetConnectedHost() + ":" + client.GetConnectedPort();
		string activeUUID = null;
		foreach (var kvp in _possessedUUIDs)
		{
			if (kvp.Value == clientKey)
			{
				activeUUID = kvp.Key;
				break;
			}
		}

		if (activeUUID != null && AIManager != null)
		{
			foreach (var ai in AIManager.AICubes)
			{
				// Only Player entries count, and the first one whose PlayerUUID matches is
				// teleported.
				if (ai is Player player && player.PlayerUUID == activeUUID)
				{
					GD.Print($"[Global] 🛸 Teleporting possessed agent {player.Name} to {targetPos}");
					// The target position is passed on directly.
					Map.TeleportToPosition(player, targetPos);
					break;
				}
			}
		}
	}

	private void SendSlotsData(StreamPeerTcp client)
	{
		var list = new Godot.Collections.Array();
		if (AIManager != null)
		{
			// Send existing players
			for (int i = 0; i < AIManager.AICubes.Count; i++)
			{
				// The id is the index in AICubes, and entries that are not Players still use up an
				// index; for [Player, other, Player] the ids sent are 0 and 2.
				var p = AIManager.AICubes[i] as Player;
				if (p == null || !GodotObject.IsInstanceValid(p)) continue; // Skip invalid

				string uuid = p.PlayerUUID;
				// "taken" is also true when the asking client owns the UUID itself.
				bool takenByOther = _possessedUUIDs.ContainsKey(uuid);

				var playerData = new Godot.Collections.Dictionary
				{
					{ "id", i },
					{ "uuid", uuid },
					{ "taken", takenByOther },
					{ "owner", takenByOther ? _possessedUUIDs[uuid] : "" }
				};
				list.Add(playerData);
			}
		}

		GD.Print($"[Global] Sending {list.Count} slots to client.");
		// Sent as one JSON array with no delimiter or length prefix around it.
		string json = Json.Stringify(list);
		byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
		client.PutData(data);
	}

	private void TryPossessUUID(StreamPeerTcp client, string uuid)
	{
		// Any current holder blocks the request, so a client asking again for its own UUID also
		// gets POSSESS_FAIL.
		if (_possessedUUIDs.ContainsKey(uuid))
		{
			// Already taken - send fail response
			client.PutData(System.Text.Encoding.UTF8.GetBytes("POSSESS_FAIL UUID taken"));
			return;
		}

		string clientKey = $"{client.GetConnectedHost()}:{client.GetConnectedPort()}";

		// Remove previous possession if any
		UnpossessClient(clientKey);

		// Possess new UUID
		_possessedUUIDs[uuid] = clientKey;
		client.PutData(System.Text.Encoding.UTF8.GetBytes("POSSESS_OK"));
		GD.Print($"[Global] 🔒 UUID {uuid} possessed by {clientKey}");
	}

	private void TryPossessSlot(StreamPeerTcp client, int slotId)
	{
		// The slot id is not checked against AICubes, so any integer that is not yet held is
		// accepted.
		if (_possessedSlots.ContainsKey(slotId))
		{
			// Already taken by someone else
			client.PutData(System.Text.Encoding.UTF8.GetBytes("POSSESS_FAIL Slot taken"));
			return;
		}

		string clientKey = $"{client.GetConnectedHost()}:{client.GetConnectedPort()}";

		// 1. Unpossess previous
		UnpossessClient(clientKey);

		// 2. Possess new
		_possessedSlots[slotId] = clientKey;
		client.PutData(System.Text.Encoding.UTF8.GetBytes("POSSESS_OK"));
		GD.Print($"[Global] 🔒 Slot {slotId} possessed by {clientKey}");
	}

	/// <summary>
	/// Replies UNPOSSESS_OK whether or not this client held anything.
	/// </summary>
	private void UnpossessSlot(StreamPeerTcp client)
	{
		string clientKey = $"{client.GetConnectedHost()}:{client.GetConnectedPort()}";
		UnpossessClient(clientKey);
		client.PutData(System.Text.Encoding.UTF8.GetBytes("UNPOSSESS_OK"));
	}

	/// <summary>
	/// Linear scans of both maps remove at most one slot and one UUID for the key, which matches
	/// the one-possession rule the possess methods keep.
	/// </summary>
	private void UnpossessClient(string clientKey)
	{
		// Only releases existing lock if it belongs to them
		int foundKey = -1;
		foreach (var kvp in _possessedSlots)
		{
			if (kvp.Value == clientKey)
			{
				foundKey = kvp.Key;
				break;
			}
		}

		if (foundKey != -1)
		{
			_possessedSlots.Remove(foundKey);
			GD.Print($"[Global] 🔓 Slot {foundKey} released by {clientKey}");
		}

		// Also cleanup UUID possession
		string foundUUID = null;
		foreach (var kvp in _possessedUUIDs)
		{
			if (kvp.Value == clientKey)
			{
				foundUUID = kvp.Key;
				break;
			}
		}

		if (foundUUID != null)
		{
			_possessedUUIDs.Remove(foundUUID);
			GD.Print($"[Global] 🔓 UUID {foundUUID} released by {clientKey}");
		}
	}
}
