using Godot;
using System;

public partial class TreeGenerator : Node3D
{
    private string seed;
    private const float TrunkHeight = 5.0f;
    private const float TrunkBottomRadius = 0.5f;
    private const float TrunkTopRadius = 0.2f;
    private const int BranchCount = 8;
    private const float BranchMinHeight = 0.4f; // Fraction of trunk height
    private const float BranchMaxHeight = 0.9f;
    private const float BranchLength = 2.0f;
    private const float BranchBottomRadius = 0.15f;
    private const float BranchTopRadius = 0.05f;
    private const int LeavesPerBranch = 6;
    private const float LeafRadius = 0.3f;
    private const float LeafMinFrac = 0.8f; // use branch end region
    private const float LeafClusterRadius = 0.3f; // spread away from branch

    public override void _Ready()
    {
        // Nothing else initializes a tree opened as a scene of its own, so it grows from its name.
        if (string.IsNullOrEmpty(seed)) Initialize(Name);
    }

    public void Initialize(string seed)
    {
        this.seed = seed;
        GD.Print("Tree initialized with seed: " + seed);
        GenerateTree();
    }

    private void GenerateTree()
    {
        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate tree: Seed is not set.");
            return;
        }

        // Reproducible RNG from the seed
        var rng = new Random(Planet.StableHash(seed));

        // Every random draw comes from one rng in a fixed order (per branch: height, yaw, axis,
        // tilt, then its leaves), so inserting or reordering a draw changes every later branch for
        // the same seed.
        CreateTrunk();

        // Each branch picks its own random tilt axis in the XZ plane
        for (int i = 0; i < BranchCount; i++)
        {
            CreateBranchWithRandomTiltAxis(rng);
        }

        CreateCollisionBox();
    }

    private void CreateTrunk()
    {
        var trunk = new MeshInstance3D();
        var trunkMesh = new CylinderMesh
        {
            TopRadius = TrunkTopRadius,
            BottomRadius = TrunkBottomRadius,
            Height = TrunkHeight,
            RadialSegments = 12
        };
        trunk.Mesh = trunkMesh;

        var trunkMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#6b4c2a")
        };
        trunk.MaterialOverride = trunkMaterial;

        var t = trunk.GlobalTransform;
        // A CylinderMesh is centred on its origin, so lifting it by half its height puts the base
        // at y = 0: the centre sits at 2.5 for a 5-unit trunk.
        t.Origin = new Vector3(0, TrunkHeight / 2, 0);
        trunk.GlobalTransform = t;

        AddChild(trunk);
    }

    private void CreateBranchWithRandomTiltAxis(Random rng)
    {
        var branch = new MeshInstance3D();
        var branchMesh = new CylinderMesh
        {
            TopRadius = BranchTopRadius,
            BottomRadius = BranchBottomRadius,
            Height = BranchLength,
            RadialSegments = 10
        };
        branch.Mesh = branchMesh;

        var branchMaterial = new StandardMaterial3D
        {
            AlbedoColor = new Color("#6b4c2a")
        };
        branch.MaterialOverride = branchMaterial;

        // Height position along trunk
        var heightFraction = (float)rng.NextDouble() * (BranchMaxHeight - BranchMinHeight) + BranchMinHeight;
        var branchHeight = heightFraction * TrunkHeight;

        // Random yaw only (around Y),
        float yawAngle = (float)(rng.NextDouble() * Math.PI * 2.0);

        // Pick one random axis in XZ to tilt this branch around
        float axisAngle = (float)(rng.NextDouble() * Math.PI * 2.0);
        Vector3 tiltAxis = new Vector3(Mathf.Cos(axisAngle), 0f, Mathf.Sin(axisAngle)); // unit

        // Tilt up/down only around tiltAxis
        // Pick a random angle in [-maxTiltDeg, +maxTiltDeg] degrees
        float maxTiltDeg = 30f;
        float angleDeg = ((float)rng.NextDouble() * 2f - 1f) * maxTiltDeg; // -30..+30
        float angleRad = Mathf.DegToRad(angleDeg);

        // Rotate exactly yaw .. then tilt around tiltAxis
        Basis rot = Basis.Identity;
        rot = rot.Rotated(Vector3.Up, yawAngle);
        // Tilt is capped at ±30°, so a branch never leans more than 30° away from vertical.
        Basis branchBasis = rot.Rotated(tiltAxis, angleRad);

        // Build transform
        var transform = new Transform3D(
            branchBasis,
            new Vector3(0f, branchHeight, 0f)
        );

        // Offset cylinder so the base sits at the anchor
        Vector3 localOffsetFromBase = branchBasis.Y * (BranchLength / 2f);
        transform.Origin += localOffsetFromBase;

        branch.GlobalTransform = transform;
        AddChild(branch);

        // Leaves are placed in the shifted transform's frame, whose origin is the branch centre,
        // so their positions along the branch are measured from its base and then shifted.
        CreateLeafCluster(rng, transform);
    }

    private void CreateLeafCluster(Random rng, Transform3D branchTransform)
    {
        for (int i = 0; i < LeavesPerBranch; i++)
        {
            var leaf = new MeshInstance3D();

            var leafMesh = new SphereMesh
            {
                Radius = LeafRadius,
                RadialSegments = 8,
                Rings = 8
            };
            leaf.Mesh = leafMesh;

            var leafMaterial = new StandardMaterial3D
            {
                AlbedoColor = new Color("#3b8f3b")
            };
            leaf.MaterialOverride = leafMaterial;

            // Random spot near the end of the branch
            float leafFraction = (float)rng.NextDouble() * (1f - LeafMinFrac) + LeafMinFrac;
            float positionAlongOuter = leafFraction * BranchLength - BranchLength / 2f;

            // Random offset around the branch
            float angleAround = (float)rng.NextDouble() * Mathf.Tau;
            float offsetRad = (float)rng.NextDouble() * LeafClusterRadius;

            float xOff = offsetRad * Mathf.Cos(angleAround);
            float zOff = offsetRad * Mathf.Sin(angleAround);

            Vector3 localPos = new Vector3(xOff, positionAlongOuter, zOff);

            // Rotating by the branch basis makes the leaf offset follow the branch tilt.
            Vector3 worldPos = branchTransform.Origin + (branchTransform.Basis * localPos);

            Basis randomRot = Basis.Identity;
            randomRot = randomRot.Rotated(Vector3.Up, (float)(rng.NextDouble() * Mathf.Tau));
            randomRot = randomRot.Rotated(Vector3.Forward, (float)(rng.NextDouble() * Mathf.Tau));

            leaf.GlobalTransform = new Transform3D(randomRot, worldPos);
            AddChild(leaf);
        }
    }

    private void CreateCollisionBox()
    {
        var collision = new CollisionShape3D();
        var boxShape = new BoxShape3D
        {
            Size = new Vector3(1.25f, TrunkHeight + BranchLength, 1.25f)
        };
        collision.Shape = boxShape;
        collision.Position = new Vector3(0, (TrunkHeight + BranchLength) / 2f, 0);
        AddChild(collision);
    }
}
