using Godot;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

public partial class PossessionClient : PanelContainer
{
	// --- Scan Panel ---
	private Button _scanButton;
	private Button _closeButton;
	private VBoxContainer _serverList;
	private Label _statusLabel;
	private StreamPeerTcp _client;
	private bool _isScanning = false;
	private Control _scanPanel;

	// --- Selection Panel ---
	private Control _selectionPanel;
	private GridContainer _slotGrid;
	private Button _refreshButton;
	private Label _selectionStatusLabel;
	private Button _filterAllButton;
	private Button _filterAvailableButton;
	private Button _filterTakenButton;
	
	private FilterState _currentFilter = FilterState.All;
	private Godot.Collections.Array _lastSlotsData = null;

	private Button _disconnectButton;
	
	// --- Manual IP ---
	private LineEdit _manualIpInput;
	private Button _manualAddButton;

	private string _pendingUUID = "";

	public event Action OnClose;

	private enum FilterState
	{
		All,
		Available,
		Taken
	}

	public override void _Ready()
	{
		// --- Initialize Scan Panel ---
		_scanPanel = GetNode<Control>("MarginContainer/VBox/ScanPanel");
		_selectionPanel = GetNode<Control>("MarginContainer/VBox/SelectionPanel");
		
		_slotGrid = _selectionPanel.GetNode<GridContainer>("ScrollContainer/SlotGrid");
		_refreshButton = _selectionPanel.GetNode<Button>("Header/RefreshButton");
		_disconnectButton = _selectionPanel.GetNode<Button>("Header/DisconnectButton");
		_selectionStatusLabel = _selectionPanel.GetNode<Label>("StatusLabel");
		_scanButton = _scanPanel.GetNode<Button>("Header/ScanButton");
		_closeButton = GetNode<Button>("MarginContainer/VBox/Header/CloseButton");
		_serverList = _scanPanel.GetNode<VBoxContainer>("ScrollContainer/ServerList");
		_statusLabel = _scanPanel.GetNode<Label>("StatusLabel");

		// Manual IP: add input and button dynamically so no scene changes are needed
		var scanHeader = _scanPanel.GetNode<HBoxContainer>("Header");
		_manualIpInput = new LineEdit();
		_manualIpInput.PlaceholderText = "Enter IP";
		_manualIpInput.CustomMinimumSize = new Vector2(150, 0);
		scanHeader.AddChild(_manualIpInput);
		_manualAddButton = new Button();
		_manualAddButton.Text = "Add";
		_manualAddButton.Pressed += OnManualAddPressed;
		scanHeader.AddChild(_manualAddButton);
		_filterAllButton = _selectionPanel.GetNode<Button>("FilterContainer/AllButton");
		_filterAvailableButton = _selectionPanel.GetNode<Button>("FilterContainer/AvailableButton");
		_filterTakenButton = _selectionPanel.GetNode<Button>("FilterContainer/TakenButton");
		_scanButton.Pressed += OnScanPressed;
		_closeButton.Pressed += OnClosePressed;
		_refreshButton.Pressed += RequestSlots;
		_disconnectButton.Pressed += OnDisconnectPressed;
		_filterAllButton.Pressed += () => SetFilter(FilterState.All);
		_filterAvailableButton.Pressed += () => SetFilter(FilterState.Available);
		_filterTakenButton.Pressed += () => SetFilter(FilterState.Taken);
		
		// If we already have a client connected, show selection
		if (_client != null && _client.GetStatus() == StreamPeerTcp.Status.Connected)
		{
			_scanPanel.Visible = false;
			_selectionPanel.Visible = true;
			RequestSlots();
		}
		else
		{
			_scanPanel.Visible = true;
			_selectionPanel.Visible = false;
		}
	}

	private async void OnManualAddPressed()
	{
		string ip = _manualIpInput.Text.Trim();
		if (string.IsNullOrEmpty(ip))
		{
			_statusLabel.Text = "Please enter an IP address.";
			return;
		}
		_statusLabel.Text = $"Checking {ip}...";
		_manualAddButton.Disabled = true;
		await CheckServer(ip, Global.TCPServerPort);
		_manualAddButton.Disabled = false;
		_statusLabel.Text = "Check complete.";
	}

	private void SetFilter(FilterState filter)
	{
		_currentFilter = filter;
		
		// Update button styling if possible, simpler to just disable the active one
		_filterAllButton.Disabled = (_currentFilter == FilterState.All);
		_filterAvailableButton.Disabled = (_currentFilter == FilterState.Available);
		_filterTakenButton.Disabled = (_currentFilter == FilterState.Taken);
		
		// Changing the filter only redraws the cached data; no new slot request goes to the
		// server.
		if (_lastSlotsData != null)
		{
			RenderSlots(_lastSlotsData);
		}
	}

	private async void OnScanPressed()
	{
		// The flag keeps a second press from starting a second scan that would add duplicate rows
		// to the same list.
		if (_isScanning) return;
		_isScanning = true;
		_scanButton.Disabled = true;
		_statusLabel.Text = "Scanning local subnet...";
		
		// Clear previous results
		foreach (Node child in _serverList.GetChildren()) child.QueueFree();

		var localAddresses = IP.GetLocalAddresses();
		var subnetsToScan = new List<string>();

		foreach (var addr in localAddresses)
		{
			// Look for IPv4 addresses (e.g. 192.168.x.x or 10.x.x.x). Skip IPv6 and localloop
			if (addr.Contains(".") && !addr.Contains(":") && addr != "127.0.0.1")
			{
				// Grab the base subnet (e.g. 192.168.1.)
				string subnet = addr.Substring(0, addr.LastIndexOf('.') + 1);
				if (!subnetsToScan.Contains(subnet))
				{
					subnetsToScan.Add(subnet);
				}
			}
		}

		// Always check localhost
		await CheckServer("127.0.0.1", Global.TCPServerPort);

		var scanTasks = new List<Task>();
		int batchSize = 20; // Process 20 IPs at a time
		
		foreach (var subnet in subnetsToScan)
		{
			GD.Print($"[PossessionClient] Scanning subnet: {subnet}0/24");
			
			for (int i = 1; i < 255; i++)
			{
				string ip = subnet + i;
				scanTasks.Add(CheckServer(ip, Global.TCPServerPort));

				// Process in batches to avoid maxing out the IP4 address limit
				if (scanTasks.Count >= batchSize)
				{
					_statusLabel.Text = $"Scanning {subnet}{i}...";
					await Task.WhenAll(scanTasks);
					scanTasks.Clear();
				}
			}
		}
		
		// Finish any leftovers
		if (scanTasks.Count > 0)
		{
			await Task.WhenAll(scanTasks);
		}
		
		_isScanning = false;
		_scanButton.Disabled = false;
		_statusLabel.Text = "Scan complete.";
	}

	/// <summary>
	/// A probe connection waits at most 10 polls of 0.1 s, about one second, then is dropped; a
	/// host that is still connecting by then is not listed.
	/// </summary>
	private async Task CheckServer(string ip, int port)
	{
		var tempClient = new StreamPeerTcp();
		Error err = tempClient.ConnectToHost(ip, port);
		if (err == Error.Ok)
		{
			// Wait up to 1 second to see if it connects (usually instant on LAN, but the listener needs a poll)
			int attempts = 0;
			while (tempClient.GetStatus() == StreamPeerTcp.Status.Connecting && attempts < 10)
			{
				tempClient.Poll();
				// Wait a fraction of a second
				await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
				attempts++;
			}

			if (tempClient.GetStatus() == StreamPeerTcp.Status.Connected)
			{
				AddServerToList(ip, port);
				// The probe only proves that something is listening, and it is closed right away,
				// so every listed server needs a fresh connection in ConnectToServer.
				tempClient.DisconnectFromHost();
			}
		}
	}

	private void AddServerToList(string ip, int port)
	{
		var hbox = new HBoxContainer();
		var label = new Label();
		label.Text = $"{ip}:{port}";
		label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		
		var btn = new Button();
		btn.Text = "Connect";
		btn.Pressed += () => ConnectToServer(ip, port);
		
		hbox.AddChild(label);
		hbox.AddChild(btn);
		_serverList.AddChild(hbox);
	}

	private void ConnectToServer(string ip, int port)
	{
		_client = new StreamPeerTcp();
		Error err = _client.ConnectToHost(ip, port);
		if (err == Error.Ok)
		{
			_statusLabel.Text = $"Connecting to {ip}:{port}...";
			// Polling in _Process is what advances the connection; without it the status would
			// stay Connecting.
			SetProcess(true); 
		}
		else
		{
			_statusLabel.Text = $"Failed to connect: {err}";
		}
	}

	public override void _Process(double delta)
	{
		if (_client != null)
		{
			_client.Poll();
			var status = _client.GetStatus();
			
			if (status == StreamPeerTcp.Status.Connected)
			{
				// 1. Handle Transition
				if (_scanPanel.Visible)
				{
					_scanPanel.Visible = false;
					_selectionPanel.Visible = true;
					RequestSlots();
				}

				// 2. Check for data
				if (_client.GetAvailableBytes() > 0)
				{
					// All available bytes are read as one message with no framing, so two replies
					// that arrive together become one string and neither may match below.
					var response = _client.GetUtf8String(_client.GetAvailableBytes());
					HandleServerResponse(response);
				}
			}
			else if (status == StreamPeerTcp.Status.Error || status == StreamPeerTcp.Status.None)
			{
				_statusLabel.Text = "Connection lost/failed.";
				_statusLabel.Modulate = Colors.Red;
				// _client is set to null before cleanup, so this branch runs once per failure and
				// stops polling a dead peer.
				_client = null;
				PerformDisconnectCleanup();
				
				// 3. Handle revert to Scan Panel on failure
				_scanPanel.Visible = true;
				_selectionPanel.Visible = false;
				
				SetProcess(false);
			}
		}
	}

	private void RequestSlots()
	{
		if (_client != null && _client.GetStatus() == StreamPeerTcp.Status.Connected)
		{
			GD.Print("[Client] Sending GET_SLOTS...");
			_client.PutData("GET_SLOTS".ToUtf8Buffer());
			_selectionStatusLabel.Text = "Refreshing slots...";
		}
	}

	private void HandleServerResponse(string response)
	{
		response = response.Trim();
		// Slot lists are told apart from other replies only by a leading '['; any other reply that
		// starts with '[' would also be parsed as slots.
		if (response.StartsWith("["))
		{
			UpdateSlotGrid(response);
		}
		else if (response == "POSSESS_OK")
		{
			_selectionStatusLabel.Text = "Possession Successful!";
			_selectionStatusLabel.Modulate = Colors.Green;
			RequestSlots(); // Refresh slots to show our new claim
			
			// Send local player to the networking manager
			Player p = null;
			foreach (Node node in GetTree().GetNodesInGroup("player"))
			{
				if (node is Player player && player.IsUserControlled)
				{
					p = player;
					break;
				}
			}

			if (p != null) 
			{
				// The UUID sent with the POSSESS request is handed on here, so _pendingUUID has to
				// be set before the reply arrives; a second request before the reply replaces it.
				p.StartPossession(_client.GetConnectedHost(), Global.UDPServerPort, _pendingUUID);
			}
			else
			{
				GD.PrintErr("[PossessionClient] ❌ Could not find local user-controlled player!");
			}
		}
		else if (response.StartsWith("POSSESS_FAIL"))
		{
			// Everything after the first 13 characters, "POSSESS_FAIL" plus one separator, is
			// shown as the reason; a bare "POSSESS_FAIL" shows an empty reason.
			_selectionStatusLabel.Text = "Possession Failed: " + (response.Length > 13 ? response.Substring(13) : "");
			_selectionStatusLabel.Modulate = Colors.Red;
			// The pending UUID is cleared only on failure; after success it stays until the next
			// request.
			_pendingUUID = "";
		}
	}

	private void UpdateSlotGrid(string json)
	{
		GD.Print("[Client] Received Slots JSON: " + json);
		var jsonDoc = Json.ParseString(json);
		var slots = jsonDoc.AsGodotArray();
		if (slots == null) {
			GD.PrintErr("[Client] Failed to parse slots JSON!");
			return;
		}
		
		_lastSlotsData = slots;
		RenderSlots(slots);
	}

	private void RenderSlots(Godot.Collections.Array slots)
	{
		// Clear current grid
		foreach (Node child in _slotGrid.GetChildren()) child.QueueFree();

		GD.Print($"[Client] Rendering {slots.Count} slots with filter {_currentFilter}...");

		foreach (var variantSlot in slots)
		{
			var slot = variantSlot.AsGodotDictionary();
			// "id" and "taken" are read without checks, so every slot entry has to contain both
			// keys.
			int id = slot["id"].AsInt32();
			// Slots without a "uuid" key get an empty UUID, so pressing one sends "POSSESS " with
			// nothing after it.
			string uuid = slot.ContainsKey("uuid") ? slot["uuid"].AsString() : "";
			bool taken = slot["taken"].AsBool();

			// Filter logic
			if (_currentFilter == FilterState.Available && taken) continue;
			if (_currentFilter == FilterState.Taken && !taken) continue;

			var btn = new Button();
			btn.Text = $"{id}";
			btn.CustomMinimumSize = new Vector2(40, 40);
			
			if (taken) {
				btn.Modulate = Colors.Red;
				btn.Disabled = true;
				btn.TooltipText = "Taken";
			} else {
				btn.Modulate = Colors.Green;
				btn.Pressed += () => PossessSlot(uuid);
			}
			_slotGrid.AddChild(btn);
		}
		_selectionStatusLabel.Text = "Slots updated.";
		_selectionStatusLabel.Modulate = Colors.White;
	}

	private void PossessSlot(string uuid)
	{
		if (_client != null)
		{
			_pendingUUID = uuid;
			_client.PutData(("POSSESS " + uuid).ToUtf8Buffer());
			_selectionStatusLabel.Text = "Requesting possession...";
		}
	}

	public void SendTeleportCommand(Vector3 targetPos)
	{
		if (_client != null && _client.GetStatus() == StreamPeerTcp.Status.Connected)
		{
			string cmd = FormattableString.Invariant($"TELEPORT {targetPos.X} {targetPos.Y} {targetPos.Z}");
			_client.PutData(cmd.ToUtf8Buffer());
			GD.Print($"[PossessionClient] Sent teleport command: {cmd}");
		}
	}

	private void OnDisconnectPressed()
	{
		if (_client != null)
		{
			// If connected, send UNPOSSESS first
			if (_client.GetStatus() == StreamPeerTcp.Status.Connected)
			{
				_client.PutData("UNPOSSESS".ToUtf8Buffer());
			}
			
			// For a clean "logout", we disconnect from the host.
			_client.DisconnectFromHost();
			_client = null;
		}

		PerformDisconnectCleanup();

		// Reset UI
		_scanPanel.Visible = true;
		_selectionPanel.Visible = false;
		_statusLabel.Text = "Disconnected.";
		_statusLabel.Modulate = Colors.White;
	}

	private void PerformDisconnectCleanup()
	{
		// Find local player
		Player localPlayer = null;
		foreach (Node node in GetTree().GetNodesInGroup("player"))
		{
			if (node is Player p && p.IsUserControlled)
			{
				localPlayer = p;
				break;
			}
		}

		if (localPlayer != null)
		{
			GD.Print($"[PossessionClient] Found local player {localPlayer.Name}, stopping possession...");
			localPlayer.StopPossession();
		}
		else
		{
			GD.PrintErr("[PossessionClient] ❌ Could not find local user-controlled player to stop possession!");
		}
	}

	private void OnClosePressed()
	{
		// The panel is only hidden, so any connection and _Process polling go on while it is
		// closed.
		Visible = false;
		OnClose?.Invoke();
	}
}
