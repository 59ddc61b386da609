using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Visual indicator that shows which object will be lassoed next.
/// Appears as a glowing icon above the nearest moving RigidBody3D in front of the player.
/// </summary>
public partial class LassoTargetIndicator : Node3D
{
    private MeshInstance3D _indicator;
    private OmniLight3D _light;
    private MeshInstance3D _connectionLine;
    private Camera3D _camera;
    private RigidBody3D _player;
    private RigidBody3D _currentTarget;

    // Configuration
    private float _detectionRadius = 200.0f;
    private float _minVelocityThreshold = 5.0f; // m/s
    /// <summary>
    /// Compared against a cosine; values above 1 reject everything and values at or below -1 accept
    /// every direction.
    /// </summary>
    private float _lookAtDotThreshold = 0.7f; // Dot product threshold (0-1, higher = must look more directly at object)
    private Color _idleColor = new Color(0.3f, 1.0f, 0.3f, 0.05f); // Green (mostly invisible)
    private Color _targetColor = new Color(1.0f, 1.0f, 0.3f, 0.05f); // Yellow (mostly invisible)
    private float _cubeSize = 5.0f; // Size of cube indicator
    private float _updateInterval = 0.1f; // sec

    private float _timeSinceLastUpdate = 0f;

    public LassoTargetIndicator()
    {
        Name = "LassoTargetIndicator";
    }

    /// <summary>
    /// Initialize the indicator with references
    /// </summary>
    public void Initialize(Camera3D camera, RigidBody3D player)
    {
        _camera = camera;
        _player = player;

        CreateIndicator();
        // Stays hidden until _PhysicsProcess finds a valid target in the tree.
        Hide(); // Start hidden

        GD.Print("[LassoTargetIndicator] Initialized");
    }

    /// <summary>
    /// Create the visual indicator (glowing sphere)
    /// </summary>
    private void CreateIndicator()
    {
        // Create sphere mesh for indicator
        _indicator = new MeshInstance3D();
        _indicator.Name = "IndicatorMesh";

        var sphere = new SphereMesh();
        sphere.Radius = 0.5f;
        sphere.Height = 1.0f;
        _indicator.Mesh = sphere;

        // Create semi-transparent glowing material
        var material = new StandardMaterial3D();
        // Alpha is forced to 1 here; the faint alpha in the colour fields is not used for the
        // initial material.
        material.AlbedoColor = new Color(_idleColor.R, _idleColor.G, _idleColor.B, 1.0f);
        material.EmissionEnabled = true;
        material.Emission = new Color(_idleColor.R, _idleColor.G, _idleColor.B, 1.0f);
        material.EmissionEnergyMultiplier = 5.0f;
        material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded; // Just emission, no shading
        material.CullMode = BaseMaterial3D.CullModeEnum.Disabled; // Render both sides

        // Surface 0 is the only surface of a SphereMesh; UpdateIndicatorAppearance and SetColor
        // read the material back from this same slot.
        _indicator.SetSurfaceOverrideMaterial(0, material);

        // Add to scene
        AddChild(_indicator);

        // Create glow light
        _light = new OmniLight3D();
        _light.Name = "IndicatorLight";
        _light.LightColor = new Color(_idleColor.R, _idleColor.G, _idleColor.B, 1.0f);
        _light.LightEnergy = 8.0f;
        _light.OmniRange = 50.0f;
        _light.OmniAttenuation = 1.0f;
        AddChild(_light);
    }

    /// <summary>
    /// Update indicator position every physics frame
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        // Without a live player nothing updates, including hiding the marker.
        if (!GodotObject.IsInstanceValid(_player))
            return;

        // Target scanning is throttled to once per interval, while positioning below still runs
        // every physics frame.
        _timeSinceLastUpdate += (float)delta;
        if (_timeSinceLastUpdate >= _updateInterval)
        {
            // Resetting to zero rather than subtracting the interval lets leftover time drift the
            // scan rate slightly.
            _timeSinceLastUpdate = 0f;
            UpdateTarget();
        }

        // Update indicator position and visibility based on cached target
        if (_currentTarget != null && GodotObject.IsInstanceValid(_currentTarget) && _currentTarget.IsInsideTree())
        {
            // Position above target with floating effect and cube rotation
            // Prefer LassoTarget node if it exists (centered on mesh), otherwise use body position
            var targetTransform = _currentTarget.GetNodeOrNull<Node3D>("LassoTarget");
            if (targetTransform != null)
            {
                GlobalPosition = targetTransform.GlobalPosition;
            }
            else
            {
                GlobalPosition = _currentTarget.GlobalPosition;
            }

            // Bob is tied to the global physics frame count, so all instances move in phase;
            // amplitude is 0.2 units.
            var floatOffset = Mathf.Sin((float)Engine.GetPhysicsFrames() * 0.1f) * 0.2f;
            // Applied after GlobalPosition is set, so this adds on top of the target position
            // rather than accumulating across frames.
            Position += new Vector3(0, floatOffset, 0);

            // Rotate cube around its own vertical axis (Y)
            RotationDegrees += new Vector3(0, 50.0f * (float)delta, 0);

            if (!Visible)
                Show();
        }
        else
        {
            // No target - hide indicator
            if (Visible)
                Hide();
        }
    }

    /// <summary>
    /// Find the target directly in front of the player
    /// </summary>
    private void UpdateTarget()
    {
        RigidBody3D newTarget = null;
        // Scores are negative distances, so MinValue lets the first candidate in range always win;
        // e.g. 12 m scores -12 and beats 40 m at -40.
        float bestValue = float.MinValue; // We want the closest (smallest distance)

        var spaceState = GetWorld3D().DirectSpaceState;

        // Get player's facing direction using CAMERA for stability
        Vector3 playerForward;
        Vector3 detectionOrigin;

        if (GodotObject.IsInstanceValid(_camera))
        {
            // Use camera direction directly (more stable with mouse look)
            playerForward = -_camera.GlobalBasis.Z;
            detectionOrigin = _camera.GlobalPosition;
        }
        else
        {
            // Fallback to player body direction
            if (_player.LinearVelocity.LengthSquared() > 1.0f)
            {
                playerForward = _player.LinearVelocity.Normalized();
            }
            else
            {
                playerForward = -_player.GlobalBasis.Z;
            }
            // Detection starts 1.5 units above the body origin to approximate eye height.
            detectionOrigin = _player.GlobalPosition + new Vector3(0, 1.5f, 0); // Eye height
        }

        // Get all nodes in "lasso_target" group
        var lassoTargets = GetTree().GetNodesInGroup("lasso_target");

        // If no nodes in group, fall back to all RigidBody3Ds (backwards compatibility)
        if (lassoTargets.Count == 0)
        {
            // Walks the entire scene tree every update interval when the group is empty, so this
            // cost grows with scene size.
            lassoTargets = GetAllRigidBodies(GetTree().Root);
        }

        foreach (var node in lassoTargets)
        {
            if (node is RigidBody3D target && target != _player && GodotObject.IsInstanceValid(target))
            {
                // Check if target has velocity above threshold OR is a checkpoint bubble (which can't move)
                var speed = target.LinearVelocity.Length();
                // Checkpoint bubbles and grouped targets bypass the speed check, so a stationary
                // one can still be picked.
                var isCheckpointBubble = target.Name.ToString().StartsWith("CheckpointBubble_");
                // Every node that came from the "lasso_target" group passes this test, so the
                // speed threshold only filters bodies found by the whole-tree fallback.
                var isLassoTarget = target.Name.ToString() == "LassoTarget" || target.IsInGroup("lasso_target");

                if (speed < _minVelocityThreshold && !isCheckpointBubble && !isLassoTarget)
                    continue;

                // Check if target is within detection radius
                var distance = detectionOrigin.DistanceTo(target.GlobalPosition);
                if (distance > _detectionRadius)
                    continue;

                // Check if player is looking at this target
                var dirToTarget = (target.GlobalPosition - detectionOrigin).Normalized();
                // Both vectors are unit length, so the dot is the cosine of the angle off-centre;
                // 0.7 allows roughly 45 degrees.
                var dotProduct = playerForward.Dot(dirToTarget);

                // Require player to be looking at the target
                if (dotProduct < _lookAtDotThreshold)
                    continue;

                // Score based on distance (closer is better)
                // We use negative distance so that "higher value" = "closer distance"
                var value = -distance;

                // Strict greater-than keeps the earlier node on an exact distance tie.
                if (value > bestValue)
                {
                    bestValue = value;
                    newTarget = target;
                }
            }
        }

        // Update target
        if (newTarget != null)
        {
            // Appearance is only refreshed on a change of target, not every scan.
            if (newTarget != _currentTarget)
            {
                _currentTarget = newTarget;
                UpdateIndicatorAppearance();
            }
        }
        else
        {
            // No candidate in view or range - clear the current target
            if (_currentTarget != null)
            {
                _currentTarget = null;
                UpdateIndicatorAppearance();
            }
        }
    }

    /// <summary>
    /// Recursively get all RigidBody3D nodes in the tree
    /// </summary>
    private Godot.Collections.Array<Node> GetAllRigidBodies(Node root)
    {
        var result = new Godot.Collections.Array<Node>();

        if (root is RigidBody3D)
        {
            result.Add(root);
        }

        foreach (var child in root.GetChildren())
        {
            result.AddRange(GetAllRigidBodies(child));
        }

        return result;
    }

    /// <summary>
    /// Update indicator appearance (color, size, etc.)
    /// </summary>
    private void UpdateIndicatorAppearance()
    {
        if (_indicator == null)
            return;

        // Update material color based on whether there's a target
        var material = _indicator.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
        if (material != null)
        {
            // Use faint colors (alpha is already set in the idle/target color constants)
            var fadedColor = new Color(_idleColor.R, _idleColor.G, _idleColor.B, 1.0f); // Keep RGB, ignore alpha for now

            if (_currentTarget != null)
            {
                // The albedo keeps the 0.05 alpha of the colour field.
                material.AlbedoColor = _targetColor;
                // Lightened(0.3) moves each channel 30% toward white, e.g. 0.3 becomes 0.51.
                var emissionColor = fadedColor.Lightened(0.3f);
                material.Emission = emissionColor;
                // Also update light color to match
                if (_light != null) _light.LightColor = emissionColor;
            }
            else
            {
                material.AlbedoColor = _idleColor;
                material.Emission = fadedColor;
                // Also update light color to match
                if (_light != null) _light.LightColor = fadedColor;
            }
        }
    }

    /// <summary>
    /// Get the currently targeted object
    /// </summary>
    public RigidBody3D GetCurrentTarget()
    {
        return _currentTarget;
    }

    /// <summary>
    /// Check if indicator has a valid target
    /// </summary>
    public bool HasTarget()
    {
        // Unlike GetCurrentTarget, this also treats a freed body as no target.
        return _currentTarget != null && GodotObject.IsInstanceValid(_currentTarget);
    }

    /// <summary>
    /// Configure detection parameters
    /// </summary>
    public void SetDetectionRadius(float radius)
    {
        _detectionRadius = radius;
    }

    public void SetMinVelocityThreshold(float threshold)
    {
        _minVelocityThreshold = threshold;
    }

    public void SetLookAtThreshold(float threshold)
    {
        _lookAtDotThreshold = threshold;
    }

    /// <summary>
    /// Set indicator color (applies to both idle and target states)
    /// </summary>
    public void SetColor(Color color)
    {
        // Both states get the same RGB, so idle and target differ only by the lightening applied
        // in UpdateIndicatorAppearance.
        _idleColor = new Color(color.R, color.G, color.B, 0.05f); // Keep faint
        _targetColor = new Color(color.R, color.G, color.B, 0.05f); // Keep faint

        // Force immediate material update to avoid flash with old color
        if (_indicator != null)
        {
            var material = _indicator.GetSurfaceOverrideMaterial(0) as StandardMaterial3D;
            if (material != null)
            {
                // Use appropriate color based on target state
                var colorToUse = (_currentTarget != null) ? _targetColor : _idleColor;
                // Overwritten by UpdateIndicatorAppearance below, so the final emission comes from
                // that call.
                material.Emission = new Color(colorToUse.R, colorToUse.G, colorToUse.B, 1.0f);
            }
        }

        if (_light != null)
        {
            _light.LightColor = new Color(color.R, color.G, color.B, 1.0f);
        }

        UpdateIndicatorAppearance();
    }
}
