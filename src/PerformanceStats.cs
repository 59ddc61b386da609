using Godot;
using System;
using System.Diagnostics;

public partial class PerformanceStats : VBoxContainer
{
	// References to labels for each stat
	private Label _fpsLabel;
	private Label _ramLabel;
	private Label _vramLabel;
	private Label _cpuLabel;
	private Label _physicsLabel;
	private Label _nodesLabel;
	private Label _drawCallsLabel;
	
	// Update timer to refresh stats periodically
	private Timer _updateTimer;
	private const float UPDATE_INTERVAL = 0.5f; // Update every 0.5 seconds
	
	// CPU tracking variables
	private Process _currentProcess;
	private TimeSpan _lastTotalProcessorTime;
	private DateTime _lastCpuCheck;
	
	// Detailed breakdown
	private Tree _detailsTree;
	private TreeItem _root;
	
	public override void _Ready()
	{
		// Get references to label nodes from the scene
		// Structure: StatsGrid > [LabelName]
		_fpsLabel = GetNodeOrNull<Label>("StatsGrid/FPSLabel");
		_ramLabel = GetNodeOrNull<Label>("StatsGrid/RAMLabel");
		_vramLabel = GetNodeOrNull<Label>("StatsGrid/VRAMLabel");
		_cpuLabel = GetNodeOrNull<Label>("StatsGrid/CPULabel");
		_physicsLabel = GetNodeOrNull<Label>("StatsGrid/PhysicsLabel");
		_nodesLabel = GetNodeOrNull<Label>("StatsGrid/NodesLabel");
		_drawCallsLabel = GetNodeOrNull<Label>("StatsGrid/DrawCallsLabel");
		
		// Report if the FPS label was not found
		if (_fpsLabel == null)
		{
			GD.PrintErr("[PerformanceStats] Could not find FPSLabel at StatsGrid/FPSLabel");
		}
		
		// Initialize Tree
		_detailsTree = new Tree();
		_detailsTree.CustomMinimumSize = new Vector2(0, 200);
		_detailsTree.Columns = 4;
		_detailsTree.SetColumnTitle(0, "Category");
		_detailsTree.SetColumnTitle(1, "Count");
		_detailsTree.SetColumnTitle(2, "RAM (MB)");
		_detailsTree.SetColumnTitle(3, "CPU (ms)");
		_detailsTree.SetColumnTitlesVisible(true);
		_detailsTree.HideRoot = true;
		AddChild(_detailsTree);
		
		// The root item is hidden, so every visible row is created as a child of it.
		_root = _detailsTree.CreateItem();
		
		// Set up update timer
		_updateTimer = new Timer();
		_updateTimer.WaitTime = UPDATE_INTERVAL;
		_updateTimer.Autostart = true;
		// Timeout fires every UPDATE_INTERVAL seconds once the timer enters the tree, because
		// Autostart is set.
		_updateTimer.Timeout += UpdateStats;
		AddChild(_updateTimer);
		
		// Initialize CPU tracking
		_currentProcess = Process.GetCurrentProcess();
		_lastTotalProcessorTime = _currentProcess.TotalProcessorTime;
		_lastCpuCheck = DateTime.Now;
		
		// Initial update
		UpdateStats();
		
		GD.Print("[PerformanceStats] Initialized and updating stats");
	}
	
	private void UpdateStats()
	{
		// Update FPS
		if (_fpsLabel != null)
		{
			double fps = Engine.GetFramesPerSecond();
			// The rate is truncated before colouring, so 59.9 counts as 59 and shows yellow, not
			// green.
			Color fpsColor = GetFpsColor((int)fps);
			_fpsLabel.Text = $"FPS: {fps:F1}";
			_fpsLabel.Modulate = fpsColor;
		}
		
		// Total RAM in bytes -> convert to MB
		double ramBytes = Performance.GetMonitor(Performance.Monitor.MemoryStatic);
		// Bytes to mebibytes, for example 104857600 bytes gives 100.0 MB.
		double ramMB = ramBytes / (1024.0 * 1024.0);
		
		if (_ramLabel != null)
		{
			_ramLabel.Text = $"RAM: {ramMB:F1} MB";
		}
		
		// Texture memory in bytes -> convert to MB
		if (_vramLabel != null)
		{
			double vramBytes = Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed);
			double vramMB = vramBytes / (1024.0 * 1024.0);
			_vramLabel.Text = $"VRAM: {vramMB:F1} MB";
		}
		
		// Process time per frame
		double frameTime = Performance.GetMonitor(Performance.Monitor.TimeProcess);
		// Monitor times are in seconds, so multiplying by 1000 gives milliseconds, for example
		// 0.0166 becomes 16.60 ms.
		if (_cpuLabel != null)
		{
			// Display in milliseconds
			_cpuLabel.Text = $"Frame Time: {(frameTime * 1000.0):F2} ms";
		}
		
		// Physics process time
		double physicsTime = Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess);
		if (_physicsLabel != null)
		{
			_physicsLabel.Text = $"Physics: {(physicsTime * 1000.0):F2} ms";
		}
		
		// Node count
		int nodeCount = (int)Performance.GetMonitor(Performance.Monitor.ObjectNodeCount);
		if (_nodesLabel != null)
		{
			_nodesLabel.Text = $"Nodes: {nodeCount}";
		}
		
		// Draw Calls
		if (_drawCallsLabel != null)
		{
			int drawCalls = (int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
			_drawCallsLabel.Text = $"Draw Calls: {drawCalls}";
		}
		
		// Update detailed tree
		UpdateDetailedTree(nodeCount, ramMB, frameTime, physicsTime);
	}

	private void UpdateDetailedTree(int nodeCount, double totalRamMB, double frameTimeSec, double physicsTimeSec)
	{
		// Guards against a tick arriving before the tree and its hidden root exist.
		if (_detailsTree == null || _root == null) return;
		
		// Clear old items
		foreach (var child in _root.GetChildren())
		{
			// Freeing each child rebuilds the table from scratch every tick, so rows never pile up
			// and the orphan row drops out once the count returns to zero.
			child.Free();
		}
		
		// 1. Nodes
		TreeItem nodeItem = _detailsTree.CreateItem(_root);
		nodeItem.SetText(0, "Nodes");
		nodeItem.SetText(1, nodeCount.ToString());
		nodeItem.SetText(2, $"{totalRamMB:F1}");
		// Node CPU is same as frame time roughly, but we'll show total frame time
		nodeItem.SetText(3, $"{(frameTimeSec * 1000.0):F2}");
		
		// 2. Rigid Bodies (Active Objects)
		int activeObjects = (int)Performance.GetMonitor(Performance.Monitor.Physics3DActiveObjects);
		TreeItem rbItem = _detailsTree.CreateItem(_root);
		rbItem.SetText(0, "RigidBodies (Active)");
		rbItem.SetText(1, activeObjects.ToString());
		// Physics CPU is total for all
		rbItem.SetText(2, "-");
		rbItem.SetText(3, $"{(physicsTimeSec * 1000.0):F2}");
		
		// 3. Resources
		int resourceCount = (int)Performance.GetMonitor(Performance.Monitor.ObjectResourceCount);
		TreeItem rscItem = _detailsTree.CreateItem(_root);
		rscItem.SetText(0, "Resources");
		rscItem.SetText(1, resourceCount.ToString());
		rscItem.SetText(2, "-");
		rscItem.SetText(3, "-");
		
		// 4. Total Objects
		int totalObjects = (int)Performance.GetMonitor(Performance.Monitor.ObjectCount);
		TreeItem totalItem = _detailsTree.CreateItem(_root);
		totalItem.SetText(0, "Total Objects");
		totalItem.SetText(1, totalObjects.ToString());
		totalItem.SetText(2, "-");
		totalItem.SetText(3, "-");
		
		// 5. Orphans (RAM Leak Alert)
        int orphans = (int)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
        // The orphan row is only added when the count is above zero, so the table holds four rows
        // normally and five while orphan nodes exist.
        if (orphans > 0)
        {
            TreeItem orphanItem = _detailsTree.CreateItem(_root);
            orphanItem.SetText(0, "Orphan Nodes");
            orphanItem.SetText(1, orphans.ToString());
            orphanItem.SetCustomColor(0, new Color(1, 0, 0)); // Red warning
            orphanItem.SetText(2, "-");
            orphanItem.SetText(3, "-");
        }
	}
	
	private Color GetFpsColor(int fps)
	{
		// Thresholds are inclusive: 60 and above is green, 30 to 59 is yellow, anything lower,
		// including zero, is red.
		if (fps >= 60)
			return new Color(0, 1, 0); // Green
		else if (fps >= 30)
			return new Color(1, 1, 0); // Yellow
		else
			return new Color(1, 0, 0); // Red
	}
	
	public override void _ExitTree()
	{
		// Releases the process handle taken in _Ready when the panel leaves the tree.
		_currentProcess?.Dispose();
	}
}
