using Godot;
using System;

public partial class Cloud : Node3D 
{
    // ───── Constants ─────  
    private const int MinPuffs = 15;
    /// <summary>
    /// Next's upper bound is exclusive, so MaxPuffs + 1 lets a cloud reach 30 puffs.
    /// </summary>
    private const int MaxPuffs = 30;
    
    // Ellipsoid dimensions - adjust these to change cloud shape
    private const float EllipsoidSizeX = 0.3f;  // Width
    private const float EllipsoidSizeY = 0.15f; // Height
    private const float EllipsoidSizeZ = 0.25f; // Depth
    
    // Puff size variation
    private const float PuffMinRadius = 0.04f;
    /// <summary>
    /// Puff radii are in the same local units as the ellipsoid half-sizes, so puffs overlap into a
    /// single mass.
    /// </summary>
    private const float PuffMaxRadius = 0.1f;

    // ───── Initialize Cloud ─────  
    public void Initialize(Random rng)
    {
        // Output depends only on the given Random, so the same seed rebuilds the same cloud.
        BuildPuffyCloud(rng);
    }

    // ───── Build Puffy Cloud ─────  
    private void BuildPuffyCloud(Random rng)
    {
        // Generate random number of puffs for this cloud instance
        int puffCount = rng.Next(MinPuffs, MaxPuffs + 1);
        
        for (int i = 0; i < puffCount; i++)
        {
            // Create puff mesh with variable size
            var puff = new MeshInstance3D();
            float puffRadius = Mathf.Lerp(PuffMinRadius, PuffMaxRadius, (float)rng.NextDouble());
            var sphere = new SphereMesh
            {
                Radius = puffRadius,
                RadialSegments = 16,
                Rings = 16
            };
            puff.Mesh = sphere;

            // Material with subtle transparency variation
            float alpha = 0.4f + (float)rng.NextDouble() * 0.4f; // 0.4..0.8
            var mat = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(1, 1, 1, alpha)
            };
            puff.MaterialOverride = mat;

            // Position inside ellipsoid
            Vector3 pos = RandomEllipsoidPoint(rng);
            // Add small random offset for natural variation
            float offsetAmt = 0.02f * (float)rng.NextDouble();
            // The same amount is added on all three axes, nudging puffs only along the diagonal by
            // up to 0.02.
            pos += new Vector3(offsetAmt, offsetAmt, offsetAmt);

            // Assigning Transform resets scale, so Scale must be set after this line.
            puff.Transform = new Transform3D(Basis.Identity, pos);
            
            // Add slight scale variation for organic look
            float scaleX = 1f + ((float)rng.NextDouble() - 0.5f) * 0.4f; // 0.8-1.2 scale
            float scaleY = 1f + ((float)rng.NextDouble() - 0.5f) * 0.4f;
            float scaleZ = 1f + ((float)rng.NextDouble() - 0.5f) * 0.4f;
            puff.Scale = new Vector3(scaleX, scaleY, scaleZ);
            
            AddChild(puff);
        }
    }

    // ───── Utility: Ellipsoid Point ─────  
    private Vector3 RandomEllipsoidPoint(Random rng)
    {
        // Spherical coordinates with wider variation
        float theta = (float)(rng.NextDouble() * Mathf.Pi);       // polar angle
        float phi = (float)(rng.NextDouble() * (2 * Mathf.Pi));   // azimuth
        // The cube root makes radius density grow with volume, e.g. 0.125 maps to 0.5, so points
        // aren't clustered at the centre.
        float r = (float)(Math.Pow(rng.NextDouble(), 1.0 / 3.0));

        float sinT = Mathf.Sin(theta);
        float cosT = Mathf.Cos(theta);
        float cosP = Mathf.Cos(phi);
        float sinP = Mathf.Sin(phi);

        // Uniform theta crowds points toward the poles; stretching each axis turns the unit ball
        // into the ellipsoid.
        float x = r * sinT * cosP * (EllipsoidSizeX);
        float y = r * cosT * (EllipsoidSizeY);
        float z = r * sinT * sinP * (EllipsoidSizeZ);

        return new Vector3(x, y, z);
    }
}
