/*
 * Builds a small procedural plant out of child mesh nodes, bends its stems away from a nearby
 * player, and scales it in and out on request. Initialize stores the seed, kind, colour, target
 * scale and biome number, then generates at once. One Random seeded from the string drives every
 * shape choice: trees pick a vine style by biome, each style passes GenerateVineStructure a
 * decoration callback, and the last segment of each vine gets a biome-specific sprout. Every stem
 * segment and its starting rotation go into two parallel lists, which _Process reads to bend
 * segments while a "player" body is inside the detector sphere made in _Ready, and to settle them
 * back afterwards. The node is built at near-zero scale, so it stays invisible until Grow tweens
 * it up; Shrink tweens it down, then hides and disables it.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class Vegetation : Node3D
{
    public enum VegetationType { Tree, Shrub }

    private string _seed;
    private VegetationType _type;
    private Color _biomeColor;
    private float _planetRadius;
    /// <summary>
    /// Holds the current scale tween so Grow and Shrink can stop a running one before starting
    /// their own.
    /// </summary>
    private Tween _growthTween;
    /// <summary>
    /// Full-size scale that Grow tweens to; set by Initialize.
    /// </summary>
    private Vector3 _targetScale;
    /// <summary>
    /// Makes Grow and Shrink one-shot toggles: a call made while already in that state returns at
    /// once.
    /// </summary>
    private bool _isGrown = false;
    /// <summary>
    /// Every stem segment in creation order; each is a direct child of this node, so each rotates
    /// about its own centre without carrying the segments above it.
    /// </summary>
    private List<Node3D> _segments = new List<Node3D>();
    /// <summary>
    /// Rotation each segment had when built, at the same index as in the segment list; _Process
    /// eases segments back to these.
    /// </summary>
    private List<Quaternion> _initialRotations = new List<Quaternion>();
    /// <summary>
    /// Phase of the idle sine wiggle, advanced at five units per second.
    /// </summary>
    private float _wobbleTime = 0f;

    // Fixed dimensions for all children
    private const float TrunkHeight = 5f;
    private const float TrunkBottomRadius = 0.5f;
    private const float TrunkTopRadius = 0.2f;
    private const int TrunkRadialSegments = 6;

    private const int BranchCount = 4;
    private const float BranchMinHeight = 0.5f;
    private const float BranchMaxHeight = 0.9f;
    private const float BranchLength = 2f;
    private const float BranchBottomRadius = 0.15f;
    private const float BranchTopRadius = 0.05f;
    private const int BranchRadialSegments = 4;

    private const int LeavesPerBranch = 3;
    private const float LeafRadius = 0.5f;
    private const int LeafRadialSegments = 4;
    private const int LeafRings = 4;
    private const float LeafMinFrac = 0.8f;
    private const float LeafClusterRadius = 0.3f;
    /// <summary>
    /// Also the number of thorns placed on a biome-0 vine tip.
    /// </summary>
    private const int ShrubBranchCount = 5;
    /// <summary>
    /// Also the scale applied to grass-vine leaf clusters, so the 0.5-radius leaf sphere becomes
    /// 0.75.
    /// </summary>
    private const float ShrubRadius = 1.5f;
    /// <summary>
    /// Biome number checked against 0 to 5 to pick vine style and tip sprout; numbers outside the
    /// listed cases fall to the default branches.
    /// </summary>
    private int _biomeType;

    private Area3D _playerDetector;
    /// <summary>
    /// The body from the player group that entered the detector; null while no such body is inside.
    /// </summary>
    private Node3D _player;

    /// <summary>
    /// Generates immediately: each call adds another full set of child meshes and appends to the
    /// segment lists without removing earlier ones.
    /// </summary>
    public void Initialize(string seed, VegetationType type, Color biomeColor, Vector3 targetScale, int biomeType)
    {
        _seed = seed;
        _type = type;
        _biomeColor = biomeColor;
        _targetScale = targetScale;
        _biomeType = biomeType;
        Generate();
    }

    private void Generate()
    {
        // An empty or null seed leaves the node with no children and at its current scale, since
        // the scale step below is skipped too.
        if (string.IsNullOrEmpty(_seed))
        {
            GD.PrintErr("Cannot generate vegetation: Seed is not set.");
            return;
        }

        // Every random decision in the build, including those made inside decoration callbacks,
        // comes from this one generator in call order, so adding or removing a single draw
        // anywhere changes all geometry built after it.
        var rng = new Random(_seed.GetHashCode()); 

        if (_type == VegetationType.Tree)
        {
            GenerateTree(rng);
        }
        else // Shrub
        {
            GenerateShrub(rng);
        }

        // A tiny scale is used rather than zero, since a zero scale makes the node's basis
        // singular.
        Scale = Vector3.One * 0.0001f;
    }
    
    private void GenerateTree(Random rng)
    {
        // Only the tree kind branches on biome; shrubs always use the same three short vines.
        switch (_biomeType)
        {
            case 3: // Shimmer Isles (frozen forest)
                // Blueish Vine with Ice Tips
                GenerateIceVine(rng);
                break;
            case 4: // Rift Zone
                // Glowing Crystal Vine
                GenerateCrystalVine(rng);
                break;
            case 5: // Cathedral Garden
                // Bioluminescent Jellyfish Plant
                GenerateJellyVine(rng);
                break;
            default:
                // Standard Grass Vine (Small, Curvy)
                GenerateGrassVine(rng);
                break;
        }
    }

    private void GenerateGrassVine(Random rng)
    {
        // Grass trees: curvy vines with small leaf clusters and spikes
        int segments = 8;
        float length = 1.0f;
        float baseRadius = 0.4f;
        float tipRadius = 0.1f;
        
        GenerateVineStructure(rng, segments, length, baseRadius, tipRadius, 
            curvature: 0.3f, twist: 1.0f, 
            decorate: (segment, i) => {
                // Add leaf clusters and spikes to grass vines
                if (i > 1 && rng.NextDouble() > 0.3)
                {
                    // Reached for segments 2 and up with a 70% chance; the random draw happens
                    // only once the index check passes, because && short-circuits.
                    var leafCluster = CreateLeaf(rng);
                    // Segment meshes are centred on their node, so half the segment length is the
                    // segment's top end.
                    leafCluster.Position = new Vector3(0, length * 0.5f, 0);
                    // Scales the 0.5 by 0.75 leaf sphere to 0.75 by 1.125.
                    leafCluster.Scale = Vector3.One * ShrubRadius;
                    segment.AddChild(leafCluster);
                }
            });
    }

    private void GenerateIceVine(Random rng)
    {
        // Blue Lakes Vine
        int segments = 6;
        float length = 1.2f;
        float baseRadius = 0.5f;
        // A zero tip radius brings the last segment to a point.
        float tipRadius = 0.0f; // Frozen tip
        
        GenerateVineStructure(rng, segments, length, baseRadius, tipRadius, 
            curvature: 0.1f, twist: 0.5f, // Straighter
            decorate: (segment, i) => {
                // Add Ice Crystals at bend points
                if (i > 0 && rng.NextDouble() > 0.5)
                {
                    // Built for segments 1 and up with a 50% chance: a cone tilted 45 degrees
                    // about X, placed at the segment's top and pushed 0.2 out along its local Z.
                    var crystal = new MeshInstance3D();
                    var mesh = new CylinderMesh();
                    mesh.TopRadius = 0f;
                    mesh.BottomRadius = 0.1f;
                    mesh.Height = 0.5f;
                    crystal.Mesh = mesh;
                    crystal.RotationDegrees = new Vector3(45, 0, 0);
                    crystal.Position = new Vector3(0, length * 0.5f, TrunkTopRadius);
                    
                    var mat = new StandardMaterial3D();
                    mat.AlbedoColor = _biomeColor; // Ice color
                    crystal.MaterialOverride = mat;
                    segment.AddChild(crystal);
                }
            });
    }

    private void GenerateCrystalVine(Random rng)
    {
        // Like a rigid cactus plant
        int segments = 5;
        float length = 1.5f;
        float baseRadius = 0.4f;
        float tipRadius = 0.1f;
        
        GenerateVineStructure(rng, segments, length, baseRadius, tipRadius,
            curvature: 0.2f, twist: 2f,
            decorate: (segment, i) => {
                // Add floating crystal shards
                if (rng.NextDouble() > 0.4)
                {
                     // Each segment has a 60% chance of a prism shard 0.3 wide and 0.8 tall at its
                     // top, given three random rotations each in [0, 1) radians.
                     var mesh = new PrismMesh();
                     mesh.Size = new Vector3(LeafClusterRadius, 0.8f, LeafClusterRadius);
                     var shard = new MeshInstance3D();
                     shard.Mesh = mesh;
                     shard.Rotation = new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble());
                     shard.Position = new Vector3(0, length * 0.5f, 0);
                     
                     var mat = new StandardMaterial3D();
                     mat.AlbedoColor = _biomeColor;
                     mat.EmissionEnabled = true;
                     mat.Emission = _biomeColor;
                     mat.EmissionEnergyMultiplier = 0.5f;
                     shard.MaterialOverride = mat;
                     segment.AddChild(shard);
                }
            });
    }

    private void GenerateJellyVine(Random rng)
    {
        // "Vertical jellyfish like plant"
        int segments = 10;
        float length = 0.8f; // Short segments
        float baseRadius = 0.5f;
        float tipRadius = 0.2f;
        
        GenerateVineStructure(rng, segments, length, baseRadius, tipRadius,
            curvature: 0.4f, twist: 0.5f,
            decorate: (segment, i) => {
                // Replace the trunk mesh with a puffy bulb
                segment.Mesh = null;
                var bulb = new SphereMesh();
                // Uses the same fraction as the stem's bottom radius, so bulbs shrink from 0.5 at
                // the base; e.g. segment 5 of 10 gives radius 0.35 and height 0.875.
                bulb.Radius = Mathf.Lerp(baseRadius, tipRadius, (float)i/segments);
                bulb.Height = bulb.Radius * 2.5f;
                
                var bulbInst = new MeshInstance3D();
                bulbInst.Mesh = bulb;
                bulbInst.Position = new Vector3(0, length * 0.5f, 0);
                
                var mat = new StandardMaterial3D();
                mat.AlbedoColor = _biomeColor;
                // Transparent
                mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha; 
                // Overrides the opaque colour just set with the same RGB at 0.8 alpha, which the
                // alpha transparency mode renders see-through.
                mat.AlbedoColor = new Color(_biomeColor.R, _biomeColor.G, _biomeColor.B, 0.8f);
                bulbInst.MaterialOverride = mat;
                segment.AddChild(bulbInst);
            });
    }

    /// <summary>
    /// The sensing sphere is a child, so its 3-unit radius is in this node's local units and grows
    /// and shrinks with the node's scale.
    /// </summary>
    public override void _Ready()
    {
        // Setup Player Detector
        _playerDetector = new Area3D();
        var shape = new CollisionShape3D();
        var sphere = new SphereShape3D();
        // Sense radius (larger than react radius)
        sphere.Radius = 3.0f; 
        shape.Shape = sphere;
        _playerDetector.AddChild(shape);
        AddChild(_playerDetector);

        // Entry turns processing on; exit only clears the player, leaving _Process running so
        // segments can ease back before it turns itself off.
        _playerDetector.BodyEntered += OnBodyEntered;
        _playerDetector.BodyExited += OnBodyExited;
    }

    private void OnBodyEntered(Node3D body)
    {
        // Verify it's the player
        if (body.IsInGroup("player"))
        {
            // Only bodies in the "player" group become the target; a second such body entering
            // replaces the first.
            _player = body;
            SetProcess(true);
        }
    }
    
    private void OnBodyExited(Node3D body)
    {
        // Ignores bodies other than the current target, so an unrelated exit does not drop the
        // player.
        if (body == _player)
        {
            _player = null;
        }
    }

    /// <summary>
    /// Each frame picks a target rotation for every segment and slerps toward it; processing
    /// switches itself off only on a frame with no player where every segment is already within
    /// 0.01 radians of its start rotation.
    /// </summary>
    public override void _Process(double delta)
    {
        // With no segments, returns before the shut-off check, so processing stays on.
        if (_segments.Count == 0) return;

        // Cleared by any segment that still has somewhere to move this frame.
        bool allideal = true;
        
        _wobbleTime += (float)delta * 5.0f;

        // Determine target (Player or None)
        var target = _player?.GlobalPosition ?? Vector3.Zero; 
        // Without a player the target position is not read and each segment takes the idle path.
        bool hasTarget = _player != null; // If no player, we target "Idle" state

        // Each segment slerps by weight 5 × delta toward its target, roughly 8% of the remaining
        // angle per frame at 60 frames per second, so motion eases rather than snaps.
        for (int i = 0; i < _segments.Count; i++)
        {
            var segment = _segments[i];
            var initialRot = _initialRotations[i];
            
            // Calculate target rotation for this segment
            var targetRot = initialRot;
            
            if (hasTarget)
            {
                // Look at player
                var dirToPlayer = target - segment.GlobalPosition;
                // Distance is measured per segment, so segments nearer the player bend harder than
                // far ones.
                float dist = dirToPlayer.Length();
                
                // React gradually based on distance
                if (dist < 2.5f) 
                {
                    // Falls linearly from 1 at contact to 0 at 2.5 units; e.g. 1 unit away gives
                    // 0.6.
                    float intensity = (2.5f - dist) / 2.5f;

                    var dirNorm = -dirToPlayer.Normalized(); // Push away
                    // A horizontal axis perpendicular to the direction pointing from the player to
                    // the segment; it shrinks toward zero as the player lines up vertically with
                    // the segment.
                    var axis = Vector3.Up.Cross(dirNorm).Normalized();
                    
                    // If dirNorm is straight up (0,1,0) or straight down, cross is 0.
                    if (axis.LengthSquared() > 0.01f)
                    {
                        // Angle: Increase with height (segment index)
                        float maxAngle = intensity * Mathf.Pi * 0.5f * ((float)i / _segments.Count); 
                        
                        // The angle grows with height in the stem: the base segment gets 0, and
                        // with intensity 0.6, segment 4 of 8 tilts 0.6 × π/2 × 0.5 ≈ 0.47 radians.
                        var tipRot = new Quaternion(axis, maxAngle);
                        
                        // Composed on the right, so the tilt acts in the segment's own frame on
                        // top of its build rotation.
                        targetRot = initialRot * tipRot;
                        
                        targetRot = targetRot.Normalized();
                        // Segments farther than 2.5 units keep their start rotation as target and
                        // leave the flag alone; the shut-off also needs no player, so processing
                        // continues while the player is in range.
                        allideal = false;
                    }
                    else
                    {
                        // Edge case: player directly below/above
                        targetRot = initialRot * new Quaternion(Vector3.Right, intensity * 0.5f);
                        targetRot = targetRot.Normalized();
                        allideal = false;
                    }
                }
            }
            else
            {
                // Idle state: ambient wiggle toward initial
                 if (segment.Quaternion.AngleTo(initialRot) > 0.01f)
                 {
                     // Sine wave wiggle
                     float wiggle = Mathf.Sin(_wobbleTime + i * 0.5f) * 0.1f * ((float)i / _segments.Count);
                     // Only segments more than 0.01 radians off their start get a wiggle target,
                     // with amplitude rising with height, e.g. at most 0.05 radians for segment 4
                     // of 8 and none for the base; once within 0.01 the target is the start
                     // rotation itself.
                     targetRot = initialRot * new Quaternion(Vector3.Right, wiggle);
                     targetRot = targetRot.Normalized();
                     allideal = false; 
                 }
            }
            
            // Lerp current rotation to target
            segment.Quaternion = segment.Quaternion.Slerp(targetRot, (float)delta * 5.0f).Normalized();
        }
        
        // Optimization: Stop processing if calmed down and no player
        if (allideal && !hasTarget)
        {
            // Player entry turns processing back on.
            SetProcess(false);
        }
    }

    // Vine generator with decoration callback
    private void GenerateVineStructure(Random rng, int segments, float segmentLength, float baseRadius, float tipRadius, float curvature, float twist, Action<MeshInstance3D, int> decorate, int depth = 0)
    {
        // The running position and rotation mark where the previous segment ended and which way it
        // pointed; the first segment starts at this node's origin pointing up.
        Vector3 currentPos = Vector3.Zero;
        Quaternion currentRot = Quaternion.Identity;

        for (int i = 0; i < segments; i++)
        {
            float t0 = (float)i / segments;
            float t1 = (float)(i + 1) / segments;

            // Radii taper linearly by segment, so neighbours share a radius at their joint; e.g.
            // grass segment 3 of 8 runs from 0.2875 to 0.25.
            float r0 = Mathf.Lerp(baseRadius, tipRadius, t0);
            float r1 = Mathf.Lerp(baseRadius, tipRadius, t1);

            var mesh = new CylinderMesh();
            mesh.TopRadius = r1;
            mesh.BottomRadius = r0;
            mesh.Height = segmentLength;
            mesh.RadialSegments = TrunkRadialSegments;
            mesh.Rings = 1;

            var instance = new MeshInstance3D();
            instance.Mesh = mesh;
            
            // The mesh is centred on its node, so the node sits half a length along the current
            // direction from the joint.
            instance.Position = currentPos + currentRot * new Vector3(0, segmentLength / 2f, 0);
            instance.Quaternion = currentRot.Normalized();
            
            var mat = new StandardMaterial3D();
            mat.AlbedoColor = _biomeColor; 
            instance.MaterialOverride = mat;
            
            AddChild(instance);

            // Track for animation (only top level trunks)
            if (depth == 0)
            {
                // Calls here all use depth 0, so every segment, including all three shrub vines,
                // goes into the animated lists; both lists grow together to keep their indices
                // matched.
                _segments.Add(instance);
                _initialRotations.Add(instance.Quaternion);
            }

            // Decoration Callback
            decorate?.Invoke(instance, i);

            // Side branches (forks)
            if (depth < 1 && i > 2 && i < segments - 1 && rng.NextDouble() > 0.7)
            {
                // Forks are tried only for segments after index 2 that are not last, and only then
                // is the random draw made: grass vines get indices 3 to 6, ice 3 to 4, crystal
                // only 3, jelly 3 to 8, shrubs none. A passing fork takes three more draws here
                // and one inside CreateMiniBranch.
                var branchPivot = new Node3D();
                branchPivot.Position = new Vector3(0, segmentLength * 0.5f, 0); 
                branchPivot.Rotation = new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble());
                instance.AddChild(branchPivot);
                
                // Fork radius is 0.8 of this segment's top radius.
                CreateMiniBranch(rng, instance, segmentLength, r1 * LeafMinFrac);
            }

            // End Sprout (Spike/Flower)
            if (i == segments - 1)
            {
                // Only the last segment gets the tip sprout, placed at its top end.
                GenerateSprout(rng, instance, segmentLength);
            }

            // Update for next segment
            currentPos += currentRot * new Vector3(0, segmentLength, 0);

            // Each joint pitches by curvature × [0.5, 1) radians about local X and yaws by twist ×
            // [−0.5, 0.5); e.g. grass curvature 0.3 bends 0.15 to 0.3 radians per joint.
            float xRot = curvature * (float)(rng.NextDouble() * 0.5 + 0.5);
            float yRot = twist * (float)(rng.NextDouble() - 0.5);

            var deltaRot = new Quaternion(Vector3.Right, xRot) * new Quaternion(Vector3.Up, yRot);
            currentRot = (currentRot * deltaRot).Normalized();
            
             // Adds a further yaw in [−0.25, 0.25) radians; renormalising after each product keeps
             // rounding from pulling the quaternion off unit length.
             currentRot = (currentRot * new Quaternion(Vector3.Up, (float)(rng.NextDouble() - 0.5) * 0.5f)).Normalized(); 
        }
    }

    /// <summary>
    /// Adds an empty node at the top of the given segment and hangs a biome-specific tip on it;
    /// only biome 0 draws from the generator here, so the other cases leave the random sequence
    /// untouched.
    /// </summary>
    private void GenerateSprout(Random rng, Node3D parent, float offset)
    {
        // A gentle bulbous growth at the tip
        var sproutIdx = new Node3D();
        sproutIdx.Position = new Vector3(0, offset * 0.5f, 0);
        parent.AddChild(sproutIdx);

        switch(_biomeType)
        {
             case 0: // Grass - Use "Spikes" (Thorns)
                // Five thin cones from the tip point, each with three random rotations in [0, 1)
                // radians, for 15 draws in all.
                for (int i = 0; i < ShrubBranchCount; i++)
                {
                    var spikeValues = new MeshInstance3D();
                    var mesh = new CylinderMesh();
                    mesh.TopRadius = 0.02f;
                    mesh.BottomRadius = BranchTopRadius;
                    mesh.Height = 0.4f;
                    spikeValues.Mesh = mesh;
                    spikeValues.Position = Vector3.Zero;
                    spikeValues.Rotation = new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble());
                    
                    var mat = new StandardMaterial3D();
                    mat.AlbedoColor = new Color(1f, 0.5f, 0.5f, 1f);
                    spikeValues.MaterialOverride = mat;
                    sproutIdx.AddChild(spikeValues);
                }
                break;

            // Emission at twice the normal energy makes this bulb glow orange.
            case 1: // Desert - "Puffy" (Poking Out of Ground)
                // Glowing orange bulb
                var bulb = new MeshInstance3D();
                var bulbMesh = new SphereMesh();
                bulbMesh.Radius = 0.15f; 
                bulbMesh.Height = 0.3f;
                bulb.Mesh = bulbMesh;
                var bulbMat = new StandardMaterial3D();
                bulbMat.AlbedoColor = new Color(1f, 0.2f, 0f, 1f);
                bulbMat.EmissionEnabled = true;
                bulbMat.Emission = new Color(1f, 0.5f, 0f, 1f);
                bulbMat.EmissionEnergyMultiplier = 2f;
                bulb.MaterialOverride = bulbMat;
                sproutIdx.AddChild(bulb);
                break;

            case 3: // Snow - "Spiky Ice Caps"
                // Three 0.6-long bars centred on the tip, turned 0, 60 and 120 degrees about Z,
                // cross to form six arms in one plane.
                for(int i=0; i<3; i++)
                {
                    var spike = new MeshInstance3D();
                    var spikeMesh = new BoxMesh();
                    spikeMesh.Size = new Vector3(0.05f, 0.6f, 0.05f);
                    spike.Mesh = spikeMesh;
                    spike.Rotation = new Vector3(0, 0, (Mathf.Pi / 3) * i);
                     
                    var iceMat = new StandardMaterial3D();
                    iceMat.AlbedoColor = new Color(0.8f, 0.9f, 1f, 1f);
                    iceMat.EmissionEnabled = true;
                    iceMat.Emission = new Color(0.5f, 0.7f, 1f, 1f);
                    spike.MaterialOverride = iceMat;
                    sproutIdx.AddChild(spike);
                }
                break;

            case 4: // Rift - "Floating Crystal"
                var rCrystal = new MeshInstance3D();
                var rMesh = new BoxMesh();
                rMesh.Size = new Vector3(0.2f, 0.2f, 0.2f);
                rCrystal.Mesh = rMesh;
                rCrystal.Rotation = new Vector3(Mathf.Pi/4, Mathf.Pi/4, 0);
                
                var rMat = new StandardMaterial3D();
                rMat.AlbedoColor = _biomeColor;
                rMat.EmissionEnabled = true;
                rMat.Emission = _biomeColor;
                rMat.EmissionEnergyMultiplier = 1.5f;
                rCrystal.MaterialOverride = rMat;
                sproutIdx.AddChild(rCrystal);
                break;

            case 5: // Garden - "Floating Bulb"
                var gBulb = new MeshInstance3D();
                var gMesh = new SphereMesh();
                gMesh.Radius = 0.15f;
                gMesh.Height = 0.3f;
                gBulb.Mesh = gMesh;
                var gMat = new StandardMaterial3D();
                gMat.AlbedoColor = new Color(1f, 1f, 1f, 1f);
                gBulb.MaterialOverride = gMat;
                sproutIdx.AddChild(gBulb);
                
                // A small black sphere shifted 0.12 along Z; with its 0.08 radius it reaches 0.2,
                // so part of it pokes out through the front of the 0.15-radius bulb.
                var nucleus = new MeshInstance3D();
                var nMesh = new SphereMesh();
                nMesh.Radius = 0.08f; nMesh.Height = 0.1f;
                nucleus.Mesh = nMesh;
                nucleus.Position = new Vector3(0,0,0.12f);
                var nMat = new StandardMaterial3D();
                nMat.AlbedoColor = new Color(0,0,0,1);
                nucleus.MaterialOverride = nMat;
                gBulb.AddChild(nucleus);
                break;

            // Biome 2 and any unlisted number land here: a yellow centre with five pink petals.
            default:
                 var sphere = new MeshInstance3D();
                 var sMesh = new SphereMesh();
                 sMesh.Radius = 0.1f; sMesh.Height = 0.2f;
                 sphere.Mesh = sMesh;
                 var sMat = new StandardMaterial3D();
                 sMat.AlbedoColor = new Color(1, 1, 0, 1);
                 sphere.MaterialOverride = sMat;
                 sproutIdx.AddChild(sphere);
                 
                 for(int i=0; i<5; i++) 
                 {
                     var p = new MeshInstance3D();
                     var pm = new SphereMesh();
                     // Radius 0.1 with height 0.05 flattens each petal into a disc.
                     pm.Radius = 0.1f; pm.Height = 0.05f;
                     p.Mesh = pm;
                     // Petals sit 72 degrees apart on a 0.15 circle in the tip's XZ plane; e.g.
                     // petal 1 is at about (0.143, 0, 0.046), and each is yawed to its own angle
                     // and tilted 45 degrees.
                     p.Position = new Vector3(Mathf.Sin(i*Mathf.Pi*2/5)*0.15f, 0, Mathf.Cos(i*Mathf.Pi*2/5)*0.15f);
                     p.Rotation = new Vector3(Mathf.Pi / 4, i*Mathf.Pi*2/5, 0);
                     var pmat = new StandardMaterial3D();
                     pmat.AlbedoColor = new Color(1, 0.5f, 0.8f, 1);
                     p.MaterialOverride = pmat;
                     sproutIdx.AddChild(p);
                 }
                 break;
        }
    }
    
    /// <summary>
    /// Hangs a cone off the segment rather than a new vine: it is twice the segment length, tapers
    /// from the given radius to a point, and is centred one length above the segment's centre, so
    /// before its tilt it spans from that centre to one length past the segment's top.
    /// </summary>
    private void CreateMiniBranch(Random rng, Node3D parent, float length, float radius)
    {
        var branch = new MeshInstance3D();
        var mesh = new CylinderMesh();
        mesh.TopRadius = 0f;
        mesh.BottomRadius = radius;
        mesh.Height = length * 2f;
        mesh.RadialSegments = 4;
        branch.Mesh = mesh;

        branch.Position = new Vector3(0, length, 0);
        // Random angle out
        branch.RotationDegrees = new Vector3(45, (float)rng.NextDouble() * 360, 0);

        var mat = new StandardMaterial3D();
        mat.AlbedoColor = _biomeColor;
        branch.MaterialOverride = mat;

        parent.AddChild(branch);
    }

    /// <summary>
    /// Returns an unparented low-poly flattened sphere, radius 0.5 and height 0.75, in the biome
    /// colour; the caller positions, scales and attaches it.
    /// </summary>
    private MeshInstance3D CreateLeaf(Random rng)
    {
        var leafMesh = new SphereMesh();
        leafMesh.Radius = 0.5f;
        leafMesh.Height = 0.75f; // Oval
        leafMesh.RadialSegments = LeafRadialSegments;
        leafMesh.Rings = LeafRings;

        var leafInst = new MeshInstance3D();
        leafInst.Mesh = leafMesh;
        
        var mat = new StandardMaterial3D();
        // This draw still advances the shared generator, shifting every later random choice.
        float lighterShade = ((float)rng.NextDouble() - 0.5f) * 0.1f;
        mat.AlbedoColor = _biomeColor; 
        leafInst.MaterialOverride = mat;

        return leafInst;
    }

    /// <summary>
    /// All three vines start from the same origin with identity rotation, so their first segments
    /// coincide exactly and they spread apart only from the first joint on.
    /// </summary>
    private void GenerateShrub(Random rng)
    {
        // Shrub consists of multiple low-lying branches
        int branches = 3;
        for (int b = 0; b < branches; b++)
        {
            // Three 0.5-long segments tapering 0.2 to 0.05, with strong bend 0.5 and twist 2 and
            // no decoration; three segments are too few for any fork to form.
            GenerateVineStructure(rng, 3, 0.5f, 0.2f, 0.05f, 0.5f, 2f, null);
        }
    }
    
    // Methods for external usage
    public void Grow()
    {
        // Calls made while already grown do nothing, so a grow in progress is not restarted.
        if (_isGrown) return;
        _isGrown = true;

        // Ensure tween is alive
        if (_growthTween != null && _growthTween.IsValid())
        {
            // Stops a running shrink so two tweens never drive scale at once.
            _growthTween.Kill();
        }
        
        // Create on this node
        _growthTween = CreateTween(); // Creates a Tween owned by the bound node (this)
        
        // Elastic ease-out overshoots and springs back around the target over 1.5 seconds.
        _growthTween.TweenProperty(this, "scale", _targetScale, 1.5f)
            .SetTrans(Tween.TransitionType.Elastic)
            .SetEase(Tween.EaseType.Out);
            
        // A player entering the detector later turns processing back on.
        SetProcess(false); // Ensure process is off so Idle animation doesn't fight the tween
    }
    
    public void Shrink()
    {
        if (!_isGrown) return;
        _isGrown = false;

        if (_growthTween != null && _growthTween.IsValid())
        {
            // Stops a running grow before shrinking.
            _growthTween.Kill();
        }
        
        _growthTween = CreateTween();
        
        // Quad ease-in starts slow and speeds up, reaching the same near-zero scale the node was
        // generated at after 0.5 seconds.
        _growthTween.TweenProperty(this, "scale", Vector3.One * 0.0001f, 0.5f)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.In);
            
        // Tween steps run in sequence by default, so this runs only after the scale step finishes;
        // a Kill before then skips it.
        _growthTween.TweenCallback(Callable.From(() => {
            Visible = false;
            // Disabled stops this node's processing, and the detector child, which inherits its
            // mode, is disabled with it.
            ProcessMode = ProcessModeEnum.Disabled;
        }));
    }
}
