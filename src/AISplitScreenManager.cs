/*
 * Builds and tears down a grid of live views, one per AI cube, each rendering the shared 3D world
 * from a chase camera on its own cube. ToggleSplitScreen(true) creates a canvas layer holding the
 * grid, a Back button, and for each valid cube a cell with a sub-viewport, a camera and a tinted
 * title bar, and records each (camera, cube, label) triple. UpdateCameras moves those cameras
 * behind their cubes, HighlightScreen tints one cell, and GetCameraForAgent hands out a camera by
 * grid position. Disabling frees the whole layer and restores the training panel.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class AISplitScreenManager : Node
{
    private CanvasLayer _canvasLayer;
    private Control _splitScreenContainer;
    private AIManager _aiManager;
    private Control _trainingPanel;
    private bool _isActive = false;
    private Action<bool> _toggleUIVisibilityCallback;
    public bool IsActive => _isActive;
    /// <summary>
    /// One entry per cell actually built, in grid order; cubes skipped as invalid get no entry, so
    /// indexes here can differ from indexes into AICubes.
    /// </summary>
    private List<(Camera3D, Node3D, Label)> _splitScreenTargets = new();
    public AISplitScreenManager(AIManager aiManager, Control trainingPanel, Action<bool> toggleUIVisibilityCallback)
    {
        _aiManager = aiManager;
        _trainingPanel = trainingPanel;
        _toggleUIVisibilityCallback = toggleUIVisibilityCallback;
    }
    public void ToggleSplitScreen(bool enable)
    {
        // Repeated calls with the current state return early, so the layer is never built twice or
        // freed twice.
        if (_isActive == enable) return;
        _isActive = enable;
        if (enable)
        {
            _trainingPanel.Visible = false;
            // The callback receives true on enable and false on disable; it may be null.
            _toggleUIVisibilityCallback?.Invoke(true);
            _canvasLayer = new CanvasLayer();
            _canvasLayer.Name = "AISplitScreenLayer";
            AddChild(_canvasLayer);
            _splitScreenContainer = new GridContainer();
            _splitScreenContainer.Name = "AISplitScreenContainer";
            _splitScreenContainer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _canvasLayer.AddChild(_splitScreenContainer);
            var btn = new Button { Text = "Back", Position = new Vector2(20, 60) };
            // The Back button runs the disable path, which frees the button's own layer.
            btn.Pressed += () => ToggleSplitScreen(false);
            _canvasLayer.AddChild(btn);
            int count = _aiManager.AICubes.Count;
            // Columns form a near-square grid: 5 cubes gives sqrt 2.24, rounded up to 3 columns; 0
            // cubes gives 0, raised to 1 on the next line. The count includes cubes that the loop
            // later skips.
            int cols = Mathf.CeilToInt(Mathf.Sqrt(count));
            if (cols < 1) cols = 1;
            ((GridContainer)_splitScreenContainer).Columns = cols;
            _splitScreenTargets.Clear();
            int cubeIdx = 0;
            foreach (var cube in _aiManager.AICubes)
            {
                if (!GodotObject.IsInstanceValid(cube)) continue;
                var aspectContainer = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
                _splitScreenContainer.AddChild(aspectContainer);
                var svpContainer = new SubViewportContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, Stretch = true };
                svpContainer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                aspectContainer.AddChild(svpContainer);
                // Sharing the main viewport's World3D makes this sub-viewport render the same
                // scene rather than an empty world.
                var viewport = new SubViewport { World3D = GetViewport().World3D, Size2DOverride = new Vector2I(640, 480), Size2DOverrideStretch = true, HandleInputLocally = false, GuiDisableInput = true };
                svpContainer.AddChild(viewport);
                var overlay = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 1 };
                overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                aspectContainer.AddChild(overlay);
                var titleBg = new ColorRect { CustomMinimumSize = new Vector2(0, 30), SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
                titleBg.SetAnchorsPreset(Control.LayoutPreset.TopWide);
                Color playerColor = Colors.White;
                if (cube is Player p) 
                { 
                    // PlayerIndex comes from the full AICubes list, while the initial label uses
                    // cubeIdx, which counts only valid cubes; UpdateCameras later rewrites the
                    // label from PlayerIndex.
                    p.PlayerIndex = _aiManager.AICubes.IndexOf(cube); 
                    playerColor = p.GetPlayerColor();
                }
                titleBg.Color = new Color(playerColor.R, playerColor.G, playerColor.B, 0.5f);
                overlay.AddChild(titleBg);
                var label = new Label { Text = $"Player {cubeIdx + 1}", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                label.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                titleBg.AddChild(label);
                var cam = new Camera3D();
                viewport.AddChild(cam);
                // Current applies within this camera's own sub-viewport, so each cell renders from
                // its own camera.
                cam.Current = true;
                _splitScreenTargets.Add((cam, cube, label));
                cubeIdx++;
            }
            GD.Print($"[AISplitScreenManager] 👁️ Enabled AI Split Screen for {count} agents");
        }
        else
        {
            if (_canvasLayer != null)
            {
                // Freeing the layer also frees the grid, Back button, sub-viewports and cameras
                // beneath it.
                _canvasLayer.QueueFree();
                _canvasLayer = null;
                _splitScreenContainer = null;
            }
            _splitScreenTargets.Clear();
            _toggleUIVisibilityCallback?.Invoke(false);
            _trainingPanel.Visible = true;
            GD.Print("[AISplitScreenManager] 👁️ Disabled AI Split Screen");
        }
    }
    /// <summary>
    /// Cameras only follow their cubes when this is called; entries whose camera or cube has been
    /// freed are skipped.
    /// </summary>
    public void UpdateCameras()
    {
        if (!_isActive) return;
        foreach (var (cam, player, label) in _splitScreenTargets)
        {
            if (GodotObject.IsInstanceValid(cam) && GodotObject.IsInstanceValid(player))
            {
                var pPos = player.GlobalPosition;
                var pBasis = player.GlobalBasis;
                // The camera sits 5 units along the cube's local -Z and 3 along its local Y; for
                // an unrotated cube at the origin that is (0, 3, -5).
                Vector3 offset = pBasis.Z * -5f + pBasis.Y * 3f;
                Vector3 camPos = pPos + offset;
                cam.GlobalPosition = camPos;
                cam.LookAt(pPos, pBasis.Y);
                cam.GlobalPosition = camPos;
                cam.LookAt(pPos, pBasis.Y);
                if (player is Player ourPlayer)
                {
                    label.Text = $"Player {ourPlayer.PlayerIndex + 1} {ourPlayer.CurrentGridPosition}";
                }
            }
        }
    }
    public void HighlightScreen(int index)
    {
        if (!_isActive || _splitScreenContainer == null) return;
        // Only the grid's Control children are counted, which are the per-cube cells in build
        // order, so index matches the order of _splitScreenTargets.
        var children = _splitScreenContainer.GetChildren();
        int currentIndex = 0;
        foreach (var child in children)
        {
            if (child is Control viewCont)
            {
                foreach (var svpn in viewCont.GetChildren())
                {
                    if (svpn is SubViewportContainer svp)
                    {
                        // Every cell is reset to white first, so only the matching cell keeps the
                        // yellow tint; an index outside the range leaves all cells white.
                        svp.Modulate = new Color(1, 1, 1, 1);
                        if (currentIndex == index)
                        {
                             svp.Modulate = new Color(1, 1, 0.5f, 1);
                        }
                    }
                }
                currentIndex++;
            }
        }
    }
    public Camera3D GetCameraForAgent(int index)
    {
        // Out-of-range indexes, including any call after disabling clears the list, return null.
        if (index >= 0 && index < _splitScreenTargets.Count)
        {
            return _splitScreenTargets[index].Item1;
        }
        return null;
    }
}
