using Godot;
using System.Collections.Generic;

/// <summary>
/// Physical rope that follows the player when deployed
/// Creates realistic rope physics between player and drone
/// </summary>
public partial class PhysicalLasso : Node3D
{
    // Nodes
    private RigidBody3D _player;
    private RigidBody3D _target;
    private List<RigidBody3D> _ropeSegments = new List<RigidBody3D>();
    private List<PinJoint3D> _ropeJoints = new List<PinJoint3D>();
    
    // Rope settings
    private Color _ropeColor = new Color(1.0f, 0.8f, 0.2f, 1.0f); // Golden rope
    /// <summary>
    /// Used as the radius, so 0.20 gives a rope 0.4 units across.
    /// </summary>
    private float _ropeThickness = 0.20f;
    private float _segmentLength = 2.0f; // Distance between rope segments
    /// <summary>
    /// Past 100 units of distance the count stays at 50 and the segments lengthen instead.
    /// </summary>
    private int _maxSegments = 50; // Cap to prevent massive ropes
    
    // Physics
    private bool _isActive = false;
    
    public PhysicalLasso()
    {
        Name = "PhysicalLasso";
    }
    
    /// <summary>
    /// Deploy physical rope between player and target
    /// </summary>
    public void Deploy(RigidBody3D player, RigidBody3D target)
    {
        // Redeploying frees the old chain first, so there is only ever one rope.
        if (_isActive)
        {
            GD.Print("[PhysicalLasso] Already deployed, retracting first...");
            Retract();
        }
        
        _player = player;
        _target = target;
        
        // On a null end nothing is built and the rope stays inactive.
        if (_player == null || _target == null)
        {
            GD.PrintErr("[PhysicalLasso] Cannot deploy: player or target is null");
            return;
        }
        
        CreatePhysicalRope();
        _isActive = true;
        
        GD.Print("[PhysicalLasso] Deployed with physical rope!");
    }
    
    /// <summary>
    /// Retract the rope
    /// </summary>
    public void Retract()
    {
        // Does nothing when the rope is not deployed.
        if (!_isActive)
            return;
        
        // Remove all joints
        foreach (var joint in _ropeJoints)
        {
            // IsInstanceValid skips nodes already freed elsewhere. QueueFree defers deletion to
            // the end of the frame.
            if (joint != null && IsInstanceValid(joint))
            {
                joint.QueueFree();
            }
        }
        _ropeJoints.Clear();
        
        // Remove all segments
        foreach (var segment in _ropeSegments)
        {
            if (segment != null && IsInstanceValid(segment))
            {
                segment.QueueFree();
            }
        }
        _ropeSegments.Clear();
        
        _isActive = false;
        // After retraction GetTarget returns null.
        _player = null;
        _target = null;
        
        GD.Print("[PhysicalLasso] Retracted");
    }
    
    /// <summary>
    /// Create physical rope with segments connected by joints
    /// </summary>
    private void CreatePhysicalRope()
    {
        if (_player == null || _target == null)
            return;
        
        // Calculate number of segments needed
        Vector3 start = _player.GlobalPosition;
        Vector3 end = _target.GlobalPosition;
        float distance = start.DistanceTo(end);
        
        // The count is the whole number of _segmentLength steps that fit, capped at _maxSegments
        // and never below one. For example, 9 units gives 4 segments, 0.5 units gives 1, and 150
        // units gives 50 instead of 75.
        int numSegments = Mathf.Min((int)(distance / _segmentLength), _maxSegments);
        if (numSegments < 1)
            numSegments = 1;
        
        Vector3 direction = (end - start).Normalized();
        // Segments are stretched so they exactly cover the distance. From the examples above, 9
        // units gives 4 × 2.25 and 150 units gives 50 × 3.0. With coincident endpoints this is 0.
        float actualSegmentLength = distance / numSegments;
        
        GD.Print($"[PhysicalLasso] Creating {numSegments} rope segments, each {actualSegmentLength:F1} units long");
        
        // Store the last body for joint connection
        RigidBody3D lastBody = _player;
        
        // Create segments
        for (int i = 0; i < numSegments; i++)
        {
            // Calculate segment position
            float t = (i + 0.5f) / numSegments;
            // Each segment's centre sits in the middle of its slice of the line. With 4 segments
            // the centres fall at t = 0.125, 0.375, 0.625 and 0.875.
            Vector3 segmentPos = start + (end - start) * t;
            
            // Create segment body
            RigidBody3D segment = new RigidBody3D();
            segment.Name = $"RopeSegment_{i}";
            segment.Mass = 0.5f; // Light mass for more "floppy" rope
            segment.GravityScale = 0.3f; // Reduced gravity to keep rope elevated
            
            // Configure physics
            segment.LinearDamp = 0.5f; // Higher damping = less jittery
            segment.AngularDamp = 0.5f;
            
            // Create collision shape (capsule along Z axis after rotation)
            CapsuleShape3D shape = new CapsuleShape3D();
            shape.Radius = _ropeThickness;
            shape.Height = actualSegmentLength;
            
            CollisionShape3D collider = new CollisionShape3D();
            collider.Shape = shape;
            collider.RotateX(Mathf.Pi / 2); // Rotate to align along Z axis
            segment.AddChild(collider);
            
            // Create visual mesh (cylinder along Z axis like capsule for consistency)
            MeshInstance3D mesh = new MeshInstance3D();
            CylinderMesh cylinderMesh = new CylinderMesh();
            cylinderMesh.TopRadius = _ropeThickness;
            cylinderMesh.BottomRadius = _ropeThickness;
            cylinderMesh.Height = actualSegmentLength;
            mesh.Mesh = cylinderMesh;
            
            // Material for the main rope
            StandardMaterial3D material = new StandardMaterial3D();
            material.AlbedoColor = _ropeColor;
            material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded; // Simple flat shading
            mesh.SetSurfaceOverrideMaterial(0, material);
            
            // Rotate visual mesh to align along Z axis
            mesh.RotateX(Mathf.Pi / 2);
            segment.AddChild(mesh);
            
            // Add to scene
            AddChild(segment);
            
            // Set initial transform
            segment.GlobalPosition = segmentPos;
            
            // First orient the segment to face the direction
            if (direction.LengthSquared() > 0.01f)
            {
                // LookAt points -Z at the given point, so -Z faces the player and +Z faces the
                // target. The collider and mesh, both turned by π/2 about X, then lie along the
                // rope. When the endpoints coincide the direction is zero, and this step is
                // skipped.
                segment.LookAt(segmentPos - direction, Vector3.Up);
            }
            
            _ropeSegments.Add(segment);
            
            // Create joint to previous body
            Vector3 jointPos = start + (end - start) * ((float)i / numSegments);
            
            // Joint i sits on the boundary at t = i/n, the start of segment i, and links the
            // previous body to it. With 4 segments the joints fall at 0, 0.25, 0.5 and 0.75, and
            // the final joint sits at 1. A rope therefore always has numSegments + 1 joints.
            PinJoint3D joint = new PinJoint3D();
            joint.Name = $"RopeJoint_{i}";
            // The joint is added to the tree before its GlobalPosition and GetPathTo are used.
            // Both resolve through the scene tree, and the segment was already added above.
            AddChild(joint);
            joint.GlobalPosition = jointPos;
            
            // Connect joint using NodePath (use relative path format for joints)
            joint.NodeA = joint.GetPathTo(lastBody); // Get relative path from joint to lastBody
            joint.NodeB = joint.GetPathTo(segment); // Get relative path from joint to segment
            
            GD.Print($"[PhysicalLasso] Joint {i}: {lastBody.Name} -> {segment.Name}");
            GD.Print($" NodeA path: {joint.NodeA}");
            GD.Print($" NodeB path: {joint.NodeB}");
            
            // Configure joint - more flexibility
            joint.SetParam(PinJoint3D.Param.Bias, 0.3f); // Low bias keeps the rope flexible
            joint.SetParam(PinJoint3D.Param.Damping, 1.0f);
            joint.SetParam(PinJoint3D.Param.ImpulseClamp, 0.0f); // No impulse clamp
            
            _ropeJoints.Add(joint);
            
            lastBody = segment;
        }
        
        // Create final joint from last segment to target
        Vector3 finalJointPos = end;
        PinJoint3D finalJoint = new PinJoint3D();
        finalJoint.Name = "RopeToTarget";
        AddChild(finalJoint);
        finalJoint.GlobalPosition = finalJointPos;
        
        // lastBody is always a segment here, because at least one segment is created.
        finalJoint.NodeA = finalJoint.GetPathTo(lastBody); // Relative path from joint to lastBody
        finalJoint.NodeB = finalJoint.GetPathTo(_target); // Relative path from joint to target
        
        GD.Print($"[PhysicalLasso] Final joint: {lastBody.Name} -> {_target.Name}");
        GD.Print($" NodeA path: {finalJoint.NodeA}");
        GD.Print($" NodeB path: {finalJoint.NodeB}");
        
        finalJoint.SetParam(PinJoint3D.Param.Bias, 0.3f);
        finalJoint.SetParam(PinJoint3D.Param.Damping, 1.0f);
        finalJoint.SetParam(PinJoint3D.Param.ImpulseClamp, 0.0f); // No impulse clamp
        
        _ropeJoints.Add(finalJoint);
        
        GD.Print($"[PhysicalLasso] Rope chain created: {_player.Name} -> {numSegments} segments -> {_target.Name}");
    }
    
    public override void _PhysicsProcess(double delta)
    {
        if (!_isActive)
            return;
        
        // Check if player or target still exist
        if (_player == null || !IsInstanceValid(_player) ||
            _target == null || !IsInstanceValid(_target))
        {
            GD.Print("[PhysicalLasso] Player or target invalid, retracting");
            Retract();
            return;
        }
        
        // Check if segments still exist
        foreach (var segment in _ropeSegments)
        {
            // Losing any single segment takes down the whole rope.
            if (segment == null || !IsInstanceValid(segment))
            {
                GD.Print("[PhysicalLasso] Rope segment invalid, retracting");
                Retract();
                return;
            }
        }
        
        // No active tracking - let natural joint physics handle positioning
    }
    
    /// <summary>
    /// Check if rope is currently active
    /// </summary>
    public bool IsActive()
    {
        return _isActive;
    }
    
    /// <summary>
    /// Get the target this rope is attached to
    /// </summary>
    public RigidBody3D GetTarget()
    {
        return _target;
    }
    
    /// <summary>
    /// Set rope color
    /// </summary>
    public void SetRopeColor(Color color)
    {
        // This is read only while building, so it applies from the next Deploy.
        _ropeColor = color;
    }
    
    /// <summary>
    /// Set rope thickness
    /// </summary>
    public void SetRopeThickness(float thickness)
    {
        // This is read only while building, so it applies from the next Deploy.
        _ropeThickness = thickness;
    }
    
    /// <summary>
    /// Set segment count (affects quality)
    /// </summary>
    public void SetSegmentCount(int count)
    {
    }
    
    /// <summary>
    /// Set segment length
    /// </summary>
    public void SetSegmentLength(float length)
    {
    }
}
